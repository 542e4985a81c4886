// Stand-in for the SecureBlackbox XML signature units (SBXMLSec, SBXMLSig, SBXMLTransform) that
// LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry serves; the signature
// element is built here, its SignedInfo is canonicalized and hashed by SignedXml
// (System.Security.Cryptography.Xml), references are digested over the C14N of System.Security.Cryptography.Xml.
// A reference resolves to the node the caller assigns: URINode (URI "" = that node's whole document, "#id" =
// that element) or URINodes (an XPath node set, kept as the URI of a detached signature; its data are the
// canonical forms of the nodes one after another). A "#id" left unassigned is looked up in the signature's
// own document (the XAdES SignedProperties of a detached signature).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using SBX509;

namespace SBXMLTransform
{
	public class TElXMLTransform
	{
		internal string Algorithm { get; set; }
	}

	public class TElXMLEnvelopedSignatureTransform : TElXMLTransform
	{
		public TElXMLEnvelopedSignatureTransform() { Algorithm = SignedXml.XmlDsigEnvelopedSignatureTransformUrl; }
	}

	public class TElXMLTransformChain
	{
		internal readonly List<TElXMLTransform> Items = new List<TElXMLTransform>();

		public int Add(TElXMLTransform transform)
		{
			Items.Add(transform);
			return Items.Count - 1;
		}
	}
}

namespace SBXMLSec
{
	using SBXMLCore;
	using SBXMLTransform;

	public class TElXMLReference
	{
		public int DigestMethod { get; set; }
		public string URI { get; set; }
		public TElXMLDOMNode URINode { get; set; }
		public TElXMLNodeSet URINodes { get; set; }
		public TElXMLTransformChain TransformChain { get; } = new TElXMLTransformChain();
		internal byte[] DigestValue { get; set; }
		internal string Type { get; set; }
	}

	public class TElXMLReferenceList
	{
		internal readonly List<TElXMLReference> Items = new List<TElXMLReference>();

		public int Add(TElXMLReference reference)
		{
			Items.Add(reference);
			return Items.Count - 1;
		}

		public int Count { get { return Items.Count; } }
		public TElXMLReference this[int index] { get { return Items[index]; } }
	}

	public class TElXMLKeyInfoX509Data : IDisposable
	{
		public TElXMLKeyInfoX509Data(bool ownCertificate) { }
		public TElX509Certificate Certificate { get; set; }
		/// <summary>Further certificates written into X509Data after Certificate.</summary>
		public SBCustomCertStorage.TElCustomCertStorage CertStorage { get; set; }
		public void Dispose() { }
	}

	/// <summary>Algorithm codes, canonicalization and digests shared by signer, verifier and XAdES.</summary>
	internal static class XmlSecCore
	{
		internal const string DsigNs = SignedXml.XmlDsigNamespaceUrl;

		/// <summary>Canonicalization codes 1 to 4: C14N, C14N with comments, exclusive, exclusive with comments.</summary>
		internal static string C14NUrl(int code)
		{
			switch (code)
			{
				case 1: return SignedXml.XmlDsigC14NTransformUrl;
				case 2: return SignedXml.XmlDsigC14NWithCommentsTransformUrl;
				case 3: return SignedXml.XmlDsigExcC14NTransformUrl;
				case 4: return SignedXml.XmlDsigExcC14NWithCommentsTransformUrl;
				case 5: throw new NotSupportedException("Minimal canonicalization cannot canonicalize a signature; choose C14N or exclusive C14N.");
				default: throw new ArgumentOutOfRangeException("canonicalizationMethod", code, "Unknown canonicalization method.");
			}
		}

		internal static Transform CreateC14N(string url)
		{
			switch (url)
			{
				case SignedXml.XmlDsigC14NTransformUrl: return new XmlDsigC14NTransform(false);
				case SignedXml.XmlDsigC14NWithCommentsTransformUrl: return new XmlDsigC14NTransform(true);
				case SignedXml.XmlDsigExcC14NTransformUrl: return new XmlDsigExcC14NTransform(false);
				case SignedXml.XmlDsigExcC14NWithCommentsTransformUrl: return new XmlDsigExcC14NTransform(true);
				default: return null;
			}
		}

