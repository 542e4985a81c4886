namespace EvtaNia.Models
{
    /// <summary>
    /// Shared by the message and confirm dialogs; IsCritical switches the window color.
    /// </summary>
    public class MessageDialogModel
    {
        /// <summary>
        /// Title of window.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Message shown in window.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Identifies window as critical so different color will be used.
        /// </summary>
        public bool IsCritical { get; set; }
    }
}
