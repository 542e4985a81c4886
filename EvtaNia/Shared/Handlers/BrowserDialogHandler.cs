using CefSharp;
using EvtaNia.Shared.Settings;
using System.Collections.Generic;
using System.IO;

namespace EvtaNia.Shared.Handlers
{
    /// <summary>
    /// Based on original <see href="https://github.com/cefsharp/CefSharp.MinimalExample/blob/master/CefSharp.MinimalExample.WinForms/DialogHandler.cs"/>.
    /// </summary>
    public class BrowserDialogHandler : IDialogHandler
    {
        #region Methods

        /// <summary>
        /// Only called for file input boxes and write to property desired file without saving as dialog.
        /// </summary>
        /// <param name="chromiumWebBrowser"></param>
        /// <param name="browser"></param>
        /// <param name="mode"></param>
        /// <param name="title"></param>
        /// <param name="defaultFilePath"></param>
        /// <param name="acceptFilters"></param>
        /// <param name="acceptExtensions"></param>
        /// <param name="acceptDescriptions"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public bool OnFileDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFileDialogMode mode, string title, string defaultFilePath,
            IReadOnlyCollection<string> acceptFilters, IReadOnlyCollection<string> acceptExtensions, IReadOnlyCollection<string> acceptDescriptions, IFileDialogCallback callback)
        {
            // Get download folder.
            var folder = SettingsManager.Instance.DownloadFolder;

            // Proceed if folder is not invalid.
            if (!string.IsNullOrEmpty(folder))
            {
                // Holds exactly one path, because a single file is accepted without showing any
                // dialog.
                var paths = new List<string>();

                // Add file to paths.
                var fileName = Path.Combine(folder, defaultFilePath);

                // Increment filename if file already exists on path.
                if (File.Exists(fileName))
                {
                    // If defaultFilePath is rooted, Path.Combine ignores folder. A suffixed name
                    // is still built in folder, because only the name and extension are kept.
                    var name = Path.GetFileNameWithoutExtension(fileName);
                    var extension = Path.GetExtension(fileName);

                    // Worked example: if report.pdf exists, report_1.pdf is tried, then
                    // report_2.pdf, until the first free name is found.
                    var count = 1;
                    var path = string.Empty;
                    do
                    {
                        path = Path.Combine(folder, string.Format("{0}_{1}{2}", name, count, extension));
                        count++;
                    } while (File.Exists(path));

                    // Only the first free numbered path replaces the original name.
                    fileName = path;
                }

                // Add file to paths.
                paths.Add(fileName);

                // Proceed.
                callback.Continue(paths);

                // Returning true tells CefSharp the dialog is handled, so no file dialog appears.
                // An empty DownloadFolder returns false and leaves the default dialog.
                return true;
            }
            else
                return false;
        }

        #endregion Methods
    }
}
