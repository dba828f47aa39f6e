/*
 * A modal page that lists a member's vehicles as tick-able rows and sends the ticked ones back to
 * the ReserveBayDetailsPage under it. Each vehicle is wrapped in a SelectableListviewItem, and the
 * wrapper's IsSelected records the choice. The ListView's own selection is cleared at once. A
 * vehicle created through PopupAddVehicle comes back through AddVehicle. That method registers the
 * vehicle with the server and adds it to the list already ticked. OnSubmit collects the ticked
 * vehicles and passes them on with setSpecificVehicle before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using ParkByAgent.Translation;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

namespace ParkByAgent
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReserveBaySelectVehiclePage : ContentPage
    {
        /// <summary>
        /// Supplies the starting vehicles and the fk_member id sent when a vehicle is added.
        /// </summary>
        Member member;
        /// <summary>
        /// The collection is observable, so rows appended by AddVehicle appear in the list without
        /// rebinding.
        /// </summary>
        ObservableCollection<SelectableListviewItem<Vehicle>> vehicleList = new ObservableCollection<SelectableListviewItem<Vehicle>>();

        public ReserveBaySelectVehiclePage(Member member)
        {
            InitializeComponent();

            this.member = member;

            // Every existing vehicle starts unticked.
            foreach (Vehicle vehicle in member.vehicles)
            {
                vehicleList.Add(new SelectableListviewItem<Vehicle>
                {
                    Item = vehicle,
                    IsSelected = false
                });
            }

            vehicleListView.ItemsSource = vehicleList;

            // The ListView's own selection is thrown away at once, so only the wrappers'
            // IsSelected flags count as chosen.
            this.vehicleListView.ItemSelected += (sender, e) =>
            {
                this.vehicleListView.SelectedItem = null;
            };
        }

        void OnCancel(System.Object sender, System.EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        void OnAddVehicle(System.Object sender, System.EventArgs e)
        {
            // The popup gets this page as originPage.
            PopupPage popupAddVehicle = new PopupAddVehicle
            {
                originPage = this
            };
            PopupNavigation.PushAsync(popupAddVehicle, true);
        }

        void OnSubmit(System.Object sender, System.EventArgs e)
        {
            // For example, with three vehicles and only the second ticked, this yields a one-item
            // list holding that vehicle.
            List<Vehicle> filteredList = vehicleList.Where(item => item.IsSelected == true)
                      .Select(wrappedItem => wrappedItem.Item).ToList();

            if (filteredList.Count == 0)
            {
                DisplayAlert("", AppResources.VehicleRequired, "OK");
                return;
            }

            // The cast expects the page under this modal in the detail navigation stack to be a
            // ReserveBayDetailsPage; otherwise it throws.
            ReserveBayDetailsPage page = (ReserveBayDetailsPage)((NavigationPage)((RootPage)Application.Current.MainPage).Detail).CurrentPage;
            page.setSpecificVehicle(filteredList);

            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Ticks every wrapper; a change to IsSelected shows in the list only if the wrapper
        /// reports property changes.
        /// </summary>
        void SelectAll()
        {
            foreach (SelectableListviewItem<Vehicle> item in vehicleList)
            {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Unticks every wrapper in the same way.
        /// </summary>
        void SelectNone()
        {
            foreach (SelectableListviewItem<Vehicle> item in vehicleList)
            {
                item.IsSelected = false;
            }
        }

        /// <summary>
        /// Sends the vehicle to the addVehicle endpoint as a one-item JSON list in the query
        /// string. On status "1", the new fk_vehiclemember from the first data entry is stored on
        /// the vehicle, and the vehicle is appended already ticked. Any other status shows the
        /// server's msg.
        /// </summary>
        public async void AddVehicle(Vehicle vehicle)
        {
            UserDialogs.Instance.ShowLoading();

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
                // The loading dialog is hidden here and in the catch, so it is closed on every
                // path.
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
                // Only an exact JsonReaderException (a reply that is not JSON) gets the retry
                // text; any other exception shows its own message.
                if (ex.GetType() == typeof(JsonReaderException))
                {
                    message = AppResources.PleaseRetryAgain;
                }

                await DisplayAlert("Error", message, "OK");
            }
        }
    }
}
