namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// Build constants of the plug-in.
    /// </summary>
    public interface IGeneralConstantsService
    {
        /// <summary>Kind of build ("dev" for development builds).</summary>
        string ReleaseType { get; }
    }
}
