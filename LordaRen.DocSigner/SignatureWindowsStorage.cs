/*
 * Reads certificates from Windows certificate stores. StorageType and the store names are set
 * first, and Initialize then applies them to the library storage, always for the current user.
 * Changing the type clears IsInitialize, so Initialize has to run again.
 */
namespace LordaRen.DocSigner
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography.X509Certificates;

	using SBCustomCertStorage;
	using SBPKCS12;
	using SBStrUtils;
	using SBUtils;
	using SBWinCertStorage;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class SignatureWindowsStorage : SignatureStorage, ISignatureWindowsStorage
	{
		protected StorageWindowsType _storageType = StorageWindowsType.System;

		public StorageWindowsType StorageType
		{
			get { return _storageType; }
			// Any change, even to the same value, marks the storage as not initialized.
			set { _storageType = value; IsInitialize = false; }
		}

		/// <summary>
		/// AddStorageName and ClearStoragesName cast this to List&lt;string&gt;, so it must hold a
		/// List&lt;string&gt;.
		/// </summary>
		public IEnumerable<string> StoragesName { get; set; }

		#region Constructor and Dispose

		// -----------------------------------------------------------------------
		public SignatureWindowsStorage()
		{
			Storage = new TElWinCertStorage();
			StoragesName = new List<string>();
		}

		public override string Initialize()
		{
			try
			{
				TElWinCertStorage wcs = Storage as TElWinCertStorage;
				wcs.StorageType = GetStorageType(StorageType);

				// LDAP stores are opened as read-only.
				if (StorageType == StorageWindowsType.LDAP)
					wcs.ReadOnly = true;

				wcs.AccessType = TSBStorageAccessType.atCurrentUser;

				// The store list is cleared before it is filled, so calling Initialize again does
				// not add the same names twice.
				wcs.SystemStores.Clear();
				foreach (var item in StoragesName)
					wcs.SystemStores.Add(item);

				return base.Initialize();
			}
			catch (Exception ex)
			{
				// Callers get a plain Exception that carries only the original message.
				throw new Exception(ex.Message);
			}
		}

		// -----------------------------------------------------------------------
		public void AddStorageName(string name)
		{
			((List<string>)StoragesName).Add(name);
		}
		// -----------------------------------------------------------------------
		protected void ClearStoragesName()
		{
			((List<string>)StoragesName).Clear();
		}
		#endregion

		#region Utils
		// -----------------------------------------------------------------------
		private TSBStorageType GetStorageType(StorageWindowsType type)
		{
			// System and any type that is not listed both map to the system store.
			switch (type)
			{
				case StorageWindowsType.LDAP:
					return TSBStorageType.stLDAP;
				case StorageWindowsType.Memory:
					return TSBStorageType.stMemory;
				case StorageWindowsType.Registry:
					return TSBStorageType.stRegistry;
				default:
					return TSBStorageType.stSystem;
			}
		}
		#endregion
	}
}
