/*
 * View model of the main window, holding the current URL, the bookmark list and selection, the
 * warning list and the download list. The constructor loads bookmarks, warnings and an empty
 * download list, then wires commands to private handlers. The selected bookmark lives in
 * SettingsManager.Instance rather than a field, and choosing one also sets Url. Download merges
 * progress reports into the list by Id and trims finished entries. ReloadBookmarks refreshes the
 * list after the settings dialog and uses two lock flags to keep the selection and Url.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using EvtaNia.Models;
using EvtaNia.Shared;
using EvtaNia.Shared.Helpers;
using EvtaNia.Shared.Settings;
using EvtaNia.Storage;
using EvtaNia.ViewModels.Commands;
using EvtaNia.Resources;

namespace EvtaNia.ViewModels
{
    /// <summary>
    ///     Главное окно
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        #region Private fields

        private string _url = string.Empty;
        private ObservableCollection<BookmarkModel> _bookmarks = null;
        private ObservableCollection<WarningModel> _warnings = null;
        private ObservableCollection<DownloadItemModel> _downloads = null;
        private bool _hasWarnings = false;
        private bool _hasDownloads = false;
        private bool _isDownloading = false;
        /// <summary>
        /// While set, the Url and CurrentBookmark setters drop assignments without storing or
        /// notifying. ReloadBookmarks uses them to swap the collection without losing the
        /// selection or the page on screen.
        /// </summary>
        private bool _lockUrl = false;
        /// <summary>
        /// Pairs with _lockUrl. While it is set, CurrentBookmark assignments are ignored entirely,
        /// including the write to SettingsManager.
        /// </summary>
        private bool _lockBookmark = false;

        /// <summary>
        /// Cap on finished (cancelled or completed) downloads kept in Downloads; running rows do
        /// not count toward it.
        /// </summary>
        public const int MaxDownloadedItems = 15;

        #endregion

        #region ViewModel properties

        /// <summary>
        ///     Текущий URL главного окна
        /// </summary>
        public string Url
        {
            get => _url;
            // There is no equality check, so assigning the same URL again still raises
            // PropertyChanged.
            set
            {
                if (!_lockUrl)
                {
                    _url = value;
                    OnPropertyChanged(nameof(Url));
                }
            }
        }

        /// <summary>
        ///     СПисок доступных закладок
        /// </summary>
        public ObservableCollection<BookmarkModel> Bookmarks
        {
            get => _bookmarks;
            set
            {
                _bookmarks = value;
                OnPropertyChanged(nameof(Bookmarks));
            }
        }

        /// <summary>
        ///     Список обнаруженных предупреждений
        /// </summary>
        public ObservableCollection<WarningModel> Warnings
        {
            get => _warnings;
            set
            {
                _warnings = value;
                OnPropertyChanged(nameof(Warnings));
            }
        }

        public ObservableCollection<DownloadItemModel> Downloads
        {
            get => _downloads;
            set
            {
                _downloads = value;
                OnPropertyChanged(nameof(Downloads));
            }
        }

        /// <summary>
        ///     Отображать ли предупреждения
        /// </summary>
        public bool HasWarning
        {
            get => _hasWarnings;
            set
            {
                // Notifies only on a real change, since the handler in LoadWarnings sets this
                // property on every collection change.
                if (_hasWarnings != value)
                {
                    _hasWarnings = value;
                    OnPropertyChanged(nameof(HasWarning));
                }
            }
        }

        public bool HasDownloads
        {
            get => _hasDownloads;
            set
            {
                if (_hasDownloads != value)
                {
                    _hasDownloads = value;
                    OnPropertyChanged(nameof(HasDownloads));
                }
            }
        }

        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (_isDownloading != value)
                {
                    _isDownloading = value;
                    OnPropertyChanged(nameof(IsDownloading));
                }
            }
        }

        /// <summary>
        ///     Выбранная закладка
        /// </summary>
        public BookmarkModel CurrentBookmark
        {
            // Reads and writes go through SettingsManager.Instance, so the selection is held there
            // and every read reflects its current value.
            get => SettingsManager.Instance.CurrentBookmark;
            set
            {
                if (!_lockBookmark)
                {
                    SettingsManager.Instance.CurrentBookmark = value;

                    // Selecting a bookmark navigates to its Url, and a null selection sets Url to
                    // an empty string. While _lockUrl is set, this write is dropped.
                    Url = value?.Url ?? string.Empty;

                    OnPropertyChanged(nameof(CurrentBookmark));
                }
            }
        }

        #endregion

        #region Constructor

        public MainViewModel()
        {
            // Bookmarks load first, which also sets CurrentBookmark and therefore Url before any
            // command exists.
            LoadBookmarks();
            LoadWarnings();
            LoadDownloads();

            OpenUrlCommand = new DelegateCommand<string>(OpenUrl);
            OpenHomePageCommand = new DelegateCommand(OpenHomePage, CanOpenHomePage);
            OpenSettingsCommand = new DelegateCommand(OpenSettings);
            OpenAboutCommand = new DelegateCommand(OpenAbout);
            OpenWarningCommand = new DelegateCommand(OpenWarning);
            DownloadCommand = new DelegateCommand<DownloadItemModel>(Download);
        }

        #endregion

        /// <summary>
        ///     Загрузка доступных закладок
        /// </summary>
        private void LoadBookmarks()
        {
            Bookmarks = new ObservableCollection<BookmarkModel>(SettingsManager.Instance.GetBookmarks());
            // Prefers the bookmark flagged IsDefault, else the first one. With an empty list the
            // selection becomes null and Url becomes empty.
            CurrentBookmark = Bookmarks.FirstOrDefault(b => b.IsDefault) ?? Bookmarks.FirstOrDefault();
        }

        private void ReloadBookmarks()
        {
            // Replacing Bookmarks raises PropertyChanged. Any CurrentBookmark assignment made
            // while that notification is handled is dropped, so the stored selection survives the
            // swap.
            _lockBookmark = true;
            Bookmarks = new ObservableCollection<BookmarkModel>(SettingsManager.Instance.GetBookmarks());
            _lockBookmark = false;

            _lockUrl = true;
            // The old selection is matched by Name because the reloaded list holds new objects.
            // For example, if the selected bookmark is named Work and the reloaded list still has
            // a Work, that entry is selected; otherwise the lookup yields null.
            if (CurrentBookmark != null)
                CurrentBookmark = Bookmarks.FirstOrDefault(b => b.Name == CurrentBookmark.Name);
            // Falls back to the default or first bookmark when the old one is gone or nothing was
            // selected, and to null when the list is empty. Url keeps its value because _lockUrl
            // is still set.
            if (CurrentBookmark == null)
                CurrentBookmark = Bookmarks.FirstOrDefault(b => b.IsDefault) ?? Bookmarks.FirstOrDefault();
            _lockUrl = false;
        }
        
        /// <summary>
        ///     Загрузка доступных предупреждений
        /// </summary>
        private void LoadWarnings()
        {
            Warnings = new ObservableCollection<WarningModel>();
            // Subscribed before the operating-system check below adds its warning, so HasWarning
            // already turns true for that warning.
            Warnings.CollectionChanged += (sender, e) => HasWarning = Warnings.Any();

            if (false == OperatingSystemHelper.IsSupported())
                Warnings.Add(new WarningModel
                {
                    Message = UI.Warning_OSNotSupported,
                    IsCritical = false
                });
        }

        private void LoadDownloads()
        {
            Downloads = new ObservableCollection<DownloadItemModel>();
        }

        #region Commands

        public DelegateCommand<string> OpenUrlCommand { get; set; }
        public DelegateCommand OpenHomePageCommand { get; set; }
        public DelegateCommand OpenSettingsCommand { get; set; }
        public DelegateCommand OpenAboutCommand { get; set; }
        public DelegateCommand OpenWarningCommand { get; set; }
        public DelegateCommand<DownloadItemModel> DownloadCommand { get; set; }

        #endregion

        /// <summary>
        ///     Открыть указанную ссылку
        /// </summary>
        private void OpenUrl(string url)
        {
            Url = url;
        }

        /// <summary>
        ///     Открыть домашнюю страницу закладки
        /// </summary>
        private void OpenHomePage()
        {
            // Reads CurrentBookmark.Url without a null check, relying on CanOpenHomePage to keep
            // the command disabled when there is no bookmark or its Url is empty.
            Url = CurrentBookmark.Url;
        }

        /// <summary>
        ///     Проверка возможности открыть домашнюю страницу закладке
        /// </summary>
        /// <returns></returns>
        private bool CanOpenHomePage()
            => !string.IsNullOrEmpty(CurrentBookmark?.Url);

        /// <summary>
        ///     Открыть диалог с настройками
        /// </summary>
        private void OpenSettings()
        {
            DI.Instance.Navigation.ShowSettingsDialog();

            // Runs after the dialog call returns, so bookmark changes made there appear in the
            // list without resetting the page on screen.
            ReloadBookmarks();
        }

        /// <summary>
        ///     Открыть диалог с информацией о приложении
        /// </summary>
        private void OpenAbout()
        {
            DI.Instance.Navigation.ShowAboutDialog();
        }

        /// <summary>
        ///     Открыть диалоговое окно с обнаруженными проблемами
        /// </summary>
        private void OpenWarning()
        {
            // ToList hands the dialog its own List snapshot instead of the observable collection,
            // and CanRemember is false for this path.
            DI.Instance.Navigation.ShowWarningDialog(new WarningDialogStorage
            {
                Warnings = Warnings.ToList(),
                CanRemember = false
            });
        }

        private void Download(DownloadItemModel item)
        {
            // Reports are matched by Id. A known Id updates an existing row, and any other Id
            // starts a new row.
            var download = Downloads.FirstOrDefault(di => di.Id == item.Id);
            if (null != download)
            {
                var index = Downloads.IndexOf(download);

                // Removing and reinserting at the same index makes the collection raise change
                // notifications for the row while it keeps its position.
                Downloads.RemoveAt(index);

                // Null fields in a report mean no change. For example, a report carrying only
                // Percent 40 keeps the old Title, Status and FullPath.
                download.Title = item.Title ?? download.Title;
                download.Status = item.Status ?? download.Status;
                download.Percent = item.Percent ?? download.Percent;
                download.FullPath = item.FullPath ?? download.FullPath;

                Downloads.Insert(index, download);
            }
            else
            {
                // New downloads go to the front, so the list runs newest first. Missing values
                // start as the default status, 0 percent and an empty path.
                Downloads.Insert(0, new DownloadItemModel
                {
                    Id = item.Id,
                    Title = item.Title,
                    Status = item.Status ?? default(DownloadItemStatus),
                    Percent = item.Percent ?? 0,
                    FullPath = item.FullPath ?? string.Empty
                });
            }

            bool IsFinished(DownloadItemModel di) =>
                di.Status == DownloadItemStatus.Cancelled || di.Status == DownloadItemStatus.Completed;

            // Counts only cancelled or completed rows. With 16 finished rows, 16 > 15, so the
            // finished row nearest the end (the oldest) is removed, leaving 15. Running rows are
            // never trimmed, and at most one row is removed per call.
            var count = Downloads.Count(IsFinished);
            if (count > MaxDownloadedItems)
                Downloads.Remove(Downloads.Last(IsFinished));

            // Both flags are recomputed after every report; IsDownloading is true while any row
            // has Running status.
            HasDownloads = Downloads.Any();
            IsDownloading = Downloads.Any(d => d.Status == DownloadItemStatus.Running);
        }
    }
}
