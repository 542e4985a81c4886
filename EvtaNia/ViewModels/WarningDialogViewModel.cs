/*
 * Shows the warnings in a WarningDialogStorage and lets the user tick Remember, which is written
 * straight into the storage so the caller can read it after the dialog closes.
 */
using EvtaNia.Models;
using EvtaNia.Storage;
using System.Collections.Generic;

namespace EvtaNia.ViewModels
{
    public class WarningDialogViewModel : DialogViewModel<WarningDialogStorage>
    {
        #region Properties
        public List<WarningModel> Warnings => Storage.Warnings;

        public bool Remember
        {
            get => Storage.Remember;
            set
            {
                Storage.Remember = value;
                OnPropertyChanged(nameof(Remember));
            }
        }

        public bool CanRemember => Storage.CanRemember;
        #endregion

        public WarningDialogViewModel(WarningDialogStorage storage) : base(storage)
        {
        }
    }
}
