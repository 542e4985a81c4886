// Stand-in for the SecureBlackbox XAdES unit (SBXMLAdESIntf) that LordaRen.DocSigner calls. SecureBlackbox is
// a commercial library that no registry serves; the XAdES qualifying properties (ETSI TS 101 903) are
// written and read here over System.Xml, the signature time-stamp comes from the RFC 3161 client of TSP.cs.
// Written: XAdES 1.4.1 (namespace v1.3.2#, which 1.4.1 keeps) in forms BES (signing time, signing
// certificates), EPES (with an implied policy) and T (a SignatureTimeStamp). Forms C and richer need
// revocation data, which is not gathered here, so they are refused. Read: version (v1.1.1#, v1.2.2#; the
// v1.3.2# namespace reads as 1.4.1, the version in force that uses it), form (by the properties present)
// and signing time.
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using SBXMLSec;

namespace SBXMLAdESIntf
{
	public class TElXAdESQualifyingProperties
	{
		public string XAdESPrefix { get; set; }
	}

	internal static class XadesCore
	{
		internal const string Ns111 = "http://uri.etsi.org/01903/v1.1.1#";
		internal const string Ns122 = "http://uri.etsi.org/01903/v1.2.2#";
		internal const string Ns132 = "http://uri.etsi.org/01903/v1.3.2#";
		internal const string Ns141 = "http://uri.etsi.org/01903/v1.4.1#";
		internal const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

		/// <summary>The QualifyingProperties in a ds:Object of the signature, or null.</summary>
		internal static XmlElement FindProperties(XmlElement signature)
		{
			return signature.ChildNodes.OfType<XmlElement>().Where(o => o.LocalName == "Object" && o.NamespaceURI == XmlSecCore.DsigNs)
				.SelectMany(o => o.ChildNodes.OfType<XmlElement>())
				.FirstOrDefault(p => p.LocalName == "QualifyingProperties" && (p.NamespaceURI == Ns111 || p.NamespaceURI == Ns122 || p.NamespaceURI == Ns132));
		}

		/// <summary>
		/// Adds a SignatureTimeStamp over the inclusive C14N of ds:SignatureValue to UnsignedSignatureProperties;
		/// returns the topmost element added.
		/// </summary>
		internal static XmlElement AddTimestamp(XmlElement properties, XmlElement signature, SBHTTPTSPClient.TElHTTPTSPClient client)
		{
			if (properties == null)
				throw new InvalidOperationException("The signature has no XAdES qualifying properties.");
			if (client == null)
				throw new InvalidOperationException("A signature time-stamp needs a time-stamp client.");
			XmlElement value = XmlSecCore.Child(signature, "SignatureValue");
			byte[] token = client.Timestamp(XmlSecCore.CanonicalNode(value, SignedXml.XmlDsigC14NTransformUrl, null, false));
			XmlDocument doc = properties.OwnerDocument;
			Func<string, XmlElement> xa = name => doc.CreateElement(properties.Prefix, name, properties.NamespaceURI);
			XmlElement added = null;
			XmlElement unsignedProperties = XmlSecCore.Child(properties, "UnsignedProperties", properties.NamespaceURI);
			if (unsignedProperties == null)
			{
				added = unsignedProperties = xa("UnsignedProperties");
				if (properties.LastChild is XmlWhitespace)
					properties.InsertBefore(unsignedProperties, properties.LastChild);
				else
					properties.AppendChild(unsignedProperties);
			}
			XmlElement signatureProperties = XmlSecCore.Child(unsignedProperties, "UnsignedSignatureProperties", properties.NamespaceURI);
			if (signatureProperties == null)
				signatureProperties = XmlSecCore.Append(unsignedProperties, xa("UnsignedSignatureProperties"));
			XmlElement stamp = XmlSecCore.Append(signatureProperties, xa("SignatureTimeStamp"));
			stamp.SetAttribute("Id", "TS-" + Guid.NewGuid().ToString("N").Substring(0, 16));
			XmlSecCore.Append(stamp, doc.CreateElement(value.Prefix, "CanonicalizationMethod", XmlSecCore.DsigNs))
				.SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
			XmlSecCore.Append(stamp, xa("EncapsulatedTimeStamp")).InnerText = Convert.ToBase64String(token);
			return added ?? stamp;
		}
	}

