// Stand-in for the SecureBlackbox XML units (SBXMLCore, SBXMLSec, SBXMLSig, SBXMLTransform, SBXMLAdESIntf,
// SBXMLUtils, SBCryptoProvWin32) that LordaRen.DocSigner calls. SecureBlackbox is a commercial library that
// no registry serves; parsing, XPath and canonicalization are handed to System.Xml and XML-DSig to SignedXml.
using System;
using System.IO;
using SBX509;

namespace SBXMLCore
{
	public class TElXMLNamespaceMap
	{
		public void AddNamespace(string prefix, string uri) { throw new NotImplementedException(); }
	}

	public class TElXMLDOMNode
	{
		public TElXMLDOMNode FirstChild { get { throw new NotImplementedException(); } }
		public TElXMLDOMNode NextSibling { get { throw new NotImplementedException(); } }
		public int NodeType { get { throw new NotImplementedException(); } }
		public TElXMLDOMDocument OwnerDocument { get { throw new NotImplementedException(); } }
		public TElXMLDOMNode CloneNode(bool deep, TElXMLDOMDocument ownerDocument) { throw new NotImplementedException(); }
		public TElXMLDOMNode AppendChild(TElXMLDOMNode child) { throw new NotImplementedException(); }
	}

	public class TElXMLDOMElement : TElXMLDOMNode
	{
		public string LocalName { get { throw new NotImplementedException(); } }
		public bool HasAttribute(string name) { throw new NotImplementedException(); }
		public string GetAttribute(string name) { throw new NotImplementedException(); }
		public void SetAttribute(string name, string value) { throw new NotImplementedException(); }
		public void RemoveAttribute(string name) { throw new NotImplementedException(); }
	}

	public class TElXMLDOMDocumentType : TElXMLDOMNode
	{
		public void ResolveExternalDTD(string dtd) { throw new NotImplementedException(); }
	}

	public class TElXMLNodeSet : IDisposable
	{
		public int Count { get { throw new NotImplementedException(); } }
		public TElXMLDOMNode this[int index] { get { throw new NotImplementedException(); } }
		public void Dispose() { }
	}

	public class TElXMLDOMDocument : TElXMLDOMNode, IDisposable
	{
		public TElXMLDOMElement DocumentElement { get { throw new NotImplementedException(); } }
		public TElXMLDOMDocumentType DocumentType { get { throw new NotImplementedException(); } }
		public TElXMLDOMElement CreateElement(string name) { throw new NotImplementedException(); }
		public void LoadFromStream(Stream stream, string encoding, bool preserveWhitespace) { throw new NotImplementedException(); }
		public void SaveToStream(Stream stream, short canonicalizationMethod, string encoding) { throw new NotImplementedException(); }
		public TElXMLNodeSet SelectNodes(string xPath) { throw new NotImplementedException(); }
		public TElXMLNodeSet SelectNodes(string xPath, TElXMLNamespaceMap namespaces) { throw new NotImplementedException(); }
		public void Dispose() { }
	}
}

namespace SBXMLTransform
{
	public class TElXMLTransform
	{
	}

	public class TElXMLEnvelopedSignatureTransform : TElXMLTransform
	{
	}

	public class TElXMLTransformChain
	{
		public int Add(TElXMLTransform transform) { throw new NotImplementedException(); }
	}
}

namespace SBXMLSec
{
	using SBXMLCore;

	public class TElXMLReference
	{
		public int DigestMethod { get; set; }
		public string URI { get; set; }
		public TElXMLDOMNode URINode { get; set; }
		public TElXMLNodeSet URINodes { get; set; }
		public SBXMLTransform.TElXMLTransformChain TransformChain { get; } = new SBXMLTransform.TElXMLTransformChain();
	}

	public class TElXMLReferenceList
	{
		public int Add(TElXMLReference reference) { throw new NotImplementedException(); }
		public int Count { get { throw new NotImplementedException(); } }
		public TElXMLReference this[int index] { get { throw new NotImplementedException(); } }
	}

