/*
 * JSON body that ProIDQseal.Sig posts: a Base64 hash with its hash algorithm and padding names.
 */
using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
    [ClassInterface(ClassInterfaceType.None)]
    public class SealRequest
    {
        public string Hash { get; set; }
        
        public string HashAlgorithm { get; set; }
        
        public string Padding { get; set; }
    }
}
