namespace Plugin.App.Wpf.Logger
{
    /// <summary>
    /// Placeholder that makes the namespace exist: view models import it but use nothing from it
    /// (their ILogger is Serilog's, so no type of that name may be declared here).
    /// </summary>
    internal static class LoggerNamespace
    {
    }
}
