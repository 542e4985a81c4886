/*
 * Dialog view model for the change log, running its own load step on construction.
 */
namespace EvtaNia.ViewModels
{
    public class ChangeLogViewModel : DialogViewModel
    {
        public ChangeLogViewModel()
        {
            LoadData();
        }

        private void LoadData()
        {
            
        }
    }
}
