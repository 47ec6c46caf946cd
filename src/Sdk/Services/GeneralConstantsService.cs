using Plugin.Sdk.Interfaces;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Build constants of this plug-in build.
    /// </summary>
    public class GeneralConstantsService : IGeneralConstantsService
    {
        /// <inheritdoc />
        public string ReleaseType => "release";
    }
}
