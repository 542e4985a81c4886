/*
 * Reads and writes string settings in the appSettings section of a config file kept in the user's
 * roaming application data folder. For keys the new file lacks, it falls back to the application's
 * own exe config. SettingsManager builds it only as the source when settings are migrated into the
 * database.
 */
using EvtaNia.Models;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace EvtaNia.Shared.Settings
{
    public class SettingsConfigProvider : ISettingsProvider
    {
        private const string AppSettingsSectionName = "appSettings";
        private readonly Configuration _config;

        public SettingsConfigProvider()
        {
            // CodeBase is a URI, so GetFileName keeps just the assembly's file name, and the
            // config file is named after it with .config appended.
            var name = Path.GetFileName(Assembly.GetExecutingAssembly().GetName().CodeBase) + ".config";
            var dataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = Path.Combine(dataPath, name);
            _config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }

        public string GetSettings(string key, string defaultValue = "")
        {
            // Missing and empty values are treated alike: both fall through to the exe config and
            // then to defaultValue.
            var value = string.Empty;
            var section = _config.GetSection(AppSettingsSectionName) as AppSettingsSection;
            if (section != null && section.Settings.AllKeys.Contains(key))
                value = section.Settings[key].Value;
            // When key is not found in new config file, get the value from exe config file (back compatibility)
            if (string.IsNullOrEmpty(value))
            {
                // The exe config is reopened on every lookup that misses in the mapped file rather
                // than cached.
                var appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (appConfig.AppSettings.Settings.AllKeys.Contains(key))
                    value = appConfig.AppSettings.Settings[key].Value;
            }
            return !string.IsNullOrEmpty(value) ? value : defaultValue;
        }

        public void SetSettings(string key, string value)
        {
            var section = _config.GetSection(AppSettingsSectionName) as AppSettingsSection;
            if (section != null)
            {
                if (!section.Settings.AllKeys.Contains(key))
                    section.Settings.Add(key, value);
                else
                    section.Settings[key].Value = value;
            }
            // Only modified sections are saved, and RefreshSection makes later
            // ConfigurationManager reads see the new value.
            section.CurrentConfiguration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(AppSettingsSectionName);
        }

        public StoredDomainModel GetStoredDomain(string url)
        {
            return null;
        }

        public void SetStoredDomain(StoredDomainModel storedDomain)
        {

        }
    }
}
