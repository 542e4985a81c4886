/*
 * Code-behind with no logic of its own: the constructor only loads this view's XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
     
namespace EvtaNia.Views
{
    public partial class ConfirmDialogView
    {
        #region Constructor

        public ConfirmDialogView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
