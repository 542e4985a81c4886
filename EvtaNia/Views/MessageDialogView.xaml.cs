/*
 * Code-behind whose constructor only loads this view's XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using EvtaNia.Models;

namespace EvtaNia.Views;

public partial class MessageDialogView
{
    public MessageDialogView()
    {
        InitializeComponent();
    }
}
