using EvtaNia.Models;
using EvtaNia.Storage;
using EvtaNia.ViewModels;
using System;

using System.Windows;

namespace EvtaNia.Services
{
    /// <summary>
    /// Register pairs a ViewModelBase type with a Window type. Each Show method returns a nullable
    /// bool, and optional accepted or canceled callbacks receive the edited model or storage
    /// object. The message and confirm dialogs share MessageDialogModel, so the same object can
    /// drive either of them.
    /// </summary>
    public interface INavigationService
    {
        /// <summary>
        /// Registers window in navigation service.
        /// </summary>
        /// <typeparam name="TViewModel"><see cref="ViewModelBase"/></typeparam>
        /// <typeparam name="TView"><see cref="Window"/></typeparam>
        void Register<TViewModel, TView>()
            where TViewModel : ViewModelBase
            where TView : Window;

        /// <summary>
        /// Shows <see cref="View.AboutDialog"/>.
        /// </summary>
        bool? ShowAboutDialog();

        /// <summary>
        /// Shows <see cref="View.ChangeLogDialog"/>.
        /// </summary>
        /// <returns></returns>
        bool? ShowChangeLogDialog();

        /// <summary>
        /// Shows <see cref="View.SettingsDialog"/>.
        /// </summary>
        bool? ShowSettingsDialog(Action accepted = null, Action canceled = null);

        /// <summary>
        /// Shows <see cref="View.BookmarkDialog"/>.
        /// </summary>
        bool? ShowBookmarkDialog(BookmarkModel bookmark, Action<BookmarkModel> accepted = null, Action<BookmarkModel> canceled = null);

        /// <summary>
        /// Shows <see cref="View.CredentialDialog"/>.
        /// </summary>
        bool? ShowCredentialDialog(CredentialModel credential, Action<CredentialModel> accepted = null, Action<CredentialModel> canceled = null);

        /// <summary>
        /// Shows <see cref="View.CredentialListSave"/>
        /// </summary>
        bool? ShowCredentialsSaveDialog(CredentialsSaveStorage storage);

        /// <summary>
        /// Shows <see cref="View.CredentialListSelect"/>
        /// </summary>
        bool? ShowCredentialsSelectDialog(CredentialsSelectStorage storage, Action<CredentialsSelectStorage> accepted = null);

        /// <summary>
        /// Shows <see cref="View.WarningDialog"/>
        /// </summary>
        bool? ShowWarningDialog(WarningDialogStorage storage, Action<WarningDialogStorage> accepted = null);

        /// <summary>
        /// Shows <see cref="View.MessageDialog"/>.
        /// </summary>
        bool? ShowMessageDialog(MessageDialogModel storage);
        
        /// <summary>
        /// Shows <see cref="View.ConfirmDialog"/>.
        /// </summary>
        bool? ShowConfirmDialog(MessageDialogModel storage);

    }
}
