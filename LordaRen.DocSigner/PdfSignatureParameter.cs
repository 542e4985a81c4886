using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the PdfSignatureParameter.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class PdfSignatureParameter : SignatureParameter, IPdfSignatureParameter
	{
		/// <summary>
		/// The type of the signature
		/// </summary>
		/// <see cref="PdfSignatureType"/>
		public PdfSignatureType SignatureType { get; set; }

		/// <summary>
		/// Provides invisible wizible settings for signatures
		/// </summary>
		public bool Invisible
		{
			get { return _invisible; }
			set 
			{ 
				// Defaults to true. This setter and this class's auto-properties raise no
				// PropertyChanged event, and no AllChanged override lists them.
				_invisible = value;
			}
		}
		/// <summary>
		/// Provides invisible wizible settings for signatures
		/// </summary>
		private bool _invisible = true;

		/// <summary>
		/// Provides parameteres for PDF signature's widget
		/// </summary>
		public IPdfSignatureWidgetParameter SignatureWidget { get; set; }

		/// <summary>
		/// Author of the signature
		/// </summary>
		public string Author { get; set; }

		/// <summary>
		/// PDF signature’s contact details
		/// </summary>
		public string Contact { get; set; }

		/// <summary>
		/// PDF signature’s reason for signing
		/// </summary>
		public string Reason { get; set; }

		/// <summary>
		/// PDF signature’s location
		/// </summary>
		public string Location { get; set; }
	}
}
