// Stand-in for the Chromium engine (CefSharp.Wpf): a plain WPF control with no rendering. Load only sets
// Address; no page is fetched, so the load, console and initialization events are never raised here.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            nameof(Address), typeof(string), typeof(ChromiumWebBrowser),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((ChromiumWebBrowser)d).AddressChanged?.Invoke(d, e)));

        /// <summary>The address asked for; setting it (or <see cref="Load"/>) raises <see cref="AddressChanged"/>.</summary>
        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public IDownloadHandler DownloadHandler { get; set; }
        public IDialogHandler DialogHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }

#pragma warning disable CS0067 // raised by an engine, which this stand-in has not
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
#pragma warning restore CS0067
        public event DependencyPropertyChangedEventHandler AddressChanged;

        public void Load(string url) => Address = url;
    }

    /// <summary>Objects bound into the page under a name.</summary>
    internal class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            if (objectToBind == null)
                throw new ArgumentNullException(nameof(objectToBind));
            if (_objects.ContainsKey(name))
                throw new ArgumentException($"Object '{name}' is already registered.", nameof(name));
            _objects.Add(name, objectToBind);
        }

        public bool IsBound(string name) => _objects.ContainsKey(name);
    }
}

namespace CefSharp
{
    public interface IJavascriptObjectRepository
    {
        JavascriptBindingSettings Settings { get; }
        void Register(string name, object objectToBind, bool isAsync, BindingOptions options);
        bool IsBound(string name);
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder => new BindingOptions();
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public CefErrorCode ErrorCode { get; set; }
    }

    public enum CefErrorCode
    {
        Aborted = -3
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
        public string Source { get; set; }
        public int Line { get; set; }
        public LogSeverity Level { get; set; }
    }

    public enum LogSeverity
    {
        Info = 1,
        Warning = 2,
        Error = 3,
        Fatal = 4
    }

    /// <summary>Browser commands the program calls on the control.</summary>
    public static class WebBrowserExtensions
    {
        /// <summary>Developer tools belong to the engine; without one there is nothing to show.</summary>
        public static void ShowDevTools(this IWebBrowser browser)
        {
            if (browser == null)
                throw new ArgumentNullException(nameof(browser));
        }

        /// <summary>Asks for the current address again.</summary>
        public static void Reload(this IWebBrowser browser)
        {
            if (browser == null)
                throw new ArgumentNullException(nameof(browser));
            browser.Load(browser.Address);
        }
    }
}
