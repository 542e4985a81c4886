/*
 * Asks whether to remember a credential for the site in CredentialsSaveStorage, then writes the
 * answer into that host's stored-domain record in settings. Load looks the record up by host or
 * starts an empty one. Accepting adds or updates the credential, while Never marks the domain as
 * do-not-store, drops its credentials and closes with a false result.
 */
using EvtaNia.Models;
using EvtaNia.Shared.Settings;
using EvtaNia.Storage;
using EvtaNia.ViewModels.Commands;
using System;
using System.Linq;

namespace EvtaNia.ViewModels
{
    public class CredentialsSaveViewModel : DialogViewModel<CredentialsSaveStorage>
    {
        private StoredDomainModel _storedDomain;

        #region Properties
        public bool CanStore
        {
            get => !_storedDomain.DoNotStore;
        }

        public DelegateCommand NeverCommand { get; set; }
        #endregion
        
        public CredentialsSaveViewModel(CredentialsSaveStorage storage) : base(storage)
        {
            Load();

            NeverCommand = new DelegateCommand(Never);
        }

        #region Private methods
        private void Load()
        {
            // Only the host part keys the record, so every page of one site shares it; a URL the
            // Uri constructor cannot parse throws here.
            var host = new Uri(Storage.Url).Host;
            _storedDomain = SettingsManager.Instance.GetStoredDomain(host) ?? new StoredDomainModel()
            {
                Url = host,
                DoNotStore = false,
                Credentials = new()
            };
        }

        private void Save(bool doNotStore)
        {
            _storedDomain.DoNotStore = doNotStore;
            if (!doNotStore)
            {
                if (_storedDomain.Credentials == null)
                    _storedDomain.Credentials = new();

                // Matching is by exact, case-sensitive user name; an existing entry only has its
                // password replaced, so this path adds no duplicate names.
                var cred = _storedDomain.Credentials.FirstOrDefault(c => c.UserName == Storage.UserName);
                if (cred == null)
                {
                    cred = new StoredDomainCredentialModel()
                    {
                        UserName = Storage.UserName
                    };
                    _storedDomain.Credentials.Add(cred);
                }

                cred.Password = Storage.Password;
            }
            else
                _storedDomain.Credentials?.Clear();

            // Written back in both branches, so a do-not-store choice is persisted as well.
            SettingsManager.Instance.SetStoredDomain(_storedDomain);
        }

        protected override void Accept()
        {
            Save(false);
            base.Accept();
        }

        private void Never()
        {
            Save(true);
            OnCloseRequested(new DialogCloseRequestedEventArgs(false));
        }
        #endregion
    }
}
