using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ParkByAgent.Translation;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

namespace ParkByAgent
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ePermitSelectVehiclePage : ContentPage
	{
		Member member;
		/// <summary>
		/// One wrapper per vehicle; each row's switch binds two-way to IsSelected, and OnNext reads
		/// those flags back.
		/// </summary>
		ObservableCollection<SelectableListviewItem<Vehicle>> vehicleList = new ObservableCollection<SelectableListviewItem<Vehicle>>();

		public ePermitSelectVehiclePage(Member member)
		{
			InitializeComponent();

			this.member = member;

			foreach (Vehicle vehicle in member.vehicles)
			{
				vehicleList.Add(new SelectableListviewItem<Vehicle>
				{
					Item = vehicle,
					IsSelected = false
				});
			}

			vehicleListView.ItemsSource = vehicleList;

			// Vehicles are chosen with the switch, so a tapped row never stays highlighted.
			vehicleListView.ItemSelected += (sender, e) =>
			{
				vehicleListView.SelectedItem = null;
			};
		}

		void OnAddVehicle(object sender, EventArgs e)
		{
			PopupPage popupAddVehicle = new PopupAddVehicle
			{
				originPage = this
			};
			PopupNavigation.PushAsync(popupAddVehicle, true);
		}

		void OnNext(object sender, EventArgs e)
		{
			// Only vehicles whose switch is on go on, and at least one is required.
			List<Vehicle> selectedVehicles = vehicleList.Where(item => item.IsSelected)
				.Select(wrappedItem => wrappedItem.Item).ToList();

			if (selectedVehicles.Count == 0)
			{
				DisplayAlert("", AppResources.VehicleRequired, "OK");
				return;
			}

			Navigation.PushAsync(new ePermitExtendPage(member, selectedVehicles));
		}

		/// <summary>
		/// Called by PopupAddVehicle: the vehicle is registered to the member and listed with its
		/// switch on.
		/// </summary>
		public async void AddVehicle(Vehicle vehicle)
		{
			UserDialogs.Instance.ShowLoading();

			// The API takes a list, so the single vehicle is sent as a one-element JSON array.
			string vehicleData = JsonConvert.SerializeObject(new List<Vehicle> { vehicle });

			Url url = Config.UrlForAPI.AppendPathSegment("addVehicle").SetQueryParams(new
			{
				member_id = member.fk_member,
				vehicle_data = vehicleData,
				accessToken = Config.AccessToken,
				country_code = Helper.GetCountryCode()
			});

			try
			{
				JObject json = JsonConvert.DeserializeObject<JObject>(await url.GetStringAsync());
				UserDialogs.Instance.HideLoading();
				if (json["status"].ToString() == "1")
				{
					vehicle.vehiclememberID = Convert.ToInt32(json["data"][0]["fk_vehiclemember"].ToString());
					vehicleList.Add(new SelectableListviewItem<Vehicle>
					{
						Item = vehicle,
						IsSelected = true
					});
				}
				else
				{
					await DisplayAlert("", json["msg"].ToString(), "OK");
				}
			}
			catch (Exception ex)
			{
				UserDialogs.Instance.HideLoading();
				var message = ex.Message;
				if (ex.GetType() == typeof(JsonReaderException))
				{
					message = AppResources.PleaseRetryAgain;
				}

				await DisplayAlert(AppResources.Error, message, "OK");
			}
		}
	}
}
