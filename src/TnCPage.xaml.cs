/*
 * Shows the terms-and-conditions web page for the device's country code and shows a loading label
 * while each navigation is in progress. Cancel pops the page off the navigation stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
	public partial class TnCPage : ContentPage
	{
		public TnCPage()
		{
			InitializeComponent();
            string url = string.Format("{0}?lang={1}", "https://portal.example/wv/tnc", Helper.GetCountryCode());
            tncWebView.Source = url;

		}

        void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            loadingLabel.IsVisible = true;
        }

        void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            loadingLabel.IsVisible = false;
        }

        async void OnCancel(object sender, EventArgs args)
        {
            await Navigation.PopAsync();
        }
	}
}
