using CefSharp;

namespace EvtaNia.Shared.Handlers
{
    /// <summary>
    /// Keeps all navigation in one browser: popups are never created, and each popup target loads
    /// in the current main frame.
    /// </summary>
    public class BrowserLifeSpanHandler : ILifeSpanHandler
    {
        public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser) => true;

        public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        /// <summary>
        /// <see href="https://stackoverflow.com/q/35149372"/>
        /// </summary>
        /// <param name="chromiumWebBrowser"></param>
        /// <param name="browser"></param>
        /// <param name="frame"></param>
        /// <param name="targetUrl"></param>
        /// <param name="targetFrameName"></param>
        /// <param name="targetDisposition"></param>
        /// <param name="userGesture"></param>
        /// <param name="popupFeatures"></param>
        /// <param name="windowInfo"></param>
        /// <param name="browserSettings"></param>
        /// <param name="noJavascriptAccess"></param>
        /// <param name="newBrowser"></param>
        /// <returns></returns>
        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition,
            bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // NOTE: This function will be called on the browser process UI thread so it's safe to access the Browser property.
            // By default, any popups (including those initiated using the window.open explicitly) will result into a new popups being spawned.
            // To change this behaviour and navigate the current instance of the browser instead of a new popup window,
            // you need to implement the IRequestHandler.OnBeforeBrowse or ILifeSpanHandler.OnBeforePopup callback,
            // cancel the default processing (return True) and navigate manually using the Browser.MainFrame.LoadUrl
            // https://github.com/cefsharp/CefSharp.MinimalExample/issues/119

            browser.MainFrame.LoadUrl(targetUrl);

            // Return true to prevent a new popup or false to allow it if you are handling it yourself!
            newBrowser = null;
            // Every target disposition, including new tab or new window, replaces the current
            // page, because newBrowser is null and the popup is cancelled.
            return true;
        }
    }
}
