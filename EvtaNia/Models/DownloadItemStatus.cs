namespace EvtaNia.Models
{
    /// <summary>
    /// Waiting, Completed and Cancelled get their own text; any other value is shown as running
    /// with a percent.
    /// </summary>
    public enum DownloadItemStatus
    {
        /// <summary>
        /// Download is waiting to start.
        /// </summary>
        Waiting,

        /// <summary>
        /// Download is running.
        /// </summary>
        Running,

        /// <summary>
        /// Download has been completed.
        /// </summary>
        Completed,

        /// <summary>
        /// Download has been cancelled.
        /// </summary>
        Cancelled
    }
}
