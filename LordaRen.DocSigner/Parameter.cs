using System.IO;
using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the Parameter.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class Parameter : BaseObject, IDetachedParameter
	{
		/// <summary>
		/// The input path of the source data
		/// </summary>
		/// <see cref="Parameter.IntChangeInputPath"/>
		public string InputPath
		{
			get { return _inputPath; }
			set
			{
				// Assigning a path reads the whole file into InputBytes at once and clears nothing
				// else. A null or empty path clears InputBytes.
				_inputPath = value;
				ChangeInputPath();
			}
		}
		/// <summary>
		/// The input path of the source data
		/// </summary>
		protected string _inputPath = string.Empty;

		/// <summary>
		/// The input bytes of the source data
		/// </summary>
		/// <see cref="Parameter.IntChangeInputBytes"/>
		public byte[] InputBytes
		{
			get { return _inputBytes; }
			set
			{
				// InputBytes and InputPath are kept exclusive: setting bytes empties the path, so
				// whichever was set last wins.
				_inputBytes = value;
				ChangeInputBytes();
			}
		}
		/// <summary>
		/// The input bytes of the source data
		/// </summary>
		protected byte[] _inputBytes;

		/// <summary>
		/// The detached signature flag
		/// </summary>
		public bool IsDetached
		{
			get { return _isDetached; }
			set
			{
				_isDetached = value;
				OnPropertyChanged("IsDetached");
			}
		}
		/// <summary>
		/// The detached signature flag
		/// </summary>
		protected bool _isDetached = false;

		/// <summary>
		/// The detached input bytes of the source data
		/// </summary>
		public byte[] InputDetachedBytes
		{
			get { return _inputDetachedBytes; }
			set
			{
				_inputDetachedBytes = value;
				ChangeInputDetachedBytes();
			}
		}

		/// <summary>
		/// The detached input bytes of the source data
		/// </summary>
		protected byte[] _inputDetachedBytes;

		/// <summary>
		/// The detached input path of the source data
		/// </summary>
		public string InputDetachedPath
		{
			get { return _inputDetachedPath; }
			set
			{
				_inputDetachedPath = value;
				ChangeInputDetachedPath();
			}
		}
		/// <summary>
		/// The detached input path of the source data
		/// </summary>
		protected string _inputDetachedPath = string.Empty;

        /// <summary>
        /// Адрес сервера меток времени
        /// </summary>
		public string TimeStampServerUri { get; set; }

        /// <summary>
        /// Тип аутентификации на сервере меток времени
        /// </summary>
		public TimeStampAuthType TimeStampAuthType { get; set; }

        /// <summary>
        /// Хэш-алгоритм сервера времени
        /// </summary>
        public HashSignatureAlgorithm TimeStampHashAlgorithm { get; set; }

        /// <summary>
        /// Имя пользователя. (Basic)
        /// </summary>
        public string TimeStampUserName { get; set; }

        /// <summary>
        /// Пароль для соединения. (Basic)
        /// </summary>
        public string TimeStampUserPassword { get; set; }

        /// <summary>
        /// Сертификат для соединения. (SSL)
        /// </summary>
        public ISignatureCertificate TimeStampAuthCertificate { get; set; }

		/// <summary>
		/// Validates source data
		/// </summary>
		/// <returns>A validation result</returns>
		public ISignatureValidationResult Validate()
		{

			// Subclasses extend the checks by overriding IntValidate and calling base first, so
			// errors accumulate from the base level up.
			return IntValidate();
		}

		/// <summary>
		/// Provides raising a PropertyChanged event whenever changing an InputDetachedPath property
		/// </summary>
		protected virtual void IntChangeInputDetachedPath()
		{
			// A non-empty detached path turns IsDetached on. Clearing the path never turns it off,
			// but clears the detached bytes.
			if (!string.IsNullOrEmpty(_inputDetachedPath) && !IsDetached)
				IsDetached = true;

			_inputDetachedBytes = string.IsNullOrEmpty(_inputDetachedPath) ? null : File.ReadAllBytes(_inputDetachedPath);
			OnPropertyChanged("InputDetachedBytes");
			OnPropertyChanged("InputDetachedPath");

		}

		/// <summary>
		/// Provides raising a PropertyChanged event whenever changing an InputDetachedBytes property.
		/// </summary>
		protected virtual void IntChangeInputDetachedBytes()
		{
			// Non-null detached bytes turn IsDetached on. Null leaves the flag unchanged.
			if (_inputDetachedBytes != null && !IsDetached)
				IsDetached = true;

			// Mirrors InputBytes: bytes set directly replace any detached path.
			_inputDetachedPath = string.Empty;
			OnPropertyChanged("InputDetachedBytes");
			OnPropertyChanged("InputDetachedPath");
		}

		/// <summary>
		/// Provides raising a PropertyChanged event whenever changing an InputPath property.
		/// </summary>
		protected virtual void IntChangeInputPath()
		{
			// The file is read once, at set time. Later changes to the file are not seen. Clearing
			// the path clears the bytes.
			_inputBytes = string.IsNullOrEmpty(_inputPath) ? null : File.ReadAllBytes(_inputPath);
			OnPropertyChanged("InputBytes");
			OnPropertyChanged("InputPath");
		}

		/// <summary>
		/// Provides raising a PropertyChanged event whenever changing an InputBytes property.
		/// </summary>
		protected virtual void IntChangeInputBytes()
		{
			_inputPath = string.Empty;
			OnPropertyChanged("InputBytes");
			OnPropertyChanged("InputPath");
		}

		/// <summary>
		/// Validates source data
		/// </summary>
		/// <returns>A validation result</returns>
		protected virtual ISignatureValidationResult IntValidate()
		{
			ISignatureValidationResult result = new SignatureValidationResult();

			// Only InputBytes is checked. A set InputPath passes because its setter already filled
			// InputBytes.
			if (InputBytes == null)
				result.AddError("InputDataIsNull", LordaRen.DocSigner.Properties.Resources.InputDataIsNull);

			return result;
		}

		/// <summary>
		/// All properties were changed.
		/// </summary>
		protected override void IntAllChanged()
		{
			base.IntAllChanged();
			
			// The timestamp auto-properties raise no change events and are not listed here.
			OnPropertyChanged("InputPath");
			OnPropertyChanged("InputBytes");
			OnPropertyChanged("IsDetached");
			OnPropertyChanged("InputDetachedBytes");
			OnPropertyChanged("InputDetachedPath");
		}

		/// <see cref="Parameter.IntChangeInputPath"/>
		protected void ChangeInputPath()
		{
			// These non-virtual wrappers keep the setters fixed. Subclasses change behaviour
			// through the IntChange methods.
			IntChangeInputPath();
		}

		/// <see cref="Parameter.IntChangeInputBytes"/>
		protected void ChangeInputBytes()
		{

			IntChangeInputBytes();
		}

		/// <see cref="Parameter.IntChangeInputDetachedBytes"/>
		protected void ChangeInputDetachedBytes()
		{

			IntChangeInputDetachedBytes();
		}

		/// <see cref="Parameter.IntChangeInputDetachedPath"/>
		protected void ChangeInputDetachedPath()
		{
			IntChangeInputDetachedPath();
		}
	}
}
