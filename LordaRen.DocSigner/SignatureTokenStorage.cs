/*
 * Gives access to certificates on PKCS #11 tokens through a driver library chosen from the token
 * type. The constructor creates the storage and its crypto provider, and it starts watching slot
 * events on a separate thread. Initialize must then open the module and list the present tokens,
 * filtered by TokenSerial when one is set. After that, InitializeToken can open a logged-in
 * session for a listed token. Tokens is shared with the monitoring thread, which adds an entry
 * when a token is inserted and removes it when a token is taken out. For this reason every access
 * to Tokens takes _tokensLock. The static GetAllTokens methods list tokens through a temporary
 * storage and do not touch any instance.
 */
namespace LordaRen.DocSigner
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography.X509Certificates;

	using SBPKCS11Base;
	using SBCustomCertStorage;
	using SBCMS;
	using SBStrUtils;
	using SBUtils;
	using SBPKCS11CertStorage;
	using SBCryptoProvPKCS11;
	using SBPKCS7Utils;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class SignatureTokenStorage : SignatureStorage, ISignatureTokenStorage
	{
		/// <summary>
		/// Replaced wholesale by Initialize and changed in place by the slot event handler. Read
		/// and change it only while holding _tokensLock.
		/// </summary>
		public ICollection<ISignatureTokenSlot> Tokens { get; set; }

		/// <summary>
		/// Guards Tokens between the caller's thread and the monitoring thread.
		/// </summary>
		private readonly object _tokensLock = new object();

		private TElPKCS11SessionInfo Session { get; set; }

		private List<TElPKCS11SessionInfo> Sessions { get; set; }

		private TElPKCS11CryptoProvider Provider { get; set; }

		/// <summary>
		/// Read only in the constructor to pick the driver. Changing it later does not change the
		/// driver that is loaded.
		/// </summary>
		public StorageTokenType TokenType { get; set; }
		/// <summary>
		/// When set, Initialize lists only the token with this serial, compared without regard to
		/// case. When empty, all present tokens are listed.
		/// </summary>
		public string TokenSerial { get; set; }

		/// <summary>
		/// Token insert and remove events
		/// </summary>
		public event SlotEvent OnTokenInsert;
		public event SlotEvent OnTokenRemove;

		#region IDispose
		// -----------------------------------------------------------------------
		protected override void IntDispose(bool disposing)
		{
			// The sessions of every listed slot are closed before the storage itself is closed and
			// disposed.
			lock (_tokensLock)
				foreach (SignatureTokenSlot item in Tokens)
					((TElPKCS11CertStorage)Storage).CloseAllSessions(item.Slot);

			((TElPKCS11CertStorage)Storage).Close();

			if (Storage != null)
				Storage.Dispose();
			Storage = null;

			Provider.Dispose();
			Provider = null;

			base.IntDispose(disposing);
		}
		#endregion

		#region Init
		// -----------------------------------------------------------------------
		public SignatureTokenStorage() : this(string.Empty, string.Empty, StorageTokenType.Aladdin)
		{ }
		public SignatureTokenStorage(string tokenSerial) : this(tokenSerial, string.Empty, StorageTokenType.Aladdin)
		{ }
		public SignatureTokenStorage(string tokenSerial, StorageTokenType tokenType) : this(tokenSerial, string.Empty, tokenType)
		{ }
		public SignatureTokenStorage(string tokenSerial, string password, StorageTokenType tokenType = StorageTokenType.Aladdin)
		{
			TokenType = tokenType;
			TokenSerial = tokenSerial;
			Password = password;

			// The driver name must be set on the storage before Open, and Open is called later by
			// Initialize.
			Storage = new TElPKCS11CertStorage();
			((TElPKCS11CertStorage)Storage).DLLName = GetDriverName(TokenType);

			Provider = new TElPKCS11CryptoProvider();
			((TElPKCS11CertStorage)Storage).CryptoProvider = Provider;

			((TElPKCS11CertStorage)Storage).MonitorSlotEvents = true;
			((TElPKCS11CertStorage)Storage).SlotEventMonitoringMode =
						SBPKCS11Base.TSBPKCS11SlotEventMonitoringMode.semSeparateThread;
			((TElPKCS11CertStorage)Storage).OnSlotEvent += new TElPKCSSlotEventEvent(SignatureTokenStorageOnSlotEvent);
			((TElPKCS11CertStorage)Storage).OnNotification += new TElPKCSNotifyEvent(SignatureTokenStorageOnNotification);

			// Starts empty. It is filled by Initialize or by slot events.
			Tokens = new List<ISignatureTokenSlot>();
		}

		public override string Initialize()
		{
			TElPKCS11CertStorage pkcs11 = Storage as TElPKCS11CertStorage;
			// Opening loads the driver module. GetTokens reads that module, so this call must come
			// first.
			pkcs11.Open();

			// The password goes by ref, and CreateTokenSlot empties it after each slot that is not
			// logged in. Example: with password x and two such tokens that need a PIN, the first
			// token logs in with x. The second token then sees an empty password and raises
			// OnNeedPassword. The notification reports that the password was cleared.
			Tokens = GetTokens(ref _password, TokenSerial) as List<ISignatureTokenSlot>;
			OnPropertyChanged("Password");

			return base.Initialize();
		}

		// -----------------------------------------------------------------------
		public string InitializeToken(ISignatureTokenSlot slot)
		{
			// Uses the password that is stored on the instance.
			string password = Password;

			return InitializeToken(slot, password);
		}

		// -----------------------------------------------------------------------
		public string InitializeToken(ISignatureTokenSlot slot, string password)
		{
			// The slot must already be in Tokens, matched by label and serial. Otherwise token is
			// null and the next line throws.
			SignatureTokenSlot token;
			lock (_tokensLock)
				token = Tokens.
							FirstOrDefault(t => t.TokenName == slot.TokenName &&
									t.TokenSerial == slot.TokenSerial) as SignatureTokenSlot;
			// Opens a new session on the slot of the token that was found, before the current
			// session is dropped.
			var session = ((TElPKCS11CertStorage)Storage).OpenSession((int)token.Slot.SlotID, true);

			// Login is skipped when the slot is already logged in. A failed login closes the new
			// session.
			if (!token.Slot.LoggedIn)
				Login(session, password);

			// The earlier session is closed once the new one holds the login.
			if (token.Session != null)
				((TElPKCS11CertStorage)Storage).Module.CloseSession(token.Session);
			token.Session = session;
			// This assignment changes only the local parameter. The caller keeps its own
			// reference.
			slot = token;

			// Returns null whenever it returns. Failures reach the caller as exceptions from the
			// session and login calls.
			return null;
		}

		// -----------------------------------------------------------------------
		public string DeInitializeTokens()
		{
			List<SignatureTokenSlot> items;
			lock (_tokensLock)
				items = Tokens.Cast<SignatureTokenSlot>().Where(t => t.Session != null).ToList();
			foreach (var item in items)
				((TElPKCS11CertStorage)Storage).Module.CloseSession(item.Session);

			return null;
		}
		#endregion

		#region Tokens

		// -----------------------------------------------------------------------
		public IEnumerable<ISignatureTokenSlot> GetTokens()
		{
			// With an empty password, each token that needs a PIN and is not logged in raises
			// OnNeedPassword.
			string password = string.Empty;
			return GetTokens(ref password);
		}

		public IEnumerable<ISignatureTokenSlot> GetTokens(ref string password, string serialNumber = null)
		{
			var list = new List<ISignatureTokenSlot>();
			var module = ((TElPKCS11CertStorage)Storage).Module;

			for (int i = 0; i < module.SlotCount; i++)
			{
				TElPKCS11SlotInfo slot = module.get_Slot(i);
				// Slots without a token are skipped. The serial filter ignores case, so "AB12"
				// matches a token serial of "ab12".
				if (!slot.TokenPresent ||
						(!string.IsNullOrEmpty(serialNumber) && !serialNumber.ToLower().Equals(slot.TokenSerial.ToLower())))
					continue;

				list.Add(CreateTokenSlot(slot, ref password, false));
			}

			return list;
		}

		// -----------------------------------------------------------------------
		private SignatureTokenSlot CreateTokenSlot(TElPKCS11SlotInfo slot, ref string password, bool fromEvent = false)
		{
			TElPKCS11SessionInfo session = null;
			if (!slot.LoggedIn)
			{
				// A stale slot record, with no token and no serial, is read again from the module
				// by its slot ID.
				if (!slot.TokenPresent && slot.TokenSerial == null)
					slot = ((TElPKCS11CertStorage)Storage).Module.get_Slot((int)slot.SlotID);

				bool needPassword = true;
				bool pinNeeded = slot.PinNeeded();
				// The handler is asked only when a PIN is needed and none was given. If a password
				// was given, needPassword stays true and that password is used directly.
				if (pinNeeded && string.IsNullOrEmpty(password))
					needPassword = NeedPassword(slot.TokenLabel, ref password);

				// A session is opened only for a PIN-protected token once a password is known.
				// Example: when the handler returns false or leaves the password empty, no session
				// is opened and the entry has a null Session.
				if (needPassword && pinNeeded && !string.IsNullOrEmpty(password))
				{
					session = ((TElPKCS11CertStorage)Storage).OpenSession((int)slot.SlotID, true);
					Login(session, password);
				}

				// Cleared so the next slot does not reuse this password, and the caller sees it
				// emptied through the ref parameter.
				password = string.Empty;
			}
			else
				session = ((TElPKCS11CertStorage)Storage).Module.get_Session((int)slot.SlotID);

			return new SignatureTokenSlot
			{
				SlotName = slot.SlotDescription,
				TokenName = slot.TokenLabel,
				TokenSerial = slot.TokenSerial,
				Slot = slot,
				Session = session,
				IsActive = slot.TokenPresent
			};
		}
		#endregion

		#region Event

		// -----------------------------------------------------------------------
		private void SignatureTokenStorageOnSlotEvent(object Sender, TElPKCS11SlotInfo Slot)
		{
			// Slot information is refreshed when no token is reported, before the slot is matched
			// against the list.
			if (!Slot.TokenPresent)
				Slot.Refresh();

			string password = string.Empty;
			ISignatureTokenSlot item = null;

			lock (_tokensLock)
				foreach (SignatureTokenSlot slot in Tokens)
				{
					// Entries are matched by slot equality. An event for a slot that is not listed
					// counts as an insertion, and an event for a listed slot counts as a removal.
					if (slot.Slot != null && Slot.Equals(slot.Slot))
					{
						item = slot;
						break;
					}
				}

			SlotEvent ev = null;

			if (item == null)
			{
				ev = OnTokenInsert;

				// Runs on the monitoring thread with an empty password. A PIN-protected token
				// therefore raises OnNeedPassword from that thread.
				item = CreateTokenSlot(Slot, ref password, true);
				lock (_tokensLock)
					Tokens.Add(item);

				// The insert handler runs after the entry is in Tokens and outside the lock.
				if (ev != null)
					ev(item);
			}
			else
			{
				ev = OnTokenRemove;

				// The remove handler runs before the slot's sessions are closed, while the entry
				// is still in Tokens.
				if (ev != null)
					ev(item);

				item.Logout();
				((TElPKCS11CertStorage)Storage).CloseAllSessions(((SignatureTokenSlot)item).Slot);
				lock (_tokensLock)
					Tokens.Remove(item);
			}
		}

		/// <summary>
		/// Logs the user in on the session; a failed login closes the session before the error
		/// goes on.
		/// </summary>
		private void Login(TElPKCS11SessionInfo session, string password)
		{
			try
			{
				session.Login(1, password);
			}
			catch
			{
				((TElPKCS11CertStorage)Storage).Module.CloseSession(session);
				// The session is already closed at this point. The original exception is rethrown
				// unchanged to the caller.
				throw;
			}
		}

		private void SignatureTokenStorageOnNotification(object Sender, TElPKCS11SessionInfo SessionInfo, uint NotificationFlag, ref bool AbortOperation)
		{

		}
		#endregion

		#region Utils

		// -----------------------------------------------------------------------
		public static string GetDriverName(StorageTokenType tokenType)
		{

			// Maps each token type to the file name of its PKCS #11 driver. Types that are not
			// listed get the same driver as the default type.
			switch (tokenType)
			{
				case StorageTokenType.Aladdin:
				case StorageTokenType.AladdinCA:
					return "etpkcs11.dll";
				case StorageTokenType.ProID:
					return "proidqcm11.dll";
				case StorageTokenType.ProIDQsealCard:
					return "proidqscm11.dll";
				case StorageTokenType.MiniLector:
					return "SecureStorePkcs11.dll";
				default:
					return "etpkcs11.dll";
			}

		}

		// -----------------------------------------------------------------------
		public static IEnumerable<ISignatureTokenSlot> GetAllTokens()
		{
			var items = new List<ISignatureTokenSlot>();
			// Aladdin, AladdinCA and unlisted types share one driver, so the same token can appear
			// more than once in the result.
			// A type whose driver is missing or fails lists no tokens; the other types are still
			// listed.
			foreach (StorageTokenType tokenType in Enum.GetValues(typeof(StorageTokenType)))
			{
				try
				{
					items.AddRange(GetAllTokens(tokenType));
				}
				catch (Exception)
				{
				}
			}

			return items;
		}

		// -----------------------------------------------------------------------
		public static IEnumerable<ISignatureTokenSlot> GetAllTokens(StorageTokenType tokenType)
		{
			var tokens = new List<ISignatureTokenSlot>();

			// A separate temporary storage is used, so the instance's module and sessions are not
			// touched.
			var pkcs11 = new TElPKCS11CertStorage();
			try
			{
				pkcs11.DLLName = GetDriverName(tokenType);
				pkcs11.Open();

				for (int i = 0; i < pkcs11.Module.SlotCount; i++)
				{
					TElPKCS11SlotInfo slot = pkcs11.Module.get_Slot(i);
					if (!slot.TokenPresent)
						continue;

					TElPKCS11SessionInfo session = null;
					if (slot.LoggedIn)
						session = pkcs11.Module.get_Session((int)slot.SlotID);

					SignatureTokenSlot item = new SignatureTokenSlot
					{
						TokenName = slot.TokenLabel,
						TokenSerial = slot.TokenSerial,
						Slot = slot,
						Session = session
					};
					tokens.Add(item);
				}
			}
			finally
			{
				// finally, close the PKCS #11 session
				pkcs11.Close();
				// The storage is closed and disposed even when Open or the slot scan throws. This
				// lets the parameterless GetAllTokens catch the error and go on to the next type.
				pkcs11.Dispose();
			}

			// These entries leave SlotName empty and IsActive false, unlike the entries built by
			// CreateTokenSlot.
			return tokens;
		}
		#endregion
	}
}
