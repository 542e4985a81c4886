namespace EvtaNia.Models
{
    /// <summary>
    /// Status starts as Waiting. A null Percent makes the status converter show Unknown instead of
    /// a running percentage.
    /// </summary>
    public class DownloadItemModel
    {
        /// <summary>
        /// Unique identifier.
        /// Same as in original <see cref="CefSharp.DownloadItem"/>.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Title of download item.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Percentage of progress.
        /// </summary>
        public int? Percent { get; set; }

        /// <summary>
        /// File or folder path.
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// Identifies the current status of remote communication.
        /// </summary>
        public DownloadItemStatus? Status { get; set; } = DownloadItemStatus.Waiting;
    }
}
