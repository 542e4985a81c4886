using EvtaNia.Models;
using EvtaNia.Storage;
using EvtaNia.ViewModels;
using EvtaNia.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace EvtaNia.Services
{
    /// <summary>
    /// Maps view-model types to window types. Each view model can be registered only once; a second
    /// Register for it throws.
    /// </summary>
    public class NavigationService : INavigationService
    {
        private readonly Dictionary<Type, Type> _mapping = new Dictionary<Type, Type>();
        public NavigationService() { }

        public void Register<TViewModel, TView>() where TViewModel : ViewModelBase where TView : Window
        {
            if (_mapping.ContainsKey(typeof(TViewModel)))
                throw new ArgumentException($"Type {typeof(TViewModel)} is already mapped to {typeof(TView)}.");
            _mapping.Add(typeof(TViewModel), typeof(TView));
        }

        /// <summary>
        /// When data is not null, the view model is built with data as its constructor argument;
        /// otherwise its parameterless constructor is used. The window gets the view model as
        /// DataContext and is owned by whichever window is active.
        /// </summary>
        protected bool? ShowDialog<TViewModel, TDataStore>(TDataStore data, Action<TDataStore>? accepted = null, Action<TDataStore>? canceled = null) where TViewModel : DialogViewModel<TDataStore> where TDataStore : class, new()
        {
            var viewModelType = typeof(TViewModel);
            if (!_mapping.ContainsKey(viewModelType))
                throw new ArgumentException($"No View type is mapped to {viewModelType.Name}.");
            var viewType = _mapping[viewModelType];

            TViewModel? viewModel;
            if (data != null)
                viewModel = (TViewModel)Activator.CreateInstance(viewModelType, data);
            else
                viewModel = (TViewModel)Activator.CreateInstance(viewModelType);

            var view = (Window)Activator.CreateInstance(viewType);
            view.DataContext = viewModel;
            view.Owner = GetActiveWindow();

            // The handler is declared before it is assigned so the lambda can unsubscribe itself,
            // which means it runs at most once per dialog.
            EventHandler<DialogCloseRequestedEventArgs>? closeRequestedEventHandler = null;
            closeRequestedEventHandler = (sender, args) =>
            {
                viewModel.CloseRequested -= closeRequestedEventHandler;

                // For true or false, the matching callback receives Storage, and then setting
                // DialogResult ends the modal loop. For null, the window is closed and no callback
                // runs.
                if (args.DialogResult.HasValue)
                {
                    if (args.DialogResult.Value)
                        accepted?.Invoke(viewModel!.Storage);
                    else
                        canceled?.Invoke(viewModel!.Storage);
                    view.DialogResult = args.DialogResult;
                }
                else
                    view.Close();
            };
            viewModel.CloseRequested += closeRequestedEventHandler;
            return view.ShowDialog();
        }

        /// <summary>
        /// default is null for a class type, so the view model is built with its parameterless
        /// constructor.
        /// </summary>
        protected bool? ShowDialog<TViewModel, TDataStore>(Action<TDataStore>? accepted = null, Action<TDataStore>? canceled = null) where TViewModel : DialogViewModel<TDataStore> where TDataStore : class, new() => ShowDialog<TViewModel, TDataStore>(default, accepted, canceled);
        /// <summary>
        /// Dialogs without data use object as the store and pass null. The callbacks discard the
        /// storage argument.
        /// </summary>
        protected bool? ShowDialog<TViewModel>(Action? accepted = null, Action? canceled = null) where TViewModel : DialogViewModel => ShowDialog<TViewModel, object>(null, (a) => { accepted?.Invoke(); }, (c) => { canceled?.Invoke(); });

        /// <summary>
        /// SingleOrDefault throws if more than one window reports IsActive. When no window is
        /// active, the dialog gets no owner.
        /// </summary>
        private Window? GetActiveWindow() => Application.Current.Windows.OfType<Window>().SingleOrDefault(w => w.IsActive);

        public bool? ShowAboutDialog() => ShowDialog<AboutViewModel>();

        public bool? ShowChangeLogDialog() => ShowDialog<ChangeLogViewModel>();

        public bool? ShowSettingsDialog(Action? accepted = null, Action? canceled = null) => ShowDialog<SettingsViewModel>(accepted, canceled);

        public bool? ShowBookmarkDialog(BookmarkModel bookmark, Action<BookmarkModel>? accepted = null, Action<BookmarkModel>? canceled = null) => ShowDialog<BookmarkViewModel, BookmarkModel>(bookmark, accepted, canceled);

        public bool? ShowCredentialDialog(CredentialModel credential, Action<CredentialModel>? accepted = null, Action<CredentialModel>? canceled = null) => ShowDialog<CredentialViewModel, CredentialModel>(credential, accepted, canceled);

        public bool? ShowCredentialsSaveDialog(CredentialsSaveStorage storage) => ShowDialog<CredentialsSaveViewModel, CredentialsSaveStorage>(storage, null, null);

        public bool? ShowCredentialsSelectDialog(CredentialsSelectStorage storage, Action<CredentialsSelectStorage>? accepted = null) => ShowDialog<CredentialsSelectViewModel, CredentialsSelectStorage>(storage, accepted, null);

        public bool? ShowWarningDialog(WarningDialogStorage storage, Action<WarningDialogStorage>? accepted = null) => ShowDialog<WarningDialogViewModel, WarningDialogStorage>(storage, accepted, null);

        public bool? ShowMessageDialog(MessageDialogModel storage) => ShowDialog<MessageDialogViewModel, MessageDialogModel>(storage, null, null);

        public bool? ShowConfirmDialog(MessageDialogModel storage) => ShowDialog<ConfirmDialogViewModel, MessageDialogModel>(storage, null, null);
    }
}