		/// <summary>Signature method codes 2 to 5: RSA with SHA-1, SHA-256, SHA-384, SHA-512.</summary>
		internal static string SignatureUrl(int code)
		{
			switch (code)
			{
				case 2: return SignedXml.XmlDsigRSASHA1Url;
				case 3: return SignedXml.XmlDsigRSASHA256Url;
				case 4: return SignedXml.XmlDsigRSASHA384Url;
				case 5: return SignedXml.XmlDsigRSASHA512Url;
				default: throw new ArgumentOutOfRangeException("signatureMethod", code, "Unknown signature method.");
			}
		}

		/// <summary>The digest code of the hash a signature method code signs with.</summary>
		internal static int DigestFor(int signatureMethod)
		{
			SignatureUrl(signatureMethod);
			return signatureMethod == 2 ? 1 : signatureMethod;
		}

		private static readonly string[] DigestUrls = { null, SignedXml.XmlDsigSHA1Url, null, SignedXml.XmlDsigSHA256Url, SignedXml.XmlDsigSHA384Url, SignedXml.XmlDsigSHA512Url };
		private static readonly HashAlgorithmName[] DigestNames = { default(HashAlgorithmName), HashAlgorithmName.SHA1, default(HashAlgorithmName), HashAlgorithmName.SHA256, HashAlgorithmName.SHA384, HashAlgorithmName.SHA512 };

		/// <summary>Digest codes 1, 3, 4, 5: SHA-1, SHA-256, SHA-384, SHA-512.</summary>
		internal static string DigestUrl(int code)
		{
			if (code < 0 || code >= DigestUrls.Length || DigestUrls[code] == null)
				throw new ArgumentOutOfRangeException("digestMethod", code, "Unknown digest method.");
			return DigestUrls[code];
		}

		/// <summary>The code of a digest algorithm URI, 0 when unknown.</summary>
		internal static int DigestCode(string url)
		{
			return Math.Max(0, Array.IndexOf(DigestUrls, url));
		}

		internal static byte[] Hash(int digestCode, byte[] data)
		{
			DigestUrl(digestCode);
			using (IncrementalHash hash = IncrementalHash.CreateHash(DigestNames[digestCode]))
			{
				hash.AppendData(data);
				return hash.GetHashAndReset();
			}
		}

