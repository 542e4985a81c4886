/*
 * Shows an element for true; false or non-bool input collapses it.
 */
using System.Windows;

namespace EvtaNia.Converters
{
    public class BooleanToVisibilityConverter : BooleanConverter<Visibility>
    {
        public BooleanToVisibilityConverter() : base(Visibility.Visible, Visibility.Collapsed)
        { }
    }
}
