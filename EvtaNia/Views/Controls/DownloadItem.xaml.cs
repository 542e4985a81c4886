/*
 * Displays one download: its title, status, progress percent and saved path. A change of Status
 * swaps the title's style for a resource keyed by the status name. Clicking the title of a
 * completed item opens the saved file, or warns when the file is gone.
 */
using EvtaNia.Models;
using EvtaNia.Resources;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace EvtaNia.Views.Controls
{
    public partial class DownloadItem
    {
        #region Dependency properties
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(DownloadItem), new FrameworkPropertyMetadata());

        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
            nameof(Status), typeof(DownloadItemStatus), typeof(DownloadItem), new FrameworkPropertyMetadata(DownloadItemStatus.Waiting, Status_Changed));

        public static readonly DependencyProperty PercentProperty = DependencyProperty.Register(
            nameof(Percent), typeof(int), typeof(DownloadItem), new FrameworkPropertyMetadata());

        public static readonly DependencyProperty FullPathProperty = DependencyProperty.Register(
            nameof(FullPath), typeof(string), typeof(DownloadItem), new FrameworkPropertyMetadata());
        #endregion

        #region Properties
        public string Title
        {
            get
            {
                return (string)GetValue(TitleProperty);
            }

            set
            {
                SetValue(TitleProperty, value);
            }
        }

        public DownloadItemStatus Status
        {
            get
            {
                return (DownloadItemStatus)GetValue(StatusProperty);
            }

            set
            {
                SetValue(StatusProperty, value);
            }
        }

        public int Percent
        {
            get
            {
                return (int)GetValue(PercentProperty);
            }

            set
            {
                SetValue(PercentProperty, value);
            }
        }

        public string FullPath
        {
            get
            {
                return (string)GetValue(FullPathProperty);
            }

            set
            {
                SetValue(FullPathProperty, value);
            }
        }

        public bool IsCompleted => Status == DownloadItemStatus.Completed;

        /// <summary>
        /// The key is "Title" plus the enum name, e.g. Completed looks up "TitleCompleted"; a
        /// missing key gives a null style.
        /// </summary>
        public Style TitleStyle => Resources[$"Title{Status}"] as Style;
        #endregion

        #region Events
        private static void Status_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (DownloadItem)d;
            // The static callback reaches the instance whose Status changed only through the
            // DependencyObject argument.
            item.TitleText.Style = item.TitleStyle;
        }

        private void Title_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks on waiting, running or cancelled items, or on a completed item without a
            // path, are ignored.
            if (Status == DownloadItemStatus.Completed && !string.IsNullOrEmpty(FullPath))
            {
                if (File.Exists(FullPath))
                {
                    Process.Start(FullPath);
                }
                else
                {
                    // The path is put into the message so the user sees which file could not be
                    // found.
                    MessageBox.Show(string.Format(UI.Download_FileNotFound, FullPath), UI.App_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        #endregion
        public DownloadItem()
        {
            InitializeComponent();
        }
    }
}