		internal static byte[] Canonicalize(XmlDocument document, string c14nUrl)
		{
			Transform transform = CreateC14N(c14nUrl);
			transform.Resolver = null;
			transform.LoadInput(document);
			using (var output = (Stream)transform.GetOutput(typeof(Stream)))
			using (var ms = new MemoryStream())
			{
				output.CopyTo(ms);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// The canonical form of a document or element (an element with the namespace declarations and xml:
		/// attributes in scope from its ancestors), without the exclude element and, unless keepComments, without
		/// comments. Other nodes of an XPath node set give their XML text.
		/// </summary>
		internal static byte[] CanonicalNode(XmlNode node, string c14nUrl, XmlElement exclude, bool keepComments)
		{
			XmlDocument copy;
			XmlNode copyRoot;
			if (node is XmlDocument)
				copyRoot = copy = (XmlDocument)node.CloneNode(true);
			else if (node is XmlElement)
			{
				copy = new XmlDocument { PreserveWhitespace = true };
				copyRoot = copy.AppendChild(copy.ImportNode(node, true));
				AddNamespacesInScope((XmlElement)copyRoot, node.ParentNode as XmlElement);
			}
			else
				return Encoding.UTF8.GetBytes(node.OuterXml);
			XmlNode twin = exclude == null ? null : Twin(node, exclude, copyRoot);
			if (twin != null)
				twin.ParentNode.RemoveChild(twin);
			if (!keepComments)
				foreach (XmlNode comment in copy.SelectNodes("//comment()").Cast<XmlNode>().ToList())
					comment.ParentNode.RemoveChild(comment);
			return Canonicalize(copy, c14nUrl);
		}

		private static void AddNamespacesInScope(XmlElement copy, XmlElement ancestor)
		{
			bool defaultToAdd = true;
			for (XmlElement e = ancestor; e != null; e = e.ParentNode as XmlElement)
				foreach (XmlAttribute a in e.Attributes)
				{
					bool isDefault = a.Prefix.Length == 0 && a.LocalName == "xmlns";
					if (isDefault ? !defaultToAdd : a.Prefix != "xmlns" && a.Prefix != "xml")
						continue;
					defaultToAdd &= !isDefault;
					if (!copy.HasAttribute(a.Name) && !(isDefault && copy.Prefix.Length == 0))
						copy.SetAttributeNode((XmlAttribute)copy.OwnerDocument.ImportNode(a, true));
				}
		}

		/// <summary>The node of the copy at the place target has under root, or null when target is not under root.</summary>
		private static XmlNode Twin(XmlNode root, XmlNode target, XmlNode copyRoot)
		{
			var path = new List<int>();
			for (XmlNode n = target; n != root; n = n.ParentNode)
			{
				if (n == null || n.ParentNode == null)
					return null;
				int index = 0;
				for (XmlNode s = n.PreviousSibling; s != null; s = s.PreviousSibling)
					index++;
				path.Add(index);
			}
			XmlNode twin = copyRoot;
			for (int i = path.Count - 1; i >= 0; i--)
				twin = twin.ChildNodes[path[i]];
			return twin;
		}

		/// <summary>
		/// The digest of a reference after its transforms (enveloped: without signature; a C14N transform: the
		/// canonicalization, inclusive C14N when none). Same-document references drop comments.
		/// </summary>
		internal static byte[] ReferenceDigest(TElXMLReference reference, XmlElement signature, XmlNode fallbackTarget)
		{
			string c14n = SignedXml.XmlDsigC14NTransformUrl;
			bool enveloped = false;
			foreach (TElXMLTransform transform in reference.TransformChain.Items)
				if (transform.Algorithm == SignedXml.XmlDsigEnvelopedSignatureTransformUrl)
					enveloped = true;
				else if (CreateC14N(transform.Algorithm) != null)
					c14n = transform.Algorithm;
				else
					throw new NotSupportedException("Transform " + transform.Algorithm + " is not supported.");
			XmlElement exclude = enveloped ? signature : null;
			using (var data = new MemoryStream())
			{
				if (reference.URINodes != null)
					foreach (TElXMLDOMNode node in reference.URINodes.Items)
					{
						byte[] part = CanonicalNode(node.Node, c14n, exclude, true);
						data.Write(part, 0, part.Length);
					}
				else
				{
					XmlNode target = reference.URINode != null ? reference.URINode.Node : fallbackTarget;
					if (target == null)
						throw new XmlException("Reference " + reference.URI + " points at nothing.");
					if (string.IsNullOrEmpty(reference.URI) && !(target is XmlDocument))
						target = target.OwnerDocument;
					byte[] part = CanonicalNode(target, c14n, exclude, false);
					data.Write(part, 0, part.Length);
				}
				return Hash(reference.DigestMethod, data.ToArray());
			}
		}

		internal static XmlElement Child(XmlNode parent, string localName, string ns = DsigNs)
		{
			return parent == null ? null : parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName && e.NamespaceURI == ns);
		}

		internal static T Append<T>(XmlNode parent, T child) where T : XmlNode
		{
			parent.AppendChild(child);
			return child;
		}

		/// <summary>Adds the xmlns (prefix empty) or xmlns:prefix declaration of ns to element.</summary>
		internal static void Declare(XmlElement element, string prefix, string ns)
		{
			XmlAttribute declaration = element.OwnerDocument.CreateAttribute(string.IsNullOrEmpty(prefix) ? "xmlns" : "xmlns:" + prefix);
			declaration.Value = ns;
			element.SetAttributeNode(declaration);
		}
	}

