// Stand-in for the Chromium engine (CefSharp): there is no Chromium here and nothing is rendered.
// Cef and the settings only record what the program sets up.
using System;
using System.Reflection;

namespace CefSharp
{
    /// <summary>Process-wide engine start.</summary>
    public static class Cef
    {
        private static bool _initialized;

        /// <summary>The version of the engine in use: this stand-in's own assembly version, as no Chromium is loaded.</summary>
        public static string ChromiumVersion => typeof(Cef).Assembly.GetName().Version.ToString();

        /// <summary>Starts the engine once per process; a second call throws, as the engine allows only one start.</summary>
        public static bool Initialize(CefSharp.Wpf.CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            if (_initialized)
                throw new InvalidOperationException("Cef can only be initialized once per process.");
            _initialized = true;
            return true;
        }
    }

    /// <summary>Process-wide switches.</summary>
    public static class CefSharpSettings
    {
        public static bool WcfEnabled { get; set; }
    }

    /// <summary>Handler of browser-process events (the program passes none).</summary>
    public interface IBrowserProcessHandler
    {
    }
}

namespace CefSharp.Wpf
{
    /// <summary>Engine settings the program sets before <see cref="CefSharp.Cef.Initialize"/>.</summary>
    public class CefSettings
    {
        public string CachePath { get; set; }
        public string LogFile { get; set; }
        public string UserAgent { get; set; }
        public string BrowserSubprocessPath { get; set; }
    }
}
