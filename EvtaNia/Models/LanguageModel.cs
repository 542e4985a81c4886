namespace EvtaNia.Models
{
    /// <summary>
    /// A selectable language, kept in SettingsModel.Language.
    /// </summary>
    public class LanguageModel
    {
        /// <summary>
        /// Name of language.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Code of language.
        /// </summary>
        public string Code { get; set; }
    }
}
