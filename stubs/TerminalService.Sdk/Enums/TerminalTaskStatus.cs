// Stand-in for the TerminalService.Sdk library: completion status of a remote task.
namespace TerminalService.Sdk.Enums
{
    /// <summary>
    /// Result of a remote task.
    /// </summary>
    public enum TerminalTaskStatus
    {
        Success,
        Failed
    }
}
