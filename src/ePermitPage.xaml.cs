using System;

using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ParkByAgent.Translation;

using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

using Xamarin.Forms;

namespace ParkByAgent
{
	public partial class ePermitPage : ContentPage
	{
		/// <summary>
		/// Read by ePermitDetailsPage and ReserveBayDetailsPage, which then skip their own GPS fix.
		/// </summary>
		public static Position phoneLocation;

		/// <summary>
		/// True for the reserve-bay menu entry (the member's bays next), false for e-permits (the
		/// member's vehicles next).
		/// </summary>
		bool reserveBay;

		public ePermitPage(bool reserveBay)
		{
			InitializeComponent();
			this.reserveBay = reserveBay;
			searchText.Text = "";

			// The details pages pick states and councils from these lists.
			Helper.GetInitialData();

			// Not awaited, so the member can be searched while the position is still being read.
			DetectLocation();
		}

		public async void OnSearch(object sender, EventArgs e)
		{
			string value = searchText.Text.Trim();
			if (value.Length == 0)
			{
				await DisplayAlert("", AppResources.EmailOrMobileRequired, "OK");
				return;
			}

			// Any input not recognised as an email is sent as a mobile number.
			string email = "";
			string mobileNo = "";
			if (Helper.IsEmail(value))
			{
				email = value;
			}
			else
			{
				mobileNo = value;
			}

			UserDialogs.Instance.ShowLoading();
			var url = Config.UrlForAPI
				.AppendPathSegment("findMember")
				.SetQueryParams(new { email = email, mobileNo = mobileNo, accessToken = Config.AccessToken, countryCode = Helper.GetCountryCode() })
				.ToString();

			try
			{
				JObject json = JsonConvert.DeserializeObject<JObject>(await url.GetStringAsync());
				UserDialogs.Instance.HideLoading();

				if (json["status"].ToString() != "1")
				{
					await DisplayAlert("", AppResources.MemberNotFound, "OK");
					return;
				}

				// The next pages need the member's fk_member, contact and vehicles.
				Member member = JsonConvert.DeserializeObject<Member>(json["data"].ToString());
				if (reserveBay)
				{
					await Navigation.PushAsync(new ReserveBayListPage(member));
				}
				else
				{
					await Navigation.PushAsync(new ePermitSelectVehiclePage(member));
				}
			}
			catch (Exception ex)
			{
				UserDialogs.Instance.HideLoading();
				string errorMessage = ex.Message;
				if (ex.GetType() == typeof(JsonReaderException))
				{
					errorMessage = AppResources.PleaseRetryAgain;
				}
				await DisplayAlert(AppResources.Error, errorMessage, "OK");
			}
		}

		private async void DetectLocation()
		{
			try
			{
				if (!CrossGeolocator.Current.IsGeolocationEnabled)
				{
					await DisplayAlert(AppResources.GPSNotEnabled, AppResources.PleaseEnableGPS, "OK");
					return;
				}

				var locator = CrossGeolocator.Current;
				locator.DesiredAccuracy = 100;

				// On timeout or any failure phoneLocation keeps its previous value.
				phoneLocation = await locator.GetPositionAsync(TimeSpan.FromSeconds(20), null, false);
			}
			catch (Exception)
			{
				//ok
			}
		}
	}
}
