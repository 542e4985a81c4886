using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SBPKCS11Base;
using Xunit;

namespace LordaRen.DocSigner.Tests
{
	/// <summary>PKCS#11 token storage over the device stand-in; every test takes out the tokens it puts in.</summary>
	public class TokenStorageTests
	{
		/// <summary>
		/// Insert and Remove must use the same driver name as the storage type, or the storage does
		/// not see the token.
		/// </summary>
		private static string Driver(StorageTokenType type) => SignatureTokenStorage.GetDriverName(type);

		/// <summary>
		/// A null pin attaches no password handler at all. An empty serial means no serial filter.
		/// </summary>
		private static SignatureTokenStorage Storage(StorageTokenType type, string pin, string serial = "")
		{
			var storage = new SignatureTokenStorage(serial, type);
			if (pin != null)
				storage.OnNeedPassword += (string alias, ref string password) => { password = pin; return true; };
			return storage;
		}

		[Fact]
		public void RegisteredTokenIsListedAndGivesItsCertificateAfterLogin()
		{
			var cert = TestCertificates.Make("CN=Token user");
			// Arguments are driver, reader, token name, serial, PIN and the certificates held on
			// the token.
			TElPKCS11SoftwareDevice.Insert(Driver(StorageTokenType.ProID), "Reader 0", "User token", "SER-100", "1234", cert);
			try
			{
				var listed = Assert.Single(SignatureTokenStorage.GetAllTokens(StorageTokenType.ProID));
				Assert.Equal(("User token", "SER-100"), (listed.TokenName, listed.TokenSerial));

				using var storage = new SignatureTokenStorage(string.Empty, StorageTokenType.ProID);
				string asked = null;
				// The alias passed to the handler is the token name, as the next assertion checks.
				storage.OnNeedPassword += (string alias, ref string password) => { asked = alias; password = "1234"; return true; };
				storage.Initialize();

				Assert.Equal("User token", asked);
				Assert.True(((SignatureTokenSlot)Assert.Single(storage.Tokens)).IsLogged);
				var got = Assert.Single(storage.GetCertificates()).X509Certificate;
				Assert.Equal(cert.Thumbprint, got.Thumbprint);
				Assert.True(got.HasPrivateKey);
			}
			finally { TElPKCS11SoftwareDevice.Remove(Driver(StorageTokenType.ProID), "SER-100"); }
		}

		[Fact]
		public void SerialFilterIgnoresCase()
		{
			string driver = Driver(StorageTokenType.ProIDQsealCard);
			TElPKCS11SoftwareDevice.Insert(driver, "Reader 0", "Token A", "ab-12", "1111");
			TElPKCS11SoftwareDevice.Insert(driver, "Reader 1", "Token B", "CD-34", "2222");
			try
			{
				// The filter "AB-12" must match the token inserted as "ab-12".
				using var storage = Storage(StorageTokenType.ProIDQsealCard, null, "AB-12");
				storage.Initialize();
				Assert.Equal("ab-12", Assert.Single(storage.Tokens).TokenSerial);
				// Without a serial every present token is listed.
				Assert.Equal(new[] { "ab-12", "CD-34" }, storage.GetTokens().Select(t => t.TokenSerial));
			}
			finally
			{
				TElPKCS11SoftwareDevice.Remove(driver, "ab-12");
				TElPKCS11SoftwareDevice.Remove(driver, "CD-34");
			}
		}

		[Fact]
		public void NoHandlerOrEmptyPinOpensNoSessionAndWrongPinFails()
		{
			string driver = Driver(StorageTokenType.MiniLector);
			TElPKCS11SoftwareDevice.Insert(driver, "Reader 0", "Pin token", "PIN-1", "0000", TestCertificates.Make("CN=Pin user"));
			try
			{
				// Neither a missing handler nor an empty PIN throws: the token is listed but not
				// logged in, and it yields no certificates.
				foreach (var pin in new[] { null, string.Empty })
				{
					using var storage = Storage(StorageTokenType.MiniLector, pin);
					storage.Initialize();
					Assert.False(((SignatureTokenSlot)Assert.Single(storage.Tokens)).IsLogged);
					Assert.Empty(storage.GetCertificates());
				}
				using var wrong = Storage(StorageTokenType.MiniLector, "9999");
				// Only a PIN that is present but wrong makes Initialize throw.
				Assert.Throws<CryptographicException>(() => wrong.Initialize());
			}
			finally { TElPKCS11SoftwareDevice.Remove(driver, "PIN-1"); }
		}

		[Fact]
		public void InsertedTokenRaisesInsertAndRemovedTokenRaisesRemoveAndLeavesTokens()
		{
			string driver = Driver(StorageTokenType.ProID);
			using var storage = Storage(StorageTokenType.ProID, "4321");
			// Initialized with no token present, so the token appears only through the insert
			// event.
			storage.Initialize();
			Assert.Empty(storage.Tokens);
			ISignatureTokenSlot inserted = null, removed = null;
			bool listedWhenRemoved = false;
			storage.OnTokenInsert += t => inserted = t;
			storage.OnTokenRemove += t => { removed = t; listedWhenRemoved = storage.Tokens.Contains(t); };
			try
			{
				TElPKCS11SoftwareDevice.Insert(driver, "Reader 0", "Event token", "EV-1", "4321", TestCertificates.Make("CN=Event user"));
				// Insert raises the event synchronously, so it can be checked right after the
				// call.
				Assert.Equal("EV-1", inserted?.TokenSerial);
				Assert.Same(inserted, Assert.Single(storage.Tokens));
				Assert.Single(storage.GetCertificates());

				// Remove returns true when a token with that serial was present.
				Assert.True(TElPKCS11SoftwareDevice.Remove(driver, "EV-1"));
				Assert.Same(inserted, removed);
				// During OnTokenRemove the token is still listed; it leaves Tokens only after the
				// handlers run.
				Assert.True(listedWhenRemoved);
				Assert.Empty(storage.Tokens);
				Assert.Empty(storage.GetCertificates());
			}
			finally { TElPKCS11SoftwareDevice.Remove(driver, "EV-1"); }
		}

		[Fact]
		public void GetChainsChainsByKeyIdentifiers()
		{
			var root = TestCertificates.Make("CN=Root CA", null, true);
			var inter = TestCertificates.Make("CN=Intermediate CA", root, true);
			var leaf = TestCertificates.Make("CN=Leaf", inter);
			string driver = Driver(StorageTokenType.ProIDQsealCard);
			// Certificates go in as root, leaf, intermediate, so the chain must come from key
			// identifiers, not from storage order.
			TElPKCS11SoftwareDevice.Insert(driver, "Reader 0", "Chain token", "CH-1", "5555", root, leaf, inter);
			try
			{
				using var storage = Storage(StorageTokenType.ProIDQsealCard, "5555");
				storage.Initialize();
				// The self-signed root names itself and the intermediate is named by the leaf: one chain, leaf first.
				var chain = Assert.Single(storage.GetChains());
				Assert.Equal(leaf.Thumbprint, chain.EndCertificate.X509Certificate.Thumbprint);
				Assert.Equal(inter.Thumbprint, chain.Parent(chain.EndCertificate).X509Certificate.Thumbprint);
				Assert.Equal(root.Thumbprint, chain.RootCertificate.X509Certificate.Thumbprint);
			}
			finally { TElPKCS11SoftwareDevice.Remove(driver, "CH-1"); }
		}
	}
}
