/*
 * Holds all application settings behind one lazily created singleton and translates them to and
 * from the strings a settings provider stores. Booleans are kept as "1" or "0", the printer as its
 * name, bookmarks as "Name|Url" pairs joined by ";", and the OS warning as a date string. The
 * singleton is backed by the database provider. On first access, if the database does not yet hold
 * USEDB as "1", the old config-file values are copied into it.
 */
using EvtaNia.Models;
using EvtaNia.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace EvtaNia.Shared.Settings
{
    public class SettingsManager
    {
        #region Key consts
        /// <summary>
        /// These stored key names differ from the property names in places and are what existing
        /// data is saved under, so changing one makes older values unreadable.
        /// </summary>
        private const string IsRestartingKey = "IsRestarting";
        private const string UseDbKey = "USEDB";
        private const string UsePrintDialogKey = "UsePrintDialog";
        private const string DefaultPrinterKey = "SelectedPrinter";
        private const string LanguageKey = "Language";
        private const string SignCertificateKey = "CertificateSerial";
        private const string DownloadFolderKey = "SaveFolder";
        private const string BookmarksKey = "HomePages";
        private const string DefaultBookmarkKey = "LastSelectedHomePage";
        private const string OperatingSystemWarningKey = "DoNotWarnUnsupportedOSUntil";
        #endregion

        private static readonly object _locker = new object();
        private static SettingsManager _instance = null;
        private readonly ISettingsProvider _provider;

        /// <summary>
        /// Cached after the first read of the executing assembly's file version.
        /// </summary>
        private string _version;

        public string Version
        {
            get
            {
                if (string.IsNullOrEmpty(_version))
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
                    _version = fileVersionInfo.FileVersion;
                }
                return _version;
            }
        }

        public bool IsRestarting
        {
            // Only the exact string "1" reads as true; a missing key yields the empty default and
            // therefore false.
            get => _provider.GetSettings(IsRestartingKey) == "1";
            set => _provider.SetSettings(IsRestartingKey, (value) ? "1" : "0");
        }

        public bool UseDb
        {
            get => _provider.GetSettings(UseDbKey) == "1";
            set => _provider.SetSettings(UseDbKey, (value) ? "1" : "0");
        }

        public bool UsePrintDialog
        {
            // Defaults to "1", so the print dialog is shown until the user turns it off.
            get => _provider.GetSettings(UsePrintDialogKey, "1") == "1";
            set => _provider.SetSettings(UsePrintDialogKey, (value) ? "1" : "0");
        }

        public string DefaultPrinterName
        {
            get => _provider.GetSettings(DefaultPrinterKey);
            set => _provider.SetSettings(DefaultPrinterKey, value);
        }

        public PrinterModel DefaultPrinter
        {
            get
            {
                // If no printer was saved or the saved one is no longer installed, the printer
                // flagged as system default is used; the result is null when neither exists.
                var defaultPrinter = DefaultPrinterName ?? string.Empty;
                var printers = PrinterHelper.GetPrinters();
                var model = printers.FirstOrDefault(p => p.Name == defaultPrinter);
                if (model == null)
                {
                    model = printers.FirstOrDefault(p => p.IsDefault);
                }
                return model;
            }
            // Only the name is persisted; assigning null stores null.
            set => DefaultPrinterName = value?.Name;
        }

        public string LanguageCode
        {
            get => _provider.GetSettings(LanguageKey) ?? string.Empty;
            set => _provider.SetSettings(LanguageKey, value);
        }

        public string SignCertificate
        {
            get => _provider.GetSettings(SignCertificateKey);
            set => _provider.SetSettings(SignCertificateKey, value);
        }

        public string DownloadFolder
        {
            get => _provider.GetSettings(DownloadFolderKey);
            set => _provider.SetSettings(DownloadFolderKey, value);
        }

        /// <summary>
        /// Held only in memory and never written to the provider.
        /// </summary>
        public BookmarkModel CurrentBookmark { get; set; }

        public BookmarkModel DefaultBookmark
        {
            get
            {
                var homePage = _provider.GetSettings(DefaultBookmarkKey);
                if (!string.IsNullOrEmpty(homePage))
                {
                    // A value that does not split into exactly two parts, such as a name
                    // containing '|', reads back as null.
                    var homePageLine = homePage.Split('|');
                    if (homePageLine.Length == 2)
                    {
                        return new BookmarkModel
                        {
                            Name = homePageLine[0],
                            Url = homePageLine[1]
                        };
                    }
                }
                return null;
            }
            set
            {
                _provider.SetSettings(DefaultBookmarkKey, SerializeBookmark(value));
            }
        }

        public DateTime? OperatingSystemWarning
        {
            get
            {
                return (DateTime.TryParse(_provider.GetSettings(OperatingSystemWarningKey), out DateTime value)) ? value : (DateTime?)null;
            }
            // A null value is written as an empty string, which fails to parse and reads back as
            // null. Dates are formatted and parsed with the current culture.
            set => _provider.SetSettings(OperatingSystemWarningKey, value.ToString());
        }

        public static SettingsManager Instance
        {
            get
            {
                // Thread-Safe Singleton
                if (_instance == null)
                {
                    // Double-checked locking: the second null test stops two threads that both
                    // passed the first from each creating an instance.
                    lock (_locker)
                    {
                        // Migration runs only while USEDB is not "1" and works through its own
                        // pair of managers, not through this instance.
                        if (_instance == null)
                        {
                            // Set current settings provider
                            _instance = new SettingsManager(new SettingsDbProvider());
                            // If not using db, migrate from config file to db
                            if (!_instance.UseDb)
                                MigrateToDb();
                        }
                    }
                }
                return _instance;
            }
        }

        private SettingsManager(ISettingsProvider provider)
        {
            _provider = provider;
        }

        private string SerializeBookmark(BookmarkModel bookmark)
        {
            if (bookmark == null)
                return null;
            return $"{bookmark.Name}|{bookmark.Url}";
        }

        public List<BookmarkModel> GetBookmarks()
        {
            var bookmarks = _provider.GetSettings(BookmarksKey);
            var models = new List<BookmarkModel>();
            if (!string.IsNullOrEmpty(bookmarks))
            {
                // IsDefault is matched by name only, so several bookmarks sharing the default's
                // name are all flagged.
                var defaultBookmarkName = DefaultBookmark?.Name ?? string.Empty;
                var bookmarkArray = bookmarks.Split(';');
                foreach (var b in bookmarkArray)
                {
                    // Entries without exactly one '|' are dropped, while well-formed ones that
                    // fail validation are still returned with IsValid false. For "A|x;B;C|", A is
                    // kept but invalid because "x" is not an absolute URI, B is dropped, and C is
                    // kept but invalid because its URL is empty.
                    var items = b.Split('|');
                    if (items.Length == 2)
                    {
                        var isValid = ValidateBookmarkName(items[0]) && ValidateBookmarkUrl(items[1]);
                        models.Add(new BookmarkModel
                        {
                            Name = items[0],
                            Url = items[1],
                            IsDefault = items[0].Equals(defaultBookmarkName),
                            IsValid = isValid
                        });
                    }
                }
            }
            return models;
        }

        public void SetBookmarks(List<BookmarkModel> bookmarks)
        {
            var sb = new StringBuilder();
            // Each bookmark becomes "Name|Url;" and TrimEnd strips the trailing separators, so two
            // bookmarks give "A|x;B|y". A null list stores an empty string, and a null element
            // leaves an empty entry that GetBookmarks drops.
            bookmarks?.ForEach(b => sb.Append(SerializeBookmark(b) + ";"));
            var value = sb.ToString().TrimEnd(';');
            _provider.SetSettings(BookmarksKey, value);
        }

        public StoredDomainModel GetStoredDomain(string url)
        {
            return _provider.GetStoredDomain(url);
        }

        public void SetStoredDomain(StoredDomainModel storedDomain)
        {
            _provider.SetStoredDomain(storedDomain);
        }

        public bool ValidateBookmarkName(string name)
        {
            return !string.IsNullOrEmpty(name);
        }

        public bool ValidateBookmarkUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;
            try
            {
                // Only an absolute URI passes, since new Uri throws for relative or malformed
                // strings; any scheme is accepted.
                var uri = new Uri(url).Host;
                return true;
            }
            catch
            {
                // Nothing here.
            }
            return false;
        }

        private static void MigrateToDb()
        {
            // Both managers are created directly, bypassing Instance: the config-backed one reads
            // the old values and the database-backed one writes them.
            var fromManager = new SettingsManager(new SettingsConfigProvider());
            var toManager = new SettingsManager(new SettingsDbProvider());
            // Migrate
            toManager.UseDb = true;
            // The printer goes through DefaultPrinter, so the saved name is the resolved one and
            // falls back to the system default when the old printer is gone. IsRestarting,
            // UsePrintDialog and the OS warning date are not copied.
            toManager.DefaultPrinter = fromManager.DefaultPrinter;
            toManager.LanguageCode = fromManager.LanguageCode;
            toManager.SignCertificate = fromManager.SignCertificate;
            toManager.DownloadFolder = fromManager.DownloadFolder;
            toManager.DefaultBookmark = fromManager.DefaultBookmark;
            toManager.SetBookmarks(fromManager.GetBookmarks());
        }
    }
}
