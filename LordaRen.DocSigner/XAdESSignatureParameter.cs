namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the XAdESSignatureParameter.
	/// </summary>
	/// <see cref="XmlSignatureParameter"/>
	public class XAdESSignatureParameter : XmlSignatureParameter, IXadesSignatureParameter
	{
		/// <summary>
		/// XAdESSignatureParameter constructor
		/// </summary>
		public XAdESSignatureParameter() : base()
		{
			// Set on the field directly, so construction raises no event. The WrongXadesUsage
			// check passes because this class implements IXadesSignatureParameter.
			this._signatureUsage = XmlSignatureUsage.XAdES;
		}

		/// <summary>
		/// The xAdES signature prefix
		/// </summary>
		public string XadesPrefix
		{
			get { return _xadesPrefix; }
			set 
			{
				// Null is stored as given. Only the initial value is "xades".
				_xadesPrefix = value;
				OnPropertyChanged("XadesPrefix");
			}
		}
		/// <summary>
		/// The xAdES signature prefix
		/// </summary>
		/// <see cref="XmlSignatureParameter.XmlPrefix"/>
		protected string _xadesPrefix = "xades";

		/// <summary>
		/// The XADES type.
		/// </summary>
		/// <see cref="XadesType"/>
		public XadesType XadesType
		{
			get { return _xadesType; }
			set 
			{
				_xadesType = value;
				OnPropertyChanged("XadesType");
			}
		}
		/// <summary>
		/// The XADES type.
		/// </summary>
		/// <see cref="XadesType"/>
		/// <remarks>
		/// The default value is XadesType.XAdES_BES
		/// </remarks>
		protected XadesType _xadesType = XadesType.XAdES_BES;

		/// <summary>
		/// All properties were changed.
		/// </summary>
		protected override void IntAllChanged()
		{
			// Base first, so the input and XML names are raised before the XAdES ones.
			base.IntAllChanged();

			OnPropertyChanged("XadesPrefix");
			OnPropertyChanged("XadesType");
		}
	}
}
