// Stand-in for the SecureBlackbox PKCS#11 units (SBPKCS11Base, SBPKCS11CertStorage, SBCryptoProvPKCS11) that
// LordaRen.DocSigner calls. A PKCS#11 token reader is a device and is not rebuilt here.
using System;
using SBX509;

namespace SBPKCS11Base
{
	public enum TSBPKCS11SlotEventMonitoringMode { semNone, semSeparateThread }

	public class TElPKCS11SlotInfo
	{
		public uint SlotID { get { throw new NotImplementedException(); } }
		public string SlotDescription { get { throw new NotImplementedException(); } }
		public string TokenLabel { get { throw new NotImplementedException(); } }
		public string TokenSerial { get { throw new NotImplementedException(); } }
		public bool TokenPresent { get { throw new NotImplementedException(); } }
		public bool LoggedIn { get { throw new NotImplementedException(); } }
		public bool PinNeeded() { throw new NotImplementedException(); }
		public void Refresh() { throw new NotImplementedException(); }
	}

	public class TElPKCS11SessionInfo
	{
		public void Login(int userType, string pin) { throw new NotImplementedException(); }
	}

	public class TElPKCS11Module
	{
		public int SlotCount { get { throw new NotImplementedException(); } }
		public TElPKCS11SlotInfo get_Slot(int index) { throw new NotImplementedException(); }
		public TElPKCS11SessionInfo get_Session(int slotIndex) { throw new NotImplementedException(); }
		public void CloseSession(TElPKCS11SessionInfo session) { throw new NotImplementedException(); }
	}
}

namespace SBCryptoProvPKCS11
{
	public class TElPKCS11CryptoProvider : IDisposable
	{
		public void Dispose() { }
	}
}

namespace SBPKCS11CertStorage
{
	using SBPKCS11Base;

	public delegate void TElPKCSSlotEventEvent(object Sender, TElPKCS11SlotInfo Slot);

	public delegate void TElPKCSNotifyEvent(object Sender, TElPKCS11SessionInfo SessionInfo, uint NotificationFlag, ref bool AbortOperation);

	public class TElPKCS11CertStorage : SBCustomCertStorage.TElCustomCertStorage
	{
		public string DLLName { get; set; }
		public SBCryptoProvPKCS11.TElPKCS11CryptoProvider CryptoProvider { get; set; }
		public bool MonitorSlotEvents { get; set; }
		public TSBPKCS11SlotEventMonitoringMode SlotEventMonitoringMode { get; set; }
		public event TElPKCSSlotEventEvent OnSlotEvent;
		public event TElPKCSNotifyEvent OnNotification;
		public void Open() { throw new NotImplementedException(); }
		public void Close() { throw new NotImplementedException(); }
		public TElPKCS11Module Module { get { throw new NotImplementedException(); } }
		public TElPKCS11SessionInfo OpenSession(int slotIndex, bool readOnly) { throw new NotImplementedException(); }
		public void CloseAllSessions(TElPKCS11SlotInfo slot) { throw new NotImplementedException(); }
	}
}
