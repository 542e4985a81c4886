/*
 * Lists installed printers through a WMI query, and prints a Bitmap as one fixed page through a
 * WPF PrintDialog. GetPrinters maps each Win32_Printer object to a PrinterModel. Print uses the
 * queue and ticket the dialog currently holds. It sizes the page from the ticket's media size and
 * orientation, converts the bitmap with BitmapHelper.ToWPFBitmap, stretches it over the page and
 * sends the document. Each step is logged through DI.Instance.Log.
 */
using EvtaNia.Models;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Image = System.Windows.Controls.Image;
using PageOrientation = System.Printing.PageOrientation;

namespace EvtaNia.Shared.Helpers
{
    internal static class PrinterHelper
    {
        /// <summary>
        /// Print Job Description.
        /// Used for printer queue.
        /// </summary>
        private const string PrintDescription = "WLBrowser";

        /// <summary>
        /// Returns all installed printers.
        /// </summary>
        /// <returns></returns>
        public static List<PrinterModel> GetPrinters()
        {
            var list = new List<PrinterModel>();

            // Read from <see cref="ManagementObjectSearcher"/>.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
            using (var printers = searcher.Get())
            foreach (var printer in printers)
            {
                // The string properties become null through as when missing. Default and Network
                // are cast straight to bool, so a null value there throws out of this method.
                list.Add(new PrinterModel
                {
                    Name = printer.GetPropertyValue("Name") as string,
                    ServerName = printer.GetPropertyValue("ServerName") as string,
                    Status = printer.GetPropertyValue("Status") as string,
                    IsDefault = (bool)printer.GetPropertyValue("Default"),
                    IsNetwork = (bool)printer.GetPropertyValue("Network")
                });
            }

            return list;
        }

        /// <summary>
        /// Method used for printing a page.
        /// </summary>
        /// <param name="dialog"></param>
        /// <param name="image"></param>
        /// <returns></returns>
        public static bool Print(PrintDialog dialog, Bitmap image)
        {
            // Every failure returns false. A null queue, ticket or imageable area is logged and
            // returns early; exceptions are logged in the catch.
            try
            {
                // Get PrintQueue.
                DI.Instance.Log.Info("Getting print queue...");
                var queue = dialog.PrintQueue;
                if (queue == null)
                {
                    DI.Instance.Log.Info("Print queue is null.");
                    return false;
                }

                // Get PrintTicket.
                var ticket = dialog.PrintTicket;
                if (ticket == null)
                {
                    DI.Instance.Log.Info("Print ticket is null.");
                    return false;
                }

                // Get size.
                var imageableArea = queue.GetPrintCapabilities(dialog.PrintTicket).PageImageableArea;
                if (imageableArea == null)
                {
                    DI.Instance.Log.Info("Page imageable area is null.");
                    return false;
                }

                // Set settings.
                DI.Instance.Log.Info("Setting print settings...");
                // The code swaps width and height for landscape, treating media size as portrait.
                // For example, 793.7 x 1122.5 becomes 1122.5 x 793.7. A null Value throws and ends
                // in the catch.
                var pageSize = dialog.PrintTicket.PageOrientation.Value == PageOrientation.Landscape
                    ? new SizeF((float)dialog.PrintTicket.PageMediaSize.Height.Value, (float)dialog.PrintTicket.PageMediaSize.Width.Value)
                    : new SizeF((float)dialog.PrintTicket.PageMediaSize.Width.Value, (float)dialog.PrintTicket.PageMediaSize.Height.Value);
                var fixedDoc = new FixedDocument();
                var document = fixedDoc.DocumentPaginator;
                // The paginator's page size must match the FixedPage size set below.
                document.PageSize = new System.Windows.Size(pageSize.Width, pageSize.Height);
                var page = new FixedPage();

                // Create image from <see cref="Bitmap"/>.
                var source = image.ToWPFBitmap();
                // Wraps the frozen source in a frame usable as the Image source.
                var bitmapFrame = BitmapFrame.Create(source, null, null, null);
                
                // Create presentable image.
                DI.Instance.Log.Info("Creating image...");
                // Each side grows by the unprintable margin: width = page + (page − imageable
                // extent). For example, page 816 and extent 768 give 816 + 48 = 864. Stretch.Fill
                // scales the bitmap to that size, anchored left.
                var printImage = new Image
                {
                    Source = bitmapFrame,
                    Stretch = Stretch.Fill,
                    Width = pageSize.Width + (pageSize.Width - imageableArea.ExtentWidth),
                    Height = pageSize.Height + (pageSize.Height - imageableArea.ExtentHeight),
                    HorizontalAlignment = HorizontalAlignment.Left
                };

                // Prepare for print.
                page.Height = pageSize.Height;
                page.Width = pageSize.Width;
                page.Children.Add(printImage);
                // A FixedDocument takes pages only through PageContent, so the page is wrapped
                // first.
                fixedDoc.Pages.Add(new PageContent { Child = page });
                
                // Print document.
                DI.Instance.Log.Info("Sending document...");
                // PrintDescription is the job name shown in the printer queue.
                dialog.PrintDocument(document, PrintDescription);
                DI.Instance.Log.Info("Document sent.");
                return true;
            }
            catch (System.Exception ex)
            {
                // Logs the class name with the exception; execution then falls through to return
                // false.
                DI.Instance.Log.Error(nameof(PrinterHelper), ex);
            }

            return false;
        }
    }
}
