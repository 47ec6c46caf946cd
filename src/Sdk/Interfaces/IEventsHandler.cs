using System;

namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// Marks a handler of host events; disposing the container disposes it, which drops its
    /// subscriptions.
    /// </summary>
    public interface IEventsHandler : IDisposable
    {
    }
}
