/*
 * Signs an agent in by validating the typed credentials, checking connectivity and posting them
 * with device details to the login endpoint. The returned access code, token, agent code and
 * company are stored in Config. ReadProfile then loads the profile and the credit balance with two
 * GET calls that carry that token, and replaces the main page with RootPage. A failure at any step
 * hides the loading dialog and shows the error. The constructor also wires the forgotten-password
 * link and requests storage permission.
 */
using System;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using XLabs.Ioc;
using XLabs.Platform.Device;

namespace ParkByAgent
{
	public partial class LoginPage : ContentPage
	{
		public LoginPage()
		{
			NavigationPage.SetHasNavigationBar(this, false);
			InitializeComponent();

			var tap = new TapGestureRecognizer();
			tap.Tapped += (s, e) =>
			{
				Navigation.PushAsync(new RetrievePasswordPage());
			};
			retrievePasswordLabel.GestureRecognizers.Add(tap);
			// Both fields start as empty strings, so the Trim calls in OnLogin begin from a
			// non-null value.
			usernameText.Text = "";
			passwordText.Text = "";

			// The storage permission check runs after the constructor returns, so the page appears
			// without waiting for it.
			Device.BeginInvokeOnMainThread(async () =>
			{
				var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
				if (status != PermissionStatus.Granted)
				{
					var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
					if (results.ContainsKey(Permission.Storage)) status = results[Permission.Storage];
				}
			});
		}

		async public void OnLogin(object sender, EventArgs e)
		{
			string username = usernameText.Text.Trim();
			string password = passwordText.Text.Trim();
			// The check runs after trimming, so input made only of whitespace counts as empty.
			if (username.Length == 0 || password.Length==0)
			{
				await DisplayAlert("", Translation.AppResources.ValidateLogin, "OK");
				return;
			}

			if (!await Helper.IsConnected())
			{
				await DisplayAlert(Translation.AppResources.NoInternetData, Translation.AppResources.MakeSureConnectToInternet, "OK");
				return;
			}

			// From here on, every path must hide the dialog. Success hides it once the response is
			// parsed, and the catch hides it for any failure.
			Acr.UserDialogs.UserDialogs.Instance.ShowLoading();

			IDevice device = Resolver.Resolve<IDevice>();
			// The credentials go in the body of a POST, so no URL log records the password.
			var loginUrl = Config.UrlForAPI.AppendPathSegment("login");
			var loginData = new
			{
				username = username,
				password = password,
				deviceUniqueId = device.Id.ToString(),
				deviceToken = "123",
				devicePlatform = Device.OS.ToString(),
				lang = Helper.GetCountryCode()
			};

			try
			{
				// The response must be JSON with status, data and msg fields. A status of "1"
				// means success.
				var result = JsonConvert.DeserializeObject<JObject>(await loginUrl.PostUrlEncodedAsync(loginData).ReceiveString());

				Acr.UserDialogs.UserDialogs.Instance.HideLoading();

				if (result["status"].ToString() == "1")
				{
					Config.AccessCode = result["data"]["accessCode"].ToString();
					Config.AccessToken = result["data"]["accessToken"].ToString();
					Config.AgentCode = result["data"]["agentCode"].ToString();
					Config.AgentCompany = result["data"]["agentCompany"].ToString();
					Config.UserName = username;

					ReadProfile();
				}
				else
				{
					// A status other than "1" becomes an exception, so the server's msg reaches
					// the same alert as network and parse errors.
					throw new Exception(result["msg"].ToString());
				}
			}
			catch (Exception ex)
			{
				Acr.UserDialogs.UserDialogs.Instance.HideLoading();
				string message = ex.Message;
				// The exact type is compared. A JSON reader error shows a generic retry message
				// instead of the parser's text.
				if(ex.GetType()== typeof(JsonReaderException))
				{
					message = Translation.AppResources.PleaseRetryAgain;
				}
				await DisplayAlert(Translation.AppResources.UnableLogin, message, "OK");
			}
		}

		/// <summary>
		/// Both requests read Config.AccessToken, so this must run only after OnLogin has stored
		/// it. It is async void and not awaited, so OnLogin returns while it runs.
		/// </summary>
		async private void ReadProfile()
		{
			Acr.UserDialogs.UserDialogs.Instance.ShowLoading();

			var profileUrl = Config.UrlForAPI.AppendPathSegment("readAgentProfile")
											   .SetQueryParams(new
											   {
												   accessToken = Config.AccessToken,
												   lang = Helper.GetCountryCode()
											   });

			try
			{
				var result = JsonConvert.DeserializeObject<JObject>(await profileUrl.GetStringAsync());

				// If the profile status is not "1", the profile fields keep their old Config
				// values, and the balance request still runs.
				if (result["status"].ToString() == "1")
				{
					Config.FullName = result["data"]["name"].ToString();
					Config.Email = result["data"]["email"].ToString();
					Config.MobilePhone = result["data"]["mobileNo"].ToString();
					Config.CompanyRegNo = result["data"]["companyRegNo"].ToString();
					Config.GstNo = result["data"]["gstNo"].ToString();
					Config.Website = result["data"]["website"].ToString();
					Config.Fax = result["data"]["fax"].ToString();
					Config.Address1 = result["data"]["address1"].ToString();
					Config.Address2 = result["data"]["address2"].ToString();
					Config.Postcode = result["data"]["postcode"].ToString();
					Config.City = result["data"]["city"].ToString();
					Config.State = result["data"]["state"].ToString();
				}

				var creditBalanceUrl = Config.UrlForAPI.AppendPathSegment("readCreditBalance")
												   .SetQueryParams(new
												   {
													   accessToken = Config.AccessToken,
													   lang = Helper.GetCountryCode()
												   });
				result = JsonConvert.DeserializeObject<JObject>(await creditBalanceUrl.GetStringAsync());
				if (result["status"].ToString() == "1")
				{
					// Any exception from either request or from this cast lands in the catch,
					// which keeps the user on the login page with the message.
					Config.Balance = (int)result["data"]["creditBalance"];
				}

				Acr.UserDialogs.UserDialogs.Instance.HideLoading();

				// Replacing MainPage ends the login flow. RootPage's OnAppearing then rechecks
				// connectivity and the token.
				Application.Current.MainPage = new RootPage();
			}
			catch (Exception ex)
			{
				Acr.UserDialogs.UserDialogs.Instance.HideLoading();
				await DisplayAlert(Translation.AppResources.UnableLogin, ex.Message, "OK");
			}
		}
	}
}