	/// <summary>
	/// Version code 4 (1.4.1) is written; form codes 1 none (a plain XML signature), 2 BES, 3 EPES, 4 T.
	/// Included is kept as given: BES always carries signing time and signing certificates.
	/// </summary>
	public class TElXAdESSigner
	{
		private TElXAdESQualifyingProperties _properties;

		public int XAdESVersion { get; set; }
		public int XAdESForm { get; set; }
		public int Included { get; set; }
		public DateTime SigningTime { get; set; }
		public SBHTTPTSPClient.TElHTTPTSPClient TSPClient { get; set; }
		/// <summary>The signer's certificate first, then its chain: each is named in SigningCertificate.</summary>
		public SBCustomCertStorage.TElCustomCertStorage SigningCertificates { get; set; }
		public bool IgnoreTimestampFailure { get; set; }
		public TElXAdESQualifyingProperties QualifyingProperties { get { return _properties; } }

		/// <summary>Checks version, form and inputs and makes the qualifying properties (prefix "xades").</summary>
		public void Generate()
		{
			if (XAdESVersion != 4)
				throw new NotSupportedException("Only XAdES 1.4.1 (version code 4) is written.");
			if (XAdESForm < 1 || XAdESForm > 4)
				throw new NotSupportedException("XAdES form code " + XAdESForm + " is not written: forms C and richer need revocation data, which is not gathered.");
			if (XAdESForm >= 2 && (SigningCertificates == null || SigningCertificates.Count == 0))
				throw new InvalidOperationException("XAdES needs the signing certificate.");
			if (XAdESForm >= 4 && TSPClient == null)
				throw new InvalidOperationException("XAdES-T needs a time-stamp client.");
			_properties = new TElXAdESQualifyingProperties { XAdESPrefix = "xades" };
		}

		/// <summary>Appends a ds:Object with the QualifyingProperties to the signature; returns SignedProperties (null for form none).</summary>
		internal XmlElement Build(XmlElement signature, string dsPrefix, int digestCode)
		{
			if (_properties == null)
				throw new InvalidOperationException("Generate must run before the signature is saved.");
			if (XAdESForm < 2)
				return null;
			XmlDocument doc = signature.OwnerDocument;
			string prefix = _properties.XAdESPrefix ?? string.Empty, id = signature.GetAttribute("Id");
			Func<string, XmlElement> xa = name => doc.CreateElement(prefix, name, XadesCore.Ns132);
			Func<string, XmlElement> ds = name => doc.CreateElement(dsPrefix, name, XmlSecCore.DsigNs);
			XmlElement properties = XmlSecCore.Append(XmlSecCore.Append(signature, ds("Object")), xa("QualifyingProperties"));
			XmlSecCore.Declare(properties, prefix, XadesCore.Ns132);
			properties.SetAttribute("Target", "#" + id);
			XmlElement signedProperties = XmlSecCore.Append(properties, xa("SignedProperties"));
			signedProperties.SetAttribute("Id", id + "-SignedProperties");
			XmlElement signatureProperties = XmlSecCore.Append(signedProperties, xa("SignedSignatureProperties"));
			DateTime time = SigningTime.Kind == DateTimeKind.Local ? SigningTime.ToUniversalTime() : SigningTime;
			XmlSecCore.Append(signatureProperties, xa("SigningTime")).InnerText = time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
			XmlElement signingCertificate = XmlSecCore.Append(signatureProperties, xa("SigningCertificate"));
			for (int i = 0; i < SigningCertificates.Count; i++)
			{
				X509Certificate2 certificate = SigningCertificates.get_Certificates(i).Certificate;
				XmlElement cert = XmlSecCore.Append(signingCertificate, xa("Cert"));
				XmlElement certDigest = XmlSecCore.Append(cert, xa("CertDigest"));
				XmlSecCore.Append(certDigest, ds("DigestMethod")).SetAttribute("Algorithm", XmlSecCore.DigestUrl(digestCode));
				XmlSecCore.Append(certDigest, ds("DigestValue")).InnerText = Convert.ToBase64String(XmlSecCore.Hash(digestCode, certificate.RawData));
				XmlElement issuerSerial = XmlSecCore.Append(cert, xa("IssuerSerial"));
				XmlSecCore.Append(issuerSerial, ds("X509IssuerName")).InnerText = certificate.IssuerName.Name;
				byte[] serial = certificate.GetSerialNumber().Concat(new byte[] { 0 }).ToArray();
				XmlSecCore.Append(issuerSerial, ds("X509SerialNumber")).InnerText = new BigInteger(serial).ToString(CultureInfo.InvariantCulture);
			}
			if (XAdESForm == 3)
				XmlSecCore.Append(XmlSecCore.Append(signatureProperties, xa("SignaturePolicyIdentifier")), xa("SignaturePolicyImplied"));
			return signedProperties;
		}

