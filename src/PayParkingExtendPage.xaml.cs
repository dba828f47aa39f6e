/*
 * Shows one active parking and lets the user extend it by a chosen duration, paid in credits. The
 * constructor matches the council by code and the state by the council's fk_state, fills the
 * details list, and adds a hidden platform time picker whose step is the council's parking gap.
 * The Extend button focuses that picker, and its Unfocused event runs showConfirmation.
 * showConfirmation validates the duration and prices it, using the council rate below the minimum
 * duration and Helper.CalculateCredit otherwise. It then explains a zero charge, offers a top-up
 * when the charge exceeds Config.Balance, or opens PopupConfirmPage. ExtendParking reads the
 * picker again, calls the extendParking endpoint, and on success ShowReceipt updates the Parking
 * and balance and pushes a ReceiptPage.
 */
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    public partial class PayParkingExtendPage : ContentPage
    {
        private Dictionary<string, string> details;
        private Parking activeParking;
        /// <summary>
        /// Set by showConfirmation from the picker; ShowReceipt reads it for the Extend row, while
        /// ExtendParking reads the picker afresh.
        /// </summary>
        private TimeSpan extendDuration;
        /// <summary>
        /// Set when the page leaves and after a successful extension, so a later picker Unfocused
        /// event does not reopen the confirmation; cleared when the page shows again.
        /// </summary>
        private bool isDisappearing;
        private Council council;
        private Common.CustomTimePickerIOS durationPickerIOS;
        private Common.CustomTimePickerAndroid durationPickerAndroid;

		public PayParkingExtendPage(Parking activeParking)
        {
            InitializeComponent();
			council = Helper.councils.Find(c => c.code == activeParking.code);
			MyKeyValue state = Helper.states.Find(s => s.Key == council.fk_state);
			activeParking.State = state.Value;
			// Full booked length, e.g. 09:00 to 11:00 gives 2 hours.
			activeParking.Duration = activeParking.endTime - activeParking.startTime;
            this.activeParking = activeParking;
            // Keys are localized labels with any colon removed; keys in a Dictionary must differ,
            // so two labels that translate to the same text would throw here.
            details = new Dictionary<string, string>()
            {
                { Translation.AppResources.StateLabel.Replace(":", ""), activeParking.State},
                { Translation.AppResources.CouncilLabel.Replace(":", ""), activeParking.code},
                { Translation.AppResources.LocationLabel.Replace(":",""), activeParking.name},
                { Translation.AppResources.VehicleNumber, activeParking.vehicleNo},
                { Translation.AppResources.StartTime, activeParking.startTime.ToString(Config.DATE_FORMAT)},
                { Translation.AppResources.EndTime, activeParking.endTime.ToString(Config.DATE_FORMAT)},
                { Translation.AppResources.DurationLeft, activeParking.RemainingTimeFormatted},
            };
            listView.ItemsSource = details;
            // The picker steps by the council's parkingDurationGap, which showWhyCreditNotRequired
            // also uses to judge the chosen duration.
            setupDurationPicker(council);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reset so that closing the picker after returning to this page can open the
            // confirmation again.
            isDisappearing = false;
        }

        protected override void OnDisappearing()
        {
            // From here on, any Unfocused event from the picker makes showConfirmation return at
            // once.
            isDisappearing = true;
            base.OnDisappearing();
        }

        private void OnExtend(object sender, EventArgs e)
        {
            // The picker is invisible with zero height; focusing it opens the native picker, and
            // closing that picker raises Unfocused, which runs showConfirmation.
            if (Device.OS == TargetPlatform.iOS)
            {
                durationPickerIOS.Focus();
            }
            if (Device.OS == TargetPlatform.Android)
            {
                if (durationPickerAndroid.TextColor != Color.Red)
                    durationPickerAndroid.TextColor = Color.Red;
                else
                    durationPickerAndroid.TextColor = Color.Blue;
                durationPickerAndroid.Focus();
            }
        }

        private async void showConfirmation()
        {
            if (isDisappearing)
                return;

            if (Device.OS == TargetPlatform.iOS)
            {
                // A zero duration is refused; iOS reads the picker's Time, while Android parses
                // its text, e.g. "01:30" becomes 1 hour 30 minutes.
                if (durationPickerIOS.Time == new TimeSpan(0, 0, 0))
                {
                    await DisplayAlert("", Translation.AppResources.DurationRequired, "OK");
                    return;
                }
                else
                    extendDuration = durationPickerIOS.Time;
            }
            if (Device.OS == TargetPlatform.Android)
            {
                if (durationPickerAndroid.Text == "00:00")
                {
                    await DisplayAlert("", Translation.AppResources.DurationRequired, "OK");
                    return;
                }
                else
                    extendDuration = TimeSpan.Parse(durationPickerAndroid.Text);
            }

            UserDialogs.Instance.ShowLoading();
            int charges = 0;
            try
            {
                // Minimum duration is compared in minutes. Below it, the price is the hourly rate
                // of the council's type 1 rate, e.g. 30 minutes at rate 4 gives 0.5 × 4 = 2
                // credits; Convert.ToInt32 rounds halves to even, so 2.5 becomes 2. If no type 1
                // rate exists, rate is null and the resulting exception reaches the alert below.
                if (extendDuration.TotalMinutes < council.minParkingDuration)
                {
                    Url url = Config.UrlForAPI.AppendPathSegment("getCouncilrates")
                        .SetQueryParams(new
                        {
                            fk_council = council.id,
                            countryCode = Helper.GetCountryCode()
                        });
                    // A network error or a failed status ends in the alert below.
                    var ratesResponse = await url.GetStringAsync();
                    JObject ratesJObject = JsonConvert.DeserializeObject<JObject>(ratesResponse);

                    if (ratesJObject["status"].ToString() == "1")
                    {
                        var rates = JsonConvert.DeserializeObject<List<CouncilRate>>(ratesJObject["data"].ToString());
                        CouncilRate rate = rates.Find(r => r.type == 1);
                        charges = Convert.ToInt32(extendDuration.TotalHours * rate.rate);
                    }
                    else
                    {
                        // Thrown so that a failed status takes the same alert path as a network
                        // error.
                        throw new Exception(ratesJObject["msg"].ToString());
                    }
                }
                else
                {
                    charges = await Helper.CalculateCredit(activeParking.fk_area, extendDuration);
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                await DisplayAlert(Translation.AppResources.Error, ex.Message, "OK");
                return;
            }
            UserDialogs.Instance.HideLoading();

            // A zero charge is either a duration that does not fit the council's interval or a
            // period outside enforcement time; showWhyCreditNotRequired tells the two apart.
            if (charges == 0)
            {
                showWhyCreditNotRequired(extendDuration);
                return;
            }

            // After the top-up page closes, nothing resumes the extension; the user has to press
            // Extend again.
            if (charges > Config.Balance)
            {
                if (await DisplayAlert(Translation.AppResources.NotEnoughCredit, Translation.AppResources.WouldYouTopupNow, Translation.AppResources.Topup, Translation.AppResources.Cancel))
                {
                    TopupPage page = new TopupPage();
                    await Navigation.PushModalAsync(page);
                }
            }
            else
            {
                // Replaces the page's details with confirmation rows: the extension starts at the
                // current end time, e.g. end 11:00 plus 01:30 gives a new end of 12:30.
                details = new Dictionary<string, string>()
                {
                    { Translation.AppResources.StateLabel.Replace(":",""), activeParking.State},
                    { Translation.AppResources.CouncilLabel.Replace(":",""), activeParking.code},
                    { Translation.AppResources.LocationLabel.Replace(":",""), activeParking.name},
                    { Translation.AppResources.VehicleNumber, activeParking.vehicleNo},
                    { Translation.AppResources.Extend, string.Format(Config.TIME_FORMAT, extendDuration)},
                    { Translation.AppResources.Start, activeParking.endTime.ToString(Config.DATE_FORMAT) },
                    { Translation.AppResources.End, activeParking.endTime.Add(extendDuration).ToString(Config.DATE_FORMAT)},
                    { Translation.AppResources.TotalCredits, charges.ToString()},
                    { Translation.AppResources.TotalAmount, Helper.CalculateAmount(charges)},
                };
                await PopupNavigation.PushAsync(new PopupConfirmPage(details));
            }
        }

        public async void ExtendParking()
        {
            UserDialogs.Instance.ShowLoading();
            // Device.OnPlatform runs the first action on iOS and the second on Android; on any
            // other platform neither runs and duration stays zero.
            TimeSpan duration = new TimeSpan();
            Device.OnPlatform(() =>
            {
                duration = durationPickerIOS.Time;
            },
            () =>
            {
                duration = TimeSpan.Parse(durationPickerAndroid.Text);
            });

            Url url = Config.UrlForAPI.AppendPathSegment("extendParking")
                .SetQueryParams(new
                {
                    fk_parking = activeParking.id,
                    duration = (int)duration.TotalMinutes,
                    payByCredit = "1",
                    apiToken = Config.AccessToken,
                    countryCode = Helper.GetCountryCode()
                });

            try
            {
                var response = await url.GetStringAsync();
                JObject myJObject = JsonConvert.DeserializeObject<JObject>(response);
                if (myJObject["status"].ToString() == "1")
                {
                    // ShowReceipt is async void and not awaited, so the loading dialog hides once
                    // ShowReceipt reaches its first await, before the receipt page is pushed.
                    isDisappearing = true;
                    ShowReceipt(myJObject["data"]);
                    UserDialogs.Instance.HideLoading();
                }
                else
                {
                    throw new Exception(myJObject["msg"].ToString());
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                await DisplayAlert(Translation.AppResources.Error, ex.Message, "OK");
            }
        }

        private async void ShowReceipt(JToken data)
        {
            try
            {
                // Server times replace the local ones, and the remaining time is recomputed
                // against the device clock.
                activeParking.startTime = DateTime.Parse(data["startTime"].ToString());
                activeParking.endTime = DateTime.Parse(data["endTime"].ToString());
                activeParking.RemainingTime = activeParking.endTime - DateTime.Now;
                activeParking.RemainingTimeFormatted = string.Format(Config.TIME_FORMAT, activeParking.RemainingTime);

                details = new Dictionary<string, string>()
                {
                    { Translation.AppResources.ReceiptNo, data["receiptNo"].ToString()},
                    { Translation.AppResources.Date, DateTime.Now.ToString(Config.DATE_FORMAT)},
                    { Translation.AppResources.AgentCode, Config.AgentCode},
                    { Translation.AppResources.AgentCompany, Config.AgentCompany},
                    { Translation.AppResources.Description, data["description"].ToString() },
                    { Translation.AppResources.StateLabel.Replace(":", ""), activeParking.State},
                    { Translation.AppResources.CouncilLabel.Replace(":", ""), activeParking.code},
                    { Translation.AppResources.LocationLabel.Replace(":",""), activeParking.name},
                    { Translation.AppResources.VehicleNumber, activeParking.vehicleNo},
                    { Translation.AppResources.Extend, string.Format(Config.TIME_FORMAT, extendDuration)},
                    { Translation.AppResources.StartTime, activeParking.startTime.ToString(Config.DATE_FORMAT)},
                    { Translation.AppResources.EndTime, activeParking.endTime.ToString(Config.DATE_FORMAT)},
                    { Translation.AppResources.TotalCredits, string.Format("{0} {1}", data["parkingCredit"], Translation.AppResources.Credits)},
                    { Translation.AppResources.TotalAmount, Helper.CalculateAmount(Convert.ToInt32(data["parkingCredit"].ToString()))},
                };

                // The agent's balance is taken from the server's reply, not computed locally.
                Config.Balance = Convert.ToInt32(data["creditBalance"].ToString());

                var receiptPage = new ReceiptPage(details, Config.TransactionType.ExtendParking.ToString(), data["id"].ToString(), false, "");

                // A missing key in data yields a null token, so ToString throws and the catch
                // shows its message instead of the receipt.
                var parseDict = new Dictionary<string, string>();
                parseDict.Add("customerCode", data["customerCode"].ToString());
                parseDict.Add("gstrate", data["gstrate"].ToString());
                parseDict.Add("gstamount", data["gstamount"].ToString());

                // Print content is prepared before the receipt page is pushed.
                await receiptPage.setPrintContent((int)Config.TransactionType.ExtendParking, details, parseDict);

                await Navigation.PushAsync(receiptPage);
            }
            catch (Exception e)
            {
                await DisplayAlert(Translation.AppResources.Error, e.Message, "OK");
            }
        }

        private void showWhyCreditNotRequired(TimeSpan duration)
        {
            // The larger of the gap and the duration, both in minutes, is divided by the smaller.
            // Gap 15 and duration 40 gives 40 % 15 = 10, which is an invalid interval; a duration
            // of 45 gives 0, which means not enforcement time. Gap 30 and duration 20 gives 30 %
            // 20 = 10.
            int gap = council.parkingDurationGap;
            int remainder = 0;
            if (gap > duration.TotalMinutes)
                remainder = gap % (int)duration.TotalMinutes;
            else
                remainder = ((int)duration.TotalMinutes) % gap;

            // The alerts are not awaited, so the method returns at once.
            if (remainder != 0)
                DisplayAlert(Translation.AppResources.InvalidDuration, string.Format(Translation.AppResources.PleaseSelectCorrectInterval, gap), "OK");
            else
                DisplayAlert("", Translation.AppResources.PeriodNotEnforcementTime, "OK");
        }

        private void setupDurationPicker(Council selectedCouncil)
        {
            if (Device.OS == TargetPlatform.Android)
            {
                // Removes any earlier picker first so repeated setup does not stack pickers in
                // bottomLayout.
                if (durationPickerAndroid != null && bottomLayout.Children.Contains(durationPickerAndroid))
                    bottomLayout.Children.Remove(durationPickerAndroid);

				// Zero height and hidden, so the user only sees the native dialog that opens on
				// focus.
				durationPickerAndroid = new Common.CustomTimePickerAndroid(selectedCouncil.parkingDurationGap, selectedCouncil.parkingDurationGap) { HeightRequest = 0, IsVisible = false };
				bottomLayout.Children.Add(durationPickerAndroid);
				durationPickerAndroid.Unfocused += (sender, e) => {
					showConfirmation();
				};
			}
			else
			{
				// Every platform other than Android takes this branch, though OnExtend focuses
				// this picker only on iOS.
				if (durationPickerIOS != null && bottomLayout.Children.Contains(durationPickerIOS))
					bottomLayout.Children.Remove(durationPickerIOS);

				durationPickerIOS = new Common.CustomTimePickerIOS(selectedCouncil.parkingDurationGap, selectedCouncil.parkingDurationGap) { HeightRequest = 0, IsVisible = false };
                bottomLayout.Children.Add(durationPickerIOS);
                durationPickerIOS.Unfocused += (sender, e) => {
                    showConfirmation();
                };
            }
        }
    }
}
