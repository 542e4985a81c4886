/*
 * Exposes a MessageDialogModel's title, message and critical flag read-only for a plain message
 * dialog, reading the storage on each access.
 */
using EvtaNia.Models;

namespace EvtaNia.ViewModels
{
    public class MessageDialogViewModel : DialogViewModel<MessageDialogModel>
    {
        #region Properties
        public string Title => Storage.Title;

        public string Message => Storage.Message;

        public bool IsCritical => Storage.IsCritical;
        #endregion

        public MessageDialogViewModel(MessageDialogModel storage) : base(storage)
        {
        }
    }
}
