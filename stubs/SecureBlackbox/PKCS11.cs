// Stand-in for the SecureBlackbox PKCS#11 units (SBPKCS11Base, SBPKCS11CertStorage, SBCryptoProvPKCS11) that
// LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry serves, and a PKCS#11 token
// reader is a device that is not rebuilt here: the driver a storage names in DLLName is a software reader held in
// memory (TElPKCS11SoftwareDevice), whose slots hold software tokens (slot description, label, serial, PIN and
// certificates with their private keys). A reader has no tokens until a caller (in practice a test) inserts one.
// Each storage keeps its own sessions and login state as a PKCS#11 application does; a logged-in token's
// certificates appear in the storage's certificate list, a wrong PIN fails the login with an exception.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SBX509;

namespace SBPKCS11Base
{
	public enum TSBPKCS11SlotEventMonitoringMode { semSeparateThread }

	/// <summary>
	/// The device stand-in: one software token reader per driver name (the DLLName a storage opens). Insert simulates
	/// a token being plugged into the reader, Remove simulates it being pulled out. Both update every open storage of
	/// that driver and raise OnSlotEvent on those that monitor slot events. The event is raised synchronously on the
	/// caller's thread (also in semSeparateThread mode), so what follows Insert/Remove sees the event handled.
	/// </summary>
	public static class TElPKCS11SoftwareDevice
	{
		internal sealed class Token
		{
			internal string Label, Serial, Pin;
			internal X509Certificate2[] Certificates;
		}

		private sealed class Slot
		{
			internal string Description;
			internal Token Token;
		}

		private static readonly object sync = new object();
		private static readonly Dictionary<string, List<Slot>> readers = new Dictionary<string, List<Slot>>(StringComparer.OrdinalIgnoreCase);
		private static readonly List<SBPKCS11CertStorage.TElPKCS11CertStorage> open = new List<SBPKCS11CertStorage.TElPKCS11CertStorage>();

		/// <summary>Plugs a software token into the reader of driverName: into an empty slot with the given description,
		/// else into a new slot. Returns the slot ID. The token requires its PIN to log in.</summary>
		public static int Insert(string driverName, string slotDescription, string label, string serial, string pin, params X509Certificate2[] certificates)
		{
			if (string.IsNullOrEmpty(driverName) || string.IsNullOrEmpty(serial) || string.IsNullOrEmpty(pin))
				throw new ArgumentException("A token needs a driver name, a serial and a PIN.");
			int index;
			lock (sync)
			{
				if (!readers.TryGetValue(driverName, out var slots))
					readers[driverName] = slots = new List<Slot>();
				if (slots.Any(s => s.Token != null && s.Token.Serial == serial))
					throw new InvalidOperationException("A token with serial " + serial + " is already present.");
				index = slots.FindIndex(s => s.Token == null && s.Description == slotDescription);
				if (index < 0)
				{
					slots.Add(new Slot { Description = slotDescription });
					index = slots.Count - 1;
				}
				slots[index].Token = new Token { Label = label, Serial = serial, Pin = pin, Certificates = certificates ?? new X509Certificate2[0] };
			}
			Notify(driverName, index);
			return index;
		}

		/// <summary>Pulls the token with this serial out of the reader of driverName; false when no such token is present.</summary>
		public static bool Remove(string driverName, string serial)
		{
			int index;
			lock (sync)
			{
				if (driverName == null || !readers.TryGetValue(driverName, out var slots))
					return false;
				index = slots.FindIndex(s => s.Token != null && s.Token.Serial == serial);
				if (index < 0)
					return false;
				slots[index].Token = null;
			}
			Notify(driverName, index);
			return true;
		}

		private static void Notify(string driverName, int index)
		{
			SBPKCS11CertStorage.TElPKCS11CertStorage[] storages;
			lock (sync)
				storages = open.Where(s => string.Equals(s.Module?.DriverName, driverName, StringComparison.OrdinalIgnoreCase)).ToArray();
			foreach (var storage in storages)
				storage.SlotChanged(index);
		}

		internal static int SlotCount(string driverName)
		{
			lock (sync)
				return readers.TryGetValue(driverName, out var slots) ? slots.Count : 0;
		}

		internal static void Read(string driverName, int index, out string description, out Token token)
		{
			lock (sync)
			{
				var slot = readers[driverName][index];
				description = slot.Description;
				token = slot.Token;
			}
		}

		internal static Token TokenIn(string driverName, int index)
		{
			Read(driverName, index, out _, out var token);
			return token;
		}

