using EvtaNia.Models;
using System;
using System.Windows.Data;

namespace EvtaNia.Converters
{
    /// <summary>
    /// Helper converter for combining info about a status of the <see cref="DownloadItemModel"/>.
    /// </summary>
    public class DownloadItemStatusConverter : IMultiValueConverter
    {
        #region Methods

        /// <summary>
        /// Converts the current values into a string.
        /// </summary>
        /// <param name="values"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Get & Use UI.cs Text.

            if (values[0] is DownloadItemStatus status && values[1] is int percent)
            {
                // Binding order matters: values[0] must be the status and values[1] the percent.
                // Running falls to the default branch, as does any status not listed.
                switch (status)
                {
                    // Downloading is waiting to start.
                    case DownloadItemStatus.Waiting:
                        return Resources.UI.DownloadItemStatus_Waiting;

                    // Download has been completed.
                    case DownloadItemStatus.Completed:
                        return Resources.UI.DownloadItemStatus_Completed;

                    // Download has been cancelled.
                    case DownloadItemStatus.Cancelled:
                        return Resources.UI.DownloadItemStatus_Cancelled;

                    // Default => Download is running (including percent).
                    default:
                        // The percent is the single format argument of the running text.
                        return string.Format(Resources.UI.DownloadItemStatus_Running, percent);
                }
            }

            // Also reached when Percent is a null int?, because it boxes to null and fails the int
            // pattern, so even a known status shows Unknown.
            return Resources.UI.DownloadItemStatus_Unknown;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: the status text cannot be turned back into values.
            throw new NotSupportedException();
        }

        #endregion Methods
    }
}