	/// <summary>The hash of a signature's canonical SignedInfo, computed by SignedXml as it does to check the signature.</summary>
	internal static class SignedInfoDigest
	{
		internal static byte[] Compute(XmlElement signature, out HashAlgorithmName hashAlgorithm)
		{
			var signedXml = new SignedXml(signature);
			signedXml.LoadXml(signature);
			var capture = new HashCapture();
			try
			{
				signedXml.CheckSignature(capture);
			}
			catch (HashCapture.Captured)
			{
			}
			if (capture.Hash == null)
				throw new CryptographicException("SignedInfo uses a canonicalization or signature method that is not accepted.");
			hashAlgorithm = capture.Name;
			return capture.Hash;
		}

		/// <summary>A public key stand-in that records the hash SignedXml asks it to verify, then stops the check.</summary>
		private sealed class HashCapture : RSA
		{
			internal sealed class Captured : Exception { }

			internal byte[] Hash;
			internal HashAlgorithmName Name;

			public override RSAParameters ExportParameters(bool includePrivateParameters) { throw new NotSupportedException(); }
			public override void ImportParameters(RSAParameters parameters) { throw new NotSupportedException(); }

			public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
			{
				Hash = hash;
				Name = hashAlgorithm;
				throw new Captured();
			}
		}
	}
}

namespace SBXMLSig
{
	using SBCryptoProvWin32;
	using SBXMLCore;
	using SBXMLSec;
	using SBXMLTransform;

	public delegate void TSBXMLFormatElementEvent(object Sender, TElXMLDOMElement Element, int Level, string Path, ref string StartTagWhitespace, ref string EndTagWhitespace);

	public class TElXMLSignature
	{
		public string SignaturePrefix { get; set; }
	}

	/// <summary>
	/// Signature types 1 detached (a new document holding the signature), 2 enveloping (the location moves into
	/// a ds:Object of the signature, references with URI "" point at that object), 4 enveloped (the signature
	/// is appended to the location).
	/// </summary>
	public class TElXMLSigner
	{
		private RSA _key;

		public int SignatureType { get; set; }
		public int CanonicalizationMethod { get; set; }
		/// <summary>0: a public key signature (the only kind made here).</summary>
		public int SignatureMethodType { get; set; }
		public int SignatureMethod { get; set; }
		public string KeyName { get; set; }
		/// <summary>Writes ds:KeyInfo with KeyName and the X509Data of KeyData.</summary>
		public bool IncludeKey { get; set; }
		public TElXMLKeyInfoX509Data KeyData { get; set; }
		public TElXMLReferenceList References { get; set; } = new TElXMLReferenceList();
		/// <summary>Asked for the whitespace before the start tag and the end tag of each element the signer writes.</summary>
		public event TSBXMLFormatElementEvent OnFormatElement;
		public SBXMLAdESIntf.TElXAdESSigner XAdESProcessor { get; set; }
		public TElXMLSignature Signature { get; private set; }

		/// <summary>Digests every reference as it is now; Save digests them again where the signature is put.</summary>
		public void UpdateReferencesDigest()
		{
			foreach (TElXMLReference reference in References.Items)
			{
				AddCanonicalization(reference);
				reference.DigestValue = XmlSecCore.ReferenceDigest(reference, null, null);
			}
		}

		private void AddCanonicalization(TElXMLReference reference)
		{
			if (!reference.TransformChain.Items.Any(t => XmlSecCore.CreateC14N(t.Algorithm) != null))
				reference.TransformChain.Add(new TElXMLTransform { Algorithm = XmlSecCore.C14NUrl(CanonicalizationMethod) });
		}

		/// <summary>Checks the algorithms and takes the signer's private key; the signature value is made by Save.</summary>
		public void GenerateSignature()
		{
			if (SignatureMethodType != 0)
				throw new NotSupportedException("Only public key signatures are made.");
			XmlSecCore.SignatureUrl(SignatureMethod);
			XmlSecCore.C14NUrl(CanonicalizationMethod);
			X509Certificate2 certificate = KeyData == null || KeyData.Certificate == null ? null : KeyData.Certificate.Certificate;
			if (certificate == null)
				throw new InvalidOperationException("No signing certificate is set.");
			try
			{
				_key = certificate.GetRSAPrivateKey();
			}
			catch (CryptographicException e)
			{
				throw new EElWin32CryptoProviderError(e.Message, e);
			}
			if (_key == null)
				throw new EElWin32CryptoProviderError("The signing certificate has no RSA private key.");
			Signature = new TElXMLSignature();
		}

