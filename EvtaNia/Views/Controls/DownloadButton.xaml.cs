/*
 * Toolbar control that shows download items from ItemsSource in a popup toggled by IsOpen, and
 * opens the configured download folder. Callers pass new or updated items to Download, which hands
 * them to the bound DownloadCommand; Open and Close just set IsOpen. Pinned and IsDownloading are
 * bindable flags with no logic here.
 */
using EvtaNia.Models;
using EvtaNia.Resources;
using EvtaNia.Shared.Settings;
using System.Collections;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace EvtaNia.Views.Controls
{
    public partial class DownloadButton
    {
        #region Dependency properties
        /// <summary>
        /// Null default: the list stays empty until a source is bound.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(DownloadButton), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty DownloadCommandProperty = DependencyProperty.Register(
            nameof(DownloadCommand), typeof(ICommand), typeof(DownloadButton),
            new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty PinnedProperty = DependencyProperty.Register(
            nameof(Pinned), typeof(bool), typeof(DownloadButton), new FrameworkPropertyMetadata());

        public static readonly DependencyProperty IsDownloadingProperty = DependencyProperty.Register(
            nameof(IsDownloading), typeof(bool), typeof(DownloadButton), new FrameworkPropertyMetadata());

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(DownloadButton), new FrameworkPropertyMetadata());

        #endregion

        #region Properties
        public IEnumerable ItemsSource
        {
            get
            {
                // The as cast yields null instead of throwing when the stored value is not an
                // enumerable.
                return GetValue(ItemsSourceProperty) as IEnumerable;
            }

            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }

        public ICommand DownloadCommand
        {
            get
            {
                return GetValue(DownloadCommandProperty) as ICommand;
            }

            set
            {
                SetValue(DownloadCommandProperty, value);
            }
        }

        public bool Pinned
        {
            get
            {
                // The default metadata gives false when nothing is set, so this unboxing cast
                // never meets null.
                return (bool)GetValue(PinnedProperty);
            }

            set
            {
                SetValue(PinnedProperty, value);
            }
        }

        public bool IsDownloading
        {
            get
            {
                return (bool)GetValue(IsDownloadingProperty);
            }

            set
            {
                SetValue(IsDownloadingProperty, value);
            }
        }

        public bool IsOpen
        {
            get
            {
                return (bool)GetValue(IsOpenProperty);
            }

            set
            {
                // Only this CLR setter skips equal values; bindings and direct SetValue calls
                // reach the property without the check.
                if (IsOpen != value)
                {
                    SetValue(IsOpenProperty, value);
                }
            }
        }
        #endregion

        #region Events
        private void FolderButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A null or empty folder setting shows a warning instead of starting a process.
            if (!string.IsNullOrEmpty(SettingsManager.Instance.DownloadFolder))
            {
                Process.Start(SettingsManager.Instance.DownloadFolder);
            }
            else
            {
                MessageBox.Show(UI.Download_FolderNotSet, UI.App_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion

        public DownloadButton()
        {
            InitializeComponent();

        }

        public void Download(DownloadItemModel item)
        {
            // Does nothing when no command is bound, so items passed in before binding are
            // dropped.
            DownloadCommand?.Execute(item);
        }

        /// <summary>
        /// Open and Close go through the IsOpen setter, so repeating either call changes nothing.
        /// </summary>
        public void Open() => IsOpen = true;
        public void Close() => IsOpen = false;
    }
}
