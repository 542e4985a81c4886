namespace LordaRen.DocSigner
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class SignatureValidationResult : List<ISignatureValidationItem>, ISignatureValidationResult
	{
		#region Property

		/// <summary>
		/// Check error presence
		/// </summary>
		public bool HasError { get { return this.Any(e => e.State == SignatureValidationState.Error); } }

		// -----------------------------------------------------------------------
		/// <summary>
		/// Check warning presence
		/// </summary>
		public bool HasWarning { get { return this.Any(e => e.State == SignatureValidationState.Unknown); } }
		#endregion

		#region Operation

		// -----------------------------------------------------------------------
		/// <summary>
		/// Adding error message
		/// </summary>
		/// <param name="resultCode"></param>
		/// <param name="resultText"></param>
		/// <param name="signer"></param>
		public void AddError(string resultCode, string resultText, ISignatureSigner signer)
		{
			// Errors are stored with state Error. HasError finds them, and
			// SignatureInfo.ValidationState then reports Error.
			Add(new SignatureValidationItem
			{
				State = SignatureValidationState.Error,
				ResultCode = resultCode,
				ResultText = resultText,
				Signer = signer
			});
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Adding error message
		/// </summary>
		/// <param name="resultCode"></param>
		/// <param name="resultText"></param>
		public void AddError(string resultCode, string resultText)
		{
			// The shorter overloads attach a null signer and, when no text is given, an empty
			// string.
			AddError(resultCode, resultText, null);
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Adding error message
		/// </summary>
		/// <param name="resultCode"></param>
		public void AddError(string resultCode)
		{
			AddError(resultCode, string.Empty);
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Adding warning message
		/// </summary>
		/// <param name="resultCode"></param>
		/// <param name="resultText"></param>
		/// <param name="signer"></param>
		public void AddWarning(string resultCode, string resultText, ISignatureSigner signer)
		{
			// Warnings use state Unknown, the state HasWarning looks for.
			Add(new SignatureValidationItem
			{
				State = SignatureValidationState.Unknown,
				ResultCode = resultCode,
				ResultText = resultText,
				Signer = signer
			});
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Adding warning message
		/// </summary>
		/// <param name="resultCode"></param>
		/// <param name="resultText"></param>
		public void AddWarning(string resultCode, string resultText)
		{
			AddWarning(resultCode, resultText, null);
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Adding warning message
		/// </summary>
		/// <param name="resultCode"></param>
		public void AddWarning(string resultCode)
		{
			AddWarning(resultCode, string.Empty);
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Adding success message
		/// </summary>
		/// <param name="resultCode"></param>
		/// <param name="resultText"></param>
		/// <param name="signer"></param>
		public void AddInfo(string resultCode, string resultText, ISignatureSigner signer)
		{
			// Info items use state Ok and affect neither HasError nor HasWarning.
			Add(new SignatureValidationItem
			{
				State = SignatureValidationState.Ok,
				ResultCode = resultCode,
				ResultText = resultText,
				Signer = signer
			});
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Adding success message
		/// </summary>
		/// <param name="resultCode"></param>
		/// <param name="resultText"></param>
		public void AddInfo(string resultCode, string resultText)
		{
			AddInfo(resultCode, resultText, null);
		}

		// -----------------------------------------------------------------------
		/// <summary>
		/// Adding success message
		/// </summary>
		/// <param name="resultCode"></param>
		public void AddInfo(string resultCode)
		{
			AddInfo(resultCode, string.Empty);
		}
		#endregion
	}
}