		/// <summary>
		/// Writes the signature at location (a new document when null, location then gives the signature
		/// element), digests the references there, signs SignedInfo and, for XAdES-T, adds the time-stamp.
		/// </summary>
		public void Save(ref TElXMLDOMNode location)
		{
			if (Signature == null)
				throw new InvalidOperationException("GenerateSignature must run before Save.");
			if (location == null && SignatureType != 1)
				throw new ArgumentNullException("location");
			XmlDocument doc = location == null ? new XmlDocument { PreserveWhitespace = true } : location.Node as XmlDocument ?? location.Node.OwnerDocument;
			string prefix = Signature.SignaturePrefix ?? string.Empty;
			Func<string, XmlElement> ds = name => doc.CreateElement(prefix, name, XmlSecCore.DsigNs);
			string id = "Signature-" + Guid.NewGuid().ToString("N").Substring(0, 16);

			XmlElement signature = ds("Signature");
			XmlSecCore.Declare(signature, prefix, XmlSecCore.DsigNs);
			signature.SetAttribute("Id", id);
			XmlElement signedInfo = XmlSecCore.Append(signature, ds("SignedInfo"));
			XmlSecCore.Append(signedInfo, ds("CanonicalizationMethod")).SetAttribute("Algorithm", XmlSecCore.C14NUrl(CanonicalizationMethod));
			XmlSecCore.Append(signedInfo, ds("SignatureMethod")).SetAttribute("Algorithm", XmlSecCore.SignatureUrl(SignatureMethod));
			XmlElement signatureValue = XmlSecCore.Append(signature, ds("SignatureValue"));
			if (IncludeKey && KeyData != null)
				WriteKeyInfo(XmlSecCore.Append(signature, ds("KeyInfo")), ds);

			var references = new List<TElXMLReference>(References.Items);
			XmlNode content = null;
			if (location == null)
				doc.AppendChild(signature);
			else if (SignatureType == 2)
			{
				content = location.Node;
				XmlElement data = XmlSecCore.Append(signature, ds("Object"));
				data.SetAttribute("Id", id + "-Object");
				content.ParentNode.ReplaceChild(signature, content);
				data.AppendChild(content);
				foreach (TElXMLReference reference in references.Where(r => string.IsNullOrEmpty(r.URI)))
				{
					reference.URI = "#" + id + "-Object";
					reference.URINode = TElXMLDOMNode.Wrap(data);
				}
			}
			else
				location.Node.AppendChild(signature);

			int digest = XmlSecCore.DigestFor(SignatureMethod);
			XmlElement signedProperties = XAdESProcessor == null ? null : XAdESProcessor.Build(signature, prefix, digest);
			if (signedProperties != null)
				references.Add(new TElXMLReference
				{
					URI = "#" + signedProperties.GetAttribute("Id"),
					URINode = TElXMLDOMNode.Wrap(signedProperties),
					DigestMethod = digest,
					Type = SBXMLAdESIntf.XadesCore.SignedPropertiesType,
				});
			var digestValues = new List<XmlElement>();
			foreach (TElXMLReference reference in references)
			{
				AddCanonicalization(reference);
				XmlElement element = XmlSecCore.Append(signedInfo, ds("Reference"));
				element.SetAttribute("URI", reference.URI ?? string.Empty);
				if (reference.Type != null)
					element.SetAttribute("Type", reference.Type);
				XmlElement transforms = XmlSecCore.Append(element, ds("Transforms"));
				foreach (TElXMLTransform transform in reference.TransformChain.Items)
					XmlSecCore.Append(transforms, ds("Transform")).SetAttribute("Algorithm", transform.Algorithm);
				XmlSecCore.Append(element, ds("DigestMethod")).SetAttribute("Algorithm", XmlSecCore.DigestUrl(reference.DigestMethod));
				digestValues.Add(XmlSecCore.Append(element, ds("DigestValue")));
			}

			Format(signature, content, false);
			for (int i = 0; i < references.Count; i++)
			{
				references[i].DigestValue = XmlSecCore.ReferenceDigest(references[i], signature, null);
				digestValues[i].InnerText = Convert.ToBase64String(references[i].DigestValue);
			}
			try
			{
				HashAlgorithmName name;
				byte[] hash = SignedInfoDigest.Compute(signature, out name);
				signatureValue.InnerText = Convert.ToBase64String(_key.SignHash(hash, name, RSASignaturePadding.Pkcs1));
			}
			catch (CryptographicException e)
			{
				throw new EElWin32CryptoProviderError(e.Message, e);
			}
			XmlElement unsigned = XAdESProcessor == null ? null : XAdESProcessor.Complete(signature);
			if (unsigned != null)
				Format(unsigned, null, true);
			location = TElXMLDOMNode.Wrap(signature);
		}

