/*
 * Takes the SMS code a new member received and checks it with the server before vehicle entry.
 * OnNext requires a non-empty trimmed code, stores it in verificationCode and calls Validate,
 * which sends it together with the member's ID. On a "1" status the member's ID is replaced by the
 * one the server returns, and the same Member goes on to MemberRegistrationAddVehiclePage.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Flurl;
using Newtonsoft.Json;
using Flurl.Http;
using Newtonsoft.Json.Linq;
using ParkByAgent.Translation;

namespace ParkByAgent
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MemberRegistrationVerifyPage : ContentPage
	{
		private Member member;
		/// <summary>
		/// Set by OnNext just before Validate reads it.
		/// </summary>
		private string verificationCode;


		public MemberRegistrationVerifyPage(Member member)
		{
			InitializeComponent();

			this.member = member;
            verifyCodeText.Text = "";
		}


		public async void OnNext(object sender, EventArgs e)
		{
            verificationCode = verifyCodeText.Text.Trim();
			if (verificationCode.Length>0)
            {
                Validate();
            }
            else
            {
                await DisplayAlert("", AppResources.PleaseKeyInVerificationCode, "OK");
            }
		}
        
		private async void Validate()
		{
			// Verify code
			UserDialogs.Instance.ShowLoading();

			Url url = Config.UrlForAPI
							.AppendPathSegment("validateSMSCode")
							.SetQueryParams(new
							{
								memberID = member.memberID,
								svCode = verificationCode,
								accessToken = Config.AccessToken,
								countryCode = Helper.GetCountryCode()
							});

			try
			{
				var response = await url.GetStringAsync();

				UserDialogs.Instance.HideLoading();

				JObject jsonObject = JsonConvert.DeserializeObject<JObject>(response);

				if (jsonObject["status"].ToString() == "1")
				{
					// The server's memberID overwrites the one from registration, so the vehicle
					// page sends this value.
					member.memberID = Convert.ToInt32(jsonObject["data"]["memberID"].ToString());

					var memberRegistrationAddVehiclePage = new MemberRegistrationAddVehiclePage(member);

					// The next page is pushed only after the user dismisses this alert.
					await DisplayAlert("", AppResources.MobileVerified, "OK");

					await Navigation.PushAsync(memberRegistrationAddVehiclePage);
				}
				else
				{
					await DisplayAlert("", jsonObject["msg"].ToString(), "OK");
				}
			}
			catch (Exception e)
			{
				UserDialogs.Instance.HideLoading();

				string errorMessage = e.Message;

				if (e.GetType() == typeof(JsonReaderException))
				{
					errorMessage = AppResources.PleaseRetryAgain;
				}

				await DisplayAlert(AppResources.Error, errorMessage, "OK");
			}
		}
	}
}
