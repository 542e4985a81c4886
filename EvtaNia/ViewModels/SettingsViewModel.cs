/*
 * Backs the settings dialog. General options are copied from SettingsManager into a local
 * SettingsModel and written back only when Accept goes ahead. Bookmarks and per-host credentials
 * are written to SettingsManager right after each add, edit, delete or move. Bookmark and
 * credential edits go through dialogs shown by DI.Instance.Navigation, and changes are applied in
 * their confirm callbacks. Credentials belong to the host of the chosen bookmark, and their
 * passwords are held encrypted and decrypted only while being edited. A language change needs a
 * restart, which Accept asks the user to confirm.
 */
using EvtaNia.Models;
using EvtaNia.Resources;
using EvtaNia.Shared;
using EvtaNia.Shared.Helpers;
using EvtaNia.Shared.Settings;
using EvtaNia.ViewModels.Commands;
using EvtaNia.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace EvtaNia.ViewModels
{
	public class SettingsViewModel : DialogViewModel
	{
		#region Properties
		public PrinterModel DefaultPrinter
		{
			get { return _settings.DefaultPrinter; }
			set
			{
				if (value != _settings.DefaultPrinter)
				{
					_settings.DefaultPrinter = value;
					OnPropertyChanged(nameof(DefaultPrinter));
				}
			}
		}

		public bool UsePrintDialog
		{
			get { return _settings.UsePrintDialog; }
			set
			{
				_settings.UsePrintDialog = value;
				OnPropertyChanged(nameof(UsePrintDialog));
			}
		}

		public LanguageModel Language
		{
			get { return _settings.Language; }
			set
			{
				if (value != _settings.Language)
				{
					_settings.Language = value;
					OnPropertyChanged(nameof(Language));
				}
			}
		}

		/// <summary>
		/// The setter rebuilds SignCertificateInfo from the new value. It shows certificate details
		/// when DI.Instance.Sign finds the certificate, the raw value plus an error when it does
		/// not, and an empty string for null or empty. Errors are cleared first so an earlier
		/// not-found error does not stay.
		/// </summary>
		public string SignCertificate
		{
			get { return _settings.SignCertificate; }
			set
			{
				if (value != _settings.SignCertificate)
				{
					_settings.SignCertificate = value;
					OnPropertyChanged(nameof(SignCertificate));
					ClearErrors(nameof(SignCertificateInfo));
					if (!string.IsNullOrEmpty(_settings.SignCertificate))
					{
						var cert = DI.Instance.Sign.FindCertificate(_settings.SignCertificate);
						if (cert != null)
						{
							SignCertificateInfo = DI.Instance.Sign.GetCertificateInfo(_settings.SignCertificate);
						}
						else
						{
							SignCertificateInfo = _settings.SignCertificate;
							AddError(UI.SettingsView_CertificateNotFound, nameof(SignCertificateInfo));
						}
					}
					else
						SignCertificateInfo = string.Empty;
				}
			}
		}
		string _signCertificateInfo = string.Empty;
		public string SignCertificateInfo
		{
			get { return _signCertificateInfo; }
			set
			{
				_signCertificateInfo = value;
				OnPropertyChanged(nameof(SignCertificateInfo));
			}
		}

		public string DownloadFolder
		{
			get { return _settings.DownloadFolder; }
			set
			{
				if (value != _settings.DownloadFolder)
				{
					_settings.DownloadFolder = value;
					OnPropertyChanged(nameof(DownloadFolder));
				}
			}
		}

		#region Options for view
		public List<PrinterModel> Printers { get; set; }
		public List<LanguageModel> Languages { get; set; } = LocalizationHelper.Languages;
        #endregion

        #region Bookmarks
        ObservableCollection<BookmarkModel> _bookmarks;
		public ObservableCollection<BookmarkModel> Bookmarks
		{
			get { return _bookmarks; }
			set
			{
				_bookmarks = value;
				OnPropertyChanged(nameof(Bookmarks));
			}
		}

		/// <summary>
		/// Starts at -1, meaning no selection.
		/// </summary>
		int _bookmarksSelectedIndex = -1;
		public int BookmarksSelectedIndex
		{
			get { return _bookmarksSelectedIndex; }
			set
			{
				_bookmarksSelectedIndex = value;
				OnPropertyChanged(nameof(BookmarksSelectedIndex));
			}
		}
        #endregion

        #region Credentials
		BookmarkModel _credentialsBookmark;
        /// <summary>
        /// Choosing a bookmark reloads Credentials and CredentialsDoNotStore for that bookmark's
        /// host.
        /// </summary>
        public BookmarkModel CredentialsBookmark
        {
            get { return _credentialsBookmark; }
			set
			{
                _credentialsBookmark = value;
				LoadCredentials();
				OnPropertyChanged(nameof(CredentialsBookmark));
			}
        }

        bool _credentialsDoNotStore;
        /// <summary>
        /// Every set writes the current host's entry through SaveCredentials, including the set
        /// made while LoadCredentials fills the value in.
        /// </summary>
        public bool CredentialsDoNotStore
        {
            get { return _credentialsDoNotStore; }
            set
            {
                _credentialsDoNotStore = value;
                SaveCredentials();
                OnPropertyChanged(nameof(CredentialsDoNotStore));
            }
        }

        ObservableCollection<StoredDomainCredentialModel> _credentials;
		public ObservableCollection<StoredDomainCredentialModel> Credentials
		{
			get { return _credentials; }
			set
			{
				_credentials = value;
				OnPropertyChanged(nameof(Credentials));
			}
		}

        int _credentialsSelectedIndex = -1;
        public int CredentialsSelectedIndex
        {
            get { return _credentialsSelectedIndex; }
            set
            {
                _credentialsSelectedIndex = value;
                OnPropertyChanged(nameof(CredentialsSelectedIndex));
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Holds the general options being edited; SaveGeneral copies them to SettingsManager.
        /// </summary>
        SettingsModel _settings = new SettingsModel();
        string _originalLanguageCode;

        /// <summary>
        /// _originalLanguageCode is captured after LoadGeneral, so a restart is needed only when
        /// the chosen language differs from the one loaded.
        /// </summary>
        private bool RestartRequired => _originalLanguageCode != Language.Code;

		public SettingsViewModel()
		{
			// Order matters: LoadCredentialsBookmark reads Bookmarks, so LoadBookmarks must run
			// first, and the language code is read only once LoadGeneral has set Language.
			LoadGeneral();
			LoadBookmarks();
			LoadCredentialsBookmark();
			// The CredentialsBookmark setter has already run LoadCredentials; this call repeats
			// it.
			LoadCredentials();
			_originalLanguageCode = Language.Code;

			ChooseSignCertCommand = new DelegateCommand(ChooseSignCert);
			DeleteSignCertCommand = new DelegateCommand(DeleteSignCert);
			ChooseDownloadFolderCommand = new DelegateCommand(ChooseDownloadFolder);
			AddBookmarkCommand = new DelegateCommand(AddBookmark);
			EditBookmarkCommand = new DelegateCommand<int>(EditBookmark, CanEditBookmark);
			DeleteBookmarkCommand = new DelegateCommand<int>(DeleteBookmark, CanDeleteBookmark);
			MoveUpBookmarkCommand = new DelegateCommand<int>(MoveUpBookmark, CanMoveUpBookmark);
			MoveDownBookmarkCommand = new DelegateCommand<int>(MoveDownBookmark, CanMoveDownBookmark);
			SetDefaultBookmarkCommand = new DelegateCommand<BookmarkModel>(SetDefaultBookmark, CanSetDefaultBookmark);
			AddCredentialCommand = new DelegateCommand(AddCredential);
			EditCredentialCommand = new DelegateCommand<int>(EditCredential, CanEditCredential);
			DeleteCredentialCommand = new DelegateCommand<int>(DeleteCredential, CanDeleteCredential);
		}

		#region General functions
		void LoadGeneral()
		{
			Printers = PrinterHelper.GetPrinters();
			// Null when the stored name matches none of the printers returned by PrinterHelper.
			DefaultPrinter = Printers.FirstOrDefault(p => p.Name == SettingsManager.Instance.DefaultPrinterName);
			UsePrintDialog = SettingsManager.Instance.UsePrintDialog;
			SignCertificate = SettingsManager.Instance.SignCertificate;
			DownloadFolder = SettingsManager.Instance.DownloadFolder;
			// A stored code that is not in Languages falls back to the first, automatic, language.
			Language = Languages.FirstOrDefault(l => l.Code == SettingsManager.Instance.LanguageCode) ?? Languages.FirstOrDefault();
		}

		/// <summary>
		/// Called only from Accept; it also switches the UI language through LocalizationHelper.
		/// </summary>
		void SaveGeneral()
		{
			SettingsManager.Instance.DefaultPrinter = DefaultPrinter;
			SettingsManager.Instance.UsePrintDialog = UsePrintDialog;
			SettingsManager.Instance.SignCertificate = SignCertificate;
			SettingsManager.Instance.DownloadFolder = DownloadFolder;
			SettingsManager.Instance.LanguageCode = Language.Code;
			LocalizationHelper.SetLanguage(Language.Code);
		}
		#endregion

		#region Bookmark functions
		void LoadBookmarks()
		{
			// Assigning a new collection goes through the Bookmarks setter, which raises
			// PropertyChanged so bindings pick up the new instance.
			Bookmarks = new ObservableCollection<BookmarkModel>(SettingsManager.Instance.GetBookmarks());
		}

		void SaveBookmarks()
		{
			SettingsManager.Instance.SetBookmarks(Bookmarks.ToList());
		}
		#endregion

		#region Credential functions
		void LoadCredentialsBookmark()
		{
			// Prefers the default bookmark, else the first one; this is null when there are no
			// bookmarks, and LoadCredentials then shows an empty list.
			CredentialsBookmark = Bookmarks.FirstOrDefault(b => b.IsDefault) ?? Bookmarks.FirstOrDefault();
		}
		void LoadCredentials()
		{
			// IsValid is set by BookmarkViewModel.Validate. Requiring it keeps a malformed URL
			// away from new Uri, which throws on one.
			if (CredentialsBookmark != null && CredentialsBookmark.IsValid)
			{
				var host = new Uri(CredentialsBookmark.Url).Host;
				var domain = SettingsManager.Instance.GetStoredDomain(host);
				if (domain != null)
				{
					// Credentials is assigned before CredentialsDoNotStore because that setter
					// saves, and the save must see the list just loaded, not the previous
					// bookmark's list.
					Credentials = domain.Credentials != null ? new ObservableCollection<StoredDomainCredentialModel>(domain.Credentials) : new ObservableCollection<StoredDomainCredentialModel>();
					CredentialsDoNotStore = domain.DoNotStore;
					return;
				}
			}
			Credentials = new ObservableCollection<StoredDomainCredentialModel>();
			CredentialsDoNotStore = false;
		}
		void SaveCredentials()
		{
			if (CredentialsBookmark != null && CredentialsBookmark.IsValid)
			{
				var host = new Uri(CredentialsBookmark.Url).Host;
				// Reuses the stored entry for the host or starts a new one, then overwrites its
				// URL, flag and list.
				var domain = SettingsManager.Instance.GetStoredDomain(host) ?? new StoredDomainModel();
				domain.Url = host;
				domain.DoNotStore = CredentialsDoNotStore;
				domain.Credentials = Credentials?.ToList();
				SettingsManager.Instance.SetStoredDomain(domain);
			}
		}
		#endregion

		#region Commands
		public DelegateCommand ChooseSignCertCommand { get; set; }
		public DelegateCommand DeleteSignCertCommand { get; set; }
		public DelegateCommand ChooseDownloadFolderCommand { get; set; }
		public DelegateCommand AddBookmarkCommand { get; set; }
		public DelegateCommand<int> EditBookmarkCommand { get; set; }
		public DelegateCommand<int> DeleteBookmarkCommand { get; set; }
		public DelegateCommand<int> MoveUpBookmarkCommand { get; set; }
		public DelegateCommand<int> MoveDownBookmarkCommand { get; set; }
		public DelegateCommand<BookmarkModel> SetDefaultBookmarkCommand { get; set; }
		public DelegateCommand AddCredentialCommand { get; set; }
		public DelegateCommand<int> EditCredentialCommand { get; set; }
		public DelegateCommand<int> DeleteCredentialCommand { get; set; }
		#endregion

		protected override void Accept()
		{
			// Answering No returns before SaveGeneral and base.Accept, so no general option is
			// written.
			if (RestartRequired)
			{
				System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(UI.SettingsView_RestartRequired, UI.App_Title, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning);
				if (result == System.Windows.Forms.DialogResult.No)
					return;

				// Need to save this immediately because all of the settings are going to be lost.
				SaveGeneral();
				App.Restart();
			}
			else
			{
				SaveGeneral();
			}
			base.Accept();
		}

		protected override bool CanAccept()
		{
			return true;
		}

		void ChooseSignCert()
		{
			System.Security.Cryptography.X509Certificates.X509Certificate2 cert = DI.Instance.Sign.ChooseCertificate();
			if (cert != null)
			{
				// The serial number is what gets stored. The SignCertificate setter looks it up
				// again, and the next line then sets the info from the chosen certificate itself.
				SignCertificate = cert.SerialNumber;
				SignCertificateInfo = DI.Instance.Sign.GetCertificateInfo(cert);
			}
		}

		void DeleteSignCert()
		{
			// When a certificate was set, the setter empties the info for null; the next line then
			// sets it to null.
			SignCertificate = null;
			SignCertificateInfo = null;
		}

		void ChooseDownloadFolder()
		{
			using (var browse = new System.Windows.Forms.FolderBrowserDialog())
			{
				var result = browse.ShowDialog();
				if (result == System.Windows.Forms.DialogResult.OK)
					DownloadFolder = browse.SelectedPath;
			}
		}

		void AddBookmark()
		{
			// The callback runs only on confirmation. The new bookmark is appended, selected and
			// saved at once, not on Accept.
			DI.Instance.Navigation.ShowBookmarkDialog(new BookmarkModel(), (b) =>
			{
				Bookmarks.Add(b);
				BookmarksSelectedIndex = Bookmarks.Count - 1;
				SaveBookmarks();
			}, null);
		}

		void EditBookmark(int index)
		{
			// A clone goes to the dialog, so cancelling leaves the listed bookmark untouched;
			// confirmation replaces the item at the same index.
			DI.Instance.Navigation.ShowBookmarkDialog(Bookmarks[index].Clone(), (b) =>
			{
				Bookmarks[index] = b;
				BookmarksSelectedIndex = index;
				SaveBookmarks();
			}, null);
		}

		bool CanEditBookmark(int index)
		{
			return index >= 0;
		}

		void DeleteBookmark(int index)
		{
            var bookmark = Bookmarks[index];
			Bookmarks.RemoveAt(index);
            // If the deleted bookmark was the one whose credentials are shown, another one is
            // picked, and this reloads the credentials.
            if (CredentialsBookmark == bookmark)
                LoadCredentialsBookmark();
			// Keeps the position when it can. Deleting index 2 of 3 leaves 2 items, so index 1 is
			// selected; deleting the only item gives -1.
			BookmarksSelectedIndex = index < Bookmarks.Count ? index : Bookmarks.Count - 1;
			SaveBookmarks();
		}

		bool CanDeleteBookmark(int index)
		{
			return index >= 0;
		}

		void MoveUpBookmark(int index)
		{
			// Repeats the CanMoveUpBookmark check, so a call for the top item does nothing.
			if (index <= 0) return;
			Bookmarks.Move(index, index - 1);
			SaveBookmarks();
		}

		bool CanMoveUpBookmark(int index)
		{
			return index > 0;
		}

		void MoveDownBookmark(int index)
		{
			// Repeats the CanMoveDownBookmark check, so a call for the last item does nothing.
			if (index >= Bookmarks.Count - 1) return;
			Bookmarks.Move(index, index + 1);
			SaveBookmarks();
		}

		bool CanMoveDownBookmark(int index)
		{
			return index >= 0 && index < Bookmarks.Count - 1;
		}

		void SetDefaultBookmark(BookmarkModel bookmark)
		{
			SettingsManager.Instance.DefaultBookmark = bookmark;
			// Reloads the list from SettingsManager so the items reflect the default as it is now
			// stored.
			LoadBookmarks();
		}

		bool CanSetDefaultBookmark(BookmarkModel bookmark)
		{
			// Disables the command for the bookmark that is already default.
			return bookmark != null && !bookmark.IsDefault;
		}

		void AddCredential()
		{
			DI.Instance.Navigation.ShowCredentialDialog(new CredentialModel(), (c) =>
			{
				// The dialog works on plain text, but only the encrypted password is kept in the
				// list and saved.
				Credentials.Add(new StoredDomainCredentialModel() { UserName = c.UserName, Password = DI.Instance.Security.EncryptString(c.Password) });
				CredentialsSelectedIndex = Credentials.Count - 1;
				SaveCredentials();
			}, null);
		}

		void EditCredential(int index)
		{
			// The stored entry is cloned and its password decrypted for the dialog, so cancelling
			// changes nothing. On confirmation the clone is re-encrypted and replaces the item at
			// the same index.
			var original = Credentials[index].Clone();
			var clone = new CredentialModel() { UserName = original.UserName, Password = DI.Instance.Security.DecryptString(original.Password) };
			DI.Instance.Navigation.ShowCredentialDialog(clone, (c) =>
			{
				original.UserName = c.UserName;
				original.Password = DI.Instance.Security.EncryptString(c.Password);
				Credentials[index] = original;
				CredentialsSelectedIndex = index;
				SaveCredentials();
			}, null);
		}

		bool CanEditCredential(int index)
		{
			return index >= 0;
		}

		void DeleteCredential(int index)
		{
			Credentials.RemoveAt(index);
			// Same selection rule as DeleteBookmark: stay at the index if it still exists, else
			// take the new last item, or -1 when the list is empty.
			CredentialsSelectedIndex = index < Credentials.Count ? index : Credentials.Count - 1;
			SaveCredentials();
		}

		bool CanDeleteCredential(int index)
		{
			return index >= 0;
		}
	}
}