		private void WriteKeyInfo(XmlElement keyInfo, Func<string, XmlElement> ds)
		{
			if (!string.IsNullOrEmpty(KeyName))
				XmlSecCore.Append(keyInfo, ds("KeyName")).InnerText = KeyName;
			var certificates = new List<X509Certificate2>();
			if (KeyData.Certificate != null)
				certificates.Add(KeyData.Certificate.Certificate);
			for (int i = 0; KeyData.CertStorage != null && i < KeyData.CertStorage.Count; i++)
				certificates.Add(KeyData.CertStorage.get_Certificates(i).Certificate);
			XmlElement data = XmlSecCore.Append(keyInfo, ds("X509Data"));
			foreach (X509Certificate2 certificate in certificates.GroupBy(c => c.Thumbprint).Select(g => g.First()))
				XmlSecCore.Append(data, ds("X509Certificate")).InnerText = Convert.ToBase64String(certificate.RawData);
		}

		/// <summary>
		/// Asks OnFormatElement for each element of the subtree (Level 1 = document element) but skip, and
		/// writes the whitespace it gives. With spaceBefore false no whitespace goes before the subtree itself:
		/// it would lie outside the signature, in data an enveloped reference covers.
		/// </summary>
		private void Format(XmlElement element, XmlNode skip, bool spaceBefore)
		{
			if (OnFormatElement == null)
				return;
			int level = 0;
			string path = string.Empty;
			for (XmlNode n = element; n is XmlElement; n = n.ParentNode)
			{
				level++;
				path = "/" + n.Name + path;
			}
			Format(element, level, path, skip, spaceBefore);
		}

		private void Format(XmlElement element, int level, string path, XmlNode skip, bool spaceBefore)
		{
			string start = string.Empty, end = string.Empty;
			OnFormatElement(this, (TElXMLDOMElement)TElXMLDOMNode.Wrap(element), level, path, ref start, ref end);
			if (spaceBefore && !string.IsNullOrEmpty(start))
				element.ParentNode.InsertBefore(Space(element.OwnerDocument, start), element);
			foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>().ToList())
				if (child != skip)
					Format(child, level + 1, path + "/" + child.Name, skip, true);
			if (!string.IsNullOrEmpty(end))
				element.AppendChild(Space(element.OwnerDocument, end));
		}

		private static XmlNode Space(XmlDocument doc, string text)
		{
			return text.Trim().Length == 0 ? (XmlNode)doc.CreateWhitespace(text) : doc.CreateTextNode(text);
		}
	}

	public class TElXMLVerifier : IDisposable
	{
		private XmlElement _signature;
		private readonly TElXMLReferenceList _references = new TElXMLReferenceList();

		public SBXMLAdESIntf.TElXAdESVerifier XAdESProcessor { get; set; }
		public TElXMLReferenceList References { get { return _references; } }
		/// <summary>The first certificate of the signature's KeyInfo/X509Data, null when it has none.</summary>
		public TElX509Certificate SignerCertificate { get; private set; }

