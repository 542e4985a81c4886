// Stand-in for the SecureBlackbox PDF units (SBPDF, SBPDFSecurity, SBPAdES) that LordaRen.DocSigner calls.
// SecureBlackbox is a commercial library that no registry serves; PDF reading and writing is handed to
// PDFsharp and the signature to SignedCms. PDFsharp 6.2.4 signs only by writing the whole document anew,
// so a signature is written here as a true incremental update: the original bytes stay as they are, and the
// changed and new objects (serialized by PDFsharp), a cross-reference section and a trailer are appended;
// /ByteRange covers the whole file except /Contents. A visible widget gets a plain appearance stream with
// its captions (no background image).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SBX509;

namespace SBPDF
{
	public static class __Global
	{
		public static void Initialize() { }
	}

	public enum TSBPDFWidgetBackgroundStyle { pbsCustom }

	public enum TSBPDFImageType { pitJPEG2000 }

	public class TElPDFImage
	{
		public byte[] Data { get; set; }
		public TSBPDFImageType ImageType { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
	}

	public class TElPDFSignatureWidgetProps
	{
		public bool NoView { get; set; }
		public bool Print { get; set; }
		public bool ShowOnAllPages { get; set; }
		public bool ShowTimestamp { get; set; }
		public bool AutoText { get; set; }
		public bool AutoSize { get; set; }
		public bool AutoFontSize { get; set; }
		public string AlgorithmCaption { get; set; }
		public string AlgorithmInfo { get; set; }
		public string SignerCaption { get; set; }
		public string SignerInfo { get; set; }
		public string Header { get; set; }
		public bool AutoStretchBackground { get; set; }
		public TSBPDFWidgetBackgroundStyle BackgroundStyle { get; set; }
		public TElPDFImage Background { get; } = new TElPDFImage();
		public int Width { get; set; }
		public int Height { get; set; }
		public double OffsetX { get; set; }
		public double OffsetY { get; set; }
		public bool AutoPos { get; set; }
		public double StretchX { get; set; }
		public double StretchY { get; set; }
		/// <summary>
		/// This stub never reads HideDefaultText, so Lines always adds the signer and algorithm
		/// captions. In SecureBlackbox, setting it turns off the widget's default text.
		/// </summary>
		public bool HideDefaultText { get; set; }

		/// <summary>Widget size in points: the stretch values when given, else Width and Height.</summary>
		internal double SizeX => StretchX > 0 ? StretchX : Width;
		internal double SizeY => StretchY > 0 ? StretchY : Height;

		/// <summary>The caption lines drawn in the appearance stream.</summary>
		internal List<string> Lines(X509Certificate2 signer, string algorithm, DateTime signingTime)
		{
			var lines = new List<string>();
			if (!string.IsNullOrEmpty(Header))
				lines.Add(Header);
			lines.Add(SignerCaption + " " + (AutoText ? signer.GetNameInfo(X509NameType.SimpleName, false) : SignerInfo));
			lines.Add(AlgorithmCaption + " " + (AutoText ? algorithm : AlgorithmInfo));
			if (ShowTimestamp)
				lines.Add(signingTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
			return lines;
		}
	}

	public class TElPDFSecurityHandler
	{
	}

	public class TElPDFSignature
	{
		public TElPDFSecurityHandler Handler { get; set; }
		public bool Invisible { get; set; }
		public DateTime SigningTime { get; set; }
		public string AuthorName { get; set; }
		public string Location { get; set; }
		public string ContactInfo { get; set; }
		public string Reason { get; set; }
		public TElPDFSignatureWidgetProps WidgetProps { get; } = new TElPDFSignatureWidgetProps();

		/// <summary>The bytes the signature covers (its byte range) and the CMS in /Contents.</summary>
		internal byte[] SignedData;
		internal byte[] Contents;
		/// <summary>Where /Contents starts in the file; orders signatures as they stand in the document.</summary>
		internal long Position;

