namespace LordaRen.DocSigner
{
	using System.Runtime.InteropServices;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class SignatureValidationItem : ISignatureValidationItem
	{
		#region Property

		/// <summary>
		/// Severity level
		/// </summary>
		public SignatureValidationState State { get; set; }

		// -----------------------------------------------------------------------
		/// <summary>
		/// The signer of the signature contains the error
		/// </summary>
		public ISignatureSigner Signer { get; set; }

		// -----------------------------------------------------------------------
		/// <summary>
		/// Result code of document validation
		/// </summary>
		public string ResultCode { get; set; }

		// -----------------------------------------------------------------------
		/// <summary>
		/// Result string of document validation
		/// </summary>
		public string ResultText { get; set; }
		#endregion
	}
}
