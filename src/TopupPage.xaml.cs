/*
 * Hosts the online top-up web page, passing the access token and country code in its query string.
 * When the web view starts to navigate to the top-up close address, the page refreshes the stored
 * credit balance and closes its modal.
 */
using System;
using System.Net.Http;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
	public partial class TopupPage : ContentPage
	{
		public TopupPage()
		{
			InitializeComponent();

            string url = "https://portal.example/wva/online-payment-topup";
            url = url + "?accessToken=" + Config.AccessToken + "&lang=" + Helper.GetCountryCode();
            topupWebView.Source = url;
		}

        void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            loadingLabel.IsVisible = true;
            // This is an exact string match, so the close address with any added query or trailing
            // slash does not trigger the refresh.
            if (e.Url.Equals("https://portal.example/wva/online-payment-topup-close"))
            {
                UpdateBalance();
                // UpdateBalance is not awaited, so the modal starts closing while the balance
                // request is still running.
                Navigation.PopModalAsync();
            }
        }

        void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            loadingLabel.IsVisible = false;
        }

        async void UpdateBalance()
        {
            try
            {
                JObject result = JsonConvert.DeserializeObject<JObject>(await Config.UrlForAPI.AppendPathSegment("readCreditBalance")
                                                               .SetQueryParams(new
                                                               {
                                                                   accessToken = Config.AccessToken
                                                               })
                                                           .GetStringAsync());

                if (result["status"].ToString() == "1")
                {
                    // Config.Balance changes only on status "1". Other statuses keep the old value
                    // and show no alert.
                    Config.Balance = (int)result["data"]["creditBalance"];
                }

            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                if (ex.GetType() == typeof(JsonReaderException))
                {
                    msg = Translation.AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(Translation.AppResources.Error, msg, "OK");
            }
        }
	}
}
