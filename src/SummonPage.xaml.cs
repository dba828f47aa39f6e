/*
 * The entry page for finding summonses, either by scanning a code or by typing into
 * PopupSearchCompound. The ZXing scanner and its overlay are built in code and added to
 * scanLayout. Both a scan and a typed value lead to SearchSummon. searchType decides whether
 * findSummon is asked by compound number or by vehicle number. A compound hit opens
 * SummonDetailsPage, and a vehicle hit opens SummonListPage. Scanning is turned off while a search
 * or popup is pending or the page is hidden. It is turned back on by OnAppearing, by StartScan
 * from the popup's cancel, and after a search that opens no page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Net.Mobile.Forms;
using ParkByAgent.Common;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using ParkByAgent.Translation;

namespace ParkByAgent
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SummonPage : ContentPage
    {
        ZXingScannerView zxing;
        ZXingDefaultOverlay overlay;
        /// <summary>
        /// Holds a localized label that SearchSummon checks with Contains, so it must be set before
        /// each search.
        /// </summary>
        string searchType;

        public SummonPage()
        {
            InitializeComponent();

            zxing = new ZXingScannerView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // The result handler is run on the main thread because it changes scanner state, UI
            // and navigation.
            zxing.OnScanResult += (result) =>
            Device.BeginInvokeOnMainThread(() =>
            {
                // Scanning stops first, so repeated reads of the same code do not start several
                // searches.
                zxing.IsScanning = false;

                searchType = AppResources.VehicleNumber;
                // Text longer than 13 characters is treated as a compound number. For example, a
                // 14-character code searches by compound, and a 7-character plate searches by
                // vehicle.
                if (result.Text.Length > 13)
                {
                    searchType = AppResources.CompoundNo;
                }

                SearchSummon(result.Text);
            }
            );

            // With ShowFlashButton false, the torch toggle below has no button to trigger it.
            overlay = new ZXingDefaultOverlay
            {
                TopText = AppResources.TapToFocus,
                BottomText = AppResources.ScanWillStart,
                ShowFlashButton = false
            };

            overlay.FlashButtonClicked += (Button sender, EventArgs e) =>
            {
                zxing.IsTorchOn = !zxing.IsTorchOn;
            };

            // The overlay is bound to itself, so its own properties feed its bindings.
            overlay.BindingContext = overlay;

            // The overlay is added after the scanner so it is drawn over the camera view.
            scanLayout.Children.Add(zxing);
            scanLayout.Children.Add(overlay);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            zxing.IsScanning = true;
        }

        protected override void OnDisappearing()
        {
            zxing.IsScanning = false;
            base.OnDisappearing();
        }

        void SearchByCompound(System.Object sender, System.EventArgs e)
        {
            // Scanning pauses while the popup is open; the popup's cancel resumes it through
            // StartScan.
            zxing.IsScanning = false;
            searchType = AppResources.CompoundNo;
            PopupPage popupSearchCompound = new PopupSearchCompound(searchType);
            PopupNavigation.PushAsync(popupSearchCompound, true);
        }

        void SearchByVehicle(System.Object sender, System.EventArgs e)
        {
            zxing.IsScanning = false;
            // searchType is both the popup's hint text and the search mode SearchSummon will use.
            searchType = AppResources.VehicleNumber;
            PopupPage popupSearchCompound = new PopupSearchCompound(searchType);
            PopupNavigation.PushAsync(popupSearchCompound, true);
        }

        public async void SearchSummon(string query)
        {
            // Any open search popup is closed before the loading dialog appears.
            await PopupNavigation.PopAllAsync();

            UserDialogs.Instance.ShowLoading();

            string compoundNo = string.Empty;
            string vehicleNo = string.Empty;
            // Only one of the two query values gets the text; the other is sent empty.
            if (searchType.Contains(AppResources.CompoundNo))
            {
                compoundNo = query;
            }
            else
            {
                vehicleNo = query;
            }

            Url url = Config.UrlForAPI.AppendPathSegment("findSummon").SetQueryParams(new
            {
                compoundNo,
                vehicleNo,
                accessToken = Config.AccessToken,
                country_code = Helper.GetCountryCode()
            });

            try
            {
                var stringResponse = await url.GetStringAsync();

                JObject json = JsonConvert.DeserializeObject<JObject>(stringResponse);
                UserDialogs.Instance.HideLoading();

                if (json["status"].ToString() == "1")
                {
                    if (searchType.Contains(AppResources.CompoundNo))
                    {
                        // A compound search expects data to be a single object; a vehicle search
                        // expects an array.
                        Summon summon = JsonConvert.DeserializeObject<Summon>(json["data"].ToString());
                        SummonDetailsPage detailsPage = new SummonDetailsPage(summon);
                        await Navigation.PushAsync(detailsPage);
                        // Returning here skips StartScan; scanning restarts through OnAppearing
                        // when the agent comes back to this page.
                        return;
                    }
                    else
                    {
                        List<Summon> summonList = JsonConvert.DeserializeObject<List<Summon>>(json["data"].ToString());
                        SummonListPage listPage = new SummonListPage(vehicleNo, summonList);
                        await Navigation.PushAsync(listPage);
                        return;
                    }
                }
                else
                {
                    var message = json["msg"].ToString();
                    // Any server message containing "found", in any case, is replaced by the
                    // localized no-result text.
                    if (message.ToLower().Contains("found"))
                    {
                        message = AppResources.NoResultFound;
                    }

                    await DisplayAlert("", message, "OK");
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

            // Reached after a failed search or a caught error, so scanning resumes with the page
            // still showing.
            StartScan();
        }

        public void StartScan()
        {
            zxing.IsScanning = true;
        }

    }
}
