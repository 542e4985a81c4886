// Stand-in for the Chromium engine (CefSharp): the handler interfaces and the types their signatures
// use, as EvtaNia's handlers implement them. Without an engine nothing calls them but the program's own code.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public interface IWebBrowser
    {
        string Address { get; }
        void Load(string url);
    }

    public interface IBrowser
    {
        bool IsPopup { get; }
        IFrame MainFrame { get; }
        void CloseBrowser(bool forceClose);
    }

    public interface IFrame
    {
        void LoadUrl(string url);
    }

    public interface IDialogHandler
    {
        bool OnFileDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFileDialogMode mode, string title, string defaultFilePath,
            IReadOnlyCollection<string> acceptFilters, IReadOnlyCollection<string> acceptExtensions, IReadOnlyCollection<string> acceptDescriptions, IFileDialogCallback callback);
    }

    public enum CefFileDialogMode
    {
        /// <summary>
        /// Only Open is defined here; CefSharp also has modes for several files, folders and
        /// saving.
        /// </summary>
        Open
    }

    public interface IFileDialogCallback
    {
        void Continue(List<string> filePaths);
    }

    public interface IDownloadHandler
    {
        bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod);
        bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback
    {
    }

    /// <summary>State of one download.</summary>
    public class DownloadItem
    {
        public int Id { get; set; }
        public string Url { get; set; }
        public string SuggestedFileName { get; set; }
        public string FullPath { get; set; }
        public int PercentComplete { get; set; }
        public bool IsInProgress { get; set; }
        public bool IsComplete { get; set; }
        public bool IsCancelled { get; set; }
    }

    public interface ILifeSpanHandler
    {
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition,
            bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
    }

    /// <summary>
    /// This enum is empty here, unlike CefSharp's enum of where a new window opens.
    /// </summary>
    public enum WindowOpenDisposition
    {
    }

    public interface IPopupFeatures
    {
    }

    public interface IWindowInfo
    {
    }

    public interface IBrowserSettings
    {
    }
}
