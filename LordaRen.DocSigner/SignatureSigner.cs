/*
 * Describes one signer of a signature: its order number, the certificate that identifies it, the
 * signing time, and the earliest and latest timestamp times. The owner name, serial number and
 * X509 form are read from the certificate and are empty or null while no certificate is set.
 * SetSigner fills the signer from one signature of a parsed CMS message. It finds the signer's
 * certificate in that message and reduces all of the signature's timestamps to a first time and a
 * last time. Setting the certificate re-announces every derived property.
 */
namespace LordaRen.DocSigner
{
	using SBCMS;
	using SBPKCS7Utils;
	using SBStrUtils;
	using SBTSPCommon;
	using SBUtils;
	using SBX509;
	using SBCustomCertStorage;
	using System;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography.X509Certificates;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class SignatureSigner : BaseObject, ISignatureSigner
	{
		#region Fields

		/// <summary>
		/// Starts at 1 for a new signer. Nothing in this class checks or renumbers it.
		/// </summary>
		protected int _order = 1;
		/// <summary>
		/// Set only inside the assembly. SignerName, SerialNumber and X509Certificate are read
		/// through this field on each access.
		/// </summary>
		protected ISignatureCertificate _certificate;
		#endregion .. fields

		#region Property

		// -----------------------------------------------------------------------
		/// <summary>
		/// An order number that identifies the signer
		/// </summary>
		public int Order { get { return _order; } set { _order = value; OnPropertyChanged("Order"); } }

		// -----------------------------------------------------------------------
		/// <summary>
		/// Set and Get certificate
		/// </summary>
		public ISignatureCertificate Certificate { get { return _certificate; } internal set { _certificate = value; AllChanged(); } }

		/// <summary>
		/// Signer certificate in X509
		/// </summary>
		public X509Certificate2 X509Certificate { get { return Certificate != null ? Certificate.X509Certificate : null; } }

		// -----------------------------------------------------------------------
		/// <summary>
		/// The full name of the signer
		/// </summary>
		public string SignerName { get { return Certificate != null ? Certificate.OwnerName : string.Empty; } }

		// -----------------------------------------------------------------------
		/// <summary>
		/// The serial number of the signer certificate
		/// </summary>
		public string SerialNumber { get { return Certificate != null ? Certificate.SerialNumber : string.Empty; } }

		// -----------------------------------------------------------------------
		/// <summary>
		/// The date and time of signing
		/// </summary>
		public DateTime SigningTime { get; internal set; }

		// -----------------------------------------------------------------------
		/// <summary>
		/// The date and time of first timestamp
		/// </summary>
		public DateTime FirstTimeStamp { get; internal set; }

		// -----------------------------------------------------------------------
		/// <summary>
		/// The date and time of last timestamp
		/// </summary>
		public DateTime LastTimeStamp { get; internal set; }
		#endregion .. property

		#region Constructor
		// -----------------------------------------------------------------------
		public SignatureSigner()
		{

		}
		#endregion .. constructor

		// -----------------------------------------------------------------------
		protected override void IntAllChanged()
		{
			// The base notifications go out first. This override then adds the properties that
			// come from the certificate or from SetSigner.
			base.IntAllChanged();

			OnPropertyChanged("X509Certificate");

			OnPropertyChanged("Certificate");
			OnPropertyChanged("SignerName");
			OnPropertyChanged("SerialNumber");

			OnPropertyChanged("SigningTime");
			OnPropertyChanged("FirstTimeStamp");
			OnPropertyChanged("LastTimeStamp");
		}

		// -----------------------------------------------------------------------
		internal void SetSigner(TElSignedCMSMessage message, int signatureIndex)
		{
			// Throws if signatureIndex is outside the message's signature list. The caller must
			// pass an index that is in range.
			TElCMSSignature signature = message.get_Signatures(signatureIndex);
			SigningTime = signature.SigningTime;

			// The lookup's fields depend on how the signer identifies its certificate. The Options
			// and Criteria values are passed to the library as they stand.
			TElCertificateLookup lookup = new TElCertificateLookup();
			lookup.Options = 2;
			// A signer named by issuer and serial number is searched by both of these fields. Any
			// other form is searched by subject key identifier.
			if (signature.Signer.IssuerType == TSBPKCS7IssuerType.itIssuerAndSerial)
			{
				lookup.IssuerRDN.Assign(signature.Signer.Issuer);
				lookup.SerialNumber = signature.Signer.SerialNumber;
				lookup.Criteria = 1025;
			}
			else
			{
				lookup.SubjectKeyIdentifier = signature.Signer.SubjectKeyIdentifier;
				lookup.Criteria = 128;
			}
			// Only the certificates embedded in the message are searched, and the first match
			// wins.
			int index = message.Certificates.FindFirst(lookup);
			// When nothing matches, Certificate keeps whatever value it had before, which is null
			// on a new signer.
			if (index > -1)
			{
				Certificate = new SignatureCertificate();
				((SignatureCertificate)Certificate).Certificate = message.Certificates.get_Certificates(index);
			}

			// The extremes are set first so that any real time replaces them. Example: timestamps
			// at 10:00 and 09:00 give FirstTimeStamp 09:00 and LastTimeStamp 10:00. With no
			// timestamps the two values stay at MaxValue and MinValue, with First later than Last.
			FirstTimeStamp = DateTime.MaxValue;
			LastTimeStamp = DateTime.MinValue;
			for (int j = 0; j < signature.TimestampCount; j++)
			{
				TElCMSTimestamp timestamp = signature.get_Timestamps(j);
				if (FirstTimeStamp > timestamp.Info.Time)
					FirstTimeStamp = timestamp.Info.Time;
				if (LastTimeStamp < timestamp.Info.Time)
					LastTimeStamp = timestamp.Info.Time;
			}
		}
	}
}
