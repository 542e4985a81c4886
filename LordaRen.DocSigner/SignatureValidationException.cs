using System;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the SignatureValidationException.
	/// </summary>
	public class SignatureValidationException : ArgumentException
	{
		/// <summary>
		/// The result of the validation
		/// </summary>
		public ISignatureValidationResult Result { get; private set; }

		/// <summary>
		/// SignatureValidationException constructor
		/// </summary>
		/// <param name="resultCode">The result code</param>
		public SignatureValidationException(string resultCode)
			: this(resultCode, string.Empty)
		{
		}

		/// <summary>
		/// SignatureValidationException constructor
		/// </summary>
		/// <param name="resultCode">The result code</param>
		/// <param name="innerException">The inner exception</param>
		public SignatureValidationException(string resultCode, Exception innerException)
			: this(resultCode, string.Empty, innerException)
		{
		}


		/// <summary>
		/// SignatureValidationException constructor
		/// </summary>
		/// <param name="resultCode">The result code</param>
		/// <param name="resultText">The result text</param>
		public SignatureValidationException(string resultCode, string resultText)
			: this(resultCode, resultText, null, null)
		{
		}


		/// <summary>
		/// SignatureValidationException constructor
		/// </summary>
		/// <param name="resultCode">The result code</param>
		/// <param name="resultText">The result text</param>
		/// <param name="innerException">The inner exception</param>
		public SignatureValidationException(string resultCode, string resultText, Exception innerException)
			: this(resultCode, resultText, null, innerException)
		{
			// This runs after the chained constructor has stored a null result, so this overload
			// always ends with a new result holding the single error.
			Result = SignatureAssemblyManager.NewSignatureValidationResult();
			Result.AddError(resultCode, resultText);
		}

		/// <summary>
		/// SignatureValidationException constructor
		/// </summary>
		/// <param name="item">The result item</param>
		public SignatureValidationException(ISignatureValidationItem item)
			: this(item, null)
		{
		}


		/// <summary>
		/// SignatureValidationException constructor
		/// </summary>
		/// <param name="item">The result item</param>
		/// <param name="innerException">The inner exception</param>
		public SignatureValidationException(ISignatureValidationItem item, Exception innerException)
			: base(item.ResultCode, item.ResultText, innerException)
		{
			// The base ArgumentException gets the code as Message and the text as ParamName. Its
			// three-argument form is (message, paramName, innerException).
			Result = SignatureAssemblyManager.NewSignatureValidationResult();
			Result.Add(item);
		}


		/// <summary>
		/// SignatureValidationException constructor
		/// </summary>
		/// <param name="resultCode">The result code</param>
		/// <param name="resultText">The result text</param>
		/// <param name="result">The validation result</param>
		public SignatureValidationException(string resultCode, string resultText, ISignatureValidationResult result)
			: this(resultCode, resultText, result, null)
		{
		}

		/// <summary>
		/// SignatureValidationException constructor
		/// </summary>
		/// <param name="resultCode">The result code</param>
		/// <param name="resultText">The result text</param>
		/// <param name="result">The validation result</param>
		/// <param name="innerException">The inner exception</param>
		public SignatureValidationException(string resultCode, string resultText, ISignatureValidationResult result, Exception innerException)
			: base(resultCode, resultText, innerException)
		{
			// The result is stored as given, including null. The base receives the code as Message
			// and the text as ParamName.
			Result = result;
		}
	}
}
