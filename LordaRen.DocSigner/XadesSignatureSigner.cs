/*
 * Adds the XAdES version and form to an XML signature signer. Both are set only inside the
 * assembly, and each change raises a notification.
 */
namespace LordaRen.DocSigner
{
	using SBUtils;
	using SBX509;
	using SBX509Ext;
	using SBXMLCore;
	using SBXMLSec;
	using System.Runtime.InteropServices;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class XadesSignatureSigner : XmlSignatureSigner, IXadesSignatureSigner
	{
		protected string _xadesVersion = string.Empty;
		protected XadesType _xadesType;

		/// <summary>
		/// The version of Xades
		/// </summary>
		public string XadesVersion { get { return _xadesVersion; } internal set { _xadesVersion = value; OnPropertyChanged("XadesVersion"); } }

		/// <summary>
		/// The type of Xades used
		/// </summary>
		public XadesType XadesType { get { return _xadesType; } internal set { _xadesType = value; OnPropertyChanged("XadesType"); } }

		// -----------------------------------------------------------------------
		protected override void IntAllChanged()
		{
			// The base notifications go out first, and then the two XAdES properties are
			// re-announced.
			base.IntAllChanged();

			OnPropertyChanged("XadesVersion");
			OnPropertyChanged("XadesType");
		}
	}
}
