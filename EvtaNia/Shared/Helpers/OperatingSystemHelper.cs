using Microsoft.Win32;
using System;
using EvtaNia.Models;

namespace EvtaNia.Shared.Helpers
{
    internal static class OperatingSystemHelper
    {
        /// <summary>
        /// Host Key Local Machine Windows NT Current.
        /// </summary>
        private const string HKLMWinNTCurrent = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// The supported version of Windows of the current application.
        /// </summary>
        private const int SupportedVersion = 10;

        /// <summary>
        /// Retrieves info about the current installed OS. 
        /// </summary>
        /// <returns></returns>
        public static OperatingSystemModel GetInfo()
        {
            // Captured before the try, so the fallback needs nothing that can fail.
            var version = Environment.OSVersion;

            try
            {
                // GetValue returns null when the key itself is missing, and ToString on it throws
                // into the fallback. A missing value name gives the empty default instead.
                return new OperatingSystemModel
                {
                    Name = Registry.GetValue(HKLMWinNTCurrent, "productName", "").ToString(),
                    Release = Registry.GetValue(HKLMWinNTCurrent, "ReleaseId", "").ToString(),
                    Version = Environment.OSVersion.Version.ToString(),
                    Type = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                    Build = Registry.GetValue(HKLMWinNTCurrent, "CurrentBuildNumber", "").ToString(),
                    UBR = Registry.GetValue(HKLMWinNTCurrent, "UBR", "").ToString(),
                    Description = Environment.OSVersion.VersionString
                };
            }
            catch
            {
                // Only Name (the platform), Version and Description are set; the other fields stay
                // null and print as empty text.
                return new OperatingSystemModel
                {
                    Name = version.Platform.ToString(),
                    Version = version.Version.ToString(),
                    Description = version.VersionString
                };
            }
        }

        /// <summary>
        /// Retrieves info about the current installed OS in a string format.
        /// </summary>
        /// <param name="simple">Last part is returned if true</param>
        /// <returns></returns>
        public static string GetInfoString(bool simple = false)
        {
            var info = GetInfo();

            // When simple is true, the description is left out; otherwise it is put in front of
            // the same fields.
            return simple
                ? $"Name: {info.Name}, Release {info.Release}, Version {info.Version}, Type {info.Type}, Build {info.Build}, UBR {info.UBR}"
                : $"{info.Description}, Name: {info.Name}, Release {info.Release}, Version {info.Version}, Type {info.Type}, Build {info.Build}, UBR {info.UBR}";
        }

        /// <summary>
        /// Checks if the current version of Windows is supported.
        /// </summary>
        /// <returns></returns>
        public static bool IsSupported() => Environment.OSVersion.Version.Major >= SupportedVersion;
    }
}
