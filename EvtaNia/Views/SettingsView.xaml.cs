/*
 * Code-behind whose constructor only loads this view's XAML markup.
 */
namespace EvtaNia.Views;

public partial class SettingsView
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