	public class TElXMLKeyInfoX509Data : IDisposable
	{
		public TElXMLKeyInfoX509Data(bool ownCertificate) { }
		public TElX509Certificate Certificate { get; set; }
		public SBCustomCertStorage.TElCustomCertStorage CertStorage { get; set; }
		public void Dispose() { }
	}
}

namespace SBXMLAdESIntf
{
	public class TElXAdESQualifyingProperties
	{
		public string XAdESPrefix { get; set; }
	}

	public class TElXAdESSigner
	{
		public int XAdESVersion { get; set; }
		public int XAdESForm { get; set; }
		public int Included { get; set; }
		public DateTime SigningTime { get; set; }
		public SBHTTPTSPClient.TElHTTPTSPClient TSPClient { get; set; }
		public SBCustomCertStorage.TElCustomCertStorage SigningCertificates { get; set; }
		public bool IgnoreTimestampFailure { get; set; }
		public void Generate() { throw new NotImplementedException(); }
		public TElXAdESQualifyingProperties QualifyingProperties { get { throw new NotImplementedException(); } }
	}

	public class TElXAdESVerifier : IDisposable
	{
		public TElXAdESQualifyingProperties QualifyingProperties { get { throw new NotImplementedException(); } }
		public short XAdESVersion { get { throw new NotImplementedException(); } }
		public short XAdESForm { get { throw new NotImplementedException(); } }
		public DateTime SigningTime { get { throw new NotImplementedException(); } }
		public void AddSignatureTimestamp(SBHTTPTSPClient.TElHTTPTSPClient tspClient, SBCustomCertStorage.TElCustomCertStorage certificates) { throw new NotImplementedException(); }
		public void Dispose() { }
	}
}

namespace SBXMLSig
{
	using SBXMLCore;
	using SBXMLSec;

	public delegate void TSBXMLFormatElementEvent(object Sender, TElXMLDOMElement Element, int Level, string Path, ref string StartTagWhitespace, ref string EndTagWhitespace);

	public class TElXMLSignature
	{
		public string SignaturePrefix { get; set; }
	}

	public class TElXMLSigner
	{
		public int SignatureType { get; set; }
		public int CanonicalizationMethod { get; set; }
		public int SignatureMethodType { get; set; }
		public int SignatureMethod { get; set; }
		public string KeyName { get; set; }
		public bool IncludeKey { get; set; }
		public TElXMLKeyInfoX509Data KeyData { get; set; }
		public TElXMLReferenceList References { get; set; }
		public event TSBXMLFormatElementEvent OnFormatElement;
		public SBXMLAdESIntf.TElXAdESSigner XAdESProcessor { get; set; }
		public void UpdateReferencesDigest() { throw new NotImplementedException(); }
		public void GenerateSignature() { throw new NotImplementedException(); }
		public TElXMLSignature Signature { get { throw new NotImplementedException(); } }
		public void Save(ref TElXMLDOMNode location) { throw new NotImplementedException(); }
	}

	public class TElXMLVerifier : IDisposable
	{
		public SBXMLAdESIntf.TElXAdESVerifier XAdESProcessor { get; set; }
		public void Load(TElXMLDOMElement element) { throw new NotImplementedException(); }
		public TElXMLReferenceList References { get { throw new NotImplementedException(); } }
		public bool ValidateSignature() { throw new NotImplementedException(); }
		public bool ValidateReference(TElXMLReference reference) { throw new NotImplementedException(); }
		public TElX509Certificate SignerCertificate { get { throw new NotImplementedException(); } }
		public void RemoveSignature() { throw new NotImplementedException(); }
		public void Dispose() { }
	}
}

namespace SBXMLUtils
{
	using SBXMLCore;

	public static class __Global
	{
		public static TElXMLDOMElement FindElementById(TElXMLDOMNode root, string id) { throw new NotImplementedException(); }
		public static string ExtractIdFromLocalURI(string uri) { throw new NotImplementedException(); }
	}
}

namespace SBCryptoProvWin32
{
	public class EElWin32CryptoProviderError : Exception
	{
		public EElWin32CryptoProviderError(string message) : base(message) { }
	}
}
