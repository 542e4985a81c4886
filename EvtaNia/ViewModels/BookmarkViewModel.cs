/*
 * Edits a BookmarkModel in a dialog. Setting the name or URL re-validates it through
 * SettingsManager. Failures are recorded as per-property errors through the base dialog model.
 */
using EvtaNia.Models;
using EvtaNia.Resources;
using EvtaNia.Shared.Settings;

namespace EvtaNia.ViewModels
{
	public class BookmarkViewModel : DialogViewModel<BookmarkModel>
	{
		public string Name
		{
			get { return Storage.Name; }
			set
			{
				Storage.Name = value;
				ValidateName();
				OnPropertyChanged(nameof(Name));
			}
		}

		public string Url
		{
			get { return Storage.Url; }
			set
			{
				Storage.Url = value;
				ValidateUrl();
				OnPropertyChanged(nameof(Url));
			}
		}

		public BookmarkViewModel(BookmarkModel storage) : base(storage)
		{
		}

		public bool ValidateName()
		{
			ClearErrors(nameof(Name));
			if (!SettingsManager.Instance.ValidateBookmarkName(Storage.Name))
			{
				AddError(UI.Bookmark_InvalidName, nameof(Name));
				OnErrorsChanged(nameof(Name));
				return false;
			}
			return true;
		}

		public bool ValidateUrl()
		{
			ClearErrors(nameof(Url));
			if (!SettingsManager.Instance.ValidateBookmarkUrl(Storage.Url))
			{
				string url = "http://" + Storage.Url;	// Try adding Http protocol
				if (!SettingsManager.Instance.ValidateBookmarkUrl(url))
				{
					AddError(UI.Bookmark_InvalidUrl, nameof(Url));
					OnErrorsChanged(nameof(Url));
					return false;
				}
				else
					Storage.Url = url;
			}
			return true;
		}

		protected override bool Validate()
		{
			// Because of the short-circuit, an invalid name means ValidateUrl is not run and URL
			// errors are left as they were.
			Storage.IsValid = ValidateName() && ValidateUrl();
			return Storage.IsValid;
		}
	}
}
