// Part of the stand-in for the SecureBlackbox Office units (see Office.cs), which no registry serves: the
// package and signature work behind TElOfficeDocument and its signature handlers.
// Every format gets one XML-DSig signature (SignedXml, RSA-SHA256): its SignedInfo references an Object holding
// a Manifest with one Reference per signed part (URI = the part's name, DigestValue = SHA-256 of its bytes).
// Where it is kept:
// - OpenDocument: META-INF/documentsignatures.xml (and its entry in META-INF/manifest.xml); part URIs as in the ZIP.
// - OOXML and XPS (OPC): the origin part _xmlsignatures/origin.sigs with the package relationship to it, its
//   relationship to the signature part _xmlsignatures/sigN.xml, and both content types; part URIs "/name".
// - Binary (compound file): the root stream "_signatures", a Signatures element holding every signer's Signature;
//   URIs "/storage/stream" with each name escaped.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using OpenMcdf;
using SBOfficeCommon;
using SBX509;

namespace SBOffice
{
	internal sealed class OfficePart
	{
		internal string Name;
		internal byte[] Data;
		internal DateTimeOffset Time = DateTimeOffset.Now;
	}

	internal static class OfficeSigning
	{
		private const string ContentTypes = "[Content_Types].xml";
		private const string PackageRels = "_rels/.rels";
		private const string RelsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
		private const string TypesNs = "http://schemas.openxmlformats.org/package/2006/content-types";
		private const string OriginRel = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
		private const string SignatureRel = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";
		private const string OriginType = "application/vnd.openxmlformats-package.digital-signature-origin";
		private const string SignatureType = "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml";
		private const string DefaultOrigin = "_xmlsignatures/origin.sigs";
		private const string OdfMimetype = "mimetype";
		private const string OdfManifest = "META-INF/manifest.xml";
		private const string OdfSignatures = "META-INF/documentsignatures.xml";
		private const string OdfManifestNs = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
		private const string OdfSignaturesNs = "urn:oasis:names:tc:opendocument:xmlns:digitalsignature:1.0";
		internal const string BinarySignatureStream = "_signatures";

		#region ZIP packages
		internal static List<OfficePart> ReadZip(byte[] data)
		{
			var parts = new List<OfficePart>();
			using (var zip = new ZipArchive(new MemoryStream(data, false), ZipArchiveMode.Read))
				foreach (ZipArchiveEntry entry in zip.Entries)
					using (Stream s = entry.Open())
						parts.Add(new OfficePart { Name = entry.FullName, Data = ReadAll(s), Time = entry.LastWriteTime });
			return parts;
		}

