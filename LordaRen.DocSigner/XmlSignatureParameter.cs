using System.Xml;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the XmlSignatureParameter.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class XmlSignatureParameter : SignatureParameter, IXmlSignatureParameter
	{
		/// <summary>
		/// The usage of a signed xml's example
		/// </summary>
		/// <see cref="XmlSignatureUsage"/>
		public XmlSignatureUsage SignatureUsage
		{
			get { return _signatureUsage; }
			set 
			{ 
				// XAdES may be set on a plain XmlSignatureParameter. IntValidate then reports
				// WrongXadesUsage.
				_signatureUsage = value;
				OnPropertyChanged("SignatureUsage");
			}
		}
		/// <summary>
		/// The usage of a signed xml's example
		/// </summary>
		/// <see cref="XmlSignatureUsage"/>
		/// <remarks>
		/// The default value is XmlSignatureUsage.XML
		/// </remarks>
		protected XmlSignatureUsage _signatureUsage = XmlSignatureUsage.XML;

		/// <summary>
		/// The type of the xml signature
		/// </summary>
		/// <see cref="XmlSignatureType"/>
		public XmlSignatureType SignatureType
		{
			get { return _signatureType; }
			set 
			{ 
				_signatureType = value;
				OnPropertyChanged("SignatureType");
			}
		}
		/// <summary>
		/// The type of the xml signature
		/// </summary>
		/// <see cref="XmlSignatureType"/>
		/// <remarks>
		/// The default value is XmlSignatureType.Enveloped
		/// </remarks>
		protected XmlSignatureType _signatureType = XmlSignatureType.Enveloped;

		/// <summary>
		/// The canonicalization algorythm of a signed element
		/// </summary>
		/// <see cref="XmlSignatureCanonicalization"/>
		public XmlSignatureCanonicalization SignatureCanonicalization
		{
			get { return _signatureCanonicalization; }
			set
			{
				_signatureCanonicalization = value;
				OnPropertyChanged("SignatureCanonicalization");
			}
		}
		/// <summary>
		/// The canonicalization algorythm of a signed element
		/// </summary>
		/// <see cref="XmlSignatureCanonicalization"/>
		/// <remarks>
		/// The default value is XmlSignatureCanonicalization.Canonical
		/// </remarks>
		protected XmlSignatureCanonicalization _signatureCanonicalization = XmlSignatureCanonicalization.Canonical;

		/// <summary>
		/// XmlSignatureParameter constructor
		/// </summary>
		public XmlSignatureParameter() : base()
		{
		}

		/// <summary>
		/// The source document for the XML signature
		/// </summary>
		public XmlDocument InputXml
		{
			get { return _inputXml; }
			set
			{
				// Null clears the input bytes as well.
				_inputXml = value;
				ChangeInputXml();
			}
		}
		/// <summary>
		/// The source document for the XML signature
		/// </summary>
		protected XmlDocument _inputXml;

		/// <summary>
		/// The charset encoding of a signed xml's example
		/// </summary>
		/// <see cref="XmlCharsetEncoding"/>
		public XmlCharsetEncoding CharsetEncoding
			{
			get { return _charsetEncoding; }
			set
			{
				// The value is stored only. IntChangeInputXml does not apply it when turning
				// InputXml into bytes.
				_charsetEncoding = value;
				OnPropertyChanged("CharsetEncoding");
			}
		}
		/// <summary>
		/// The charset encoding of a signed xml's example
		/// </summary>
		/// <see cref="XmlCharsetEncoding"/>
		/// <remarks>
		/// The default value is XmlCharsetEncoding.UTF8
		/// </remarks>
		protected XmlCharsetEncoding _charsetEncoding = XmlCharsetEncoding.UTF8;

		/// <summary>
		/// The signature prefix
		/// </summary>
		/// <remarks>
		/// The default value is "dsig"
		/// </remarks>
		public string XmlPrefix
		{
			get { return _xmlPrefix; }
			set 
			{ 
				_xmlPrefix = value;
				OnPropertyChanged("XmlPrefix");
			}
		}
		/// <summary>
		/// The signature prefix
		/// </summary>
		/// <remarks>
		/// The default value is "dsig"
		/// </remarks>
		protected string _xmlPrefix = "dsig";

		/// <summary>
		///  Provides a collection of XPath elements.
		/// </summary>
		private List<string> _xPath = new List<string>();

		/// <summary>
		///  Provides a collectionf DTD elements.
		/// </summary>
		private List<string> _dTDs = new List<string>();

		/// <summary>
		///  Provides a collection of XPath elements.
		/// </summary>
		public IEnumerable<string> XPaths
		{
			// Returns the internal list itself. Enumerating it while AddXPath or RemoveXPath runs
			// throws InvalidOperationException.
			get { return _xPath; }
		}

		/// <summary>
		///  Provides a collectionf DTD elements.
		/// </summary>
		public IEnumerable<string> DTDs
		{
			get { return _dTDs; }
		}

		/// <summary>
		/// Adds an xPath element
		/// </summary>
		/// <param name="xPath">An xPath element</param>
		public void AddXPath(string xPath)
		{
			// Duplicates are kept. RemoveXPath removes only the first match.
			_xPath.Add(xPath);
			OnPropertyChanged("XPaths");
		}

		/// <summary>
		/// Removes an xPath element
		/// </summary>
		/// <param name="xPath">An xPath element</param>
		/// <returns>True, if the xPath element is removed</returns>
		public bool RemoveXPath(string xPath)
	{
			bool result = _xPath.Remove(xPath);
			// Raised even when nothing was removed.
			OnPropertyChanged("XPaths");

			return result;
	}

		/// <summary>
		/// Clears collection of xPath elements
		/// </summary>
		public void ClearXPaths()
		{
			_xPath.Clear();
			OnPropertyChanged("XPaths");
		}

		/// <summary>
		/// Adds a DTD element
		/// </summary>
		/// <param name="dtd">A DTD element</param>
		public void AddDTD(string dtd)
		{
			// Duplicates are kept. RemoveDTD removes only the first match.
			_dTDs.Add(dtd);
			OnPropertyChanged("DTDs");
		}

		/// <summary>
		/// Removes an DTD element
		/// </summary>
		/// <param name="dtd">A DTD element</param>
		/// <returns>True, if the DTD element is removed</returns>
		public bool RemoveDTD(string dtd)
		{
			bool result = _dTDs.Remove(dtd);
			OnPropertyChanged("DTDs");

			return result;
		}

		/// <summary>
		/// Clears collection of DTD elements
		/// </summary>
		public void ClearDTDs()
		{
			_dTDs.Clear();
			OnPropertyChanged("DTDs");
		}

		/// <summary>
		/// Provides raising a PropertyChanged event whenever changing an InputXml property.
		/// </summary>
		protected void IntChangeInputXml()
		{
			// The bytes are a snapshot. Later edits to the XmlDocument reach InputBytes only when
			// InputXml is assigned again.
			_inputPath = string.Empty;

			using (MemoryStream ms = new MemoryStream())
			{
				// XmlDocument.Save follows the document's own declaration, so CharsetEncoding does
				// not affect these bytes.
				_inputXml?.Save(ms);
				// The fields are written directly. Going through the setters would run the
				// overrides below, which set _inputXml to null.
				_inputBytes = _inputXml == null ? null : ms.ToArray();
			}

			OnPropertyChanged("InputPath");
			OnPropertyChanged("InputBytes");
			OnPropertyChanged("InputXml");

		}

		/// <summary>
		/// Provides raising a PropertyChanged event whenever changing an InputBytes property.
		/// </summary>
		protected override void IntChangeInputBytes()
		{
			// Setting InputBytes or InputPath drops the document, so InputXml is non-null only
			// when it was the last input set.
			base.IntChangeInputBytes();
			_inputXml = null;
			OnPropertyChanged("InputXml");
		}

		/// <summary>
		/// Provides raising a PropertyChanged event whenever changing an InputPath property.
		/// </summary>
		protected override void IntChangeInputPath()
		{
			base.IntChangeInputPath();
			_inputXml = null;
			OnPropertyChanged("InputXml");
		}

		/// <summary>
		/// All properties were changed.
		/// </summary>
		protected override void IntAllChanged()
		{
			base.IntAllChanged();
			OnPropertyChanged("SignatureUsage");
			OnPropertyChanged("SignatureType");
			OnPropertyChanged("SignatureCanonicalization");
			OnPropertyChanged("InputXml");
			OnPropertyChanged("CharsetEncoding");
			OnPropertyChanged("XPaths");
			OnPropertyChanged("DTDs");
			OnPropertyChanged("XmlPrefix");
		}

		/// <summary>
		/// Validates source data and output settings
		/// </summary>
		/// <returns>A validation result</returns>
		protected override ISignatureValidationResult IntValidate()
		{
			// XAdESSignatureParameter passes this check because it implements
			// IXadesSignatureParameter.
			ISignatureValidationResult result = base.IntValidate();

			//Back compatibility
			if(SignatureUsage == XmlSignatureUsage.XAdES && !(this is IXadesSignatureParameter))
				result.AddError("WrongXadesUsage", LordaRen.DocSigner.Properties.Resources.WrongXadesUsage);

				return result;
		}

		/// <see cref="XmlSignatureParameter.IntChangeInputXml"/>
		protected void ChangeInputXml()
		{
			IntChangeInputXml();
		}
	}
}
