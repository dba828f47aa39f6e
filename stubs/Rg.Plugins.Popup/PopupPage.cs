// Stand-in for the Rg.Plugins.Popup package: PopupPage, a page shown above the current page.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
	public class PopupPage : ContentPage
	{
		public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
			BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

		public bool CloseWhenBackgroundIsClicked
		{
			get { return (bool)GetValue(CloseWhenBackgroundIsClickedProperty); }
			set { SetValue(CloseWhenBackgroundIsClickedProperty, value); }
		}

		// Not handled here, so the back button pops the popup itself.
		protected override bool OnBackButtonPressed() => false;
	}
}