		/// <summary>Writes the parts in their order; an OpenDocument mimetype entry stays stored (uncompressed).</summary>
		internal static byte[] WriteZip(List<OfficePart> parts)
		{
			var result = new MemoryStream();
			using (var zip = new ZipArchive(result, ZipArchiveMode.Create, true))
				foreach (OfficePart part in parts)
				{
					ZipArchiveEntry entry = zip.CreateEntry(part.Name, part.Name == OdfMimetype ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
					entry.LastWriteTime = part.Time;
					using (Stream s = entry.Open())
						s.Write(part.Data, 0, part.Data.Length);
				}
			return result.ToArray();
		}

		internal static TSBOfficeDocumentFormat PackageFormat(List<OfficePart> parts)
		{
			OfficePart mimetype = Find(parts, OdfMimetype);
			if (mimetype != null && Encoding.ASCII.GetString(mimetype.Data).StartsWith("application/vnd.oasis.opendocument.", StringComparison.Ordinal))
				return TSBOfficeDocumentFormat.dfOpenDocument;
			OfficePart types = Find(parts, ContentTypes);
			if (types == null)
				return TSBOfficeDocumentFormat.dfUnknown;
			// XPS packages are OPC packages too; their FixedDocumentSequence tells them from OOXML.
			bool xps = Elements(LoadXml(types.Data)).Any(e => e.GetAttribute("ContentType").IndexOf("fixeddocumentsequence", StringComparison.OrdinalIgnoreCase) >= 0);
			OfficePart rels = Find(parts, PackageRels);
			if (!xps && rels != null)
				xps = Elements(LoadXml(rels.Data)).Any(e => e.GetAttribute("Type").EndsWith("/fixedrepresentation", StringComparison.OrdinalIgnoreCase));
			return xps ? TSBOfficeDocumentFormat.dfOpenXPS : TSBOfficeDocumentFormat.dfOpenXML;
		}

		/// <summary>The parts AddDocument puts under the signature: all but the format's own bookkeeping.</summary>
		internal static IEnumerable<string> DocumentParts(TElOfficeDocument document)
		{
			if (document.Parts == null)
				throw new InvalidOperationException("AddDocument applies to package documents only.");
			string signatureDir = document.DocumentFormat == TSBOfficeDocumentFormat.dfOpenDocument ? null : Directory(OriginPart(document.Parts) ?? DefaultOrigin);
			foreach (OfficePart part in document.Parts)
			{
				string name = part.Name;
				if (name.EndsWith("/", StringComparison.Ordinal))
					continue;
				bool bookkeeping = signatureDir == null
					? name == OdfMimetype || name == OdfSignatures
					: Same(name, ContentTypes) || (signatureDir.Length > 0 && name.StartsWith(signatureDir, StringComparison.OrdinalIgnoreCase));
				if (!bookkeeping)
					yield return name;
			}
		}

		internal static void SignOpenDocument(TElOfficeDocument document, List<string> signedParts, TElX509Certificate certificate)
		{
			List<OfficePart> parts = document.Parts;
			// The manifest lists the signatures file before the digests are taken, as it is signed too.
			OfficePart manifest = Find(parts, OdfManifest);
			if (manifest != null)
			{
				XmlDocument xml = LoadXml(manifest.Data);
				if (!Elements(xml).Any(e => e.LocalName == "file-entry" && e.GetAttribute("full-path", OdfManifestNs) == OdfSignatures))
				{
					string prefix = xml.DocumentElement.GetPrefixOfNamespace(OdfManifestNs);
					XmlElement entry = xml.CreateElement(prefix, "file-entry", OdfManifestNs);
					entry.SetAttributeNode(xml.CreateAttribute(prefix, "full-path", OdfManifestNs)).Value = OdfSignatures;
					entry.SetAttributeNode(xml.CreateAttribute(prefix, "media-type", OdfManifestNs)).Value = string.Empty;
					xml.DocumentElement.AppendChild(entry);
					manifest.Data = SaveXml(xml);
				}
			}
			XmlElement signature = BuildSignature(Digested(parts, signedParts, name => name), certificate);
			OfficePart existing = Find(parts, OdfSignatures);
			XmlDocument signatures = existing != null ? LoadXml(existing.Data) : NewXml("document-signatures", OdfSignaturesNs);
			signatures.DocumentElement.AppendChild(signatures.ImportNode(signature, true));
			Put(parts, OdfSignatures, SaveXml(signatures));
			document.Modified = true;
		}

		/// <summary>OOXML and XPS: an OPC digital signature (origin part, relationships, content types, signature part).</summary>
		internal static void SignPackage(TElOfficeDocument document, List<string> signedParts, TElX509Certificate certificate)
		{
			List<OfficePart> parts = document.Parts;
			string origin = OriginPart(parts);
			if (origin == null)
			{
				origin = DefaultOrigin;
				OfficePart packageRels = Find(parts, PackageRels);
				XmlDocument rels = packageRels != null ? LoadXml(packageRels.Data) : NewXml("Relationships", RelsNs);
				AddRelationship(rels, OriginRel, origin);
				Put(parts, PackageRels, SaveXml(rels));
			}
			if (Find(parts, origin) == null)
				Put(parts, origin, new byte[0]);
			string dir = Directory(origin);
			int n = 1;
			while (Find(parts, dir + "sig" + n + ".xml") != null)
				n++;
			string signatureName = dir + "sig" + n + ".xml";

			string originRelsName = dir + "_rels/" + origin.Substring(dir.Length) + ".rels";
			OfficePart originRelsPart = Find(parts, originRelsName);
			XmlDocument originRels = originRelsPart != null ? LoadXml(originRelsPart.Data) : NewXml("Relationships", RelsNs);
			AddRelationship(originRels, SignatureRel, "sig" + n + ".xml");
			Put(parts, originRelsName, SaveXml(originRels));

			XmlDocument types = LoadXml(Find(parts, ContentTypes).Data);
			string extension = Path.GetExtension(origin).TrimStart('.');
			if (!Elements(types).Any(e => Same(e.GetAttribute("Extension"), extension) || Same(e.GetAttribute("PartName"), "/" + origin)))
				types.DocumentElement.PrependChild(TypeEntry(types, "Default", "Extension", extension, OriginType));
			types.DocumentElement.AppendChild(TypeEntry(types, "Override", "PartName", "/" + signatureName, SignatureType));
			Put(parts, ContentTypes, SaveXml(types));

			XmlElement signature = BuildSignature(Digested(parts, signedParts, name => "/" + name), certificate);
			XmlDocument signatureXml = new XmlDocument { PreserveWhitespace = true };
			signatureXml.AppendChild(signatureXml.ImportNode(signature, true));
			Put(parts, signatureName, SaveXml(signatureXml));
			document.Modified = true;
		}

		private static string OriginPart(List<OfficePart> parts)
		{
			OfficePart rels = Find(parts, PackageRels);
			XmlElement origin = rels == null ? null : Elements(LoadXml(rels.Data)).FirstOrDefault(e => e.GetAttribute("Type") == OriginRel);
			return origin == null ? null : Uri.UnescapeDataString(origin.GetAttribute("Target")).TrimStart('/');
		}

		private static void AddRelationship(XmlDocument rels, string type, string target)
		{
			var ids = new HashSet<string>(Elements(rels).Select(e => e.GetAttribute("Id")));
			int i = 1;
			while (ids.Contains("rIdSig" + i))
				i++;
			XmlElement relationship = rels.CreateElement("Relationship", RelsNs);
			relationship.SetAttribute("Id", "rIdSig" + i);
			relationship.SetAttribute("Type", type);
			relationship.SetAttribute("Target", target);
			rels.DocumentElement.AppendChild(relationship);
		}

		private static XmlElement TypeEntry(XmlDocument types, string element, string keyName, string key, string contentType)
		{
			XmlElement entry = types.CreateElement(element, TypesNs);
			entry.SetAttribute(keyName, key);
			entry.SetAttribute("ContentType", contentType);
			return entry;
		}

		private static IEnumerable<KeyValuePair<string, byte[]>> Digested(List<OfficePart> parts, List<string> names, Func<string, string> uri)
		{
			if (names.Count == 0)
				throw new InvalidOperationException("No document parts were added to the signature (AddDocument).");
			return names.Select(name => new KeyValuePair<string, byte[]>(uri(name), Find(parts, name).Data)).ToList();
		}

		private static OfficePart Find(List<OfficePart> parts, string name)
		{
			return parts.FirstOrDefault(p => Same(p.Name, name));
		}

		private static void Put(List<OfficePart> parts, string name, byte[] data)
		{
			OfficePart part = Find(parts, name);
			if (part == null)
				parts.Add(part = new OfficePart { Name = name });
			part.Data = data;
			part.Time = DateTimeOffset.Now;
		}

		private static string Directory(string name)
		{
			return name.Substring(0, name.LastIndexOf('/') + 1);
		}

		private static bool Same(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}
		#endregion

		#region Compound files
		/// <summary>Binary documents: the "_signatures" root stream holds the signatures, each over every other stream.</summary>
		internal static void SignBinary(TElOfficeDocument document, TElX509Certificate certificate)
		{
			using (RootStorage root = RootStorage.Open(document.CompoundFile, StorageModeFlags.LeaveOpen))
			{
				var streams = new List<KeyValuePair<string, byte[]>>();
				CollectStreams(root, string.Empty, streams);
				XmlElement signature = BuildSignature(streams, certificate);
				XmlDocument xml = NewXml("Signatures", string.Empty);
				if (root.ContainsEntry(BinarySignatureStream))
				{
					using (CfbStream stream = root.OpenStream(BinarySignatureStream))
						xml = LoadXml(ReadAll(stream));
					root.Delete(BinarySignatureStream);
				}
				xml.DocumentElement.AppendChild(xml.ImportNode(signature, true));
				byte[] data = SaveXml(xml);
				using (CfbStream stream = root.CreateStream(BinarySignatureStream))
					stream.Write(data, 0, data.Length);
				root.Flush(false);
			}
			document.Modified = true;
		}

		private static void CollectStreams(Storage storage, string path, List<KeyValuePair<string, byte[]>> streams)
		{
			foreach (EntryInfo entry in storage.EnumerateEntries().OrderBy(e => e.Name, StringComparer.Ordinal).ToList())
			{
				// Names such as "\u0005SummaryInformation" hold characters XML can not carry, hence the escaping.
				string uri = path + "/" + Uri.EscapeDataString(entry.Name);
				if (entry.Type == EntryType.Storage)
					CollectStreams(storage.OpenStorage(entry.Name), uri, streams);
				else if (!(path.Length == 0 && entry.Name == BinarySignatureStream))
					using (CfbStream stream = storage.OpenStream(entry.Name))
						streams.Add(new KeyValuePair<string, byte[]>(uri, ReadAll(stream)));
			}
		}
		#endregion

		#region XML-DSig
		/// <summary>
		/// A Signature whose SignedInfo references (exclusive C14N, SHA-256) an Object holding a Manifest of the
		/// parts' SHA-256 digests, signed with the certificate's RSA key; KeyInfo carries the certificate.
		/// </summary>
		private static XmlElement BuildSignature(IEnumerable<KeyValuePair<string, byte[]>> parts, TElX509Certificate certificate)
		{
			X509Certificate2 x509 = certificate?.Certificate;
			if (x509 == null)
				throw new ArgumentNullException(nameof(certificate));
			using (RSA key = x509.GetRSAPrivateKey())
			{
				if (key == null)
					throw new CryptographicException("The signing certificate has no RSA private key.");
				return BuildSignature(parts, x509, key);
			}
		}

		private static XmlElement BuildSignature(IEnumerable<KeyValuePair<string, byte[]>> parts, X509Certificate2 x509, RSA key)
		{
			string id = "id" + Guid.NewGuid().ToString("N");
			var xml = new XmlDocument { PreserveWhitespace = true };
			XmlElement data = xml.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);
			data.SetAttribute("Id", id + "-object");
			XmlElement manifest = Append(data, "Manifest");
			using (SHA256 sha = SHA256.Create())
				foreach (KeyValuePair<string, byte[]> part in parts)
				{
					XmlElement reference = Append(manifest, "Reference");
					reference.SetAttribute("URI", part.Key);
					Append(reference, "DigestMethod").SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
					Append(reference, "DigestValue").InnerText = Convert.ToBase64String(sha.ComputeHash(part.Value));
				}
			var dataObject = new DataObject();
			dataObject.LoadXml(data);

			var signedXml = new SignedXml(xml) { SigningKey = key };
			signedXml.Signature.Id = id;
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
			signedXml.AddObject(dataObject);
			var objectReference = new Reference("#" + id + "-object") { Type = "http://www.w3.org/2000/09/xmldsig#Object", DigestMethod = SignedXml.XmlDsigSHA256Url };
			objectReference.AddTransform(new XmlDsigExcC14NTransform());
			signedXml.AddReference(objectReference);
			signedXml.KeyInfo = new KeyInfo();
			signedXml.KeyInfo.AddClause(new KeyInfoX509Data(x509));
			signedXml.ComputeSignature();
			return signedXml.GetXml();
		}

		private static XmlElement Append(XmlElement parent, string name)
		{
			return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name, SignedXml.XmlDsigNamespaceUrl));
		}

		private static IEnumerable<XmlElement> Elements(XmlDocument xml)
		{
			return xml.DocumentElement.ChildNodes.OfType<XmlElement>();
		}

		private static XmlDocument NewXml(string root, string ns)
		{
			var xml = new XmlDocument { PreserveWhitespace = true };
			xml.AppendChild(xml.CreateXmlDeclaration("1.0", "UTF-8", "yes"));
			xml.AppendChild(xml.CreateElement(root, ns));
			return xml;
		}

		private static XmlDocument LoadXml(byte[] data)
		{
			var xml = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
			var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
			using (XmlReader reader = XmlReader.Create(new MemoryStream(data, false), settings))
				xml.Load(reader);
			return xml;
		}

		private static byte[] ReadAll(Stream stream)
		{
			var bytes = new MemoryStream();
			stream.CopyTo(bytes);
			return bytes.ToArray();
		}

		private static byte[] SaveXml(XmlDocument xml)
		{
			var result = new MemoryStream();
			using (XmlWriter writer = XmlWriter.Create(result, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
				xml.Save(writer);
			return result.ToArray();
		}
		#endregion
	}
}
