namespace Plugin.Sdk.Configs
{
    /// <summary>
    /// Placeholder of the SDK's configuration namespace, which the plug-in imports.
    /// </summary>
    internal static class SdkConfigs
    {
    }
}
