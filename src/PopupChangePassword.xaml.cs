/*
 * Popup that checks three password fields in order and, once all pass, posts the current and new
 * password with the access token and country code to the changePassword endpoint. When the JSON
 * reply has status "1", every popup closes, the server's message is shown and the root page
 * navigates to LoginPage. Any other status puts the server's message in errorLabel.
 */
using System;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
	public partial class PopupChangePassword : PopupPage
	{
		public PopupChangePassword()
		{
			InitializeComponent();
            // Starting the entries as empty strings keeps Text non-null, so the Trim calls in OnOK
            // have a value on the first tap.
            passwordText.Text = "";
            confirmPasswordText.Text = "";
            currentPasswordText.Text = "";
		}

        void OnCancel(object sender, EventArgs e)
        {
            PopupNavigation.PopAsync(true);

        }

        async void OnOK(object sender, EventArgs e)
        {
            errorLabel.Text = "";

            string newPassword = passwordText.Text.Trim();
            string confirmPassword = confirmPasswordText.Text.Trim();
            string currentPassword = currentPasswordText.Text.Trim();

            // The checks run in a fixed order and stop at the first failure. For example, an empty
            // current password is reported even when the new fields also differ.
            if (currentPassword.Length == 0)
            {
                errorLabel.Text = Translation.AppResources.ExistingPasswordRequired;
                return;
            }
            else if (newPassword.Length == 0)
            {
                errorLabel.Text = Translation.AppResources.NewPasswordRequired;
                return;

            }
            else if (confirmPassword.Length == 0)
            {
                errorLabel.Text = Translation.AppResources.ConfirmPasswordRequired;
                return;
            }
            else if (newPassword != confirmPassword)
            {
                // The comparison runs on trimmed values, so "abc " and " abc" count as a match.
                errorLabel.Text = Translation.AppResources.PasswordNotMatch;
                return;
            }

            // The passwords go in the body of a POST, so no URL log records them.
            var url = Config.UrlForAPI.AppendPathSegment("changePassword");
            var data = new
            {
                currentPassword = currentPassword,
                newPassword = newPassword,
                accessToken = Config.AccessToken,
                lang = Helper.GetCountryCode()
            };

            string response;

            try
            {

                response = await url.PostUrlEncodedAsync(data).ReceiveString();
                JObject result = JsonConvert.DeserializeObject<JObject>(response);

                // The server reports success as the string "1". A missing status key throws here
                // and is caught by the general catch below.
                if (result["status"].ToString() == "1")
                {
                    await PopupNavigation.PopAllAsync(true);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("", result["msg"].ToString(), "OK");
                    });

                    RootPage rootPage = (RootPage)Application.Current.MainPage;
                    rootPage.NavigateTo(new MenuItem { TargetType = typeof(LoginPage) });

                }
                else
                {
                    errorLabel.Text = result["msg"].ToString();
                }

            }

            catch (JsonReaderException)
            {
                // A reply that is not valid JSON shows a generic retry message instead of the
                // parser's text.
                errorLabel.Text = Translation.AppResources.PleaseRetryAgain;
            }
            catch (Exception ex)
            {
                errorLabel.Text = ex.Message;
            }
        }
	}
}
