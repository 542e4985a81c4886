using CefSharp.Wpf;
using EvtaNia.Shared.Helpers;
using EvtaNia.Shared.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EvtaNia.Services
{
    /// <summary>
    /// Cef.Initialize may run only once per process, so Configure must be called at most once.
    /// </summary>
    public class BrowserService : IBrowserService
    {
        private const string CacheFolderName = "cache";
        private const string CefSharpSubprocess = "CefSharp.BrowserSubprocess.exe";

        public string Address { get; set; } = string.Empty;

        public BrowserService() { }

        /// <summary>
        /// NoInlining keeps the CefSharp references inside this method, so they are resolved only
        /// when Configure itself runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Configure()
        {
            // Get information
            string chromiumVersion = CefSharp.Cef.ChromiumVersion;
            string programVersion = SettingsManager.Instance.Version;
            string osInfo = OperatingSystemHelper.GetInfoString(true);
            Architecture arch = RuntimeInformation.ProcessArchitecture;

            // Configure - https://github.com/cefsharp/CefSharp/wiki/General-Usage
            var settings = new CefSettings()
            {
                CachePath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, CacheFolderName), // Set Cache location
                LogFile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "cefsharp.log"), // Log filename
                UserAgent = $"Mozilla/5.0 (Windows NT 10.0; {(arch == Architecture.X86 ? "Win32" : "Win64")}; {arch.ToString().ToLower()}) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/{chromiumVersion} Safari/537.36 BrirerixWebBrowser/{programVersion}-OS:{osInfo}", // Set To Mimic Chrome
            };

            // Set BrowserSubProcess path based on app architecture (x86/x64)
            var browserSubprocessPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, $"{RuntimeInformation.ProcessArchitecture.ToString("g")}", CefSharpSubprocess);
            if (!File.Exists(browserSubprocessPath))
                browserSubprocessPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, CefSharpSubprocess);
            if (File.Exists(browserSubprocessPath))
                settings.BrowserSubprocessPath = browserSubprocessPath;

            // Initialize CefSharp
            CefSharp.Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null);
        }

        private static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            }
            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(target.FullName, file.Name));
            }
        }

        private static Assembly? Resolver(object sender, ResolveEventArgs args)
        {
            if (args.Name.StartsWith("CefSharp"))
            {
                string assemblyName = args.Name.Split(new[] { ',' }, 2)[0] + ".dll";
                string archSpecificPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                                                       RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "x64" : "x86",
                                                       assemblyName);

                return File.Exists(archSpecificPath)
                           ? Assembly.LoadFile(archSpecificPath)
                           : null;
            }

            return null;
        }
    }
}
