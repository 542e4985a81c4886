/*
 * Describes one installed printer; PrinterHelper.GetPrinters fills one per Win32_Printer object.
 */
namespace EvtaNia.Models
{
    public class PrinterModel
    {
        public string Name { get; set; }
        public string ServerName { get; set; }
        public string Status { get; set; }
        public bool IsDefault { get; set; }
        public bool IsNetwork { get; set; }
    }
}
