/*
 * Sets up a Windows certificate storage that reads the current user's system store "My";
 * Initialize must still be called to apply this setup.
 */
namespace LordaRen.DocSigner
{
	using System.Security.Cryptography.X509Certificates;
	using System.Runtime.InteropServices;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class BrirerixSignatureWindowsStorage : SignatureWindowsStorage, IBrirerixSignatureWindowsStorage
	{
		public BrirerixSignatureWindowsStorage()
		{
			StorageType = StorageWindowsType.System;
			AddStorageName("My");
		}
	}
}
