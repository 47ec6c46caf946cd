// Stand-in for the iikoFront plug-in API: exceptions of entity reads and writes.
using System;

namespace Resto.Front.Api.Exceptions
{
    /// <summary>The entity is locked by another edit.</summary>
    public class EntityAlreadyInUseException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public EntityAlreadyInUseException() { }

        /// <summary>Creates the exception with a message.</summary>
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    /// <summary>The entity instance is older than the stored entity.</summary>
    public class EntityModifiedException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public EntityModifiedException() { }

        /// <summary>Creates the exception with a message.</summary>
        public EntityModifiedException(string message) : base(message) { }
    }

    /// <summary>No entity has the requested id.</summary>
    public class EntityNotFoundException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public EntityNotFoundException() { }

        /// <summary>Creates the exception with a message.</summary>
        public EntityNotFoundException(string message) : base(message) { }
    }
}
