/*
 * Pairs a file name with ZadId and UserId values.
 */
namespace EvtaNia.Models
{
    public class FOLRequestModel
    {
        public string FileName { get; set; }
        public int ZadId { get; set; }
        public int UserId { get; set; }
    }
}
