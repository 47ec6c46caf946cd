namespace Plugin.Sdk.Wpf.Interfaces
{
    /// <summary>
    /// Shows short messages to the cashier. Safe to call from any thread.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Shows a modal message with one button; returns at once, the message is shown on the UI
        /// thread.
        /// </summary>
        void ShowNotification(string title, string message, string buttonText);
    }
}
