/*
 * Collects a user name and password for a dialog into a CredentialModel, validating each field as
 * it is set and again before saving. Errors go through the base class's per-property error list.
 * Save copies the password from a PasswordBox before accepting.
 */
using EvtaNia.Models;
using EvtaNia.Resources;
using EvtaNia.ViewModels.Commands;
using System.Security;
using System.Windows.Controls;

namespace EvtaNia.ViewModels
{
    public class CredentialViewModel : DialogViewModel<CredentialModel>
    {
        #region Properties
        public string UserName
        {
            get => Storage.UserName;
            set
            {
                // The setter always writes, validates and notifies, even when the value is
                // unchanged.
                Storage.UserName = value;
                ValidateUserName();
                OnPropertyChanged(nameof(UserName));
            }
        }

        public SecureString Password
        {
            get => Storage.Password;
            set
            {
                Storage.Password = value;
                ValidatePassword();
                OnPropertyChanged(nameof(Password));
            }
        }

        public DelegateCommand<object> SaveCommand { get; set; }
        #endregion

        public CredentialViewModel(CredentialModel storage) : base(storage)
        {
            SaveCommand = new DelegateCommand<object>(Save);
        }

        #region Public methods
        public bool ValidateUserName()
        {
            // Clearing first keeps at most one error for the field, so a corrected value also
            // removes the stale message.
            ClearErrors(nameof(UserName));
            if (string.IsNullOrEmpty(Storage.UserName))
            {
                AddError(UI.Credential_InvalidUserName, nameof(UserName));
                OnErrorsChanged(nameof(UserName));
                return false;
            }

            return true;
        }

        public bool ValidatePassword()
        {
            ClearErrors(nameof(Password));
            if (Storage.Password == null || Storage.Password.Length == 0)
            {
                AddError(UI.Credential_InvalidPassword, nameof(Password));
                OnErrorsChanged(nameof(Password));
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Short-circuits: when the user name is empty the password is not revalidated, so its
        /// earlier errors stay as they were.
        /// </summary>
        protected override bool Validate() => ValidateUserName() && ValidatePassword();

        private void Save(object obj)
        {
            // Any other argument leaves Storage.Password at whatever the Password property last
            // set.
            if (obj is PasswordBox pwBox)
            {
                Storage.Password = pwBox.SecurePassword;
            }

            Accept();
        }
    }
}
