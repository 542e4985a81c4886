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
using Xunit;

namespace LordaRen.DocSigner.Tests
{
	/// <summary>OfficeSignature signs OOXML, OpenDocument, XPS and binary documents.</summary>
	public class OfficeTests
	{
		private const string Types = "http://schemas.openxmlformats.org/package/2006/content-types";
		private static readonly X509Certificate2 Cert = TestCertificates.Make("CN=Office Signer");

		[Theory]
		[InlineData("docx", "_xmlsignatures/sig1.xml")]
		[InlineData("xps", "_xmlsignatures/sig1.xml")]
		[InlineData("odt", "META-INF/documentsignatures.xml")]
		[InlineData("doc", "/_signatures")]
		public void SignBytes_EachFormat_AddsASignatureThatVerifiesOverTheUnchangedParts(string format, string signaturePart)
		{
			Dictionary<string, byte[]> before = Parts(Build(format));

			Dictionary<string, byte[]> after = Parts(new OfficeSignature().SignBytes(Parameter(Build(format))));

			HashSet<string> covered = Verify(Signatures(after[signaturePart])[0], Cert, after);
			// Every part of the document but the bookkeeping is in the signed Manifest.
			Assert.Superset(before.Keys.Except(new[] { "mimetype", "[Content_Types].xml" }).ToHashSet(), covered);
			foreach (var part in before.Where(p => !new[] { "[Content_Types].xml", "_rels/.rels", "META-INF/manifest.xml" }.Contains(p.Key)))
				Assert.Equal(part.Value, after[part.Key]);
		}

		[Fact]
		public void SignBytes_BytesThatAreNoOfficeDocument_ThrowArgumentException()
		{
			byte[] bytes = Zip(("readme.txt", "a zip without Office parts"));

			var e = Assert.Throws<ArgumentException>(() => new OfficeSignature().SignBytes(Parameter(bytes)));
			Assert.Equal("Can not sign this document", e.Message);
		}

		[Fact]
		public void SignBytes_SignedBinaryDocumentAgain_KeepsTheEarlierSignature()
		{
			X509Certificate2 second = TestCertificates.Make("CN=Second Office Signer");
			SignatureParameter parameter = Parameter(new OfficeSignature().SignBytes(Parameter(Build("doc"))));
			parameter.UserCertificate = new SignatureCertificate { X509Certificate = second };
			Dictionary<string, byte[]> after = Parts(new OfficeSignature().SignBytes(parameter));

			XmlElement[] signatures = Signatures(after["/_signatures"]);
			Assert.Equal(2, signatures.Length);
			Verify(signatures[0], Cert, after);
			Verify(signatures[1], second, after);
		}

		private static XmlElement[] Signatures(byte[] part)
		{
			var xml = new XmlDocument { PreserveWhitespace = true };
			xml.Load(new MemoryStream(part));
			return xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Cast<XmlElement>().ToArray();
		}

		/// <summary>Checks the signature with cert; its signed Manifest holds each part's digest. Returns the parts it covers.</summary>
		private static HashSet<string> Verify(XmlElement signature, X509Certificate2 cert, Dictionary<string, byte[]> parts)
		{
			var signedXml = new SignedXml(signature.OwnerDocument);
			signedXml.LoadXml(signature);
			Assert.True(signedXml.CheckSignature(cert, true));
			var covered = new HashSet<string>();
			foreach (XmlElement reference in signature.GetElementsByTagName("Reference", SignedXml.XmlDsigNamespaceUrl).Cast<XmlElement>().Skip(1))
			{
				string uri = reference.GetAttribute("URI"), name = parts.ContainsKey(uri) ? uri : uri.TrimStart('/');
				Assert.Equal(Convert.ToBase64String(SHA256.HashData(parts[name])), reference["DigestValue", SignedXml.XmlDsigNamespaceUrl].InnerText);
				covered.Add(name);
			}
			return covered;
		}

		private static SignatureParameter Parameter(byte[] document)
		{
			return new SignatureParameter { InputBytes = document, UserCertificate = new SignatureCertificate { X509Certificate = Cert } };
		}