		/// <summary>Reads the references, the key info certificate and, with XAdESProcessor set, the XAdES properties.</summary>
		public void Load(TElXMLDOMElement element)
		{
			var signature = (XmlElement)element.Node;
			XmlElement signedInfo = XmlSecCore.Child(signature, "SignedInfo");
			if (signature.LocalName != "Signature" || signature.NamespaceURI != XmlSecCore.DsigNs || signedInfo == null)
				throw new XmlException("The element is not an XML signature.");
			_signature = signature;
			_references.Items.Clear();
			foreach (XmlElement element2 in signedInfo.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Reference"))
			{
				var reference = new TElXMLReference { URI = element2.GetAttribute("URI") };
				if (element2.HasAttribute("Type"))
					reference.Type = element2.GetAttribute("Type");
				XmlElement transforms = XmlSecCore.Child(element2, "Transforms");
				foreach (XmlElement transform in transforms == null ? Enumerable.Empty<XmlElement>() : transforms.ChildNodes.OfType<XmlElement>())
				{
					string algorithm = transform.GetAttribute("Algorithm");
					reference.TransformChain.Add(algorithm == SignedXml.XmlDsigEnvelopedSignatureTransformUrl
						? new TElXMLEnvelopedSignatureTransform() : new TElXMLTransform { Algorithm = algorithm });
				}
				XmlElement digestMethod = XmlSecCore.Child(element2, "DigestMethod");
				reference.DigestMethod = digestMethod == null ? 0 : XmlSecCore.DigestCode(digestMethod.GetAttribute("Algorithm"));
				XmlElement digestValue = XmlSecCore.Child(element2, "DigestValue");
				reference.DigestValue = digestValue == null ? null : Convert.FromBase64String(digestValue.InnerText.Trim());
				_references.Add(reference);
			}
			XmlElement certificate = XmlSecCore.Child(XmlSecCore.Child(XmlSecCore.Child(signature, "KeyInfo"), "X509Data"), "X509Certificate");
			SignerCertificate = certificate == null ? null
				: new TElX509Certificate { Certificate = new X509Certificate2(Convert.FromBase64String(certificate.InnerText.Trim())) };
			if (XAdESProcessor != null)
				XAdESProcessor.Load(signature);
		}

		/// <summary>Checks SignatureValue over SignedInfo with the public key of SignerCertificate.</summary>
		public bool ValidateSignature()
		{
			using (RSA key = SignerCertificate == null ? null : SignerCertificate.Certificate.GetRSAPublicKey())
			{
				if (key == null)
					return false;
				try
				{
					HashAlgorithmName name;
					byte[] hash = SignedInfoDigest.Compute(_signature, out name);
					byte[] value = Convert.FromBase64String(XmlSecCore.Child(_signature, "SignatureValue").InnerText.Trim());
					return key.VerifyHash(hash, value, name, RSASignaturePadding.Pkcs1);
				}
				catch (Exception e) when (e is CryptographicException || e is FormatException)
				{
					return false;
				}
			}
		}

		/// <summary>Checks the reference's digest over the node(s) the caller assigned to it.</summary>
		public bool ValidateReference(TElXMLReference reference)
		{
			try
			{
				XmlNode fallback = null;
				if (reference.URINode == null && reference.URINodes == null)
				{
					TElXMLDOMElement local = SBXMLUtils.__Global.FindElementById(TElXMLDOMNode.Wrap(_signature.OwnerDocument.DocumentElement),
						SBXMLUtils.__Global.ExtractIdFromLocalURI(reference.URI));
					fallback = local == null ? null : local.Node;
				}
				byte[] digest = XmlSecCore.ReferenceDigest(reference, _signature, fallback);
				return reference.DigestValue != null && digest.SequenceEqual(reference.DigestValue);
			}
			catch (Exception e) when (e is CryptographicException || e is XmlException || e is NotSupportedException || e is ArgumentException)
			{
				return false;
			}
		}

		/// <summary>Takes the loaded signature element out of its document.</summary>
		public void RemoveSignature()
		{
			if (_signature != null && _signature.ParentNode != null)
				_signature.ParentNode.RemoveChild(_signature);
		}

		public void Dispose() { }
	}
}