		internal static void Opened(SBPKCS11CertStorage.TElPKCS11CertStorage storage) { lock (sync) open.Add(storage); }

		internal static void Closed(SBPKCS11CertStorage.TElPKCS11CertStorage storage) { lock (sync) open.Remove(storage); }

		internal static CryptographicException Error(string code, string text)
		{
			return new CryptographicException("PKCS#11 error " + code + ": " + text);
		}
	}

	public class TElPKCS11SlotInfo
	{
		private readonly TElPKCS11Module module;
		private readonly int index;

		internal TElPKCS11SlotInfo(TElPKCS11Module module, int index)
		{
			this.module = module;
			this.index = index;
			Refresh();
		}

		/// <summary>The token seen at the last Refresh (null: slot empty).</summary>
		internal TElPKCS11SoftwareDevice.Token Token { get; private set; }

		public uint SlotID { get { return (uint)index; } }
		public string SlotDescription { get; private set; }
		public string TokenLabel { get { return Token?.Label; } }
		public string TokenSerial { get { return Token?.Serial; } }
		public bool TokenPresent { get { return Token != null; } }
		public bool LoggedIn { get { return module.IsLoggedIn(index); } }

		// Software tokens always require a login (CKF_LOGIN_REQUIRED), so a present token needs its PIN.
		public bool PinNeeded() { return Token != null; }

		public void Refresh()
		{
			TElPKCS11SoftwareDevice.Read(module.DriverName, index, out var description, out var token);
			SlotDescription = description;
			Token = token;
		}
	}

	public class TElPKCS11SessionInfo
	{
		internal TElPKCS11SessionInfo(TElPKCS11Module module, int slotIndex, TElPKCS11SoftwareDevice.Token token)
		{
			Module = module;
			SlotIndex = slotIndex;
			Token = token;
		}

		internal TElPKCS11Module Module { get; }
		internal int SlotIndex { get; }
		internal TElPKCS11SoftwareDevice.Token Token { get; }
		internal bool Closed { get; set; }

		/// <summary>Logs the user (userType 1, CKU_USER) in with the token's PIN.</summary>
		public void Login(int userType, string pin)
		{
			if (Closed)
				throw TElPKCS11SoftwareDevice.Error("CKR_SESSION_HANDLE_INVALID", "the session is closed.");
			if (TElPKCS11SoftwareDevice.TokenIn(Module.DriverName, SlotIndex) != Token)
				throw TElPKCS11SoftwareDevice.Error("CKR_DEVICE_REMOVED", "the token was removed.");
			if (userType != 1)
				throw TElPKCS11SoftwareDevice.Error("CKR_USER_TYPE_INVALID", "only the user can log in to a software token.");
			if (Module.IsLoggedIn(SlotIndex))
				throw TElPKCS11SoftwareDevice.Error("CKR_USER_ALREADY_LOGGED_IN", "the token is already logged in.");
			if (pin != Token.Pin)
				throw TElPKCS11SoftwareDevice.Error("CKR_PIN_INCORRECT", "the PIN is not the token's PIN.");
			Module.LoggedIn[SlotIndex] = Token;
			Module.Changed();
		}
	}

	public class TElPKCS11Module
	{
		private readonly SBPKCS11CertStorage.TElPKCS11CertStorage storage;
		private readonly List<TElPKCS11SlotInfo> slots = new List<TElPKCS11SlotInfo>();

		internal TElPKCS11Module(SBPKCS11CertStorage.TElPKCS11CertStorage storage, string driverName)
		{
			this.storage = storage;
			DriverName = driverName;
		}

		internal string DriverName { get; }
		internal List<TElPKCS11SessionInfo> Sessions { get; } = new List<TElPKCS11SessionInfo>();
		/// <summary>Slot index to the token the user logged in to (login state is shared by the module's sessions).</summary>
		internal Dictionary<int, TElPKCS11SoftwareDevice.Token> LoggedIn { get; } = new Dictionary<int, TElPKCS11SoftwareDevice.Token>();

		public int SlotCount { get { return TElPKCS11SoftwareDevice.SlotCount(DriverName); } }

		public TElPKCS11SlotInfo get_Slot(int index)
		{
			if (index < 0 || index >= SlotCount)
				throw new ArgumentOutOfRangeException(nameof(index));
			while (slots.Count <= index)
				slots.Add(new TElPKCS11SlotInfo(this, slots.Count));
			return slots[index];
		}

