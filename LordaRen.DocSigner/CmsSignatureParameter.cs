using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the CmsSignatureParameter.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class CmsSignatureParameter : SignatureParameter, ICmsSignatureParameter
	{
		/// <summary>
		/// The datа type of signed data
		/// </summary>
		public string ContentType
		{
			get { return _contentType; }
			set
			{
				// Null is stored as given; only the initial value is an empty string. Every set
				// raises ContentType.
				_contentType = value;
				OnPropertyChanged("ContentType");
			}
		}

		/// <summary>
		/// The datа type of signed data
		/// </summary>
		protected string _contentType = string.Empty;
	}
}
