/*
 * Shows the parking sessions still running for one vehicle number, so the user can pick one to
 * extend or move on to choosing a profile. The constructor binds an empty list and then starts
 * searchActiveParking without awaiting it. That method sends the vehicle number, access token and
 * country code to the findActiveParking endpoint. On status "1" it turns the "data" array into
 * Parking objects, each with a remaining time measured against the device clock; otherwise the
 * server's message becomes the list header. Tapping a row opens PayParkingExtendPage for that
 * Parking, and skipping opens SelectProfilePage with the same vehicle number.
 */
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    public partial class PayParkingActiveListPage : ContentPage
    {
        private string vehicleNo;
        /// <summary>
        /// Bound to the list view in the constructor; a successful search replaces it with a new
        /// collection, so the binding has to be set again there.
        /// </summary>
        ObservableCollection<Parking> activeParkingList = new ObservableCollection<Parking>();

		public PayParkingActiveListPage(string vehicleNo)
        {
            InitializeComponent();
            this.vehicleNo = vehicleNo;
            vehicleNoLabel.Text = vehicleNo;
			activeParkingListView.ItemsSource = activeParkingList;
            // async void and not awaited: the constructor returns while the request runs, and
            // every failure is handled inside the method.
            searchActiveParking();
        }

        async void OnSkip(object sender, EventArgs e)
        {
            SelectProfilePage page = new SelectProfilePage(vehicleNo);
            await Navigation.PushAsync(page);
        }

        async void OnTap(object sender, ItemTappedEventArgs e)
        {
            var listview = (ListView)sender;
            // Clears the highlight so the row looks unselected when the user comes back to this
            // page.
            listview.SelectedItem = null;
            PayParkingExtendPage page = new PayParkingExtendPage((Parking)e.Item);
            await Navigation.PushAsync(page);
        }

        async void searchActiveParking()
        {
            UserDialogs.Instance.ShowLoading();
            Url url = Config.UrlForAPI.AppendPathSegment("findActiveParking").SetQueryParams(new
            {
                vehicleNo = vehicleNo,
                apiToken = Config.AccessToken,
                countryCode = Helper.GetCountryCode()
            });
            try
            {
                var response = await url.GetStringAsync();
                JObject myJObject = JsonConvert.DeserializeObject<JObject>(response);
                // Runs only once a response has arrived and parsed; if the request or parsing
                // throws, the skip button is left as it was.
                skipButton.IsVisible = true;
                UserDialogs.Instance.HideLoading();
                if (myJObject["status"].ToString() == "1")
                {
                    activeParkingList = JsonConvert.DeserializeObject<ObservableCollection<Parking>>(myJObject["data"].ToString());
                    foreach (Parking park in activeParkingList)
                    {
                        // The time left is measured against the device clock, e.g. endTime 10:30
                        // and now 10:05 gives 25 minutes; a past endTime gives a negative span.
                        park.RemainingTime = park.endTime - DateTime.Now;
                        park.RemainingTimeFormatted = string.Format(Config.TIME_FORMAT, park.RemainingTime);
                    }
                    // Needed because the field now points at a new collection that the list view
                    // is not bound to.
                    activeParkingListView.ItemsSource = activeParkingList;
					if (activeParkingList.Count <= 0)
					{
						activeParkingListView.Header = Translation.AppResources.NoResultFound;
						activeParkingListView.HorizontalOptions = LayoutOptions.Center;
					}
				}
                else
                {
					String message = myJObject["msg"].ToString();
					// Any server message containing "found", in any letter case, is replaced by
					// the localized no-result text; other messages are shown as sent.
					if (message.ToLower().Contains("found"))
					{
						message = Translation.AppResources.NoResultFound;
					}

					activeParkingListView.Header = message;
					activeParkingListView.HorizontalOptions = LayoutOptions.Center;
				}
			}
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                string errorMessage = ex.Message;
                // Exact type check: only a JsonReaderException, meaning the body was not valid
                // JSON, gets the retry text; every other exception shows its own message.
                if (ex.GetType() == typeof(JsonReaderException))
                {
                    errorMessage = Translation.AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(Translation.AppResources.Error, errorMessage, "OK");
            }
        }
    }
}
