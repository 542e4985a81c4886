/*
 * Supplies the selectable UI languages and switches the UI culture for the current thread and for
 * threads created afterwards.
 */
using EvtaNia.Models;
using System.Collections.Generic;
using System.Globalization;

namespace EvtaNia.Shared.Helpers
{
    internal static class LocalizationHelper
    {
        public static List<LanguageModel> Languages
        {
            // A new list is built on every read; the entry with an empty Code stands for following
            // the system language.
            get => new List<LanguageModel>
            {
                new LanguageModel { Name = EvtaNia.Resources.UI.Language_Auto, Code = "" },
                new LanguageModel { Name = EvtaNia.Resources.UI.Language_Czech, Code = "cs-CZ" },
                new LanguageModel { Name = EvtaNia.Resources.UI.Language_Slovak, Code = "sk-SK" },
                new LanguageModel { Name = EvtaNia.Resources.UI.Language_English, Code = "en-US" }
            };
        }

        public static void SetLanguage(string code)
        {
            // An empty code falls back to the installed Windows UI culture; a culture name
            // CultureInfo does not know makes its constructor throw.
            if (string.IsNullOrEmpty(code))
                code = CultureInfo.InstalledUICulture.ToString();
            var cultureInfo = new CultureInfo(code);
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
            CultureInfo.CurrentUICulture = cultureInfo;
        }

        public static string GetLanguageCode() => CultureInfo.CurrentUICulture.ToString();
    }
}
