// Stand-in for the iikoFront plug-in API: the entity base and the change event arguments.
using System;

namespace Resto.Front.Api.Data.Common
{
    /// <summary>An entity with an id.</summary>
    public interface IEntity
    {
        /// <summary>The entity id.</summary>
        Guid Id { get; }
    }

    /// <summary>The entity a change notification carries.</summary>
    public class EntityChangedEventArgs<TEntity>
    {
        /// <summary>Creates the arguments.</summary>
        public EntityChangedEventArgs(TEntity entity)
        {
            Entity = entity;
        }

        /// <summary>The changed entity (its state after the change).</summary>
        public TEntity Entity { get; }
    }
}
