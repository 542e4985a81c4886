namespace EvtaNia.Models
{
    /// <summary>
    /// Holds all user settings in one object. SignCertificate keeps only a serial number, not the
    /// certificate itself, so the certificate has to be looked up again from that number, for
    /// example with FindCertificate.
    /// </summary>
    public class SettingsModel
    {
        /// <summary>
        /// Default <see cref="PrinterModel"/>.
        /// </summary>
        public PrinterModel DefaultPrinter { get; set; }

        /// <summary>
        /// Identifies if Print Dialog window will be used instead of default printer.
        /// </summary>
        public bool UsePrintDialog { get; set; }

        /// <summary>
        /// Current language (<see cref="LanguageModel"/>).
        /// </summary>
        public LanguageModel Language { get; set; }

        /// <summary>
        /// A string representing the serial number of the selected certificate.
        /// </summary>
        public string SignCertificate { get; set; }

        /// <summary>
        /// A string representing the name of the default folder of the download location.
        /// </summary>
        public string DownloadFolder { get; set; }

        /// <summary>
        /// A <see cref="BookmarkModel"/> representing the default bookmark to be opened.
        /// </summary>
        public BookmarkModel DefaultBookmark { get; set; }
    }
}
