/*
 * Collects a new member's name, mobile number and optional email, checks them, and registers the
 * member with the server. OnRegister runs its checks in order and calls Register only when all of
 * them and the terms checkbox pass. Register then hands the returned Member to SMS verification or
 * to vehicle entry. A non-empty constructor argument pre-fills the email or mobile field.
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
	public partial class MemberRegistrationPage : ContentPage
	{

		/// <summary>
		/// The fields start as empty strings so that the Trim calls in OnRegister find text rather
		/// than null.
		/// </summary>
		public MemberRegistrationPage(string member = "")
		{
			InitializeComponent();

			nameText.Text = "";
			mobileText.Text = "";
			emailText.Text = "";

			SetMemberText(member);
		}


		public async void OnRegister(object sender, EventArgs e)
		{
			// Checks stop at the first failure: name, then mobile, then email format if one is
			// given, then mobile length, then the terms checkbox.
			if (nameText.Text.Trim().Length == 0)
			{
				await DisplayAlert("", string.Format("{0} {1}", AppResources.PleaseEnter, AppResources.Name), "OK");
				return;
			}

			if (mobileText.Text.Trim().Length == 0)
			{
				await DisplayAlert("", string.Format("{0} {1}", AppResources.PleaseEnter, AppResources.Mobile), "OK");
				return;
			}

			if (emailText.Text.Trim().Length > 0 && !Helper.IsEmail(emailText.Text.Trim()))
			{
				await DisplayAlert("", AppResources.InvalidEmail, "OK");
				return;
			}

			// A mobile number needs at least 10 characters, so "012345678" is rejected and
			// "0123456789" is accepted.
			if (mobileText.Text.Trim().Length > 0 && !Helper.IsPhone(mobileText.Text.Trim()))
			{
				await DisplayAlert("", AppResources.InvalidMobile, "OK");
				return;
			}

			if (tncCheckbox.Checked)
			{
				// Not awaited; Register shows its own loading indicator and reports its own
				// errors.
				Register();
			}
			else
			{
				await DisplayAlert("", AppResources.TnCRequired, "OK");
			}
		}

		private async void Register()
		{
			UserDialogs.Instance.ShowLoading();

			Url url = Config.UrlForAPI
							.AppendPathSegment("registerMember")
							.SetQueryParams(new
							{
								name = nameText.Text.Trim(),
								email = emailText.Text.Trim(),
								mobileNo = mobileText.Text.Trim(),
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
					// Email is copied trimmed from the field. The vehicle page shows the
					// password notice only when this is non-empty.
					var member = JsonConvert.DeserializeObject<Member>(jsonObject["data"].ToString());
					member.email = emailText.Text.Trim();

					// Tests the untrimmed text, and a non-empty mobile sends the member to SMS
					// verification, which later leads on to the vehicle page.
					if (mobileText.Text.Length > 0) // verify mobile first
					{
						var memberRegistrationVerifyPage = new MemberRegistrationVerifyPage(member);
						await Navigation.PushAsync(memberRegistrationVerifyPage);
					}
					else
					{
						var memberRegistrationAddVehiclePage = new MemberRegistrationAddVehiclePage(member);
						await Navigation.PushAsync(memberRegistrationAddVehiclePage);
					}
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

		async void OnTnC(object sender, EventArgs e)
		{
			TnCPage tnCPage = new TnCPage();
			await Navigation.PushAsync(tnCPage);
		}

        public void SetMemberText(string member)
        {
            // Email is tested before phone, so a string matching the email pattern goes to the
            // email field even when it is 10 or more characters long. A value matching neither
            // leaves both fields empty.
            if (Helper.IsEmail(member))
            {
				emailText.Text = member.Trim();
            }
            else if (Helper.IsPhone(member))
            {
                mobileText.Text = member.Trim();
            }
        }
    }
}