		/// <summary>The module's first open session on the slot, null when it has none.</summary>
		public TElPKCS11SessionInfo get_Session(int slotIndex)
		{
			return Sessions.FirstOrDefault(s => s.SlotIndex == slotIndex);
		}

		/// <summary>Closes the session; closing the slot's last session logs the user out (as C_CloseSession does).</summary>
		public void CloseSession(TElPKCS11SessionInfo session)
		{
			if (!Sessions.Remove(session))
				return;
			session.Closed = true;
			if (!Sessions.Any(s => s.SlotIndex == session.SlotIndex))
				LoggedIn.Remove(session.SlotIndex);
			Changed();
		}

		internal bool IsLoggedIn(int index)
		{
			return LoggedIn.TryGetValue(index, out var token) && token == TElPKCS11SoftwareDevice.TokenIn(DriverName, index);
		}

		internal void Changed() { storage.RefreshItems(); }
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
		private TElPKCS11Module module;
		// The certificates of logged-in tokens, as they stand in Items.
		private readonly List<TElX509Certificate> tokenItems = new List<TElX509Certificate>();

		public string DLLName { get; set; }
		public SBCryptoProvPKCS11.TElPKCS11CryptoProvider CryptoProvider { get; set; }
		public bool MonitorSlotEvents { get; set; }
		public TSBPKCS11SlotEventMonitoringMode SlotEventMonitoringMode { get; set; }
		public event TElPKCSSlotEventEvent OnSlotEvent;
		public event TElPKCSNotifyEvent OnNotification;

		/// <summary>Loads the driver named by DLLName: the software reader of that name (empty until a token is inserted).</summary>
		public void Open()
		{
			if (string.IsNullOrEmpty(DLLName))
				throw new InvalidOperationException("No PKCS#11 driver (DLLName) is set.");
			if (module != null)
				return;
			module = new TElPKCS11Module(this, DLLName);
			TElPKCS11SoftwareDevice.Opened(this);
		}

		public void Close()
		{
			var m = module;
			if (m == null)
				return;
			TElPKCS11SoftwareDevice.Closed(this);
			foreach (var session in m.Sessions.ToArray())
				m.CloseSession(session);
			module = null;
			RefreshItems();
		}

		public TElPKCS11Module Module { get { return module; } }

		public TElPKCS11SessionInfo OpenSession(int slotIndex, bool readOnly)
		{
			if (module == null)
				throw new InvalidOperationException("The PKCS#11 storage is not open.");
			module.get_Slot(slotIndex);
			var token = TElPKCS11SoftwareDevice.TokenIn(module.DriverName, slotIndex);
			if (token == null)
				throw TElPKCS11SoftwareDevice.Error("CKR_TOKEN_NOT_PRESENT", "no token in slot " + slotIndex + ".");
			var session = new TElPKCS11SessionInfo(module, slotIndex, token);
			module.Sessions.Add(session);
			return session;
		}

		public void CloseAllSessions(TElPKCS11SlotInfo slot)
		{
			var m = module;
			if (m == null || slot == null)
				return;
			foreach (var session in m.Sessions.Where(s => s.SlotIndex == slot.SlotID).ToArray())
				m.CloseSession(session);
		}

		public override void Dispose()
		{
			Close();
			base.Dispose();
		}

		/// <summary>A token was inserted into or removed from the slot: sessions on a removed token end, then OnSlotEvent.</summary>
		internal void SlotChanged(int index)
		{
			var m = module;
			if (m == null)
				return;
			var slot = m.get_Slot(index);
			slot.Refresh();
			foreach (var session in m.Sessions.Where(s => s.SlotIndex == index && s.Token != slot.Token).ToArray())
				m.CloseSession(session);
			RefreshItems();
			if (MonitorSlotEvents)
				OnSlotEvent?.Invoke(this, slot);
		}

		/// <summary>Puts copies of the certificates (with keys) of the tokens logged in on an open session into Items.</summary>
		internal void RefreshItems()
		{
			foreach (var item in tokenItems)
				Items.Remove(item);
			tokenItems.Clear();
			var m = module;
			if (m != null)
				foreach (var index in m.LoggedIn.Keys.OrderBy(i => i))
					if (m.IsLoggedIn(index) && m.get_Session(index) != null)
						tokenItems.AddRange(m.LoggedIn[index].Certificates.Select(c => new TElX509Certificate { Certificate = new X509Certificate2(c) }));
			Items.AddRange(tokenItems);
		}
	}
}
