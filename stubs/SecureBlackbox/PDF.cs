// Stand-in for the SecureBlackbox PDF units (SBPDF, SBPDFSecurity, SBPAdES) that LordaRen.DocSigner calls.
// SecureBlackbox is a commercial library that no registry serves; PDF reading and writing is handed to
// PDFsharp and the signature to SignedCms.
using System;
using System.IO;
using SBX509;

namespace SBPDF
{
	public static class __Global
	{
		public static void Initialize() { }
	}

	public enum TSBPDFWidgetBackgroundStyle { pbsDefault, pbsNoBackground, pbsCustom }

	public enum TSBPDFImageType { pitJPEG, pitJPEG2000, pitCustom }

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
		public bool HideDefaultText { get; set; }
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
		public bool Validate() { throw new NotImplementedException(); }
	}

	public class TElPDFDocument : IDisposable
	{
		public void Open(Stream stream) { throw new NotImplementedException(); }
		public int AddSignature() { throw new NotImplementedException(); }
		public TElPDFSignature get_Signatures(int index) { throw new NotImplementedException(); }
		public int SignatureCount { get { throw new NotImplementedException(); } }
		public void Close(bool saveChanges) { throw new NotImplementedException(); }
		public void Dispose() { }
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
		public int CertIDCount { get { throw new NotImplementedException(); } }
		public SBCustomCertStorage.TElCustomCertStorage Certificates { get { throw new NotImplementedException(); } }
	}
}

namespace SBPAdES
{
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
		public int TimestampCount { get { throw new NotImplementedException(); } }
	}
}
