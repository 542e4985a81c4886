namespace EvtaNia.Shared
{
    /// <summary>
    /// General Constants of the current Application.
    /// </summary>
    public static class AppConstants
    {
        /// <summary>
        /// Name of running instance.
        /// </summary>
        public const string InstanceName = "WebLIMS_Browser";

        /// <summary>
        /// Name of Setup for installing new version.
        /// </summary>
        public const string InstallerFileName = "WebLIMSBrowserInstaller.exe";
    }
}
