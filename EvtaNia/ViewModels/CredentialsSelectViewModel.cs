/*
 * Lists the credentials stored for the host of CredentialsSelectStorage.Url so the user can pick
 * one. Picking writes the choice into the storage and closes the dialog with a true result.
 */
using EvtaNia.Models;
using EvtaNia.Shared.Settings;
using EvtaNia.Storage;
using EvtaNia.ViewModels.Commands;
using System;
using System.Collections.Generic;

namespace EvtaNia.ViewModels
{
    public class CredentialsSelectViewModel : DialogViewModel<CredentialsSelectStorage>
    {
        private StoredDomainModel _storedDomain;

        #region Properties
        public List<StoredDomainCredentialModel> Credentials
        {
            // Returns the stored list itself, not a copy; an unknown host yields the empty list
            // created in Load.
            get => _storedDomain.Credentials;
        }

        public DelegateCommand<StoredDomainCredentialModel> SelectCommand { get; set; }
        #endregion

        public CredentialsSelectViewModel(CredentialsSelectStorage storage) : base(storage)
        {
            Load();

            SelectCommand = new DelegateCommand<StoredDomainCredentialModel>(Select);
        }

        #region Private methods
        private void Load()
        {
            var host = new Uri(Storage.Url).Host;
            // The fallback record is not written to settings, so opening the dialog saves nothing
            // by itself.
            _storedDomain = SettingsManager.Instance.GetStoredDomain(host) ?? new StoredDomainModel()
            {
                Url = host,
                DoNotStore = false,
                Credentials = new()
            };
        }

        private void Select(StoredDomainCredentialModel credential)
        {
            Storage.Credential = credential;
            OnCloseRequested(new DialogCloseRequestedEventArgs(true));
        }
        #endregion
    }
}
