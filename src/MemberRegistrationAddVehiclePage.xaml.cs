/*
 * Lets a newly registered member add vehicles one at a time and then go on to the home page. The
 * add button opens a PopupAddVehicle popup. AddVehicle sends a single vehicle to the server and,
 * on a "1" status, appends it to vehicleList, which the list view displays. Notify closes any open
 * popups before showing its alert.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Flurl;
using Newtonsoft.Json;
using Flurl.Http;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Services;
using ParkByAgent.Translation;
using System.Collections.Generic;

namespace ParkByAgent
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MemberRegistrationAddVehiclePage : ContentPage
	{
		private Member member;

		/// <summary>
		/// Holds only vehicles the server accepted, and is bound as the list view's source in the
		/// constructor so that additions show up directly.
		/// </summary>
		private ObservableCollection<Vehicle> vehicleList = new ObservableCollection<Vehicle>();

		public MemberRegistrationAddVehiclePage(Member member)
		{
			InitializeComponent();

			this.member = member;

			vehicleListView.ItemsSource = vehicleList;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// This runs each time the page appears, so the notice repeats whenever the user
			// returns to this page.
			if (member.email != null && member.email.Length > 0)
			{
				DisplayAlert(AppResources.Done, AppResources.PasswordWillBeSent, "OK");
			}
		}

		public void OnAdd(object sender, System.EventArgs e)
		{
			PopupNavigation.PushAsync(new PopupAddVehicle());
		}

		public async void AddVehicle(Vehicle vehicle)
		{
			// UI
			UserDialogs.Instance.ShowLoading();
            // The server takes a JSON array, so the one vehicle is wrapped in a one-element list
            // and sent in the query string.
            string vehicleJsonString = JsonConvert.SerializeObject(new List<Vehicle> { vehicle });

			Url url = Config.UrlForAPI
							.AppendPathSegment("addVehicle")
							.SetQueryParams(new
							{
								memberID = member.memberID,
								vehicles = vehicleJsonString,
								accessToken = Config.AccessToken,
								countryCode = Helper.GetCountryCode()
							});

			try
			{
				var response = await url.GetStringAsync();

				JObject jsonObject = JsonConvert.DeserializeObject<JObject>(response);

				UserDialogs.Instance.HideLoading();

				if (jsonObject["status"].ToString() == "1")
				{
					vehicleList.Add(vehicle);

					vehicleListView.ItemsSource = vehicleList;
				}
				else
				{
					Notify(jsonObject["msg"].ToString());
				}
			}
			catch (Exception e)
			{
				UserDialogs.Instance.HideLoading();

				string errorMessage = e.Message;

				// The type check is exact: only a JsonReaderException, as from a non-JSON reply,
				// gets the retry text, and other errors show their own message.
				if (e.GetType() == typeof(JsonReaderException))
				{
					errorMessage = AppResources.PleaseRetryAgain;
				}

				Notify(errorMessage, "Error");
			}
		}

		public void OnDone(object sender, System.EventArgs e)
		{
			// MainPage must be a RootPage at this point, or the cast throws.
			RootPage rootPage = (RootPage)Application.Current.MainPage;
			rootPage.NavigateTo(new MenuItem
			{
				TargetType = typeof(HomePage)
			});
		}

		// workaround
		private async void Notify(string msg, string title = "")
		{
			// Closes every open popup, including the add-vehicle one, before the alert is queued
			// on the main thread.
			await PopupNavigation.PopAllAsync();

			// have to execute on main thread
			Device.BeginInvokeOnMainThread(() =>
			{
				DisplayAlert(title, msg, "OK");
			});

		}
	}
}
