/*
 * Persists settings and stored domains in two LiteDB collections through DbStorage: settings as
 * name/value rows, and stored domains as records matched by their Url. Writes are upserts, so the
 * first write of a key inserts a row and later writes update it.
 */
using EvtaNia.Models;
using EvtaNia.Shared.Settings.Entities;
using System.Linq;

namespace EvtaNia.Shared.Settings
{
    public class SettingsDbProvider : ISettingsProvider
    {
        /// <summary>
        /// Collection names under which existing rows are found; renaming one leaves its earlier
        /// rows unreachable.
        /// </summary>
        public const string SettingsEntity = "DBSettingRow";
        public const string StoredDomainEntity = "StoredDomain";

        public SettingsDbProvider()
        {
        }

        public string GetSettings(string key, string defaultValue = "")
        {
            var item = DbStorage.Use(db => DbStorage.Select<SettingsDbEntity>(db, SettingsEntity, r => r.Name == key));
            // Unlike the config provider, an existing row with an empty value is returned as empty
            // rather than replaced by defaultValue.
            return item?.Value ?? defaultValue;
        }

        public void SetSettings(string key, string value)
        {
            DbStorage.Use(db => DbStorage.Upsert<SettingsDbEntity>(
                db,
                SettingsEntity,
                se => se.Name == key,
                ue =>
                {
                    ue.Value = value;
                },
                ie =>
                {
                    ie.Name = key;
                    ie.Value = value;
                }));
        }

        public StoredDomainModel GetStoredDomain(string url)
        {
            return DbStorage.Use(db => DbStorage.Select<StoredDomainModel>(db, StoredDomainEntity, r => r.Url == url));
        }

        public void SetStoredDomain(StoredDomainModel storedDomain)
        {
            // The whole Credentials list replaces the stored one, so callers must pass every
            // credential they want kept.
            DbStorage.Use(db => DbStorage.Upsert<StoredDomainModel>(
                db,
                StoredDomainEntity,
                se => se.Url == storedDomain.Url,
                ue =>
                {
                    ue.DoNotStore = storedDomain.DoNotStore;
                    ue.Credentials = storedDomain.Credentials;
                },
                ie =>
                {
                    ie.Url = storedDomain.Url;
                    ie.DoNotStore = storedDomain.DoNotStore;
                    ie.Credentials = storedDomain.Credentials;
                }));
        }
    }
}