		private static byte[] Build(string format)
		{
			const string rels = "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>";
			const string xps = "http://schemas.microsoft.com/xps/2005/06";
			switch (format)
			{
				case "docx":
					return Zip(("[Content_Types].xml", $"<Types xmlns=\"{Types}\">{rels}<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
						("_rels/.rels", Rels("http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "word/document.xml")),
						("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p/></w:body></w:document>"));
				case "xps":
					return Zip(("[Content_Types].xml", $"<Types xmlns=\"{Types}\">{rels}<Default Extension=\"fdseq\" ContentType=\"application/vnd.ms-package.xps-fixeddocumentsequence+xml\"/><Default Extension=\"fdoc\" ContentType=\"application/vnd.ms-package.xps-fixeddocument+xml\"/><Default Extension=\"fpage\" ContentType=\"application/vnd.ms-package.xps-fixedpage+xml\"/></Types>"),
						("_rels/.rels", Rels(xps + "/fixedrepresentation", "/FixedDocumentSequence.fdseq")),
						("FixedDocumentSequence.fdseq", $"<FixedDocumentSequence xmlns=\"{xps}\"><DocumentReference Source=\"Documents/1/FixedDocument.fdoc\"/></FixedDocumentSequence>"),
						("Documents/1/FixedDocument.fdoc", $"<FixedDocument xmlns=\"{xps}\"><PageContent Source=\"Pages/1.fpage\"/></FixedDocument>"),
						("Documents/1/Pages/1.fpage", $"<FixedPage xmlns=\"{xps}\" Width=\"816\" Height=\"1056\" xml:lang=\"en\"/>"));
				case "odt":
					return Zip(("mimetype", "application/vnd.oasis.opendocument.text"),
						("content.xml", "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" office:version=\"1.2\"/>"),
						("META-INF/manifest.xml", "<manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\"><manifest:file-entry manifest:full-path=\"/\" manifest:media-type=\"application/vnd.oasis.opendocument.text\"/><manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/></manifest:manifest>"));
				default: // binary .doc: a compound file
					var file = new MemoryStream();
					using (RootStorage root = RootStorage.Create(file, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
					{
						Write(root, "WordDocument", "word document stream");
						Write(root, "\u0005SummaryInformation", "summary");
						Write(root.CreateStorage("ObjectPool"), "embedded", "embedded object");
					}
					return file.ToArray();
			}
		}

		private static string Rels(string type, string target)
		{
			return $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{type}\" Target=\"{target}\"/></Relationships>";
		}

		private static byte[] Zip(params (string Name, string Text)[] parts)
		{
			var file = new MemoryStream();
			using (var zip = new ZipArchive(file, ZipArchiveMode.Create, true))
				foreach (var (name, text) in parts)
					using (Stream s = zip.CreateEntry(name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open())
						s.Write(Encoding.UTF8.GetBytes(text));
			return file.ToArray();
		}

		private static void Write(Storage storage, string name, string text)
		{
			using (CfbStream s = storage.CreateStream(name))
				s.Write(Encoding.UTF8.GetBytes(text));
		}

		/// <summary>Parts by name: ZIP entry names, or "/storage/stream" paths (names escaped) in a compound file.</summary>
		private static Dictionary<string, byte[]> Parts(byte[] file)
		{
			var parts = new Dictionary<string, byte[]>();
			if (file[0] == (byte)'P')
				using (var zip = new ZipArchive(new MemoryStream(file)))
					foreach (ZipArchiveEntry entry in zip.Entries)
						parts[entry.FullName] = Read(entry.Open());
			else
				using (RootStorage root = RootStorage.Open(new MemoryStream(file)))
					Streams(root, "", parts);
			return parts;
		}

		private static void Streams(Storage storage, string path, Dictionary<string, byte[]> parts)
		{
			foreach (EntryInfo entry in storage.EnumerateEntries().ToList())
			{
				string name = path + "/" + Uri.EscapeDataString(entry.Name);
				if (entry.Type == EntryType.Storage)
					Streams(storage.OpenStorage(entry.Name), name, parts);
				else
					parts[name] = Read(storage.OpenStream(entry.Name));
			}
		}

		private static byte[] Read(Stream stream)
		{
			using (stream)
			{
				var bytes = new MemoryStream();
				stream.CopyTo(bytes);
				return bytes.ToArray();
			}
		}
	}
}
