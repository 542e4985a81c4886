namespace EvtaNia.Models
{
    /// <summary>
    /// A message text plus a critical flag, like MessageDialogModel but without a title.
    /// </summary>
    public class WarningModel
    {
        /// <summary>
        /// A string representing the content of message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// A boolean representing whether the message contains critical warning.
        /// </summary>
        public bool IsCritical { get; set; }
    }
}
