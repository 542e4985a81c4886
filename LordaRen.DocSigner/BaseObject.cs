using System;
using System.ComponentModel;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the BaseObject.
	/// </summary>
	[Serializable()]
	public abstract class BaseObject : IDisposable, INotifyPropertyChanged
	{
		/// <summary>
		/// Is the object disposed? 
		/// </summary>
		protected bool _isDisposed = false;

		/// <summary>
		/// Returns true, if the object is disposed
		/// </summary>
		public bool IsDisposed
		{
			get { return _isDisposed; }
			// The setter is internal, so only code in this assembly can mark an object disposed.
			// Every set raises a change event, even when the value is the same.
			internal set 
			{ 
				_isDisposed = value;
				OnPropertyChanged("IsDisposed");
			}
		}

		/// <summary>
		/// Raises when a property has been changed.
		/// </summary>
		[field: NonSerialized()] public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises the PropertyChanged event.
		/// </summary>
		/// <param name="propertyName">The name of the property</param>
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler propertyChangedEvent;

			// Copying to a local first prevents a NullReferenceException if a handler unsubscribes
			// on another thread between the null check and the call.
			propertyChangedEvent = PropertyChanged;
			if (propertyChangedEvent != null)
				propertyChangedEvent(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, 
		/// releasing, or resetting unmanaged resources. 
		/// </summary>
		/// <see cref="BaseObject.IntDispose"/>
		public void Dispose()
		{
			IntDispose(true);
			// Take yourself off the Finalization queue 
			// to prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, 
		/// releasing, or resetting unmanaged resources. 
		/// </summary>
		/// <param name="disposing">Is disposing?</param>
		protected virtual void IntDispose(bool disposing)
		{
			// Only the first call flips the flag, so repeated Dispose calls raise IsDisposed just
			// once.
			if(!IsDisposed)
				IsDisposed = true;
		}

		/// <summary>
		/// All properties were changed.
		/// </summary>
		/// <see cref="BaseObject.IntAllChanged"/>
		public void AllChanged()
		{
			IntAllChanged();
		}

		/// <summary>
		/// All properties were changed.
		/// </summary>
		protected virtual void IntAllChanged()
		{
			// Overrides call base first, so property names are raised from the base class down.
			OnPropertyChanged("IsDisposed");
		}
	}
}
