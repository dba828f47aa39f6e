/*
 * Lists member profiles for a vehicle number so the user can choose one before paying for parking,
 * or skip. The constructor binds an empty list and starts SearchProfile without awaiting it.
 * SearchProfile sends the number as vehiclenolike, with the access token and country code, to the
 * findMember endpoint. Results, server messages and errors are handled as on the active parking
 * list, except that no loading dialog is shown. A tap passes the member's fk_member to
 * PayParkingDetailsPage, and skipping passes 0.
 */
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
    public partial class SelectProfilePage : ContentPage
    {
        private string vehicleNo;
        /// <summary>
        /// Replaced by a new collection on a successful search, so the list view's binding is set
        /// again there.
        /// </summary>
        private ObservableCollection<Member> memberList = new ObservableCollection<Member>();

		public SelectProfilePage(string vehicleNo)
        {
            InitializeComponent();
            this.vehicleNo = vehicleNo;
            vehicleNoLabel.Text = vehicleNo;
			profileListView.ItemsSource = memberList;
			SearchProfile();
        }

		public async void OnSkip(object sender, EventArgs e)
        {
            // 0 is passed as the member id when no profile is chosen.
            PayParkingDetailsPage page = new PayParkingDetailsPage(vehicleNo, 0);
			await Navigation.PushAsync(page);
		}

		private async void OnTap(object sender, ItemTappedEventArgs e)
        {
            var listview = (ListView)sender;
            // Clears the highlight so the row looks unselected on return.
            listview.SelectedItem = null;
            var selectedMember = (Member)e.Item;
			PayParkingDetailsPage page = new PayParkingDetailsPage(vehicleNo, selectedMember.fk_member);
			await Navigation.PushAsync(page);
		}

		private async void SearchProfile()
        {
            Url url = Config.UrlForAPI.AppendPathSegment("findMember").SetQueryParams(new
            {
                vehiclenolike = vehicleNo,
                apiToken = Config.AccessToken,
                countryCode = Helper.GetCountryCode()
            });
            try
            {
                var response = await url.GetStringAsync();
                JObject myJObject = JsonConvert.DeserializeObject<JObject>(response);
                if (myJObject["status"].ToString() == "1")
                {
					// The list view is still bound to the old collection, so the next line rebinds
					// it.
					memberList = JsonConvert.DeserializeObject<ObservableCollection<Member>>(myJObject["data"].ToString());
					profileListView.ItemsSource = memberList;
					if (memberList.Count <= 0)
					{
						profileListView.Header = Translation.AppResources.NoResultFound;
						profileListView.HorizontalOptions = LayoutOptions.Center;
					}
				}
                else
                {
					String message = myJObject["msg"].ToString();
					// Any message containing "found", in any letter case, becomes the localized
					// no-result text.
					if (message.ToLower().Contains("found"))
					{
						message = Translation.AppResources.NoResultFound;
					}

					profileListView.Header = message;
					profileListView.HorizontalOptions = LayoutOptions.Center;
				}
			}
            catch (Exception ex)
            {
                string errorMessage = ex.Message;
                // Only an exact JsonReaderException, meaning an unreadable body, gets the retry
                // text; other exceptions show their own message.
                if (ex.GetType() == typeof(JsonReaderException))
                {
                    errorMessage = Translation.AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(Translation.AppResources.Error, errorMessage, "OK");
            }
        }
    }
}
