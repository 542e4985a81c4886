namespace LordaRen.DocSigner
{
	using SBCMS;
	using SBStrUtils;
	using SBTSPCommon;
	using SBUtils;
	using SBX509;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography.X509Certificates;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class PdfSignatureSigner : SignatureSigner, IPdfSignatureSigner
	{
		/// <summary>
		/// AuthorName and Reason can be set only inside this library, while SignatureName is
		/// public. Each setter raises PropertyChanged.
		/// </summary>
		protected string _authorName = string.Empty;
		protected string _signatureName = string.Empty;
		protected string _reason = string.Empty;

		/// <summary>
		/// The full name of the Author
		/// </summary>
		public string AuthorName { get { return _authorName; } internal set { _authorName = value; OnPropertyChanged("AuthorName"); } }

		/// <summary>
		/// The name of the signature
		/// </summary>
		public string SignatureName { get { return _signatureName; } set { _signatureName = value; OnPropertyChanged("SignatureName"); } }
		/// <summary>
		/// The reason of the signature
		/// </summary>
		public string Reason { get { return _reason; } internal set { _reason = value; OnPropertyChanged("Reason"); } }
	}
}
