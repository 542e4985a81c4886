using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
    /// <summary>
    /// Adds nothing to the base settings. PDF checks use only the common input properties.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class PdfValidateParameter : ValidateParameter, IPdfValidateParameter
    { 
        /// <summary>
        /// Инициализирует новый экземпляр класса.
        /// </summary>
        public PdfValidateParameter()
        { 

        }
    }
}
