// Stand-in for the SecureBlackbox Office units (SBOffice, SBOfficeCommon, SBOfficeSecurity) that
// LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry serves.
using System;
using System.IO;
using SBX509;

namespace SBOfficeCommon
{
	public enum TSBOfficeDocumentFormat { dfUnknown, dfBinary, dfOpenXML, dfOpenXPS, dfOpenDocument }
}

namespace SBOfficeSecurity
{
	public abstract class TElOfficeCustomSignatureHandler
	{
	}

	public class TElOfficeBinaryCryptoAPISignatureHandler : TElOfficeCustomSignatureHandler
	{
		public void Sign(TElX509Certificate certificate) { throw new NotImplementedException(); }
	}

	public class TElOpenOfficeSignatureHandler : TElOfficeCustomSignatureHandler
	{
		public void AddDocument() { throw new NotImplementedException(); }
		public void Sign(TElX509Certificate certificate) { throw new NotImplementedException(); }
	}

	public class TElOfficeOpenXMLSignatureHandler : TElOfficeCustomSignatureHandler
	{
		public void AddDocument() { throw new NotImplementedException(); }
		public void Sign(TElX509Certificate certificate) { throw new NotImplementedException(); }
	}

	public class TElOfficeOpenXPSSignatureHandler : TElOfficeCustomSignatureHandler
	{
		public void AddDocument() { throw new NotImplementedException(); }
		public void Sign(TElX509Certificate certificate) { throw new NotImplementedException(); }
	}
}

namespace SBOffice
{
	public class TElOfficeDocument : IDisposable
	{
		public void Open(Stream stream) { throw new NotImplementedException(); }
		public bool Signable { get { throw new NotImplementedException(); } }
		public SBOfficeCommon.TSBOfficeDocumentFormat DocumentFormat { get { throw new NotImplementedException(); } }
		public void AddSignature(SBOfficeSecurity.TElOfficeCustomSignatureHandler handler, bool autoAddDocument) { throw new NotImplementedException(); }
		public void Close() { throw new NotImplementedException(); }
		public void Dispose() { }
	}
}
