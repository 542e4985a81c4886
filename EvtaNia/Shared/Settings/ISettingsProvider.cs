/*
 * Reads and writes string settings by key with a fallback value, and gets or saves
 * StoredDomainModel entries by URL.
 */
using EvtaNia.Models;

namespace EvtaNia.Shared.Settings
{
    public interface ISettingsProvider
    {
        void SetSettings(string key, string value);

        string GetSettings(string key, string defaultValue = "");

        StoredDomainModel GetStoredDomain(string url);

        void SetStoredDomain(StoredDomainModel storedDomain);
    }
}
