namespace EvtaNia.Models
{
    /// <summary>
    /// Data for the about view; versions and the year are display strings, not parsed values.
    /// </summary>
    public class AboutModel
    {
        public string Version { get; set; }
        public string BrowserVersion { get; set; }
        public string CopyrightYear { get; set; }
        public bool AllowLog { get; set; }
    }
}
