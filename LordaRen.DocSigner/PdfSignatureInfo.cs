/*
 * Adds a signature name to the signature information and raises a change notification each time
 * the name is set.
 */
namespace LordaRen.DocSigner
{
	using System.Runtime.InteropServices;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class PdfSignatureInfo : SignatureInfo
	{
		private string _name;

		public string Name { get { return _name; } set { _name = value; OnPropertyChanged("Name"); } }
	}
}
