/*
 * Extends signature information with the raw CMS signature bytes and a list of certificate
 * strings. Replacing the bytes raises a change notification; setting the certificate list does
 * not.
 */
namespace LordaRen.DocSigner
{
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography.X509Certificates;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class CmsSignatureInfo : SignatureInfo, ICmsSignatureInfo
	{
		protected byte[] _content;

		// CmsSignatureContent
		public byte[] Content { get { return _content; } set { _content = value; OnPropertyChanged("Content"); } }

		public IEnumerable<string> Certificates { get; set; }
	}
}
