/*
 * Exposes the operations the desktop app offers through public methods that take loosely typed
 * object arguments and return plain values or anonymous objects. These operations are reading the
 * compressed log, printing a base64 image, queuing a document for signing, and saving or recalling
 * per-host login credentials. Each user-facing step is marshalled onto the WPF dispatcher with
 * Invoke, so the calling thread blocks until the dialog or print finishes and the result comes
 * back synchronously. The printer, print-dialog choice and stored domains come from the
 * SettingsManager singleton. Logging, signing, navigation and encryption go through DI.Instance.
 */
using EvtaNia.Storage;
using CefSharp;
using EvtaNia.Models;
using EvtaNia.Shared;
using EvtaNia.Shared.Helpers;
using EvtaNia.Shared.Settings;
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace EvtaNia.Shared
{
    public class EvtaNiaAPI
    {
        private static byte[] entropy = System.Text.Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");

        public string Version() => SettingsManager.Instance.Version;
        public bool IsPrinterSet => SettingsManager.Instance.DefaultPrinter != null;
        public bool IsCertificateSet => !string.IsNullOrEmpty(SettingsManager.Instance.SignCertificate);

        /// <summary>
        /// Asks the user for consent on the UI thread and returns the compressed log only on Yes;
        /// otherwise it returns null.
        /// </summary>
        public object GetBrowserLog()
        {
            object response = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageBoxResult result = MessageBox.Show(EvtaNia.Resources.UI.API_Log_Confirm, EvtaNia.Resources.UI.App_Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                    response = DI.Instance.Log.GetCompressed();
            });
            return response;
        }

        /// <summary>
        /// Only the base64 path prints, so a null item or isBase64 false returns false untouched.
        /// Otherwise the result is what PrinterHelper.Print reports, or false when the user cancels
        /// the dialog.
        /// </summary>
        public bool PrintImg(object item, bool isBase64)
        {
            DI.Instance.Log.Info($"PrintImg(<item>,{isBase64})");
            if (item != null)
            {
                if (isBase64)
                {
                    var itemString = item.ToString();
                    return Application.Current.Dispatcher.Invoke(() =>
                    {
                        DI.Instance.Log.Info("Creating print dialog...");
                        var dialog = new PrintDialog { PageRangeSelection = PageRangeSelection.CurrentPage, UserPageRangeEnabled = false };
                        var printer = SettingsManager.Instance.DefaultPrinter;
                        if (printer != null)
                        {
                            DI.Instance.Log.Info($"Setting default printer \"{printer.Name}\"...");
                            // A null ServerName means a local printer, so the local print server
                            // is used; otherwise the queue is opened on the named server.
                            var server = (printer.ServerName == null) ? new System.Printing.PrintServer() : new System.Printing.PrintServer(printer.ServerName);
                            dialog.PrintQueue = new System.Printing.PrintQueue(server, printer.Name);
                            dialog.PrintQueue.Commit();
                        }
                        // With the dialog turned off, printing goes straight to the queue set
                        // above, or to the dialog's own default queue when no printer was
                        // configured.
                        if (SettingsManager.Instance.UsePrintDialog)
                        {
                            DI.Instance.Log.Info("Displaying print dialog...");
                            if (dialog.ShowDialog() != true)
                            {
                                DI.Instance.Log.Info($"Print dialog closed.");
                                return false;
                            }
                        }
                        DI.Instance.Log.Info("Printing image...");
                        // 22 is the length of the PNG data-URL prefix. For
                        // "data:image/png;base64,AAAA", decoding starts at index 22 and covers the
                        // 4 remaining characters, while a string without that prefix is decoded
                        // whole.
                        var prefix = itemString.StartsWith("data:image/png;base64,") ? 22 : 0;
                        var data = Convert.FromBase64CharArray(itemString.ToCharArray(), prefix, itemString.Length - prefix);
                        using (var ms = new MemoryStream(data))
                            return PrinterHelper.Print(dialog, new System.Drawing.Bitmap(ms));
                    });
                }
            }
            return false;
        }

        /// <summary>
        /// Only zadId, userId and fileName are used. Both ids must parse as integers or nothing is
        /// queued and false is returned. True means the request was handed to the signing service,
        /// not that signing succeeded.
        /// </summary>
        public bool AddZadToSignProcess(object zadId, object userId, object certThumbprint, object password, object fileName, object[] certificate)
        {
            if (zadId != null && int.TryParse(zadId.ToString(), out int parsedZadId) && int.TryParse(userId?.ToString(), out int parsedUserId))
            {
                DI.Instance.Sign.AddFOLRequest(new FOLRequestModel { FileName = fileName.ToString(), ZadId = parsedZadId, UserId = parsedUserId });
                return true;
            }
            return false;
        }

        public void StoreCredentials(string url, string userName, string password)
        {
            if (string.IsNullOrEmpty(url))
                return;
            if (string.IsNullOrEmpty(userName))
                return;
            if (string.IsNullOrEmpty(password))
                return;
            // Credentials are keyed by host, so every path on one host shares one stored-domain
            // record; a url that Uri cannot parse throws here.
            var host = new Uri(url).Host;
            var storedDomain = SettingsManager.Instance.GetStoredDomain(host);
            if (storedDomain != null && storedDomain.DoNotStore)
                return;
            // An existing entry with the same user name suppresses the save prompt; the password
            // is not compared.
            if (storedDomain?.Credentials?.Count(c => c.UserName == userName) > 0)
                return;
            // The password is turned into a secure string and encrypted before it is handed to the
            // save dialog along with the url and user name.
            Application.Current.Dispatcher.Invoke(() => DI.Instance.Navigation.ShowCredentialsSaveDialog(new CredentialsSaveStorage
            {
                Url = url,
                UserName = userName,
                Password = DI.Instance.Security.EncryptString(password.SecureString(true))
            }));
        }

        public object GetStoredCredentials(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;
            var host = new Uri(url)?.Host;
            var storedDomain = SettingsManager.Instance.GetStoredDomain(host);
            // Nothing is returned for an unknown host, a host marked DoNotStore, or a host with no
            // saved credentials.
            if (storedDomain != null && !storedDomain.DoNotStore && (storedDomain.Credentials?.Count > 0))
            {
                StoredDomainCredentialModel credential = null;
                // With several accounts the user picks one through a dialog shown on the UI
                // thread. Only its callback sets credential, so if the callback has not run by the
                // time Invoke returns, null is returned.
                if (storedDomain.Credentials.Count > 1)
                    Application.Current.Dispatcher.Invoke(() => DI.Instance.Navigation.ShowCredentialsSelectDialog(new CredentialsSelectStorage { Url = url, }, (a) => credential = a.Credential));
                else
                    credential = storedDomain.Credentials[0];
                if (credential != null)
                    return new { UserName = credential.UserName, Password = DI.Instance.Security.DecryptString(credential.Password).UnsecureString() };
            }
            return null;
        }

        /// <summary>
        /// Converts element by element with Convert.ToByte, so each value must fit 0 to 255 or an
        /// OverflowException is thrown.
        /// </summary>
        private byte[] ObjectToByteArray(object[] obj)
        {
            var result = new byte[obj.Length];
            for (int i = 0; i < obj.Length; i++)
                result[i] = Convert.ToByte(obj[i]);
            return result;
        }
    }
}
