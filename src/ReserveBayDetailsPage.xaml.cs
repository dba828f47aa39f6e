/*
 * Drives a form for requesting a new reserved parking bay or extending an existing one, chosen by
 * whether the passed ReserveBay has an id of 0. The form is filled top to bottom: state, parking
 * type, council or operator, area, bay number, purpose, vehicle, duration and start date; each
 * On... tap handler checks the field above before opening its picker. Choosing a higher field
 * clears the ones that depend on it, and each picker's change handler refreshes its label. Confirm
 * copies the form into the ReserveBay and shows a summary popup. Submit posts it to the API, and
 * ShowReceipt opens the receipt page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using FreshEssentials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ParkByAgent.Translation;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReserveBayDetailsPage : ContentPage
    {
        /// <summary>
        /// Id of the chosen area; 0 means no area is set, and the area-dependent guards use that
        /// value.
        /// </summary>
        private int areaId = 0;
        /// <summary>
        /// Starts as the council picker's empty source; initCouncil replaces it with the councils
        /// or operators of the chosen state.
        /// </summary>
        private ObservableCollection<Council> councilList = new ObservableCollection<Council>();
        /// <summary>
        /// Vehicles picked on the vehicle-selection page for the "Specific" type;
        /// setSpecificVehicle fills it and Confirm serialises their ids.
        /// </summary>
        private List<Vehicle> vehicleList = new List<Vehicle>();
        private ReserveBay reserveBay;
        /// <summary>
        /// Set by initLocation and passed to the area selection page so it can work from the
        /// phone's position.
        /// </summary>
        private Position currentPosition;
        /// <summary>
        /// End of the reservation as last computed by calculateEndDate; Confirm copies it into the
        /// ReserveBay in add mode.
        /// </summary>
        private DateTime endDate;
        /// <summary>
        /// True for a new request (ReserveBay id 0), false for an extension; set once in initData.
        /// </summary>
        private bool isAdd;
        /// <summary>
        /// Blocks a second area page from being pushed while one is open; SetLocation clears it
        /// again.
        /// </summary>
        public bool ModalDisplayed = false;

        public ReserveBayDetailsPage(ReserveBay reserveBay)
        {
            InitializeComponent();
            this.reserveBay = reserveBay;
        }

        /// <summary>
        /// OnAppearing also runs when the page shows again after a modal or popup closes, so
        /// initData ignores every call after the first.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            initData();
        }

        /// <summary>
        /// Clearing focus, then queuing Focus on the main thread, opens the picker again after the
        /// tap event has finished.
        /// </summary>
        public void OnSelectState(object sender, EventArgs e)
        {
            statePicker.Unfocus();
            Device.BeginInvokeOnMainThread(() => { statePicker.Focus(); });
        }

        public void OnSelectParkingType(object sender, EventArgs e)
        {
            parkingTypePicker.Unfocus();
            Device.BeginInvokeOnMainThread(() => { parkingTypePicker.Focus(); });
        }

        /// <summary>
        /// Councils depend on the state, so the picker only opens once a state is chosen.
        /// </summary>
        public void OnSelectCouncil(object sender, EventArgs e)
        {
            if (statePicker.SelectedIndex == -1)
            {
                DisplayAlert("", AppResources.StateRequired, "OK");
                return;
            }

            Device.BeginInvokeOnMainThread(() => { councilPicker.Focus(); });
        }

        /// <summary>
        /// Opens the area selection page for the chosen council, using the current position when it
        /// is known.
        /// </summary>
        public async void OnSelectLocation(object sender, EventArgs e)
        {
            if (councilPicker.SelectedIndex == -1)
            {
                await DisplayAlert("", AppResources.CouncilRequired, "OK");
                return;
            }

            // The flag is set before the awaited push, so a second tap made during the push is
            // ignored.
            if (!ModalDisplayed)
            {
                ModalDisplayed = true;
                var page = new PayParkingSelectAreaPage(((Council) councilPicker.SelectedItem).id, currentPosition,
                    true);
                await Navigation.PushModalAsync(page);
            }
        }

        /// <summary>
        /// Purposes are the rates of an area, so an area must be set first.
        /// </summary>
        public void OnSelectPurpose(object sender, EventArgs e)
        {
            if (areaId == 0)
            {
                DisplayAlert("", AppResources.LocationRequired, "OK");
                return;
            }

            Device.BeginInvokeOnMainThread(() => { purposePicker.Focus(); });
        }

        /// <summary>
        /// Opening the vehicle type picker requires a purpose. The same one-step-back check is used
        /// by OnSelectDuration.
        /// </summary>
        public void OnSelectVehicle(object sender, EventArgs e)
        {
            if (purposePicker.SelectedIndex == -1)
            {
                DisplayAlert("", AppResources.PleaseEnter + " " + AppResources.Purpose, "OK");
                return;
            }

            Device.BeginInvokeOnMainThread(() => { vehiclePicker.Focus(); });
        }

        public void OnSelectDuration(object sender, EventArgs e)
        {
            if (vehiclePicker.SelectedItem == null)
            {
                DisplayAlert("", AppResources.VehicleRequired, "OK");
                return;
            }

            Device.BeginInvokeOnMainThread(() => { durationPicker.Focus(); });
        }

        /// <summary>
        /// Start date is the last field, so every required field is checked here rather than only
        /// the one above it.
        /// </summary>
        public void OnSelectStartDate(object sender, EventArgs e)
        {
            if (IsRequiredFieldSelected())
            {
                Device.BeginInvokeOnMainThread(() => { startDatePicker.Focus(); });
            }
        }

        /// <summary>
        /// The check returns false after showing an alert for the first missing field, so Confirm
        /// only runs on a complete form.
        /// </summary>
        public void OnConfirm(object sender, EventArgs e)
        {
            if (IsRequiredFieldSelected())
            {
                Confirm();
            }
        }

        /// <summary>
        /// Runs the setup once: fills the labels and the fixed picker lists, starts the duration
        /// request, and preloads the form in extend mode or starts location detection in add mode.
        /// It attaches the change handlers last.
        /// </summary>
        public void initData()
        {
            // ItemsSource is only null before the first run, so this stops a second call from
            // attaching every handler twice.
            if (statePicker.ItemsSource != null) return;

            operatorLabel.Text = AppResources.Operator + ":";
            selectedOperatorLabel.Text = AppResources.Operator + " " + AppResources.Required;
            purposeDescription.Text = AppResources.Purpose + ":";
            vehicleTypeDescription.Text = AppResources.VehicleType + ":";
            durationDescription.Text = AppResources.ReserveDuration + ":";
            startDescription.Text = AppResources.StartDate + ":";
            bayText.Placeholder = AppResources.PleaseEnter + " " + AppResources.BayNumber;
            purposeLabel.Text = AppResources.PleaseSelect + " " + AppResources.Purpose;
            vehicleNoLabel.Text = AppResources.PleaseSelect + " " + AppResources.VehicleType;
            startDateLabel.Text = AppResources.PleaseSelect + " " + AppResources.StartDate;
            endDateLabel.Text = AppResources.EndTime + ": --:--";

            isAdd = reserveBay.id == 0;

            statePicker.ItemsSource = Helper.states;
            councilPicker.ItemsSource = councilList;
            // Parking type key 0 lists councils and key 1 lists operators; initCouncil and the
            // extend branch rely on these two keys and this order.
            var list = new List<MyKeyValue>();
            list.Add(new MyKeyValue(0, "E-Permit " + AppResources.Onstreet));
            list.Add(new MyKeyValue(1, "E-Permit " + AppResources.Gated));
            parkingTypePicker.ItemsSource = list;
            parkingTypePicker.SelectedItem = list[0];
            parkingTypeLabel.Text = AppResources.ParkingType + ":";
            selectedParkingTypeLabel.Text = list[0].Value;
            // This local list holds the two vehicle type choices; the field of the same name holds
            // the specific vehicles.
            var vehicleList = new List<Vehicle>();
            vehicleList.Add(new Vehicle {vehicleNo = "Any", description = AppResources.Any});
            vehicleList.Add(new Vehicle {vehicleNo = "Specific", description = AppResources.Specific});
            vehiclePicker.ItemsSource = vehicleList;

            // initDuration is async and is not awaited, so the duration list arrives later while
            // setup continues.
            initDuration();

            // An anonymous object exposes IsAdd for XAML bindings, so parts of the layout can
            // depend on the mode.
            BindingContext = new
            {
                IsAdd = isAdd
            };

            if (isAdd)
            {
                initLocation();
            }
            else
            {
                // In extend mode the council is looked up by its code. A code that is an
                // operator's marks a gated bay, so the gated type lists operators.
                var selectedCouncil = Helper.councils.Find(c => c.code == reserveBay.council);
                if (selectedCouncil == null)
                {
                    selectedCouncil = Helper.operators.Find(c => c.code == reserveBay.council);
                    parkingTypePicker.SelectedItem = list[1];
                    selectedParkingTypeLabel.Text = list[1].Value;
                }
                // The state comes from the council's fk_state, so the state picker matches the
                // bay's council.
                var selectedState = Helper.states.Find(s => s.Key == selectedCouncil.fk_state);
                statePicker.SelectedItem = selectedState;
                initCouncil();
                // The council is selected after initCouncil has loaded the list that contains it.
                // showSelectedCouncil then clears the area, which is why SetLocation must come
                // after it.
                councilPicker.SelectedItem = selectedCouncil;
                showSelectedCouncil();
                // In extend mode the bay's own area is kept, so the "areaId == 0" guards pass
                // without the area picker being used and the area's purposes are listed.
                SetLocation(reserveBay.fk_area, reserveBay.area);
                bayText.Text = reserveBay.bayNo;
                // The stored vehicle type ("Any" or "Specific") selects its item of ItemsSource.
                vehiclePicker.SelectedItem = vehicleList.Find(v => v.vehicleNo == reserveBay.vehicle);
                SetVehicle();
                // An extension starts the day after the current end; for example an end date of
                // the 10th gives a start of the 11th.
                var startDate = reserveBay.endDate.AddDays(1);
                startDatePicker.Date = startDate;
            }

            // Every selection above runs before these handlers exist, so preloading does not start
            // their refresh or the specific-vehicle page. On iOS, refreshing runs when the picker
            // closes (Unfocused); on the other platforms it runs on every change of selection.
            if (Device.OS == TargetPlatform.iOS)
            {
                statePicker.Unfocused += (object sender, FocusEventArgs e) => { initCouncil(); };
                parkingTypePicker.Unfocused += (object sender, FocusEventArgs e) => { showSelectedParkingType(); };
                councilPicker.Unfocused += (object sender, FocusEventArgs e) => { showSelectedCouncil(); };
                purposePicker.Unfocused += (object sender, FocusEventArgs e) => { SetPurpose(); };
                vehiclePicker.Unfocused += (object sender, FocusEventArgs e) => { SetVehicle(); };
                durationPicker.Unfocused += (object sender, FocusEventArgs e) => { SetDuration(); };
                startDatePicker.Unfocused += (object sender, FocusEventArgs e) => { calculateEndDate(startDatePicker.Date); };
            }
            else
            {
                statePicker.SelectedIndexChanged += (object sender, EventArgs e) => { initCouncil(); };
                parkingTypePicker.SelectedIndexChanged += (object sender, EventArgs e) => { showSelectedParkingType(); };
                councilPicker.SelectedIndexChanged += (object sender, EventArgs e) => { showSelectedCouncil(); };
                purposePicker.SelectedIndexChanged += (object sender, EventArgs e) => { SetPurpose(); };
                vehiclePicker.SelectedIndexChanged += (object sender, EventArgs e) => { SetVehicle(); };
                durationPicker.SelectedIndexChanged += (object sender, EventArgs e) => { SetDuration(); };
                startDatePicker.DateSelected += (object sender, DateChangedEventArgs e) => { calculateEndDate(startDatePicker.Date); };
            }
        }

        /// <summary>
        /// Reloads the council picker for the chosen state and parking type. It also resets the
        /// council label and clears the area, so any earlier council or area no longer applies.
        /// </summary>
        private void initCouncil()
        {
            if (statePicker.SelectedIndex > -1)
            {
                var selectedState = (MyKeyValue) statePicker.SelectedItem;
                selectedOperatorLabel.TextColor = Color.Gray;
                selectedOperatorLabel.FontAttributes = FontAttributes.None;
                selectedOperatorLabel.Text = AppResources.CouncilRequired;
                List<Council> selectedCouncils;
                // Key 0 is the on-street type, which lists councils; any other key lists operators
                // from Helper.operators.
                if (((MyKeyValue) parkingTypePicker.SelectedItem).Key == 0)
                {
                    selectedCouncils = Helper.councils.FindAll(c => c.fk_state == selectedState.Key);
                }
                else
                {
                    selectedCouncils = Helper.operators.FindAll(c => c.fk_state == selectedState.Key);
                }

                // The old items are cleared before the new source is set, so the picker shows no
                // choice and the council label asks for one.
                councilPicker.Items.Clear();
                councilPicker.ItemsSource = selectedCouncils;

                stateLabel.TextColor = Color.Black;
                stateLabel.FontAttributes = FontAttributes.Bold;
                stateLabel.Text = selectedState.Value;

                // A new state or parking type invalidates the area, so areaId goes back to 0.
                resetLocation();
            }
        }

        /// <summary>
        /// Finds the phone position in add mode and asks the API which area it lies in. On success
        /// it fills state, council and area in that order. On failure it shows the server message,
        /// or the local message when the text mentions "detect".
        /// </summary>
        private async void initLocation()
        {
            UserDialogs.Instance.ShowLoading(AppResources.DetectingLocation);
            try
            {
                // If permission is missing it is requested once; the flow carries on either way
                // and the enabled check below decides.
                if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location) !=
                    PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                    {
                        await DisplayAlert(AppResources.GPSNotEnabled, AppResources.PleaseEnableGPS, "OK");
                    }

                    await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
                }

                // Without location services the page cannot prefill the form, so it shows an alert
                // and closes.
                if (!CrossGeolocator.Current.IsGeolocationEnabled)
                {
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert(AppResources.GPSNotEnabled, AppResources.PleaseEnableGPS, "OK");
                    await Navigation.PopAsync();
                    return;
                }

                // A position already held by ePermitPage is reused; only without one is the GPS
                // asked, with desired accuracy 120 and a 14-second timeout.
                if (ePermitPage.phoneLocation != null)
                {
                    currentPosition = ePermitPage.phoneLocation;
                }
                else
                {
                    var locator = CrossGeolocator.Current;
                    locator.DesiredAccuracy = 120;
                    currentPosition = await locator.GetPositionAsync(TimeSpan.FromSeconds(14));
                }

                var url = Config.UrlForAPI
                    .AppendPathSegment("detectArea")
                    .SetQueryParams(new
                    {
                        lat = currentPosition.Latitude,
                        lng = currentPosition.Longitude,
                        accessCode = Config.AccessCode,
                        country = Helper.GetCountryCode()
                    });

                var result = await url.GetStringAsync();
                var data = JsonConvert.DeserializeObject<JObject>(result);
                UserDialogs.Instance.HideLoading();
                // Adding "" turns a JToken into its string, and a missing token into "", so the
                // status must equal "1" exactly.
                if (data["status"] + "" == "1")
                {
                    // A missing field becomes "", and Convert.ToInt32 then throws, which lands in
                    // the general catch and shows the error text.
                    var detectedAreaId = Convert.ToInt32(data["data"]["fk_area"] + "");
                    var detectedAreaName = data["data"]["areaname"] + "";
                    var detectedCouncilId = Convert.ToInt32(data["data"]["fk_council"] + "");
                    var detectedStateId = Convert.ToInt32(data["data"]["fk_state"] + "");
                    var state = Helper.states.Find(s => s.Key == detectedStateId);
                    statePicker.SelectedItem = state;
                    initCouncil();
                    // The detected council is only looked up among councils, which matches the
                    // on-street type that initData selects by default.
                    var council = Helper.councils.Find(c => c.id == detectedCouncilId);
                    councilPicker.SelectedItem = council;
                    showSelectedCouncil();
                    // Called last, because showSelectedCouncil above resets the area.
                    SetLocation(detectedAreaId, detectedAreaName);
                }
                else
                {
                    var msg = data["msg"] + "";
                    if (msg.ToLower().Contains("detect"))
                    {
                        msg = AppResources.CannotDetectArea;
                    }

                    await DisplayAlert("", msg, "OK");
                }
            }
            catch (TaskCanceledException)
            {
                // A cancelled task, such as the position request ending at its timeout, only hides
                // the loading dialog and leaves the form for manual entry.
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Loads the rates (purposes) of the current area into the purpose picker and resets the
        /// purpose label. In extend mode it preselects the stored rate. It runs unawaited from
        /// SetLocation, so the list may arrive after the user has moved on.
        /// </summary>
        private async void initPurpose()
        {
            UserDialogs.Instance.ShowLoading();
            var url = Config.UrlForAPI
                .AppendPathSegment("getCouncilrates")
                .SetQueryParams(new
                {
                    fk_area = areaId,
                    type = 1,
                    country = Helper.GetCountryCode()
                });
            try
            {
                var result = await url.GetStringAsync();
                var data = JsonConvert.DeserializeObject<JObject>(result);
                if (data["status"] + "" == "1")
                {
                    purposeLabel.TextColor = Color.Gray;
                    purposeLabel.FontAttributes = FontAttributes.None;
                    purposeLabel.Text = AppResources.PleaseSelect + " " + AppResources.Purpose;
                    // Clearing before replacing ItemsSource drops any purpose chosen for a
                    // previous area.
                    purposePicker.Items.Clear();
                    var list = JsonConvert.DeserializeObject<List<CouncilRate>>(data["data"] + "");
                    purposePicker.ItemsSource = list;
                    if (!isAdd)
                    {
                        // Same pattern as the vehicle: the rate of the stored reservation.
                        purposePicker.SelectedItem = list.Find(r => r.id == reserveBay.fk_councilrates);
                        SetPurpose();
                    }
                }
                else
                {
                    await DisplayAlert("",
                        AppResources.CannotGetPermitRate + " " + locationLabel.Text,
                        "OK");
                }
            }
            catch (Exception e)
            {
                var msg = e.Message;
                if (e.GetType() == typeof(JsonReaderException))
                {
                    msg = AppResources.PleaseRetryAgain;
                }

                // Non-JSON replies show the localized retry text instead of the parser's message;
                // other errors show their own text.
                await DisplayAlert(AppResources.Error, msg, "OK");
            }
            finally
            {
                // The finally block hides the loading dialog on success, server error and
                // exception alike.
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Gets the longest reservation period allowed, in months, and builds one duration entry
        /// per whole month. In English the label gets an "s" above one; for example a limit of 3
        /// gives 1, 2 and 3 with that word.
        /// </summary>
        private async void initDuration()
        {
            UserDialogs.Instance.ShowLoading();
            var url = Config.UrlForAPI
                .AppendPathSegment("getDurationMax")
                .SetQueryParams(new
                {
                    country = Helper.GetCountryCode()
                });
            try
            {
                var result = await url.GetStringAsync();
                var data = JsonConvert.DeserializeObject<JObject>(result);
                UserDialogs.Instance.HideLoading();
                if (data["status"] + "" == "1")
                {
                    // The limit is parsed as decimal and compared with the int counter, so a limit
                    // of 2.5 gives entries 1 and 2, and a limit below 1 gives an empty list.
                    var durationLimit = Convert.ToDecimal(data["limit"] + "");
                    var list = new List<Duration>();
                    for (var i = 1; i <= durationLimit; i++)
                    {
                        var durationType = AppResources.Month;
                        if (i < 1)
                        {
                            durationType = AppResources.Week;
                            if (i > 0.25 && Config.Language == "en")
                            {
                                durationType = AppResources.Week + "s";
                            }
                        }

                        if (i > 1 && Config.Language == "en")
                        {
                            durationType = AppResources.Month + "s";
                        }

                        list.Add(new Duration(i, i + " " + durationType));
                    }

                    durationPicker.ItemsSource = list;
                }
                else
                {
                    // A non-success status is thrown so the catch below shows the server's message
                    // through the same alert path.
                    throw new Exception(data["msg"] + "");
                }
            }
            catch (Exception e)
            {
                UserDialogs.Instance.HideLoading();
                var msg = e.Message;
                if (e.GetType() == typeof(JsonReaderException))
                {
                    msg = AppResources.PleaseRetryAgain;
                }

                await DisplayAlert(AppResources.Error, msg, "OK");
            }
        }

        /// <summary>
        /// Changing the parking type switches the council source between councils and operators, so
        /// initCouncil is rerun and clears the council and area.
        /// </summary>
        private void showSelectedParkingType()
        {
            if (parkingTypePicker.SelectedIndex > -1 || parkingTypePicker.SelectedItem != null)
            {
                var selectedParkingType = (MyKeyValue) parkingTypePicker.SelectedItem;
                selectedParkingTypeLabel.Text = selectedParkingType.Value;
                initCouncil();
            }
        }

        /// <summary>
        /// Shows the chosen council's short name in bold. It clears the area, since areas belong to
        /// a council.
        /// </summary>
        private void showSelectedCouncil()
        {
            if (councilPicker.SelectedIndex > -1 || councilPicker.SelectedItem != null)
            {
                var selectedCouncil = (Council) councilPicker.SelectedItem;
                selectedOperatorLabel.TextColor = Color.Black;
                selectedOperatorLabel.FontAttributes = FontAttributes.Bold;
                selectedOperatorLabel.Text = selectedCouncil.shortName;
                resetLocation();
            }
        }

        /// <summary>
        /// Public so a caller can hand over the area picked elsewhere. It stores the id, shows the
        /// name, starts loading that area's purposes, and clears ModalDisplayed so the area page
        /// can be opened again.
        /// </summary>
        public void SetLocation(int areaId, string area)
        {
            this.areaId = areaId;
            locationLabel.FontAttributes = FontAttributes.Bold;
            locationLabel.TextColor = Color.Black;
            locationLabel.Text = area;
            initPurpose();
            ModalDisplayed = false;
        }

        /// <summary>
        /// Sets the "no area" state: areaId 0 makes the area-dependent checks fail, and the label
        /// shows the required prompt in grey.
        /// </summary>
        private void resetLocation()
        {
            areaId = 0;
            locationLabel.FontAttributes = FontAttributes.None;
            locationLabel.TextColor = Color.Gray;
            locationLabel.Text = AppResources.LocationRequired;
        }

        private void SetPurpose()
        {
            if (purposePicker.SelectedItem != null)
            {
                purposeLabel.TextColor = Color.Black;
                purposeLabel.FontAttributes = FontAttributes.Bold;
                var selectedPurpose = (CouncilRate) purposePicker.SelectedItem;
                purposeLabel.Text = selectedPurpose.name;
            }
        }

        /// <summary>
        /// Shows the chosen vehicle type. For "Specific" in add mode it also opens the vehicle
        /// selection page for the bay's member. An extension never opens it, so the preload in
        /// initData does not show that page.
        /// </summary>
        private void SetVehicle()
        {
            if (vehiclePicker.SelectedItem != null)
            {
                vehicleNoLabel.FontAttributes = FontAttributes.Bold;
                vehicleNoLabel.TextColor = Color.Black;
                var selectedVehicle = (Vehicle) vehiclePicker.SelectedItem;
                vehicleNoLabel.Text = selectedVehicle.description;
                // The choice is matched by its localized description, which initData set to
                // AppResources.Specific.
                if (selectedVehicle.description == AppResources.Specific && isAdd)
                {
                    var page = new ReserveBaySelectVehiclePage(reserveBay.member);
                    Navigation.PushModalAsync(page);
                }
            }
        }

        /// <summary>
        /// Shows the chosen duration and recomputes the end date from the current start date, so
        /// the two stay in step.
        /// </summary>
        private void SetDuration()
        {
            if (durationPicker.SelectedItem != null)
            {
                durationLabel.TextColor = Color.Black;
                durationLabel.FontAttributes = FontAttributes.Bold;
                durationLabel.Text = ((Duration) durationPicker.SelectedItem).Value;
                calculateEndDate(startDatePicker.Date);
            }
        }

        /// <summary>
        /// Checks the fields in form order and alerts on the first one missing. The alerts are not
        /// awaited, so the false result returns at once.
        /// </summary>
        private bool IsRequiredFieldSelected()
        {
            if (statePicker.SelectedItem == null)
            {
                DisplayAlert("", AppResources.StateRequired, "OK");
                return false;
            }

            if (councilPicker.SelectedItem == null)
            {
                DisplayAlert("", AppResources.CouncilRequired, "OK");
                return false;
            }

            if (areaId == 0)
            {
                DisplayAlert("", AppResources.LocationRequired, "OK");
                return false;
            }

            if (string.IsNullOrEmpty(bayText.Text))
            {
                DisplayAlert("", AppResources.PleaseEnter + " " + AppResources.BayNumber, "OK");
                return false;
            }

            // Purpose is only required for a new request.
            if (isAdd && purposePicker.SelectedIndex == -1)
            {
                DisplayAlert("", AppResources.PleaseSelect + " " + AppResources.Purpose, "OK");
                return false;
            }

            if (vehiclePicker.SelectedItem == null)
            {
                DisplayAlert("", AppResources.PleaseSelect + " " + AppResources.Vehicle, "OK");
                return false;
            }

            if (durationPicker.SelectedItem == null)
            {
                DisplayAlert("", AppResources.DurationRequired, "OK");
                return false;
            }

            var selectedVehicle = (Vehicle) vehiclePicker.SelectedItem;
            // For a new request, "Specific" counts as done only after at least one vehicle has come
            // back through setSpecificVehicle; an extension keeps the bay's vehicles.
            if (selectedVehicle.description == AppResources.Specific && vehicleList.Count == 0 && isAdd)
            {
                DisplayAlert("", AppResources.VehicleRequired, "OK");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks the API for the reservation dates of the chosen council, start date and duration.
        /// It shows the start and end that come back and keeps the end in the endDate field.
        /// </summary>
        private async void calculateEndDate(DateTime startDate)
        {
            try
            {
                startDateLabel.TextColor = Color.Black;
                startDateLabel.FontAttributes = FontAttributes.Bold;
                startDateLabel.Text = startDate.ToString(Config.DATE_FORMAT_NO_TIME);
                // endDate first takes the chosen start, so it already has a value if the request
                // below fails.
                endDate = startDate;
                UserDialogs.Instance.ShowLoading();
                var url = Config.UrlForAPI
                    .AppendPathSegment("getDates")
                    .SetQueryParams(new
                    {
                        fk_council = ((Council) councilPicker.SelectedItem).id,
                        startDate = startDate.ToString(Config.API_DATE_FORMAT),
                        duration = ((Duration) durationPicker.SelectedItem).Key,
                        country = Helper.GetCountryCode()
                    });
                var result = await url.GetStringAsync();
                var data = JsonConvert.DeserializeObject<JObject>(result);
                // The server's start date replaces the chosen one, so the start shown and later
                // submitted may differ from the date picked.
                startDate = DateTime.Parse(data["startDate"] + "");
                endDate = DateTime.Parse(data["endDate"] + "");
                // On the non-iOS platforms, a changed date raises DateSelected, which runs this
                // method again with the server's start date.
                startDatePicker.Date = startDate;
                startDateLabel.Text = startDate.ToString(Config.DATE_FORMAT_NO_TIME);
                endDateLabel.Text = AppResources.EndDate + ": " + endDate.ToString(Config.DATE_FORMAT_NO_TIME);
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception e)
            {
                var msg = e.Message;
                if (e.GetType() == typeof(JsonReaderException))
                {
                    msg = AppResources.PleaseRetryAgain;
                }

                UserDialogs.Instance.HideLoading();
                await DisplayAlert("Error", msg, "OK");
            }
        }

        /// <summary>
        /// Replaces the specific vehicles with the given list and shows their numbers joined by
        /// commas.
        /// </summary>
        public void setSpecificVehicle(List<Vehicle> selectedVehicles)
        {
            vehicleNoLabel.FontAttributes = FontAttributes.Bold;
            vehicleNoLabel.TextColor = Color.Black;
            vehicleList.Clear();
            vehicleNoLabel.Text = "";
            foreach (var v in selectedVehicles)
            {
                vehicleList.Add(v);
                vehicleNoLabel.Text += v.vehicleNo + ", ";
            }

            // The trailing ", " of the last entry is trimmed; for example ABC1 and XYZ2 give
            // "ABC1, XYZ2", and an empty list gives "".
            vehicleNoLabel.Text = vehicleNoLabel.Text.TrimEnd(',', ' ');
        }

        /// <summary>
        /// Copies the form into the ReserveBay, then shows a popup with the summary. The copied
        /// values are what Submit later sends.
        /// </summary>
        private async void Confirm()
        {
            try
            {
                reserveBay.council = ((Council) councilPicker.SelectedItem).code;
                reserveBay.fk_council = ((Council) councilPicker.SelectedItem).id;
                reserveBay.area = locationLabel.Text;
                reserveBay.fk_area = areaId;
                reserveBay.bayNo = bayText.Text.Trim();
                reserveBay.fk_councilrates = ((CouncilRate) purposePicker.SelectedItem).id;
                reserveBay.purpose = ((CouncilRate) purposePicker.SelectedItem).name_en;
                reserveBay.vehicle = ((Vehicle) vehiclePicker.SelectedItem).vehicleNo;
                // Stored as a JSON array of vehicle member ids, for example [12,34]; with no
                // specific vehicles it is [].
                reserveBay.fk_vehiclemember = JsonConvert.SerializeObject(vehicleList.Select(v => v.vehiclememberID));
                reserveBay.lastSelectedDuration = ((Duration) durationPicker.SelectedItem).Key;
                // The receipt shows the confirmed period. Only a new request sends its dates; an
                // extension sends the reservation's current end date, which the server extends by
                // the chosen period.
                if (isAdd)
                {
                    reserveBay.startDate = startDatePicker.Date;
                    reserveBay.endDate = endDate;
                }
                reserveBay.startDateFormatted = startDatePicker.Date.ToString(Config.DATE_FORMAT_NO_TIME);
                reserveBay.endDateFormatted = endDate.ToString(Config.DATE_FORMAT_NO_TIME);

                // The keys are localized labels with any ":" removed. The popup is pushed as
                // animated.
                await PopupNavigation.PushAsync(new PopupConfirmPage(new Dictionary<string, string>()
                {
                    {
                        AppResources.StateLabel.Replace(":", ""), ((MyKeyValue) statePicker.SelectedItem).Value
                    },
                    {
                        AppResources.CouncilLabel.Replace(":", ""), reserveBay.council
                    },
                    {
                        AppResources.LocationLabel.Replace(":", ""), reserveBay.area
                    },
                    {
                        AppResources.BayNumber, reserveBay.bayNo
                    },
                    {
                        AppResources.Purpose, ((CouncilRate) purposePicker.SelectedItem).name
                    },
                    {
                        AppResources.VehicleType, vehicleNoLabel.Text
                    },
                    {
                        AppResources.ReserveDuration.Replace(":", ""),
                        ((Duration) durationPicker.SelectedItem).Value
                    },
                    {
                        AppResources.StartDate, startDatePicker.Date.ToString(Config.DATE_FORMAT_NO_TIME)
                    },
                    {
                        AppResources.EndDate, endDate.ToString(Config.DATE_FORMAT_NO_TIME)
                    }
                }), true);
            }
            catch (Exception e)
            {
                await DisplayAlert(AppResources.Error, e.Message, "OK");
            }
        }

        /// <summary>
        /// Sends the ReserveBay filled by Confirm: applyReserveBay for a new request,
        /// extendReserveBay for an extension. On status "1" it opens the receipt; otherwise it
        /// shows the server's message.
        /// </summary>
        public async void Submit()
        {
            UserDialogs.Instance.ShowLoading();
            try
            {
                Url url;
                if (isAdd)
                {
                    dynamic obj = new JObject();
                    obj.name = reserveBay.Name;
                    obj.mobileNo = reserveBay.Mobile;
                    obj.bay = reserveBay.bayNo;
                    obj.purpose = reserveBay.purpose;
                    // An empty registration number marks a personal applicant; otherwise the
                    // company fields are sent.
                    if (string.IsNullOrEmpty(reserveBay.RegNo))
                    {
                        obj.email = reserveBay.Email;
                        obj.nric = reserveBay.NRIC;
                        obj.address = reserveBay.Address;
                    }
                    else
                    {
                        obj.registrationNo = reserveBay.RegNo;
                        obj.address1 = reserveBay.CompanyAddress1;
                        obj.address2 = reserveBay.CompanyAddress2;
                        obj.city = reserveBay.CompanyCity;
                        obj.postcode = reserveBay.CompanyPostcode;
                        obj.state = reserveBay.CompanyState;
                        obj.officephone = reserveBay.CompanyPhone;
                        obj.officefax = reserveBay.CompanyFax;
                        obj.contactperson = reserveBay.CompanyContactPerson;
                        // For a company, this replaces the mobile number set above with the
                        // company mobile.
                        obj.mobileNo = reserveBay.CompanyMobile;
                    }

                    url = Config.UrlForAPI
                        .AppendPathSegment("applyReserveBay")
                        .SetQueryParams(new
                        {
                            fk_member = reserveBay.member.fk_member,
                            fk_council = reserveBay.fk_council,
                            fk_councilrates = reserveBay.fk_councilrates,
                            fk_area = reserveBay.fk_area,
                            period = reserveBay.lastSelectedDuration,
                            startDate = reserveBay.startDate.ToString(Config.API_DATE_FORMAT),
                            vehicle = reserveBay.vehicle,
                            fk_vehiclemember = reserveBay.fk_vehiclemember,
                            transactionInfo = JsonConvert.SerializeObject(obj),
                            token = Config.AccessToken,
                            country = Helper.GetCountryCode()
                        });
                }
                else
                {
                    // An extension sends only the reservation id, its current end date, the period
                    // and the vehicle choice; the area and rate stay as they are.
                    url = Config.UrlForAPI
                        .AppendPathSegment("extendReserveBay")
                        .SetQueryParams(new
                        {
                            id = reserveBay.id,
                            endDate = reserveBay.endDate.ToString(Config.API_DATE_FORMAT),
                            period = reserveBay.lastSelectedDuration,
                            vehicle = reserveBay.vehicle,
                            fk_vehiclemember = reserveBay.fk_vehiclemember,
                            token = Config.AccessToken,
                            country = Helper.GetCountryCode()
                        });
                }

                var result = await url.GetStringAsync();
                var data = JsonConvert.DeserializeObject<JObject>(result);
                UserDialogs.Instance.HideLoading();
                // The same "1" status check as the other calls; data["data"] carries the receipt
                // fields.
                if (data["status"] + "" == "1")
                {
                    ShowReceipt(data["data"]);
                }
                else
                {
                    await DisplayAlert("", data["msg"] + "", "OK");
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                var msg = ex.Message;
                if (ex.GetType() == typeof(JsonReaderException))
                {
                    msg = AppResources.PleaseRetryAgain;
                }

                await DisplayAlert(AppResources.Error, msg, "OK");
            }
        }

        /// <summary>
        /// Builds the receipt fields from the server reply and the form, then opens the receipt
        /// page once its print content is ready.
        /// </summary>
        private async void ShowReceipt(JToken data)
        {
            // The same registration number test as Submit decides between commercial and personal.
            var agency = AppResources.Commercial;
            if (string.IsNullOrEmpty(reserveBay.RegNo))
            {
                agency = AppResources.Personal;
            }

            var receiptDetails = new Dictionary<string, string>()
            {
                {
                    AppResources.ReceiptNo, data["receiptNo"] + ""
                },
                {
                    AppResources.Date, data["date"] + ""
                },
                {
                    AppResources.AgentCode, Config.AgentCode
                },
                {
                    AppResources.Description, data["description"] + ""
                },
                {
                    AppResources.Type, agency
                },
                {
                    AppResources.StateLabel.Replace(":", ""),((MyKeyValue) statePicker.SelectedItem).Value
                },
                {
                    AppResources.CouncilLabel.Replace(":", ""), reserveBay.council
                },
                {
                    AppResources.LocationLabel.Replace(":", ""), reserveBay.area
                },
                {
                    AppResources.BayNumber, reserveBay.bayNo
                },
                {
                    AppResources.Purpose, ((CouncilRate) purposePicker.SelectedItem).name_en
                },
                {
                    AppResources.VehicleType, vehicleNoLabel.Text
                },
                {
                    AppResources.ReserveDuration, ((Duration) durationPicker.SelectedItem).Value
                },
                {
                    AppResources.StartDate, reserveBay.startDateFormatted
                },
                {
                    AppResources.EndDate, reserveBay.endDateFormatted
                }
            };
            // The transaction type is passed by name to the ReceiptPage constructor and as a
            // number to setPrintContent.
            Config.TransactionType type = Config.TransactionType.ExtendReserveBay;
            if (isAdd)
                type = Config.TransactionType.AddReserveBay;
            var receiptPage = new ReceiptPage(receiptDetails, type.ToString(), data["permitID"] + "", false, "");
            var extraInfo = new Dictionary<string, string>();

            // The customer code is the member's email, or the mobile number when the email is
            // empty.
            extraInfo.Add("customerCode",
                String.IsNullOrEmpty(reserveBay.member.email)
                    ? reserveBay.member.mobileNo
                    : reserveBay.member.email);
            // Print content is set before the page is pushed, so the page has it when it first
            // shows.
            await receiptPage.setPrintContent((int) type, receiptDetails, extraInfo);
            await Navigation.PushAsync(receiptPage);
        }
    }
}
