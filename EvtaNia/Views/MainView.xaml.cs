/*
 * Main window hosting the embedded Chromium browser: it binds the EvtaNiaAPI object for page
 * scripts, installs download, dialog and life-span handlers and wires browser events. Download
 * events are marshalled to the UI thread to add and update items in the toolbar download button.
 * When a finished download matches a sign request, the file is signed and the result posted to the
 * web service. On load it may warn about an unsupported operating system, and F5 and F12 reload
 * the page or open developer tools.
 */
using CefSharp;
using CefSharp.Wpf;
using EvtaNia.Models;
using EvtaNia.Resources;
using EvtaNia.Shared;
using EvtaNia.Shared.Handlers;
using EvtaNia.Shared.Helpers;
using EvtaNia.Shared.Settings;
using EvtaNia.Storage;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using static CefSharp.WebBrowserExtensions;

namespace EvtaNia.Views
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
            InitializeBrowser();

            // Registered as a class handler for every Window with handledEventsToo set, so F5 and
            // F12 reach OnKeyDown even after another element marked the key handled.
            EventManager.RegisterClassHandler(typeof(Window), Keyboard.KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
        }

        private void InitializeBrowser()
        {
            DI.Instance.Log.Info("Registering EvtaNiaAPI...");

            CefSharpSettings.WcfEnabled = true;

            // Legacy binding makes the object available to page scripts without an explicit bind
            // call from the page.
            Browser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            // The third argument registers the object as asynchronous, so its methods return
            // promises to JavaScript.
            Browser.JavascriptObjectRepository.Register("EvtaNiaAPI", new Shared.EvtaNiaAPI(), true, BindingOptions.DefaultBinder);

            if (!Browser.JavascriptObjectRepository.IsBound("EvtaNiaAPI"))
                DI.Instance.Log.Warn("EvtaNiaAPI object is not registered.");
            else
                DI.Instance.Log.Info("EvtaNiaAPI has been successfully registered.");

            // Its two events drive the toolbar downloads: one adds a waiting item, the other
            // updates it.
            BrowserDownloadHandler downloadHandler = new BrowserDownloadHandler();
            downloadHandler.BeforeDownload += DownloadHandler_BeforeDownload;
            downloadHandler.DownloadUpdated += DownloadHandler_DownloadUpdated;

            Browser.DownloadHandler = downloadHandler;
            Browser.DialogHandler = new BrowserDialogHandler();
            Browser.LifeSpanHandler = new BrowserLifeSpanHandler();
            Browser.LoadingStateChanged += Browser_LoadingStateChanged;
            Browser.IsBrowserInitializedChanged += Browser_IsBrowserInitializedChanged;
            Browser.LoadError += Browser_LoadError;
            Browser.AddressChanged += Browser_AddressChanged;
            Browser.ConsoleMessage += Browser_ConsoleMessage;
        }

        private void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            var log = string.Format("Console: {0} at {1} :{2}", e.Message, e.Source, e.Line);
            // Only error and fatal messages are logged; warnings, info and any other level are
            // dropped.
            switch (e.Level)
            {
                case LogSeverity.Error:
                case LogSeverity.Fatal:
                    DI.Instance.Log.Error(log);
                    break;
                case LogSeverity.Warning:
                    break;
                case LogSeverity.Info:
                    break;
            }
        }

        private void Browser_AddressChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Mirrors the browser's address into the shared browser state; a null address stays
            // null.
            DI.Instance.Browser.Address = e.NewValue?.ToString();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!OperatingSystemHelper.IsSupported())
            {
                // Shows the warning when no suppression date is stored or today is past it;
                // choosing Remember sets the date one month ahead, so the warning stays hidden
                // through that day and returns the day after.
                if (!SettingsManager.Instance.OperatingSystemWarning.HasValue ||
                    DateTime.Today > SettingsManager.Instance.OperatingSystemWarning)
                {
                    DI.Instance.Navigation.ShowWarningDialog(new WarningDialogStorage()
                    {
                        Warnings = new()
                        {
                            new WarningModel()
                            {
                                Message = UI.Warning_OSNotSupported,
                                IsCritical = false
                            }
                        },
                        CanRemember = true
                    }, (storage) =>
                    {
                        if (storage.Remember)
                            SettingsManager.Instance.OperatingSystemWarning = DateTime.Today.AddMonths(1);
                    });
                }
            }
        }

        private void Browser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
        }

        private void Browser_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void Browser_LoadError(object sender, LoadErrorEventArgs e)
        {
            // Aborted loads show no message; every other error code shows the same page-not-found
            // box.
            if (e.ErrorCode != CefErrorCode.Aborted)
            {
                // Posted to the window's dispatcher because the browser raises this event off the
                // WPF UI thread.
                Dispatcher.BeginInvoke(() =>
                {
                    MessageBox.Show(UI.Browser_PageNotFound, UI.App_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        private void DownloadHandler_BeforeDownload(object sender, DownloadItem e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Sends a Waiting item with no path; Download forwards it to the button's command,
                // and Open shows the popup.
                ToolbarDownloadButton.Download(new DownloadItemModel()
                {
                    Id = e.Id,
                    Title = e.SuggestedFileName,
                    Percent = e.PercentComplete,
                    Status = DownloadItemStatus.Waiting,
                    FullPath = null
                });
                ToolbarDownloadButton.Open();
            });
        }

        private async void DownloadHandler_DownloadUpdated(object sender, DownloadItem e)
        {
            // Later checks win: a download reporting both complete and cancelled ends up
            // Cancelled, and one with no flag set stays Waiting.
            DownloadItemStatus status = DownloadItemStatus.Waiting;

            if (e.IsInProgress)
                status = DownloadItemStatus.Running;
            if (e.IsComplete)
                status = DownloadItemStatus.Completed;
            if (e.IsCancelled)
                status = DownloadItemStatus.Cancelled;

            var downloadItem = new DownloadItemModel()
            {
                Id = e.Id,
                Status = status
            };

            // Running items carry only the percent and completed ones only title and path; other
            // statuses send just Id and status.
            switch (status)
            {
                case DownloadItemStatus.Running:
                    downloadItem.Percent = e.PercentComplete;
                    break;
                case DownloadItemStatus.Completed:
                    downloadItem.Title = Path.GetFileName(e.FullPath);
                    downloadItem.FullPath = e.FullPath;
                    break;
            }

            // Awaited so the toolbar has applied the update before signing and upload start.
            await Dispatcher.BeginInvoke(() =>
            {
                ToolbarDownloadButton.Download(downloadItem);
                if (downloadItem.Status == DownloadItemStatus.Completed || downloadItem.Status == DownloadItemStatus.Cancelled)
                    ToolbarDownloadButton.Open();
            });

            if (e.IsComplete)
            {
                // A null request means the downloaded file is not one expected for signing, so it
                // is only logged.
                var request = DI.Instance.Sign.GetFOLRequest(e.SuggestedFileName);
                if (request != null)
                {
                    try
                    {
                        byte[] data = DI.Instance.Sign.ProcessSign(request, e.FullPath);
                        if (data != null && data.Length > 0)
                        {
                            // The upload name joins the request's two ids with a vertical bar,
                            // e.g. ids 12 and 7 give "12|7".
                            string fileName = string.Format("{0}|{1}", request.ZadId, request.UserId);
                            var success = await DI.Instance.Web.PostRequestFileAsync(data, fileName);
                            // A false upload result shows an error box, while exceptions from
                            // signing or upload are only logged.
                            if (!success)
                            {
                                MessageBox.Show(UI.WebService_InternalError, UI.App_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DI.Instance.Log.Error(this, ex);
                    }
                }
                else
                    DI.Instance.Log.Warn(UI.Log_ExternalFileDownloaded);
            }
        }

        #region Private methods
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Runs synchronously on the application dispatcher so the browser calls happen on the
            // UI thread.
            Application.Current.Dispatcher.Invoke(delegate
            {
                switch (e.Key)
                {
                    case Key.F12:
                        Browser.ShowDevTools();
                        break;
                    case Key.F5:
                        Browser.Reload();
                        break;
                }
            });
        }
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            Browser.Reload();
        }
        private void AddressTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Browser.Focus();
            }
        }

        #endregion

        /// <summary>
        /// Navigates the hosted browser to the given URL.
        /// </summary>
        public void LoadUrl(string url)
        {
            Browser.Load(url);
        }

    }
}
