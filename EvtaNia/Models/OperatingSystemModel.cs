/*
 * Holds OS details as strings. OperatingSystemHelper leaves Release, Type, Build and UBR null when
 * its registry reads throw.
 */
namespace EvtaNia.Models
{
    public class OperatingSystemModel
    {
        public string Name { get; set; }
        public string Release { get; set; }
        public string Version { get; set; }
        public string Type { get; set; }
        public string Build { get; set; }
        public string UBR { get; set; }
        public string Description { get; set; }
    }
}
