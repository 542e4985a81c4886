/*
 * Exposes a MessageDialogModel's title, message and critical flag read-only for a confirmation
 * dialog, reading the storage on each access.
 */
using EvtaNia.Models;

namespace EvtaNia.ViewModels
{
    public class ConfirmDialogViewModel : DialogViewModel<MessageDialogModel>
    {
        #region Properties
        public string Title => Storage.Title;

        public string Message => Storage.Message;

        public bool IsCritical => Storage.IsCritical;
        #endregion
        
        public ConfirmDialogViewModel(MessageDialogModel storage) : base(storage)
        {
        }
    }
}
