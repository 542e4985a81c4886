namespace LordaRen.DocSigner
{
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography.X509Certificates;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class SignatureInfo : BaseObject, ISignatureInfo
	{
		#region Fields

		/// <summary>
		/// Created once and never replaced. Items added through ValidationResult raise no
		/// PropertyChanged.
		/// </summary>
		private ISignatureValidationResult _validationResult = new SignatureValidationResult();
		private bool _isValidated = false;
		private List<ISignatureSigner> _signers = new List<ISignatureSigner>();

		#endregion

		#region Property

		// -----------------------------------------------------------------------
		/// <summary>
		/// Confirm the state of validation
		/// </summary>
		public SignatureValidationState ValidationState
		{
			// Error outranks warning. Example: one Ok and one Unknown item give Unknown. Adding an
			// Error item gives Error. An empty result gives Ok.
			get { return ValidationResult.HasError ? SignatureValidationState.Error : ValidationResult.HasWarning ? SignatureValidationState.Unknown : SignatureValidationState.Ok; }
		}

		/// <summary>
		/// Result of document validation
		/// </summary>
		public ISignatureValidationResult ValidationResult
		{
			get { return _validationResult; }
		}

		// -----------------------------------------------------------------------
		/// <summary>
		///  Indicates that the document has been validated
		/// </summary>
		public bool IsValidated
		{
			get { return _isValidated; }
			internal set { _isValidated = value; OnPropertyChanged("IsValidated"); }
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// List of signers who signed the document
		/// </summary>
		public IEnumerable<ISignatureSigner> Signers
		{
			// Returns the live list, so later AddSigner and RemoveSigner calls show through it.
			get { return _signers; }
		}
		#endregion .. property

		#region Constructor
		// -----------------------------------------------------------------------
		public SignatureInfo()
		{
		}
		#endregion .. constructor

		#region Operations

		// -----------------------------------------------------------------------
		/// <summary>
		/// Add new signer
		/// </summary>
		/// <param name="signer"></param>
		public void AddSigner(ISignatureSigner signer)
		{
			_signers.Add(signer);
			OnPropertyChanged("Signers");
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Remove signer
		/// </summary>
		/// <param name="signer"></param>
		/// <returns></returns>
		public bool RemoveSigner(ISignatureSigner signer)
		{
			bool result = _signers.Remove(signer);
			// Raised even when the signer was not in the list.
			OnPropertyChanged("Signers");
			return result;
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Clear all signers who signed
		/// </summary>
		public void ClearSigners()
		{
			_signers.Clear();
			OnPropertyChanged("Signers");
		}
		#endregion .. operation

	}
}
