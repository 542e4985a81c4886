using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the ValidateParameter.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class ValidateParameter : Parameter, IValidateParameter
	{
		/// <summary>
		/// Is the validation enabled?
		/// </summary>
		public bool CanValidate
		{
			get { return _canValidate; }
			set
			{
				// Defaults to true, so validation stays enabled unless a caller turns it off.
				_canValidate = value;
				OnPropertyChanged("CanValidate");
			}
		}
		/// <summary>
		/// Is the validation enabled?
		/// </summary>
		protected bool _canValidate = true;
	}
}
