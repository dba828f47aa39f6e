/*
 * Sends a password recovery request for the entered username and the device's country code to the
 * recoverPassword endpoint, reports the result in alerts, and leaves the page after success.
 */
using System;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ParkByAgent.Translation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
	public partial class RetrievePasswordPage : ContentPage
	{
		public RetrievePasswordPage()
		{
			InitializeComponent();
		}

		public async void OnRetrieve(object sender, EventArgs e)
		{
			// A null or empty username is rejected before any network call; whitespace-only text
			// passes.
			if (usernameText.Text == null || (usernameText.Text != null && usernameText.Text.Length == 0))
			{
				await DisplayAlert("", AppResources.ValidateRetrievePassword, "OK");
				return;
			}
			UserDialogs.Instance.ShowLoading();
			var apiUrl = Config.UrlForAPI.AppendPathSegment("recoverPassword").SetQueryParams(new
			{
				username = usernameText.Text,
				country_code = Helper.GetCountryCode()
			});

			try
			{
				var result = await apiUrl.GetStringAsync();
				UserDialogs.Instance.HideLoading();
				var json = JsonConvert.DeserializeObject<JObject>(result);
				// A status of "1" means the recovery email was sent; any other status shows the
				// server's msg text.
				if (json["status"].ToString() == "1")
				{
					await DisplayAlert(AppResources.Done, AppResources.WeHadSentRecoveryEmail, "OK");
					await Navigation.PopAsync();
				}
				else
				{
					await DisplayAlert("", json["msg"].ToString(), "OK");
				}

			}
			catch (Exception ex)
			{
				// The spinner is hidden on both paths before an alert appears.
				UserDialogs.Instance.HideLoading();
				var message = ex.Message;
				// A response that is not valid JSON shows a generic retry message instead of the
				// parser's text; other errors, such as HTTP failures, show their own message.
				if (ex.GetType() == typeof(JsonReaderException))
				{
					message = AppResources.PleaseRetryAgain;
				}
				await DisplayAlert(AppResources.UnableRetrievePassword, message, "OK");
			}
		}
	}
}
