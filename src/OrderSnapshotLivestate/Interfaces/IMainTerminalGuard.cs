/*
 * Answers yes or no: should this terminal subscribe at all?
 */
namespace Plugin.App.OrderSnapshotLivestate.Interfaces
{
    public interface IMainTerminalGuard
    {
        bool ShouldSubscribe();
    }
}
