// Stand-in for the SecureBlackbox Office units (SBOffice, SBOfficeCommon, SBOfficeSecurity) that
// LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry serves. Here Open reads the
// document into memory and tells its format (ZIP packages through System.IO.Compression, compound files through
// OpenMcdf), a handler adds an XML-DSig signature (SignedXml) over the digests of the document's parts where
// the format keeps signatures, and Close writes the signed document back into the stream Open was given.
// The package and signature work is in OfficeSigning.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using SBX509;

namespace SBOfficeCommon
{
	public enum TSBOfficeDocumentFormat { dfUnknown, dfBinary, dfOpenXML, dfOpenXPS, dfOpenDocument }
}

namespace SBOfficeSecurity
{
	using SBOffice;
	using SBOfficeCommon;

	public abstract class TElOfficeCustomSignatureHandler
	{
		/// <summary>The document this handler was added to by TElOfficeDocument.AddSignature.</summary>
		internal TElOfficeDocument Document { get; set; }

		/// <summary>The only document format this handler signs.</summary>
		internal abstract TSBOfficeDocumentFormat Format { get; }

		/// <summary>Names of the parts AddDocument put under the signature; Sign covers only these.</summary>
		internal List<string> SignedParts { get; } = new List<string>();

		internal TElOfficeDocument AddedDocument
		{
			get
			{
				if (Document == null)
					throw new InvalidOperationException("The signature handler has not been added to a document.");
				return Document;
			}
		}

		internal void AddDocumentParts()
		{
			SignedParts.Clear();
			SignedParts.AddRange(OfficeSigning.DocumentParts(AddedDocument));
		}
	}

	/// <summary>Binary (compound file) documents: the signature covers every stream of the file.</summary>
	public class TElOfficeBinaryCryptoAPISignatureHandler : TElOfficeCustomSignatureHandler
	{
		internal override TSBOfficeDocumentFormat Format { get { return TSBOfficeDocumentFormat.dfBinary; } }
		public void Sign(TElX509Certificate certificate) { OfficeSigning.SignBinary(AddedDocument, certificate); }
	}

	public class TElOpenOfficeSignatureHandler : TElOfficeCustomSignatureHandler
	{
		internal override TSBOfficeDocumentFormat Format { get { return TSBOfficeDocumentFormat.dfOpenDocument; } }
		public void AddDocument() { AddDocumentParts(); }
		public void Sign(TElX509Certificate certificate) { OfficeSigning.SignOpenDocument(AddedDocument, SignedParts, certificate); }
	}

	public class TElOfficeOpenXMLSignatureHandler : TElOfficeCustomSignatureHandler
	{
		internal override TSBOfficeDocumentFormat Format { get { return TSBOfficeDocumentFormat.dfOpenXML; } }
		public void AddDocument() { AddDocumentParts(); }
		public void Sign(TElX509Certificate certificate) { OfficeSigning.SignPackage(AddedDocument, SignedParts, certificate); }
	}

	public class TElOfficeOpenXPSSignatureHandler : TElOfficeCustomSignatureHandler
	{
		internal override TSBOfficeDocumentFormat Format { get { return TSBOfficeDocumentFormat.dfOpenXPS; } }
		public void AddDocument() { AddDocumentParts(); }
		public void Sign(TElX509Certificate certificate) { OfficeSigning.SignPackage(AddedDocument, SignedParts, certificate); }
	}
}

namespace SBOffice
{
	using SBOfficeCommon;
	using SBOfficeSecurity;

	public class TElOfficeDocument : IDisposable
	{
		private Stream _stream;
		private TSBOfficeDocumentFormat _format = TSBOfficeDocumentFormat.dfUnknown;

		/// <summary>ZIP packages: the parts in package order.</summary>
		internal List<OfficePart> Parts { get; private set; }

		/// <summary>Compound files: the whole file, changed in place through OpenMcdf.</summary>
		internal MemoryStream CompoundFile { get; private set; }

		/// <summary>Set once a handler has signed; only then does Close write the document back.</summary>
		internal bool Modified { get; set; }

		/// <summary>
		/// Reads the whole stream and tells the format. Bytes that are no Office document leave the format
		/// unknown (Signable false) rather than throwing.
		/// </summary>
		public void Open(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			Release();
			_stream = stream;
			var copy = new MemoryStream();
			if (stream.CanSeek)
				stream.Position = 0;
			stream.CopyTo(copy);
			byte[] data = copy.ToArray();
			try
			{
				if (StartsWith(data, 0x50, 0x4B, 0x03, 0x04))
				{
					Parts = OfficeSigning.ReadZip(data);
					_format = OfficeSigning.PackageFormat(Parts);
				}
				else if (StartsWith(data, 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1))
				{
					using (OpenMcdf.RootStorage.Open(new MemoryStream(data, false))) { }
					CompoundFile = copy;
					_format = TSBOfficeDocumentFormat.dfBinary;
				}
			}
			catch (Exception e) when (e is IOException || e is InvalidDataException || e is XmlException || e is DecoderFallbackException)
			{
				Parts = null;
				CompoundFile = null;
				_format = TSBOfficeDocumentFormat.dfUnknown;
			}
		}

		public bool Signable
		{
			get { return _stream != null && _stream.CanWrite && _stream.CanSeek && _format != TSBOfficeDocumentFormat.dfUnknown; }
		}

		public TSBOfficeDocumentFormat DocumentFormat { get { return _format; } }

		/// <summary>
		/// Adds the handler to this document; its Sign then changes this document, and Close writes the result.
		/// The library always passes autoAddDocument true; the handler stays with the document either way.
		/// </summary>
		public void AddSignature(TElOfficeCustomSignatureHandler handler, bool autoAddDocument)
		{
			if (handler == null)
				throw new ArgumentNullException(nameof(handler));
			if (!Signable)
				throw new InvalidOperationException("The document is not open or can not be signed.");
			if (handler.Format != _format)
				throw new ArgumentException(handler.GetType().Name + " does not sign documents of format " + _format + ".");
			handler.Document = this;
		}

		/// <summary>Writes the signed document back into the stream Open was given (nothing if nothing was signed).</summary>
		public void Close()
		{
			if (_stream != null && Modified)
			{
				byte[] data = Parts != null ? OfficeSigning.WriteZip(Parts) : CompoundFile.ToArray();
				_stream.Position = 0;
				_stream.SetLength(0);
				_stream.Write(data, 0, data.Length);
				_stream.Flush();
			}
			Release();
		}

		/// <summary>Drops the document without writing: a signing that failed before Close leaves the stream as it was.</summary>
		public void Dispose() { Release(); }

		private void Release()
		{
			_stream = null;
			Parts = null;
			CompoundFile = null;
			Modified = false;
			_format = TSBOfficeDocumentFormat.dfUnknown;
		}

		private static bool StartsWith(byte[] data, params byte[] magic)
		{
			if (data.Length < magic.Length)
				return false;
			for (int i = 0; i < magic.Length; i++)
				if (data[i] != magic[i])
					return false;
			return true;
		}
	}
}
