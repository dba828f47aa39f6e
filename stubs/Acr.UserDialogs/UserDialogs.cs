// Stand-in for the Acr.UserDialogs package: the one global loading indicator the app shows
// around its calls (ShowLoading/HideLoading). The host reads IsLoading and LoadingTitle to draw it.
using Xamarin.Forms;

namespace Acr.UserDialogs
{
	public interface IUserDialogs
	{
		void ShowLoading(string title = null);
		void HideLoading();
	}

	public static class UserDialogs
	{
		public static IUserDialogs Instance { get; } = new UserDialogsImpl();
	}

	public class UserDialogsImpl : IUserDialogs
	{
		readonly object sync = new object();
		bool isLoading;
		string loadingTitle;

		public bool IsLoading { get { lock (sync) return isLoading; } }

		public string LoadingTitle { get { lock (sync) return loadingTitle; } }

		// A second ShowLoading replaces the title; hiding when nothing shows does nothing.
		public void ShowLoading(string title = null)
		{
			OnMainThread(() => Set(true, title));
		}

		public void HideLoading()
		{
			OnMainThread(() => Set(false, null));
		}

		void Set(bool loading, string title)
		{
			lock (sync)
			{
				isLoading = loading;
				loadingTitle = title;
			}
		}

		static void OnMainThread(System.Action action)
		{
			if (Device.IsInvokeRequired)
				Device.BeginInvokeOnMainThread(action);
			else
				action();
		}
	}
}
