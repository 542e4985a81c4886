/*
 * JSON reply read by ProIDQseal.Sig; it decodes both values from Base64 to bytes.
 */
using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
    [ClassInterface(ClassInterfaceType.None)]
    public class SealResponse
    {
        public string Signature { get; set; }
        
        public string Certificate { get; set; }
    }
}
