/*
 * Holds one PKCS #11 slot as the application sees it: the slot and token names, the token serial,
 * a password and whether a token is present. SignatureTokenStorage creates these objects and sets
 * the internal slot and session handles. IsLogged and IsNeedPassword ask the slot each time they
 * are read, so they need Slot to be set.
 */
namespace LordaRen.DocSigner
{
	using SBPKCS11Base;

	// -----------------------------------------------------------------------
	public class SignatureTokenSlot : BaseObject, ISignatureTokenSlot
	{
		private string _slotName = string.Empty;
		private string _tokenName = string.Empty;
		private string _tokenSerial = string.Empty;
		private string _password = string.Empty;
		private bool _isActive = false;

		public string SlotName { get { return _slotName; } set { _slotName = value; OnPropertyChanged("SlotName"); } }
		public string TokenName { get { return _tokenName; } set { _tokenName = value; OnPropertyChanged("TokenName"); } }
		public string TokenSerial { get { return _tokenSerial; } set { _tokenSerial = value; OnPropertyChanged("TokenSerial"); } }
		public string Password { get { return _password; } set { _password = value; OnPropertyChanged("Password"); } }
		/// <summary>
		/// Set inside the assembly from the slot's token-present state when the entry is created.
		/// </summary>
		public bool IsActive { get { return _isActive; } internal set { _isActive = value; OnPropertyChanged("IsActive"); } }

		/// <summary>
		/// Is the slot logged in
		/// </summary>
		public bool IsLogged { get { return Slot.LoggedIn; } }

		/// <summary>
		/// Whether or not a valid password is needed to log on on the slot
		/// </summary>
		public bool IsNeedPassword { get { return Slot.PinNeeded(); } }

		/// <summary>
		/// The library slot this entry describes. Token storage matches slot events against it to
		/// find the entry.
		/// </summary>
		internal TElPKCS11SlotInfo Slot { get; set; }
		/// <summary>
		/// The session the token storage opened or found for this slot. InitializeToken closes it
		/// and replaces it with a new one.
		/// </summary>
		internal TElPKCS11SessionInfo Session { get; set; }

		// -----------------------------------------------------------------------
		public bool Login()
		{
			return false;
		}

		// -----------------------------------------------------------------------
		public bool Logout()
		{
			if (!Slot.LoggedIn)
				return true;

			return false;
		}

		// -----------------------------------------------------------------------
		public override string ToString()
		{
			// Shows only the token label and serial. The slot name and password are not included.
			return string.Format("name = {0}: serial = {1}", TokenName, TokenSerial);
		}
	}
}
