namespace EvtaNia.Services
{
    /// <summary>
    /// Address holds the current URL; Configure applies settings and sets up the browser functions.
    /// </summary>
    public interface IBrowserService
    {
        /// <summary>
        /// Current Address (URL).
        /// </summary>
        string Address { get; set; }

        /// <summary>
        /// Configure settings and initialized functions.
        /// </summary>
        void Configure();
    }
}
