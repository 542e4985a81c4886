using CefSharp;
using EvtaNia.Models;
using EvtaNia.Resources;
using EvtaNia.Shared.Settings;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace EvtaNia.Shared.Handlers
{
    /// <summary>
    /// Based on original <see href="https://github.com/cefsharp/CefSharp.MinimalExample/blob/master/CefSharp.MinimalExample.WinForms/DownloadHandler.cs"/>.
    /// </summary>
    public class BrowserDownloadHandler : IDownloadHandler
    {
        #region Event Handlers

        /// <summary>
        /// Method used for informing that a download will start.
        /// </summary>
        public event EventHandler<DownloadItem> BeforeDownload;

        /// <summary>
        /// Method used for informing that a download is updated.
        /// </summary>
        public event EventHandler<DownloadItem> DownloadUpdated;

        #endregion Event Handlers

        #region Methods

        /// <summary>
        /// Allows if a download is allowed or not.
        /// </summary>
        /// <param name="chromiumWebBrowser"></param>
        /// <param name="browser"></param>
        /// <param name="url"></param>
        /// <param name="requestMethod"></param>
        /// <returns></returns>
        public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod) => true;

        /// <summary>
        /// Downloads are handled as soon as this 
        /// method is called. The installer of the current
        /// bookmark's site is saved to the temporary folder,
        /// for other files the user is prompted for the download location.
        /// </summary>
        /// <param name="chromiumWebBrowser"></param>
        /// <param name="browser"></param>
        /// <param name="downloadItem"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            // Execute event.
            BeforeDownload?.Invoke(this, downloadItem);

            // Proceed!
            if (!callback.IsDisposed)
            {
                using (callback)
                {
                    if (IsInstaller(downloadItem))
                        callback.Continue(Path.Combine(Path.GetTempPath(), downloadItem.SuggestedFileName), showDialog: false);
                    else
                        callback.Continue(downloadItem.SuggestedFileName, showDialog: true);
                }
            }

            return true;
        }

        /// <summary>
        /// Invoked when the status of the download is updated (running, failed or completed).
        /// </summary>
        /// <param name="chromiumWebBrowser"></param>
        /// <param name="browser"></param>
        /// <param name="downloadItem"></param>
        /// <param name="callback"></param>
        public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            // Execute event.
            this.DownloadUpdated?.Invoke(this, downloadItem);

            /* Check if download is complete.
             * Actions:
             * 1) Install
             * 2) Close popup
             */
            if (downloadItem.IsComplete)
            {
                if (IsInstaller(downloadItem))
                {
                    /* Ask to install if file name is the same as installer
                     * and it comes from the current bookmark's site.
                     */

                    var result = MessageBox.Show(UI.Update_Question, UI.Update_Title, MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                        Process.Start(downloadItem.FullPath);
                }
                else
                {
                    /* Close the browser if it is a popup.
                     */

                    if (browser.IsPopup)
                    {
                        browser.CloseBrowser(false);
                    }
                }
            }
        }

        /// <summary>
        /// A download is the installer only when it has the installer's name and comes from the
        /// host of the current bookmark, the web application this browser is for.
        /// </summary>
        private static bool IsInstaller(DownloadItem downloadItem)
            => downloadItem.SuggestedFileName.Equals(AppConstants.InstallerFileName)
                && Uri.TryCreate(downloadItem.Url, UriKind.Absolute, out var url)
                && Uri.TryCreate(SettingsManager.Instance.CurrentBookmark?.Url, UriKind.Absolute, out var application)
                && url.Host.Equals(application.Host, StringComparison.OrdinalIgnoreCase);

        #endregion Methods
    }
}
