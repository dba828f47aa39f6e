/*
 * Runs the screen where a parking payment is set up for one vehicle and member. The state, council
 * and area come either from the GPS position, which is sent to the detectArea API, or from the
 * pickers and the modal area page. A council choice clears the area and rebuilds a hidden duration
 * picker. Each priced duration gets its credit cost from Helper.CalculateCredit. Confirm checks
 * the inputs against that cost and the balance, then fills the static parking record and shows a
 * confirmation popup. MakePayment sends that record to payParking, and ShowReceipt turns the reply
 * into a receipt page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using FreshEssentials;
using ParkByAgent.Common;
using ParkByAgent.Translation;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Flurl;
using Flurl.Http;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Acr.UserDialogs;

namespace ParkByAgent
{
	public partial class PayParkingDetailsPage : ContentPage
	{
        /// <summary>
        /// Starts empty and is bound in initData. initCouncil then replaces the picker's source
        /// with a list filtered by state.
        /// </summary>
        ObservableCollection<Council> councilList = new ObservableCollection<Council>();
        /// <summary>
        /// Comes from the GPS fix or the position cached by PayParkingPage. It is handed to the
        /// area page and copied into the parking record.
        /// </summary>
        private Position currentPosition;

        private int memberID = 0;
        /// <summary>
        /// The credit cost of the chosen duration from Helper.CalculateCredit. Zero means either
        /// not yet priced or no charge; in both cases Confirm explains instead of paying.
        /// </summary>
        private int creditRequired = 0;
        /// <summary>
        /// Static, so the Unfocused handler on the Android duration picker can skip repricing while
        /// the page is going away.
        /// </summary>
        static bool isDisappearing;

        CustomTimePickerIOS durationPickerIOS;
        CustomTimePickerAndroid durationPickerAndroid;

        /// <summary>
        /// Static, and filled by Confirm before the popup. MakePayment and ShowReceipt read it, so
        /// Confirm must have run before either of them.
        /// </summary>
        public static Parking parking;
        /// <summary>
        /// Zero means no area is chosen. IsLocationSelected and showEndTime both treat zero as
        /// missing.
        /// </summary>
        public int areaId = 0;
        /// <summary>
        /// Set before the area page is pushed and cleared in SetLocation, so repeated taps cannot
        /// stack several modal pages.
        /// </summary>
        public bool ModalDisplayed;

        public string area = "";

        public PayParkingDetailsPage(string vehicleNo, int memberID)
        {
            InitializeComponent();

            this.vehicleNoLabel.Text = vehicleNo;
            this.memberID = memberID;
            // Refresh drops the cached phone position so initLocation takes a fresh GPS fix and
            // detects the area again.
            this.ToolbarItems.Add(new ToolbarItem( "Refresh", "refresh", () => {
                PayParkingPage.phoneLocation = null;
                initLocation();
            }, ToolbarItemOrder.Default, 0));
        }

		protected override void OnAppearing()
		{
			base.OnAppearing();
            isDisappearing = false;

            // initData sets the state picker's source on the first appearance. Returning from a
            // modal page (area selection, top-up) therefore does not re-detect the location or
            // reset the user's choices.
            if(statePicker.ItemsSource != null)
            {
                return;
            }

            initLocation();
            initData();
        }

        protected override void OnDisappearing()
        {
            isDisappearing = true;
            base.OnDisappearing();
        }

        public void OnSelectState(object sender, EventArgs e)
        {
            // Unfocusing before focusing again on the main thread reopens the picker even when it
            // still has focus.
            statePicker.Unfocus();
            Device.BeginInvokeOnMainThread(() => statePicker.Focus());
        }

        public void OnSelectCouncil(object sender, EventArgs e)
        {
            if (statePicker.SelectedIndex == -1)
            {
                DisplayAlert("", AppResources.StateRequired, "OK");
            }
            else
            {
                // The council list depends on the state, so the picker only opens once a state is
                // chosen.
                Device.BeginInvokeOnMainThread(() => councilPicker.Focus());
            }
        }

        public async void OnSelectLocation(object sender, EventArgs e)
        {
            if (councilPicker.SelectedIndex == -1)
            {
                await DisplayAlert("", AppResources.CouncilRequired, "OK");
            }
            else if(!ModalDisplayed)
            {
                ModalDisplayed = true;
                Council selectedCouncil = (Council)councilPicker.SelectedItem;
                var selectAreaPage = new PayParkingSelectAreaPage(selectedCouncil.id, currentPosition, false);
                await Navigation.PushModalAsync(selectAreaPage);
            }
        }

        public void OnSelectVehicle(object sender, EventArgs e)
        {
            
        }

        public void OnSelectTime(object sender, EventArgs e)
        {
            if(IsLocationSelected())
            {
                // Both duration pickers are zero-height and invisible. On iOS, focusing the picker
                // is what opens it.
                if (Device.OS == TargetPlatform.iOS)
                {
                    Device.BeginInvokeOnMainThread(() => durationPickerIOS.Focus());
                }

                if (Device.OS == TargetPlatform.Android)
                {
                    // On Android nothing is focused. The hidden picker's TextColor is flipped
                    // between black and blue, so each tap produces a property change on it.
                    if (durationPickerAndroid.TextColor != Color.Black)
                    {
                        durationPickerAndroid.TextColor = Color.Black;
                    }
                    else
                    {
                        durationPickerAndroid.TextColor = Color.Blue;
                    }
                }
            }
        }

        public void OnPay(object sender, EventArgs e)
        {
            Confirm();
        }

        public void initData()
        {
            startTimeLabel.Text = string.Format("{0}: --:--", AppResources.StartTime);
            endTimeLabel.Text = string.Format("{0}: --:--", AppResources.EndTime);

            statePicker.ItemsSource = Helper.states;
            councilPicker.ItemsSource = councilList;

            // On iOS the council list and the council label update when the picker loses focus. On
            // other platforms they update on every index change.
            if (Device.OS == TargetPlatform.iOS)
            {
                statePicker.Unfocused += (object sender, FocusEventArgs e) => {
                    initCouncil();
                };

                councilPicker.Unfocused += (object sender, FocusEventArgs e) => {
                    showSelectedCouncil();
                };
            }
            else
            {
                statePicker.SelectedIndexChanged += (object sender, EventArgs e) => {
                    initCouncil();
                };

                councilPicker.SelectedIndexChanged += (object sender, EventArgs e) => {
                    showSelectedCouncil();
                };
            }
        }

        async void initLocation()
        {
            UserDialogs.Instance.ShowLoading(AppResources.DetectingLocation);

            try
            {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                if (status != PermissionStatus.Granted)
                {
                    // The rationale alert only appears when the platform says one should be shown;
                    // the permission request follows in either case.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                    {
                        await DisplayAlert(AppResources.GPSNotEnabled, AppResources.PleaseEnableGPS, "OK");
                    }

                    await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
                }

                // Without location services the page cannot work, so it pops itself after the
                // alert.
                if (!CrossGeolocator.Current.IsGeolocationEnabled)
                {
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert(AppResources.GPSNotEnabled, AppResources.PleaseEnableGPS, "OK");
                    await Navigation.PopAsync();
                }
                else
                {
                    // A position already cached by PayParkingPage is reused. Otherwise a fix is
                    // requested with an accuracy of 120 and a 14-second limit.
                    if(PayParkingPage.phoneLocation != null)
                    {
                        currentPosition = PayParkingPage.phoneLocation;
                    }
                    else
                    {
                        var locator = CrossGeolocator.Current;
                        locator.DesiredAccuracy = 120;

                        currentPosition = await locator.GetPositionAsync(TimeSpan.FromSeconds(14));
                    }

                    string WebUrl = Config.UrlForAPI.AppendPathSegment("detectArea").SetQueryParams(new
                    {
                        latitude = currentPosition.Latitude,
                        longitude = currentPosition.Longitude,
                        access_code = Config.AccessCode,
                        country_code = Helper.GetCountryCode()
                    });

                    var response = await WebUrl.GetStringAsync();
                    var jsonObject = JsonConvert.DeserializeObject<JObject>(response);

                    UserDialogs.Instance.HideLoading();

                    // A status of "1" means an area was found, and its ids pick the state and
                    // council in the pickers.
                    if (jsonObject["status"].ToString() == "1")
                    {
                        int areaId = Convert.ToInt32(jsonObject["data"]["fk_area"].ToString());
                        string area = jsonObject["data"]["areaname"].ToString();

                        int fk_council = Convert.ToInt32(jsonObject["data"]["fk_council"].ToString());
                        int fk_state = Convert.ToInt32(jsonObject["data"]["fk_state"].ToString());

                        // The order matters. initCouncil and showSelectedCouncil both call
                        // resetLocation, which zeroes areaId, so SetLocation must run last or the
                        // detected area would be wiped.
                        statePicker.SelectedItem = Helper.states.Find(s => s.Key == fk_state);
                        initCouncil();
                        councilPicker.SelectedItem = Helper.councils.Find(c => c.id == fk_council);
                        showSelectedCouncil();

                        SetLocation(areaId, area);
                    }
                    else
                    {
                        string msg = jsonObject["msg"].ToString();
                        // A server message that mentions detection is replaced by the localized
                        // cannot-detect text; any other message is shown unchanged.
                        if(msg.ToLower().Contains("detect"))
                        {
                           msg = AppResources.CannotDetectArea;
                        }
                        await DisplayAlert("", msg, "OK");
                    }
                }
            }
            catch(TaskCanceledException)
            {
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception exc)
            {
                UserDialogs.Instance.HideLoading();
                string message = exc.Message;
                // A reply that is not valid JSON shows a retry prompt instead of the parser's
                // message.
                if(exc.GetType() == typeof(JsonReaderException))
                {
                    message = AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(AppResources.Error, message, "OK");
            }
        }

        private void initCouncil()
        {
            // Picking a new state filters the councils to that state and clears any area chosen
            // earlier.
            if (statePicker.SelectedIndex > -1)
            {
                MyKeyValue selectedState = (MyKeyValue)statePicker.SelectedItem;

                councilLabel.TextColor = Color.Gray;
                councilLabel.FontAttributes = FontAttributes.None;
                councilLabel.Text = AppResources.CouncilRequired;

                List<Council> filteredList = Helper.councils.FindAll(c => c.fk_state == selectedState.Key);

                // The old items are cleared before the filtered list is set as the new source.
                councilPicker.Items.Clear();
                councilPicker.ItemsSource = filteredList;

                stateLabel.TextColor = Color.Black;
                stateLabel.FontAttributes = FontAttributes.Bold;
                stateLabel.Text = selectedState.Value;

                resetLocation();
            }
        }

        void showSelectedCouncil()
        {
            // The council counts as chosen when either an index or an item is set.
            if (councilPicker.SelectedIndex > -1 || councilPicker.SelectedItem != null)
            {
                Council selectedCouncil = (Council)councilPicker.SelectedItem;

                councilLabel.TextColor = Color.Black;
                councilLabel.FontAttributes = FontAttributes.Bold;
                councilLabel.Text = selectedCouncil.shortName;

                // A new council invalidates both the area and the duration, since the duration
                // picker depends on the council's interval and minimum.
                resetLocation();
                resetDuration(selectedCouncil);
            }
        }

        async void Confirm()
        {
            try
            {
                // IsLocationSelected shows its own alert, so this only needs to stop.
                if (IsLocationSelected() == false)
                {
                    return;
                }

                TimeSpan duration = new TimeSpan();
                Device.OnPlatform(iOS: () =>
                {
                    duration = durationPickerIOS.Time;
                },
                Android: () =>
                {
                    // If parsing fails, duration is left at zero, and the check below rejects it.
                    TimeSpan.TryParse(durationPickerAndroid.Text, out duration);
                });

                if(duration == new TimeSpan(0,0,0))
                {
                    await DisplayAlert("", AppResources.DurationRequired, "OK");
                    return;
                }

                // Zero credit gets an explanation rather than a payment. A cost above
                // Config.Balance offers a top-up. Only an affordable, non-zero cost builds the
                // record.
                if (creditRequired == 0)
                {
                    showWhyCreditNotRequired(duration);
                }
                else if (creditRequired > Config.Balance)
                {
                    var accept = await DisplayAlert(AppResources.NotEnoughCredit, AppResources.WouldYouTopupNow, AppResources.Topup, AppResources.Cancel);
                    if (accept)
                    {
                        var topupPage = new TopupPage();
                        await Navigation.PushModalAsync(topupPage);
                    }
                }
                else
                {
                    UserDialogs.Instance.ShowLoading();

                    parking = new Parking();
                    parking.StateId = ((MyKeyValue)statePicker.SelectedItem).Key;
                    parking.State = ((MyKeyValue)statePicker.SelectedItem).Value;
                    parking.CouncilId = ((Council)councilPicker.SelectedItem).id;
                    parking.code = ((Council)councilPicker.SelectedItem).code;
                    parking.fk_area = areaId;
                    parking.Area = area;
                    parking.AlertId = 1;
                    parking.vehicleNo = vehicleNoLabel.Text;
                    parking.MemberId = memberID;
                    parking.Duration = duration;
                    // The start time is taken again at confirmation, so the end time is now plus
                    // the duration. For example, a start of 10:00 with a duration of 1:30 ends at
                    // 11:30.
                    parking.startTime = DateTime.Now;
                    startTimeLabel.Text = string.Format("{0}: {1}", AppResources.StartTime, DateTime.Now.ToString(Config.DATE_FORMAT));
                    parking.endTime = parking.startTime.Add(duration);

                    endTimeLabel.Text = string.Format("{0}: {1}", AppResources.EndTime, parking.endTime.ToString(Config.DATE_FORMAT));

                    // currentPosition stays null when no GPS fix was obtained, and then the record
                    // keeps its default coordinates.
                    if (currentPosition != null)
                    {
                        parking.Longitude = currentPosition.Longitude;
                        parking.Latitude = currentPosition.Latitude;
                    }

                    // The resource labels have their colons removed so they read as keys in the
                    // confirmation popup.
                    Dictionary<string, string> paymentData = new Dictionary<string, string>()
                    {
                        { AppResources.StateLabel.Replace(":",""), parking.State },
                        { AppResources.CouncilLabel.Replace(":", ""), parking.code },
                        { AppResources.LocationLabel.Replace(":", ""), parking.Area },
                        { AppResources.VehicleNumber.Replace(":","") , parking.vehicleNo },
                        { AppResources.ParkingDurationLabel.Replace(":", ""), string.Format(Config.TIME_FORMAT, parking.Duration) },
                        { AppResources.Start, parking.startTime.ToString(Config.DATE_FORMAT) },
                        { AppResources.End, parking.endTime.ToString(Config.DATE_FORMAT) },
                        { AppResources.TotalCredits, creditRequired.ToString() },
                        { AppResources.TotalAmount, Helper.CalculateAmount(creditRequired) }
                    };

                    UserDialogs.Instance.HideLoading();
                    await PopupNavigation.PushAsync(new PopupConfirmPage(paymentData));
                }
            }
            catch (Exception e)
            {
                await DisplayAlert(AppResources.Error, e.Message, "OK");
            }
        }

        public async void MakePayment()
        {
            UserDialogs.Instance.ShowLoading();

            // The duration is sent as whole minutes, so 1 hour 30 minutes becomes duration=90.
            string WebUrl = Config.UrlForAPI.AppendPathSegment("payParking").SetQueryParams(new
            {
                fk_council = parking.CouncilId,
                fk_area = parking.fk_area,
                member_id = parking.MemberId,
                vehicle_number = parking.vehicleNo,
                entry_date = parking.startTime.ToString(Config.API_DATE_TIME_FORMAT),
                duration = (int)parking.Duration.TotalMinutes,
                alert = parking.AlertId,
                alert_credit = 0,
                latitude = parking.Latitude,
                longitude = parking.Longitude,
                access_token = Config.AccessToken,
                country_code = Helper.GetCountryCode()
            });

            try
            {
                var response = await WebUrl.GetStringAsync();
                var jsonObject = JsonConvert.DeserializeObject<JObject>(response);
                // Any status other than "1" is turned into an exception carrying the server's
                // message. The catch below hides the loading dialog and shows that message.
                if (jsonObject["status"].ToString() == "1")
                {
                    ShowReceipt(jsonObject["data"]);
                    UserDialogs.Instance.HideLoading();
                }
                else
                {
                    String msg = jsonObject["msg"].ToString();
                    throw new Exception(msg);
                }
            }
            catch (Exception e)
            {
                UserDialogs.Instance.HideLoading();
                string message = e.Message;
                if (e.GetType() == typeof(JsonReaderException))
                {
                    message = AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(AppResources.Error, message, "OK");
            }
        }

        /// <summary>
        /// Builds the receipt from the server reply and the confirmed parking record. It updates
        /// the stored credit balance and opens the receipt page.
        /// </summary>
        private async void ShowReceipt(JToken data)
        {
            try
            {
                string date = DateTime.Now.ToString(Config.DATE_FORMAT);
                Dictionary<string, string> dict = new Dictionary<string, string>()
                {
                    { AppResources.ReceiptNo, data["receiptNo"].ToString() },
                    { AppResources.Date, date },
                    { AppResources.AgentCode, Config.AgentCode },
                    { AppResources.AgentCompany, Config.AgentCompany },
                    { AppResources.Description, data["description"].ToString() },
                    { AppResources.StateLabel.Replace(":", ""), parking.State },
                    { AppResources.CouncilLabel.Replace(":", ""), parking.code },
                    { AppResources.LocationLabel.Replace(":", ""), parking.Area },
                    { AppResources.VehicleNumber, parking.vehicleNo },
                    { AppResources.ParkingDurationLabel.Replace(":", ""), string.Format(Config.TIME_FORMAT, parking.Duration) },
                    { AppResources.StartTime, parking.startTime.ToString(Config.DATE_FORMAT) },
                    { AppResources.EndTime, parking.endTime.ToString(Config.DATE_FORMAT) },
                    { AppResources.TotalCredits, string.Format("{0} {1}", data["parkingCredit"], AppResources.Credits) },
                    { AppResources.TotalAmount, Helper.CalculateAmount(Convert.ToInt32(data["parkingCredit"].ToString())) }
                };

                // The local balance is replaced by the one the server returns after charging, so
                // later Confirm checks compare against the new balance.
                Config.Balance = Convert.ToInt32(data["creditBalance"].ToString());

                var receiptPage = new ReceiptPage(dict, Config.TransactionType.PayParking.ToString(), data["id"].ToString(), false, "");
                Dictionary<string,string> serverData = new Dictionary<string, string>();
                serverData.Add("customerCode", data["customerCode"].ToString());
                serverData.Add("gstrate", data["gstrate"].ToString());
                serverData.Add("gstamount", data["gstamount"].ToString());
                // The print content is prepared before the receipt page is pushed.
                await receiptPage.setPrintContent((int)Config.TransactionType.PayParking, dict,serverData);
                await Navigation.PushAsync(receiptPage);
            }
            catch (Exception e)
            {
                await DisplayAlert(Translation.AppResources.Error, e.Message, "OK");
            }
        }

        /// <summary>
        /// Stores the chosen area and prices the council's minimum duration as a starting value.
        /// initLocation calls it after detection.
        /// </summary>
        public void SetLocation(int areaId, string area)
        {
            // isDisappearing is cleared here because pushing the modal area page can set it
            // through OnDisappearing.
            isDisappearing = false;
            Council selectedCouncil = (Council)councilPicker.SelectedItem;
            // Without a council nothing is stored, but ModalDisplayed is still released below.
            if (selectedCouncil != null)
            {
                this.areaId = areaId;
                this.area = area;
                locationLabel.FontAttributes = FontAttributes.Bold;
                locationLabel.TextColor = Color.Black;
                locationLabel.Text = area;

                TimeSpan duration = TimeSpan.FromMinutes(selectedCouncil.minParkingDuration);
                showEndTime(duration);
            }
            ModalDisplayed = false;
        }

        private async void showEndTime(TimeSpan duration)
        {
            // With no area there is nothing to price, so the labels and credit stay as they are.
            if(areaId != 0)
            {
                UserDialogs.Instance.ShowLoading(AppResources.Calculating);
                durationLabel.TextColor = Color.Black;
                durationLabel.FontAttributes = FontAttributes.Bold;
                durationLabel.Text = string.Format(Config.TIME_FORMAT, duration);
                
                // The start and end shown here are only a preview. Confirm recomputes both when
                // the user pays.
                DateTime startDate = DateTime.Now;
                startTimeLabel.Text = string.Format("{0}: {1}", AppResources.StartTime, startDate.ToString(Config.DATE_FORMAT));

                DateTime endDate = startDate.Add(duration);
                endTimeLabel.Text = string.Format("{0}: {1}", AppResources.EndTime, endDate.ToString(Config.DATE_FORMAT));

                // The returned cost replaces creditRequired, which Confirm later checks against
                // the balance.
                creditRequired = await Helper.CalculateCredit(areaId, duration);
                totalCreditLabel.Text = creditRequired.ToString();
                UserDialogs.Instance.HideLoading();

                // A zero cost is explained at once, through the same messages Confirm uses.
                if(creditRequired == 0)
                {
                    showWhyCreditNotRequired(duration);
                }
            }
        }

        /// <summary>
        /// Checks state, council and area in that order. It shows one alert for the first missing
        /// item and returns false without waiting for the alert.
        /// </summary>
        private bool IsLocationSelected()
        {
            if(statePicker.SelectedItem == null)
            {
                DisplayAlert("", AppResources.StateRequired, "OK");
                return false;
            }

            if(councilPicker.SelectedItem == null)
            {
                DisplayAlert("", AppResources.CouncilRequired, "OK");
                return false;
            }

            if(areaId == 0)
            {
                DisplayAlert("", AppResources.LocationRequired, "OK");
                return false;
            }

            return true;
        }

        private void resetLocation()
        {
            // Zeroing areaId makes IsLocationSelected and showEndTime treat the area as missing
            // until SetLocation stores a new one.
            areaId = 0;
            locationLabel.FontAttributes = FontAttributes.None;
            locationLabel.TextColor = Color.Gray;
            locationLabel.Text = AppResources.LocationRequired;
        }

        private void resetDuration(Council selectedCouncil)
        {
            // Clearing the cost means Confirm explains rather than pays until a new duration is
            // priced.
            creditRequired = 0;
            totalCreditLabel.Text = "0";
            startTimeLabel.Text = string.Format("{0}: --:--", AppResources.StartTime);
            endTimeLabel.Text = string.Format("{0}: --:--", AppResources.EndTime);

            durationLabel.TextColor = Color.Gray;
            durationLabel.FontAttributes = FontAttributes.None;
            durationLabel.Text = AppResources.DurationRequired;

            // A new hidden picker is created for each council, because the picker takes that
            // council's duration gap and minimum. The previous picker is removed from bottomLayout
            // first, so only one stays in the layout.
            if (Device.OS == TargetPlatform.Android)
            {
                if (durationPickerAndroid != null && bottomLayout.Children.Contains(durationPickerAndroid))
                {
                    bottomLayout.Children.Remove(durationPickerAndroid);
                }

                durationPickerAndroid = new CustomTimePickerAndroid(selectedCouncil.parkingDurationGap, selectedCouncil.minParkingDuration);
                durationPickerAndroid.HeightRequest = 0;
                durationPickerAndroid.IsVisible = false;

                durationPickerAndroid.Unfocused += (object sender, FocusEventArgs e) =>
                {
                    // isDisappearing stops the Unfocused handler from repricing while the page is
                    // going away; the page's return or SetLocation clears it.
                    if (!isDisappearing)
                    {
                        TimeSpan time = new TimeSpan();
                        // Text that fails to parse gives a zero duration to showEndTime.
                        TimeSpan.TryParse(durationPickerAndroid.Text, out time);
                        showEndTime(time);
                    }
                };

                bottomLayout.Children.Add(durationPickerAndroid);
            }
            else
            {
                if (durationPickerIOS != null && bottomLayout.Children.Contains(durationPickerIOS))
                {
                    bottomLayout.Children.Remove(durationPickerIOS);
                }

                durationPickerIOS = new CustomTimePickerIOS(selectedCouncil.parkingDurationGap, selectedCouncil.minParkingDuration);
                durationPickerIOS.HeightRequest = 0;
                durationPickerIOS.IsVisible = false;

                // On iOS, closing the picker reprices straight from its Time value.
                durationPickerIOS.Unfocused += (object sender, FocusEventArgs e) =>
                {
                    showEndTime(durationPickerIOS.Time);
                };

                bottomLayout.Children.Add(durationPickerIOS);
            }
        }

        /// <summary>
        /// Explains a zero credit cost by checking, in turn, for no duration, a duration below the
        /// council minimum, and a duration off the council's interval. Only when all pass does it
        /// say the period is outside enforcement time.
        /// </summary>
        private void showWhyCreditNotRequired(TimeSpan duration)
        {
            int interval = ((Council)councilPicker.SelectedItem).parkingDurationGap;

            int selectedMins = (int)duration.TotalMinutes;
            if(selectedMins == 0)
            {
                DisplayAlert(AppResources.Error, AppResources.DurationRequired, "OK");
                return;
            }

            if(duration.TotalMinutes < ((Council)councilPicker.SelectedItem).minParkingDuration)
            {
                DisplayAlert("", string.Format(AppResources.MinDurationIs, ((Council)councilPicker.SelectedItem).minParkingDuration), "OK");
                return;
            }

            // The smaller value must divide the larger one. With an interval of 15, a choice of 30
            // gives 30 % 15 = 0 and passes, while 20 gives 20 % 15 = 5 and is rejected.
            int remainder = 0;
            if(interval > selectedMins)
            {
                remainder = interval % selectedMins;
            }
            else
            {
                remainder = selectedMins % interval;
            }

            if(remainder != 0)
            {
                DisplayAlert(AppResources.InvalidDuration, string.Format(AppResources.PleaseSelectCorrectInterval, interval), "OK");
                return;
            }

            // The duration is valid but costs nothing, so the period is reported as outside
            // enforcement time.
            DisplayAlert("", AppResources.PeriodNotEnforcementTime, "OK");
        }
    }
}
