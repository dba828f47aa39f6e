/*
 * Modal page that lists the parking or permit areas of one council, fetched from the API, and
 * shows the user's position on a web map. The constructor starts the area download and the map
 * centring without awaiting them, so the two run side by side. Tapping an area hands its id and
 * name to the details page beneath the modal, then closes the modal; Cancel instead clears that
 * page's ModalDisplayed flag. The search box filters the downloaded list in memory, and the web
 * view's navigation events show and hide a loading label.
 */
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ParkByAgent.Translation;

namespace ParkByAgent
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PayParkingSelectAreaPage : ContentPage
    {
        /// <summary>
        /// Full list from the server; filtering assigns subsets to the list view but never changes
        /// this list.
        /// </summary>
        List<MyKeyValue> areas = new List<MyKeyValue>();
        int councilId;
        /// <summary>
        /// May be null when the caller had no fix yet; centerMapToUserLocation then requests one
        /// before the map is shown.
        /// </summary>
        Position position;
        bool isPermit;

        /// <summary>
        /// initAreas and centerMapToUserLocation are async void, so both return at their first
        /// await and finish after the constructor has completed.
        /// </summary>
        public PayParkingSelectAreaPage(int councilId, Position position, bool isPermit = false)
        {
            InitializeComponent();
            this.councilId = councilId;
            this.position = position;
            this.isPermit = isPermit;
            initAreas();
            centerMapToUserLocation();
        }

        async void OnTap(object sender, ItemTappedEventArgs e)
        {
            // The modal is not on the detail navigation stack, so CurrentPage is the page that
            // opened it, and only these three page types can receive the choice.
            var previousPage = (((RootPage)Application.Current.MainPage).Detail as NavigationPage).CurrentPage;
            if (previousPage.GetType() == typeof(ePermitDetailsPage))
            {
                ((ePermitDetailsPage)previousPage).SetLocation(((MyKeyValue)e.Item).Key, ((MyKeyValue)e.Item).Value);
            }
            else if (previousPage.GetType() == typeof(PayParkingDetailsPage))
            {
                ((PayParkingDetailsPage)previousPage).SetLocation(((MyKeyValue)e.Item).Key, ((MyKeyValue)e.Item).Value);
            }
            else if (previousPage.GetType() == typeof(ReserveBayDetailsPage))
            {
                ((ReserveBayDetailsPage)previousPage).SetLocation(((MyKeyValue)e.Item).Key, ((MyKeyValue)e.Item).Value);
            }
            else
            {
                await DisplayAlert("", AppResources.UnableDeterminePreviousPage, "OK");
            }
            // The modal closes in every case, including after the alert for an unrecognised host
            // page, in which case the selection is discarded.
            await Navigation.PopModalAsync();
        }

        void OnRefresh(object sender, EventArgs e)
        {
            centerMapToUserLocation();
        }

        /// <summary>
        /// Any other host page type is left unchanged, and the modal is dismissed without a
        /// selection.
        /// </summary>
        async void OnCancel(object sender, EventArgs args)
        {
            var previousPage = (((RootPage)Application.Current.MainPage).Detail as NavigationPage).CurrentPage;
            if (previousPage.GetType() == typeof(ePermitDetailsPage))
            {
                ((ePermitDetailsPage)previousPage).ModalDisplayed = false;
            }
            else if (previousPage.GetType() == typeof(PayParkingDetailsPage))
            {
                ((PayParkingDetailsPage)previousPage).ModalDisplayed = false;
            }
            else if (previousPage.GetType() == typeof(ReserveBayDetailsPage))
            {
                ((ReserveBayDetailsPage)previousPage).ModalDisplayed = false;
            }
            await Navigation.PopModalAsync();
        }

        async void centerMapToUserLocation()
        {
            // A cancelled position request is swallowed and leaves the map unloaded; any other
            // error is shown to the user with its message.
            try
            {
                // With GPS off the modal closes at once, even if the area list is still loading.
                if (!CrossGeolocator.Current.IsGeolocationEnabled)
                {
                    await DisplayAlert(AppResources.GPSNotEnabled, AppResources.PleaseEnableGPS, "OK");
                    await Navigation.PopModalAsync();
                    return;
                }

                if (position == null)
                {
                    var locator = CrossGeolocator.Current;
                    locator.DesiredAccuracy = 50;
                    // Requests a 50 metre accuracy with a 15 second limit, and is reached only
                    // when no position was passed in.
                    position = await locator.GetPositionAsync(TimeSpan.FromSeconds(15));
                }
                ShowLocationInMap();
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception e)
            {
                await DisplayAlert(AppResources.Error, e.Message, "OK");
            }
        }

        /// <summary>
        /// Asks the readArea endpoint for "Permit" areas or "Hour Parking" areas, depending on
        /// isPermit, and expects status "1" with data.council as an array of objects carrying id
        /// and name.
        /// </summary>
        async void initAreas()
        {
            Url url = Config.UrlForAPI.AppendPathSegment("readArea").SetQueryParams(new
            {
                access_token = Config.AccessToken,
                fk_council = councilId,
                type = isPermit ? "Permit" : "Hour Parking",
                country_code = Helper.GetCountryCode()
            });

            string json = null;
            try
            {
                json = await url.GetStringAsync();
                JObject obj = JsonConvert.DeserializeObject<JObject>(json);
                if (obj["status"].ToString() == "1")
                {
                    foreach (JToken area in obj["data"]["council"])
                    {
                        MyKeyValue item = new MyKeyValue((int)area["id"], area["name"].ToString());
                        areas.Add(item);
                    }

                    // An empty result leaves ItemsSource unset and uses the header to show the
                    // no-result text.
                    if (areas.Count <= 0)
                    {
                        areaListView.Header = AppResources.NoResultFound;
                        areaListView.HorizontalOptions = LayoutOptions.Center;
                    }
                    else
                    {
                        this.areaListView.ItemsSource = areas;
                    }
                }
                else
                {
                    await DisplayAlert("", obj["msg"].ToString(), "OK");
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                // A JsonReaderException means the reply was not JSON, so a generic retry message
                // replaces the parser's text.
                if (ex.GetType() == typeof(JsonReaderException))
                {
                    msg = AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(AppResources.Error, msg, "OK");
            }
        }

        void OnSearchTextChanged(object sender, TextChangedEventArgs e) => FilterLocations(e.NewTextValue);

        /// <summary>
        /// Matching is a case-insensitive substring test: "jal" matches an area named "Jalan
        /// Besar". A blank or whitespace-only filter restores the full list.
        /// </summary>
        void FilterLocations(string filter)
        {
            areaListView.BeginRefresh();
            if (string.IsNullOrWhiteSpace(filter))
            {
                this.areaListView.ItemsSource = areas;
            }
            else
            {
                filter = filter.ToLower();
                this.areaListView.ItemsSource = areas.FindAll(x => x.Value.ToLower().Contains(filter));
            }
            areaListView.EndRefresh();
        }

        /// <summary>
        /// position must be non-null here; both callers reach this only after a position was passed
        /// in or obtained.
        /// </summary>
        void ShowLocationInMap()
        {
            // The coordinates are formatted with the invariant culture, so they always carry a
            // decimal point.
            string url = string.Format(System.Globalization.CultureInfo.InvariantCulture, "https://citylot.example/wv/area-map?lat={0}&lng={1}&fk_council={2}",
                                      position.Latitude,
                                      position.Longitude,
                                      councilId);
            webview.Source = url;
        }

        /// <summary>
        /// The label stays visible from the start of each page load in the web view until
        /// OnNavigated fires for it.
        /// </summary>
        void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            this.loadingLabel.IsVisible = true;
        }

        void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            this.loadingLabel.IsVisible = false;
        }
    }
}
