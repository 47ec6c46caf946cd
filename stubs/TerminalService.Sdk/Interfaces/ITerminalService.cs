// Stand-in for the TerminalService.Sdk library (client of the remote terminal service): only the members the plug-in calls.
using System;
using System.Threading.Tasks;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Models.Terminals;

namespace TerminalService.Sdk.Interfaces
{
    /// <summary>
    /// Remote tasks addressed to this terminal: subscription by task name and completion reports.
    /// </summary>
    public interface ITerminalService
    {
        /// <summary>
        /// Calls <paramref name="handler"/> for every task created under <paramref name="taskName"/>.
        /// </summary>
        void SubscribeTaskCreated<T>(string taskName, Action<TerminalTask<T>> handler);

        /// <summary>
        /// Reports a task's result; <paramref name="attachment"/> is a file path sent with it.
        /// </summary>
        Task TaskCompleteAsync(Guid taskId, TerminalTaskStatus status, object payload = null, string attachment = null);
    }
}