		/// <summary>Checks the CMS signature over the byte range.</summary>
		public bool Validate()
		{
			if (SignedData == null || Contents == null)
				return false;
			try
			{
				var cms = new SignedCms(new ContentInfo(SignedData), true);
				cms.Decode(Contents);
				cms.CheckSignature(true);
				return true;
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		/// <summary>Reads a signature value dictionary of a document whose bytes are file.</summary>
		internal static TElPDFSignature Read(PdfDictionary value, byte[] file)
		{
			PdfArray range = value.Elements.GetArray("/ByteRange");
			long[] r = Enumerable.Range(0, 4).Select(i => (long)range.Elements.GetInteger(i)).ToArray();
			SBPDFSecurity.TElPDFPublicKeySecurityHandler handler = value.Elements.GetName("/SubFilter") == "/ETSI.CAdES.detached"
				? new SBPAdES.TElPDFAdvancedPublicKeySecurityHandler { PAdESSignatureType = SBPAdES.TSBPAdESSignatureType.pastEnhanced }
				: new SBPDFSecurity.TElPDFPublicKeySecurityHandler();
			var signature = new TElPDFSignature
			{
				Handler = handler,
				SigningTime = ParseDate(value.Elements.GetString("/M")),
				AuthorName = value.Elements.GetString("/Name"),
				Location = value.Elements.GetString("/Location"),
				ContactInfo = value.Elements.GetString("/ContactInfo"),
				Reason = value.Elements.GetString("/Reason"),
				Position = r[0] + r[1],
			};
			if (r[0] != 0 || r[1] < 0 || r[2] < r[1] || r[3] < 0 || r[2] + r[3] > file.Length)
				return signature;
			signature.SignedData = new byte[r[1] + r[3]];
			Array.Copy(file, 0, signature.SignedData, 0, r[1]);
			Array.Copy(file, r[2], signature.SignedData, r[1], r[3]);
			string hex = Encoding.ASCII.GetString(file, (int)r[1], (int)(r[2] - r[1])).Trim().TrimStart('<').TrimEnd('>');
			byte[] der = new byte[hex.Length / 2];
			for (int i = 0; i < der.Length; i++)
				der[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
			try
			{
				signature.Contents = der.Take(EncodedLength(der)).ToArray();
				var cms = new SignedCms();
				cms.Decode(signature.Contents);
				handler.Load(cms);
			}
			catch (CryptographicException)
			{
			}
			return signature;
		}

		/// <summary>The length of the DER value at the start of /Contents (the rest is zero padding).</summary>
		private static int EncodedLength(byte[] der)
		{
			if (der.Length < 2 || der[1] == 0x80)
				return der.Length;
			if (der[1] < 0x80)
				return 2 + der[1];
			int count = der[1] & 0x7F, length = 0;
			for (int i = 0; i < count && 2 + i < der.Length; i++)
				length = (length << 8) | der[2 + i];
			return Math.Min(der.Length, 2 + count + length);
		}

		/// <summary>Parses a PDF date (D:YYYYMMDDHHmmSSOHH'mm'); a date without offset is taken as UTC.</summary>
		private static DateTime ParseDate(string text)
		{
			if (string.IsNullOrEmpty(text))
				return DateTime.MinValue;
			string s = text.StartsWith("D:") ? text.Substring(2) : text;
			string d = new string(s.TakeWhile(char.IsDigit).ToArray());
			int Part(int start, int length, int fallback) => d.Length >= start + length ? int.Parse(d.Substring(start, length), CultureInfo.InvariantCulture) : fallback;
			var time = new DateTime(Part(0, 4, 1), Part(4, 2, 1), Part(6, 2, 1), Part(8, 2, 0), Part(10, 2, 0), Part(12, 2, 0), DateTimeKind.Utc);
			string zone = s.Substring(d.Length);
			if (zone.Length >= 3 && (zone[0] == '+' || zone[0] == '-'))
			{
				var offset = new TimeSpan(int.Parse(zone.Substring(1, 2), CultureInfo.InvariantCulture), zone.Length >= 6 ? int.Parse(zone.Substring(4, 2), CultureInfo.InvariantCulture) : 0, 0);
				time = zone[0] == '+' ? time - offset : time + offset;
			}
			return time;
		}
	}

	public class TElPDFDocument : IDisposable
	{
		private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		private Stream _stream;
		private byte[] _bytes;
		private int _openLength;
		private PdfDocument _pdf;
		private readonly List<TElPDFSignature> _signatures = new List<TElPDFSignature>();
		private int _existing;
		private readonly List<PdfObject> _created = new List<PdfObject>();

		/// <summary>Reads the document and its signatures (in document order); Close(true) appends to stream.</summary>
		public void Open(Stream stream)
		{
			using (var copy = new MemoryStream())
			{
				stream.Position = 0;
				stream.CopyTo(copy);
				_bytes = copy.ToArray();
			}
			_stream = stream;
			_openLength = _bytes.Length;
			_pdf = PdfReader.Open(new MemoryStream(_bytes), PdfDocumentOpenMode.Import);
			_signatures.Clear();
			foreach (PdfDictionary field in Fields(FieldArray(false)))
			{
				var value = Deref(field.Elements["/V"]) as PdfDictionary;
				if (field.Elements.GetName("/FT") != "/Sig" || value == null || value.Elements.GetArray("/ByteRange") == null)
					continue;
				TElPDFSignature signature = TElPDFSignature.Read(value, _bytes);
				var widget = (Deref(field.Elements["/Kids"]) as PdfArray)?.Elements.Select(Deref).OfType<PdfDictionary>().FirstOrDefault() ?? field;
				PdfArray rect = widget.Elements.GetArray("/Rect");
				signature.Invisible = rect == null || rect.Elements.GetReal(2) == rect.Elements.GetReal(0) || rect.Elements.GetReal(3) == rect.Elements.GetReal(1);
				_signatures.Add(signature);
			}
			_signatures.Sort((a, b) => a.Position.CompareTo(b.Position));
			_existing = _signatures.Count;
		}

		public int AddSignature()
		{
			if (_pdf == null)
				throw new InvalidOperationException("No document is open.");
			_signatures.Add(new TElPDFSignature());
			return _signatures.Count - 1;
		}

		public TElPDFSignature get_Signatures(int index) { return _signatures[index]; }

		public int SignatureCount { get { return _signatures.Count; } }

		/// <summary>With saveChanges, each added signature is appended as an incremental update.</summary>
		public void Close(bool saveChanges)
		{
			if (saveChanges && _pdf != null && _existing < _signatures.Count)
			{
				for (int i = _existing; i < _signatures.Count; i++)
				{
					_bytes = AppendSignature(_signatures[i]);
					_pdf = PdfReader.Open(new MemoryStream(_bytes), PdfDocumentOpenMode.Import);
				}
				_existing = _signatures.Count;
				_stream.Seek(0, SeekOrigin.End);
				_stream.Write(_bytes, _openLength, _bytes.Length - _openLength);
				_stream.Flush();
			}
			_pdf = null;
		}

		public void Dispose() { _pdf = null; }

		private static PdfItem Deref(PdfItem item) { return item is PdfSharp.Pdf.Advanced.PdfReference reference ? reference.Value : item; }

		private static IEnumerable<PdfDictionary> Fields(PdfArray fields)
		{
			foreach (PdfItem item in fields?.Elements ?? Enumerable.Empty<PdfItem>())
				if (Deref(item) is PdfDictionary field)
				{
					yield return field;
					foreach (PdfDictionary kid in Fields(Deref(field.Elements["/Kids"]) as PdfArray))
						yield return kid;
				}
		}

		private PdfArray FieldArray(bool create)
		{
			var form = Deref(_pdf.Internals.Catalog.Elements["/AcroForm"]) as PdfDictionary;
			if (form == null && create)
				_pdf.Internals.Catalog.Elements["/AcroForm"] = form = new PdfDictionary(_pdf);
			return form == null ? null : Deref(form.Elements["/Fields"]) as PdfArray;
		}

		private PdfDictionary NewObject(string type)
		{
			var dictionary = new PdfDictionary(_pdf);
			if (type != null)
				dictionary.Elements["/Type"] = new PdfName(type);
			_pdf.Internals.AddObject(dictionary);
			_created.Add(dictionary);
			return dictionary;
		}

		/// <summary>Adds item to the array under key (made when missing); returns the object to write anew.</summary>
		private PdfObject AppendTo(PdfDictionary owner, string key, PdfItem item, PdfObject container)
		{
			var array = Deref(owner.Elements[key]) as PdfArray;
			if (array == null)
				owner.Elements[key] = array = new PdfArray(_pdf);
			array.Elements.Add(item);
			return array.IsIndirect ? array : container;
		}

		private static string Num(double value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }

		private static string Text(string text)
		{
			var sb = new StringBuilder();
			foreach (char c in (text ?? string.Empty).Normalize(NormalizationForm.FormD))
				if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
					sb.Append(c == '(' || c == ')' || c == '\\' ? "\\" + c : c < 128 ? c.ToString() : "?");
			return sb.ToString();
		}

		/// <summary>Builds the signature's objects, writes them as an update and signs it; returns the new file.</summary>
		private byte[] AppendSignature(TElPDFSignature signature)
		{
			var handler = signature.Handler as SBPAdES.TElPDFAdvancedPublicKeySecurityHandler;
			if (handler == null || handler.CertStorage == null)
				throw new InvalidOperationException("The signature needs a public-key security handler with a certificate storage.");
			X509Certificate2 signer = handler.SignerCertificate();
			PdfDictionary catalog = _pdf.Internals.Catalog;
			var changed = new List<PdfObject>();
			_created.Clear();

			PdfDictionary value = NewObject("/Sig");
			value.Elements["/Filter"] = new PdfName("/" + (string.IsNullOrEmpty(handler.CustomName) ? "Adobe.PPKLite" : handler.CustomName));
			value.Elements["/SubFilter"] = new PdfName(handler.PAdESSignatureType == SBPAdES.TSBPAdESSignatureType.pastEnhanced ? "/ETSI.CAdES.detached" : "/adbe.pkcs7.detached");
			value.Elements["/M"] = new PdfString("D:" + signature.SigningTime.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z");
			foreach (var entry in new[] { ("/Name", signature.AuthorName), ("/Reason", signature.Reason), ("/Location", signature.Location), ("/ContactInfo", signature.ContactInfo) })
				if (!string.IsNullOrEmpty(entry.Item2))
					value.Elements[entry.Item1] = new PdfString(entry.Item2);
			int reserve = 8192 + handler.CertStorage.Items.Sum(c => c.Certificate.RawData.Length) + (handler.TSPClient != null ? 16384 : 0);
			value.Elements["/ByteRange"] = new PdfLiteral("[0 0000000000 0000000000 0000000000]");
			value.Elements["/Contents"] = new PdfLiteral("<" + new string('0', 2 * reserve) + ">");

			PdfArray fields = FieldArray(true);
			var form = (PdfDictionary)Deref(catalog.Elements["/AcroForm"]);
			TElPDFSignatureWidgetProps props = signature.WidgetProps;
			bool visible = !signature.Invisible && props.SizeX > 0 && props.SizeY > 0;
			PdfDictionary appearance = null;
			if (visible)
			{
				List<string> lines = props.Lines(signer, signer.PublicKey.Oid.FriendlyName + " " + SBUtils.HashCodes.ToName(handler.HashAlgorithm).Name, signature.SigningTime);
				double fontSize = Math.Max(1, Math.Min(8, Math.Min((props.SizeY - 4) / (lines.Count * 1.2), (props.SizeX - 4) / (0.55 * lines.Max(l => l.Length)))));
				var content = new StringBuilder("q 0.5 w 0.25 0.25 " + Num(props.SizeX - 0.5) + " " + Num(props.SizeY - 0.5) + " re S Q\n");
				content.Append("BT /F1 " + Num(fontSize) + " Tf " + Num(fontSize * 1.2) + " TL 2 " + Num(props.SizeY - 2 - fontSize) + " Td\n");
				foreach (string line in lines)
					content.Append("(" + Text(line) + ") Tj T*\n");
				appearance = NewObject("/XObject");
				appearance.Elements["/Subtype"] = new PdfName("/Form");
				appearance.Elements["/BBox"] = new PdfLiteral("[0 0 " + Num(props.SizeX) + " " + Num(props.SizeY) + "]");
				appearance.Elements["/Resources"] = new PdfLiteral("<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>>>>>");
				appearance.CreateStream(Encoding.ASCII.GetBytes(content.Append("ET\n").ToString()));
			}
			List<PdfPage> pages = _pdf.Pages.Cast<PdfPage>().Take(props.ShowOnAllPages ? int.MaxValue : 1).ToList();
			// One widget is the field itself; widgets on several pages are the field's kids.
			PdfDictionary field = NewObject(pages.Count == 1 ? "/Annot" : null);
			field.Elements["/FT"] = new PdfName("/Sig");
			field.Elements["/T"] = new PdfString("Signature" + ((fields?.Elements.Count ?? 0) + 1));
			field.Elements["/V"] = value.Reference;
			PdfArray kids = pages.Count == 1 ? null : new PdfArray(_pdf);
			if (kids != null)
				field.Elements["/Kids"] = kids;
			foreach (PdfPage page in pages)
			{
				PdfDictionary widget = kids == null ? field : NewObject("/Annot");
				widget.Elements["/Subtype"] = new PdfName("/Widget");
				widget.Elements["/F"] = new PdfInteger((props.Print ? 4 : 0) | (props.NoView ? 32 : 0));
				widget.Elements["/P"] = page.Reference;
				widget.Elements["/Rect"] = new PdfLiteral("[0 0 0 0]");
				if (visible)
				{
					var box = page.MediaBox;
					double x = props.AutoPos ? box.X2 - props.SizeX : box.X1 + props.OffsetX;
					double y = props.AutoPos ? box.Y2 - props.SizeY : box.Y1 + props.OffsetY;
					widget.Elements["/Rect"] = new PdfLiteral("[" + Num(x) + " " + Num(y) + " " + Num(x + props.SizeX) + " " + Num(y + props.SizeY) + "]");
					widget.Elements["/AP"] = new PdfLiteral("<</N " + appearance.Reference.ObjectNumber + " 0 R>>");
				}
				if (kids != null)
				{
					widget.Elements["/Parent"] = field.Reference;
					kids.Elements.Add(widget.Reference);
				}
				changed.Add(AppendTo(page, "/Annots", widget.Reference, page));
			}
			PdfObject formContainer = form.IsIndirect ? form : catalog;
			form.Elements["/SigFlags"] = new PdfInteger(3);
			changed.Add(formContainer);
			changed.Add(AppendTo(form, "/Fields", field.Reference, formContainer));

			// The update: the original bytes, then the changed and new objects, cross-references and trailer.
			var output = new MemoryStream();
			output.Write(_bytes, 0, _bytes.Length);
			if (_bytes.Length > 0 && _bytes[_bytes.Length - 1] != '\n' && _bytes[_bytes.Length - 1] != '\r')
				output.WriteByte((byte)'\n');
			var offsets = new SortedDictionary<int, (long Offset, int Generation)>();
			long valueStart = 0, valueEnd = 0;
			foreach (PdfObject item in changed.Concat(_created).Distinct())
			{
				offsets[item.Reference.ObjectNumber] = (output.Position, item.Reference.GenerationNumber);
				if (item == value)
					valueStart = output.Position;
				_pdf.Internals.WriteObject(output, item);
				if (item == value)
					valueEnd = output.Position;
			}

			string tail = Latin1.GetString(_bytes, Math.Max(0, _bytes.Length - 1024), Math.Min(1024, _bytes.Length));
			long previous = long.Parse(Regex.Match(tail, @"startxref\s+(\d+)", RegexOptions.RightToLeft).Groups[1].Value, CultureInfo.InvariantCulture);
			string section = Latin1.GetString(_bytes, (int)previous, _bytes.Length - (int)previous);
			bool table = section.StartsWith("xref");
			string trailer = table ? section.Substring(section.IndexOf("trailer")) : section.Substring(0, section.IndexOf("stream"));
			string entries = "";
			foreach (string pattern in new[] { @"/Root\s*\d+\s+\d+\s+R", @"/Info\s*\d+\s+\d+\s+R", @"/ID\s*\[[^\]]*\]" })
				entries += Regex.Match(trailer, pattern).Value;
			int size = Math.Max(int.Parse(Regex.Match(trailer, @"/Size\s*(\d+)").Groups[1].Value, CultureInfo.InvariantCulture), offsets.Keys.Max() + 1);
			long xref = output.Position;
			string end;
			if (table)
			{
				var sb = new StringBuilder("xref\n");
				foreach (List<int> run in Runs(offsets.Keys))
				{
					sb.Append(run[0] + " " + run.Count + "\n");
					foreach (int number in run)
						sb.Append(offsets[number].Offset.ToString("D10") + " " + offsets[number].Generation.ToString("D5") + " n\r\n");
				}
				end = sb.Append("trailer\n<</Size " + size + entries + "/Prev " + previous + ">>\n").ToString();
			}
			else
			{
				offsets[size] = (xref, 0);
				var data = new MemoryStream();
				var index = new StringBuilder();
				foreach (List<int> run in Runs(offsets.Keys))
				{
					index.Append(run[0] + " " + run.Count + " ");
					foreach (int number in run)
						data.Write(new byte[] { 1, (byte)(offsets[number].Offset >> 24), (byte)(offsets[number].Offset >> 16), (byte)(offsets[number].Offset >> 8), (byte)offsets[number].Offset, (byte)(offsets[number].Generation >> 8), (byte)offsets[number].Generation }, 0, 7);
				}
				byte[] head = Latin1.GetBytes(size + " 0 obj\n<</Type/XRef/Size " + (size + 1) + "/W[1 4 2]/Index[" + index.ToString().Trim() + "]" + entries + "/Prev " + previous + "/Length " + data.Length + ">>stream\n");
				output.Write(head, 0, head.Length);
				data.WriteTo(output);
				end = "\nendstream\nendobj\n";
			}
			byte[] closing = Latin1.GetBytes(end + "startxref\n" + xref + "\n%%EOF\n");
			output.Write(closing, 0, closing.Length);
			byte[] file = output.ToArray();

			// The byte range: everything but the /Contents hex string; then the CMS over it goes into /Contents.
			string written = Latin1.GetString(file, (int)valueStart, (int)(valueEnd - valueStart));
			int rangeAt = (int)valueStart + written.IndexOf('[', written.LastIndexOf("/ByteRange"));
			int contentsAt = (int)valueStart + written.IndexOf('<', written.LastIndexOf("/Contents"));
			int contentsEnd = contentsAt + 2 * reserve + 2;
			string range = "[0 " + contentsAt.ToString().PadLeft(10) + " " + contentsEnd.ToString().PadLeft(10) + " " + (file.Length - contentsEnd).ToString().PadLeft(10) + "]";
			Latin1.GetBytes(range, 0, range.Length, file, rangeAt);
			byte[] signed = new byte[file.Length - (contentsEnd - contentsAt)];
			Array.Copy(file, 0, signed, 0, contentsAt);
			Array.Copy(file, contentsEnd, signed, contentsAt, file.Length - contentsEnd);
			byte[] cms = handler.Sign(signed, signature.SigningTime);
			if (cms.Length > reserve)
				throw new InvalidOperationException("The signature does not fit the space reserved for it.");
			string hex = string.Concat(cms.Select(b => b.ToString("X2")));
			Latin1.GetBytes(hex, 0, hex.Length, file, contentsAt + 1);
			signature.SignedData = signed;
			signature.Contents = cms;
			signature.Position = contentsAt;
			return file;
		}

		private static IEnumerable<List<int>> Runs(IEnumerable<int> sorted)
		{
			var run = new List<int>();
			foreach (int number in sorted)
			{
				if (run.Count > 0 && number != run[run.Count - 1] + 1)
				{
					yield return run;
					run = new List<int>();
				}
				run.Add(number);
			}
			if (run.Count > 0)
				yield return run;
		}
	}
}

namespace SBPDFSecurity
{
	public static class __Global
	{
		public static void Initialize() { }
	}

	public class TElPDFPublicKeySecurityHandler : SBPDF.TElPDFSecurityHandler
	{
		internal const string TimestampTokenOid = "1.2.840.113549.1.9.16.2.14";
		private int _certIDCount;
		internal int Timestamps;

		/// <summary>Signer identifiers in the signature.</summary>
		public int CertIDCount { get { return _certIDCount; } }

		/// <summary>The certificates in the signature, signers' first.</summary>
		public SBCustomCertStorage.TElCustomCertStorage Certificates { get; } = new SBCustomCertStorage.TElMemoryCertStorage();

		internal void Load(SignedCms cms)
		{
			_certIDCount = cms.SignerInfos.Count;
			Timestamps = cms.SignerInfos.Cast<SignerInfo>().Sum(s => s.UnsignedAttributes.Cast<CryptographicAttributeObject>().Where(a => a.Oid.Value == TimestampTokenOid).Sum(a => a.Values.Count));
			Certificates.Items.Clear();
			var signers = cms.SignerInfos.Cast<SignerInfo>().Select(s => s.Certificate).Where(c => c != null);
			foreach (X509Certificate2 certificate in signers.Concat(cms.Certificates.Cast<X509Certificate2>()))
				if (!Certificates.Items.Any(c => c.Certificate.Thumbprint == certificate.Thumbprint))
					Certificates.Items.Add(new TElX509Certificate { Certificate = certificate });
		}
	}
}

namespace SBPAdES
{
	using Org.BouncyCastle.Asn1;
	using Org.BouncyCastle.Asn1.Ess;
	using Org.BouncyCastle.Asn1.X509;

	public static class __Global
	{
		public static void Initialize() { }
	}

	public enum TSBPAdESSignatureType { pastBasic, pastEnhanced }

	public delegate void TSBPDFRemoteSignEvent(object Sender, byte[] Hash, ref byte[] SignedHash);

	public class TElPDFAdvancedPublicKeySecurityHandler : SBPDFSecurity.TElPDFPublicKeySecurityHandler
	{
		public TSBPAdESSignatureType PAdESSignatureType { get; set; }
		public SBHTTPTSPClient.TElHTTPTSPClient TSPClient { get; set; }
		public int HashAlgorithm { get; set; }
		public event TSBPDFRemoteSignEvent OnRemoteSign;
		public bool RemoteSigningMode { get; set; }
		public SBCustomCertStorage.TElCustomCertStorage CertStorage { get; set; }
		public string CustomName { get; set; }
		public bool IgnoreChainValidationErrors { get; set; }
		public bool IgnoreTimestampFailure { get; set; }
		public int TimestampCount { get { return Timestamps; } }

		/// <summary>The signing certificate: in remote mode the storage's first, else the first with a private key.</summary>
		internal X509Certificate2 SignerCertificate()
		{
			List<TElX509Certificate> items = CertStorage.Items;
			TElX509Certificate signer = RemoteSigningMode ? items.FirstOrDefault() : items.FirstOrDefault(c => c.Certificate != null && c.Certificate.HasPrivateKey);
			if (signer?.Certificate == null)
				throw new CryptographicException(RemoteSigningMode ? "The certificate storage is empty." : "The certificate storage holds no certificate with a private key.");
			return signer.Certificate;
		}

		/// <summary>
		/// A detached CMS over data: PAdES-enhanced (signing-certificate-v2) or basic (signing-time), signed
		/// with the local key or, in remote mode, through OnRemoteSign; with a time-stamp token when TSPClient is set.
		/// </summary>
		internal byte[] Sign(byte[] data, DateTime signingTime)
		{
			X509Certificate2 certificate = SignerCertificate();
			if (!IgnoreChainValidationErrors)
				using (var chain = new X509Chain())
				{
					chain.ChainPolicy.ExtraStore.AddRange(CertStorage.Items.Select(c => c.Certificate).ToArray());
					if (!chain.Build(certificate))
						throw new CryptographicException("The signer's certificate chain is not valid.");
				}
			HashAlgorithmName hash = SBUtils.HashCodes.ToName(HashAlgorithm);
			CmsSigner signer = RemoteSigningMode
				? new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate, new RemoteRsa(this, certificate))
				: new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate);
			signer.DigestAlgorithm = new Oid(CryptoConfig.MapNameToOID(hash.Name));
			signer.IncludeOption = X509IncludeOption.None;
			foreach (TElX509Certificate item in CertStorage.Items)
				signer.Certificates.Add(item.Certificate);
			if (PAdESSignatureType == TSBPAdESSignatureType.pastEnhanced)
				signer.SignedAttributes.Add(SigningCertificateV2(certificate));
			else
				signer.SignedAttributes.Add(new Pkcs9SigningTime(signingTime.ToUniversalTime()));
			var cms = new SignedCms(new ContentInfo(data), true);
			cms.ComputeSignature(signer, true);
			if (TSPClient != null)
			{
				try
				{
					SignerInfo info = cms.SignerInfos[0];
					info.AddUnsignedAttribute(new AsnEncodedData(TimestampTokenOid, TSPClient.Timestamp(info.GetSignature())));
				}
				catch (Exception) when (IgnoreTimestampFailure)
				{
				}
			}
			Load(cms);
			return cms.Encode();
		}

		/// <summary>ESS signing-certificate-v2 (RFC 5035): SHA-256 of the certificate with its issuer and serial.</summary>
		private static AsnEncodedData SigningCertificateV2(X509Certificate2 certificate)
		{
			Org.BouncyCastle.X509.X509Certificate bc = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificate);
			var issuer = new IssuerSerial(new GeneralNames(new GeneralName(bc.IssuerDN)), new DerInteger(bc.SerialNumber));
			byte[] hash;
			using (SHA256 sha = SHA256.Create())
				hash = sha.ComputeHash(certificate.RawData);
			return new AsnEncodedData("1.2.840.113549.1.9.16.2.47", new SigningCertificateV2(new[] { new EssCertIDv2(hash, issuer) }).GetEncoded());
		}

		/// <summary>An RSA key whose signing hands the hash to OnRemoteSign; the result is checked with the public key.</summary>
		private sealed class RemoteRsa : RSA
		{
			private readonly TElPDFAdvancedPublicKeySecurityHandler _handler;
			private readonly RSA _public;

			internal RemoteRsa(TElPDFAdvancedPublicKeySecurityHandler handler, X509Certificate2 certificate)
			{
				_handler = handler;
				_public = certificate.GetRSAPublicKey() ?? throw new NotSupportedException("Remote signing needs an RSA certificate.");
				KeySizeValue = _public.KeySize;
			}

			public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
			{
				byte[] signed = null;
				_handler.OnRemoteSign?.Invoke(_handler, hash, ref signed);
				if (signed == null || !_public.VerifyHash(hash, signed, hashAlgorithm, padding))
					throw new CryptographicException("The remote signer returned no valid signature of the hash.");
				return signed;
			}

			public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) { return _public.VerifyHash(hash, signature, hashAlgorithm, padding); }

			public override RSAParameters ExportParameters(bool includePrivateParameters)
			{
				if (includePrivateParameters)
					throw new CryptographicException("The private key stays with the remote signer.");
				return _public.ExportParameters(false);
			}

			public override void ImportParameters(RSAParameters parameters) { throw new NotSupportedException(); }

			protected override void Dispose(bool disposing)
			{
				if (disposing)
					_public.Dispose();
				base.Dispose(disposing);
			}
		}
	}
}
