// Stand-in for the TerminalService.Sdk library: the task handed to subscribers.
using System;

namespace TerminalService.Sdk.Models.Terminals
{
    /// <summary>
    /// A remote task with its payload read into <typeparamref name="T"/>.
    /// </summary>
    public class TerminalTask<T>
    {
        /// <summary>Task id, passed back in the completion.</summary>
        public Guid Id { get; set; }

        /// <summary>Payload; default when the task came without one.</summary>
        public T Payload { get; set; }
    }
}