		/// <summary>Once SignatureValue is set: the signature time-stamp of form T; returns the elements added, or null.</summary>
		internal XmlElement Complete(XmlElement signature)
		{
			if (XAdESForm < 4)
				return null;
			try
			{
				return XadesCore.AddTimestamp(XadesCore.FindProperties(signature), signature, TSPClient);
			}
			catch (Exception) when (IgnoreTimestampFailure)
			{
				return null;
			}
		}
	}

	public class TElXAdESVerifier : IDisposable
	{
		private XmlElement _signature, _properties;
		private TElXAdESQualifyingProperties _qualifyingProperties;

		internal void Load(XmlElement signature)
		{
			_signature = signature;
			_properties = XadesCore.FindProperties(signature);
			_qualifyingProperties = _properties == null ? null : new TElXAdESQualifyingProperties { XAdESPrefix = _properties.Prefix };
		}

		/// <summary>The loaded signature's qualifying properties, null when it has none.</summary>
		public TElXAdESQualifyingProperties QualifyingProperties { get { return _qualifyingProperties; } }

		/// <summary>1 (1.1.1), 2 (1.2.2) or 4 (1.4.1, namespace v1.3.2#); 0 without properties.</summary>
		public short XAdESVersion
		{
			get
			{
				if (_properties == null)
					return 0;
				return (short)(_properties.NamespaceURI == XadesCore.Ns111 ? 1 : _properties.NamespaceURI == XadesCore.Ns122 ? 2 : 4);
			}
		}

		/// <summary>The richest form whose properties are present: 8 A, 7 XL, 6 X, 5 C, 4 T, 3 EPES, 2 BES, 1 none; 0 without properties.</summary>
		public short XAdESForm
		{
			get
			{
				if (_properties == null)
					return 0;
				if (Has("ArchiveTimeStamp") || _properties.GetElementsByTagName("ArchiveTimeStamp", XadesCore.Ns141).Count > 0)
					return 8;
				if (Has("CertificateValues") || Has("RevocationValues"))
					return 7;
				if (Has("SigAndRefsTimeStamp") || Has("RefsOnlyTimeStamp"))
					return 6;
				if (Has("CompleteCertificateRefs"))
					return 5;
				if (Has("SignatureTimeStamp"))
					return 4;
				if (Has("SignaturePolicyIdentifier"))
					return 3;
				return (short)(Has("SignedProperties") ? 2 : 1);
			}
		}

		private bool Has(string localName)
		{
			return _properties.GetElementsByTagName(localName, _properties.NamespaceURI).Count > 0;
		}

		/// <summary>The signed SigningTime (UTC); default(DateTime) when absent.</summary>
		public DateTime SigningTime
		{
			get
			{
				XmlNode time = _properties == null ? null : _properties.GetElementsByTagName("SigningTime", _properties.NamespaceURI).Item(0);
				return time == null ? default(DateTime) : XmlConvert.ToDateTime(time.InnerText.Trim(), XmlDateTimeSerializationMode.Utc);
			}
		}

		/// <summary>Adds a signature time-stamp from tspClient to the loaded signature (certificates: not used).</summary>
		public void AddSignatureTimestamp(SBHTTPTSPClient.TElHTTPTSPClient tspClient, SBCustomCertStorage.TElCustomCertStorage certificates)
		{
			XadesCore.AddTimestamp(_properties, _signature, tspClient);
		}

		public void Dispose() { }
	}
}
