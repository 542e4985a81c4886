using System.Collections.Generic;
using System.Runtime.InteropServices;
using SBCRL;
using System;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the SignatureParameter.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class SignatureParameter : Parameter, ISignatureParameter
	{
		/// <summary>
		/// The output path of the signed data
		/// </summary>
		/// <remarks>
		/// If OutputPath is not empty, the output byte array will be write into the file, directory of which is OutputPath.
		/// </remarks>
		public string OutputPath
		{
			get { return _outputPath; }
			set
			{
				_outputPath = value;
				// Null is stored as given. An empty string is only the initial value.
				OnPropertyChanged("OutputPath");
			}
		}
		/// <summary>
		/// The output path of the signed data
		/// </summary>
		protected string _outputPath = string.Empty;

		/// <summary>
		/// The hash algorythm of the signature
		/// </summary>
		public HashSignatureAlgorithm SignatureHashAlgorithm
		{
			get { return _signatureHashAlgorithm; }
			set
			{
				_signatureHashAlgorithm = value;
				OnPropertyChanged("SignatureHashAlgorithm");
			}
		}
		/// <summary>
		/// The hash algorythm of the signature
		/// </summary>
		/// <see cref="HashSignatureAlgorithm"/>
		/// <remarks>
		/// The default value is SHA256
		/// </remarks>
		protected HashSignatureAlgorithm _signatureHashAlgorithm = HashSignatureAlgorithm.SHA256;

		/// <summary>
		/// The user certificate
		/// </summary>
		public ISignatureCertificate UserCertificate
		{
			get { return _userCertificate; }
			set
			{
				_userCertificate = value;
				OnPropertyChanged("UserCertificate");
			}
		}
		/// <summary>
		/// The user certificate
		/// </summary>
		/// <see cref="ISignatureCertificate"/>
		protected ISignatureCertificate _userCertificate;

		/// <summary>
		/// Is the signature external
		/// </summary>
		public bool ExternalSignature
		{
			get { return _externalSignature; }
			set 
			{
				_externalSignature = value;
				OnPropertyChanged("ExternalSignature");
			}
		}
		/// <summary>
		/// Is the signature external
		/// </summary>
		protected bool _externalSignature = false;

		/// <summary>
		/// URI of the external signer
		/// </summary>
		public string ExternalSignerUri
		{
			get { return _externalSignerUri; }
			set 
			{
				_externalSignerUri = value;
				OnPropertyChanged("ExternalSignerUri");
			}
		}
		/// <summary>
		/// URI of the external signer
		/// </summary>
		protected string _externalSignerUri = string.Empty;

		/// <summary>
		/// Bytes of the external signer certificate
		/// </summary>
		public byte[] ExternalCertBytes
		{
			get { return _externalCertBytes; }
			set 
			{
				// Null by default. It is stored as given and raises a change on every set.
				_externalCertBytes = value;
				OnPropertyChanged("ExternalCertBytes");
			}
		}
		/// <summary>
		/// Bytes of the external signer certificate
		/// </summary>
		protected byte[] _externalCertBytes = null;

		/// <summary>
		/// External signer auth by Windows
		/// </summary>
		public bool ExtSigDefaultCredentials
		{
			get { return _extSigDefaultCredentials; }
			set 
			{
				// If these settings are passed to ProIDQseal, false requires a non-empty
				// ExtSigUserName there. An empty ExtSigDomain selects a credential without a
				// domain.
				_extSigDefaultCredentials = value;
				OnPropertyChanged("ExtSigDefaultCredentials");
			}
		}
		/// <summary>
		/// External signer auth by Windows
		/// </summary>
		protected bool _extSigDefaultCredentials = false;

		/// <summary>
		/// User name for the external signer's authentification
		/// </summary>
		public string ExtSigUserName
		{
			get { return _extSigUserName; }
			set 
			{
				_extSigUserName = value;
				OnPropertyChanged("ExtSigUserName");
			}
		}
		/// <summary>
		/// User name for the external signer's authentification
		/// </summary>
		protected string _extSigUserName = string.Empty;

		/// <summary>
		/// Password for the external signer's authentification
		/// </summary>
		public string ExtSigPassword
		{
			get { return _extSigPassword; }
			set 
			{
				_extSigPassword = value;
				OnPropertyChanged("ExtSigPassword");
			}
		}
		/// <summary>
		/// Password for the external signer's authentification
		/// </summary>
		protected string _extSigPassword = string.Empty;

		/// <summary>
		/// Domain for the external signer's authentification
		/// </summary>
		public string ExtSigDomain
		{
			get { return _extSigDomain; }
			set 
			{
				_extSigDomain = value;
				OnPropertyChanged("ExtSigDomain");
			}
		}
		/// <summary>
		/// Domain for the external signer's authentification
		/// </summary>
		protected string _extSigDomain = string.Empty;

		/// <summary>
		/// Uri of an OCSP server.
		/// </summary>
		public string OCSPServerUri { get; set; }

		/// <summary>
		/// Uri of an OCSP server.
		/// </summary>
		/// <remarks>
		/// Use the OCSPServerUri member instead.
		/// </remarks>
		/// <see cref="SignatureParameter.OCSPServerUri"/>
		public Uri OCSPServer { get; set; }

		/// <summary>
		/// Certificate revocation lists, comprised of TElCertificateRevocationList objects
		/// </summary>
		public List<TElCertificateRevocationList> CertificateRevocations { get; set; }

		/// <summary>
		/// Validates source data and output settings
		/// </summary>
		/// <returns>A validation result</returns>
		protected override ISignatureValidationResult IntValidate()
		{
			// Base checks run first, so input errors come before the certificate error.
			ISignatureValidationResult result = base.IntValidate();

			// Checked regardless of ExternalSignature, so an external-signing setup still needs a
			// certificate object to pass.
			if (UserCertificate == null)
				result.AddError("UserCertificateIsNull", LordaRen.DocSigner.Properties.Resources.UserCertificateIsNull);

			return result;
		}
	}
}
