/*
 * Collects the details of one e-permit (state, council or operator, parking area, vehicle,
 * duration and start date) and writes them into a Permit that belongs to the page that opened it.
 * initData runs once, on the first appearance. It fills the pickers, then either detects the area
 * from the phone's position for a new permit or restores the saved choices for a permit that
 * already has a code, and only then wires the picker events. Selections cascade: state and parking
 * type rebuild the council list, and a council change clears the area. A change of duration or
 * start date runs the getDates, getCouncilrates and getCreditCost requests to fill in the end date
 * and the credit cost. Confirm checks the required fields in order, copies everything into the
 * permit and hands it to the add page or the extend page before popping.
 */
using Acr.UserDialogs;
using FreshEssentials;
using Plugin.Geolocator;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using ParkByAgent.Translation;
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;

namespace ParkByAgent
{
    public partial class ePermitDetailsPage : ContentPage
    {
        /// <summary>
        /// Vehicles offered in the vehicle picker; SetVehicle and Submit read the selected one.
        /// </summary>
        List<Vehicle> vehicleList;
        /// <summary>
        /// Set as the council picker's source in initData, but initCouncil replaces that source
        /// with a new filtered list whenever a state is chosen.
        /// </summary>
        ObservableCollection<Council> councilList = new ObservableCollection<Council>();
        /// <summary>
        /// The permit being edited in place; Submit writes every chosen value into it and passes it
        /// back to the origin page.
        /// </summary>
        Permit permit;
        /// <summary>
        /// Position sent to detectArea and passed on to the area selection page; only initLocation
        /// assigns it, so it stays unassigned for permits that already have a code.
        /// </summary>
        Plugin.Geolocator.Abstractions.Position currentPosition;
        /// <summary>
        /// Id of the chosen parking area, where 0 means none; OnSelectVehicle and
        /// IsRequiredFieldSelected test for 0, SetLocation sets it and resetLocation clears it.
        /// </summary>
        int areaId;
        /// <summary>
        /// The runtime type of this page decides the extend or add behaviour in initData and in
        /// Submit.
        /// </summary>
        Page originPage;
        /// <summary>
        /// End date returned by getDates; it stays DateTime.MinValue until a calculation runs, and
        /// Submit copies it only once it has changed.
        /// </summary>
        DateTime endDate;
        /// <summary>
        /// Stops OnSelectLocation from pushing the area page twice; it is set before the push and
        /// cleared only by SetLocation.
        /// </summary>
        public bool ModalDisplayed;

        public ePermitDetailsPage(List<Vehicle> vehicleList, Permit permit, Page originPage)
        {
            InitializeComponent();
            // Hides a loading indicator that may still be showing when the page is built.
            UserDialogs.Instance.HideLoading();
            this.vehicleList = vehicleList;
            this.permit = permit;
            this.originPage = originPage;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // OnAppearing fires again when a modal such as the area page closes; the early return
            // in initData keeps the current selections.
            initData();

        }

        public void OnSelectState(object sender, EventArgs e)
        {
            // Unfocus and then refocus on the main thread, so tapping the row reopens the picker
            // even if it still holds focus.
            statePicker.Unfocus();
            Device.BeginInvokeOnMainThread(() =>
            {
                statePicker.Focus();
            });
        }

        public void OnSelectParkingType(object sender, EventArgs e)
        {
            parkingTypePicker.Unfocus();
            Device.BeginInvokeOnMainThread(() =>
            {
                parkingTypePicker.Focus();
            });
        }

        public void OnSelectCouncil(object sender, EventArgs e)
        {
            // The council list is filtered by state in initCouncil, so a state must be chosen
            // first.
            if (statePicker.SelectedIndex == -1)
            {
                DisplayAlert("", AppResources.StateRequired, "OK");
                return;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                councilPicker.Focus();
            });
        }

        public async void OnSelectLocation(object sender, EventArgs e)
        {
            if (councilPicker.SelectedIndex == -1)
            {
                await DisplayAlert("", AppResources.CouncilRequired, "OK");
                return;
            }
            // A second tap before SetLocation runs does nothing, because the flag stays true until
            // SetLocation clears it.
            if (!ModalDisplayed)
            {
                ModalDisplayed = true;
                PayParkingSelectAreaPage page = new PayParkingSelectAreaPage(((Council)councilPicker.SelectedItem).id, currentPosition, true);
                await Navigation.PushModalAsync(page);
            }
        }

        public void OnSelectVehicle(object sender, EventArgs e)
        {
            // Choosing a vehicle is blocked until an area has been set.
            if (areaId == 0)
            {
                DisplayAlert("", AppResources.LocationRequired, "OK");
                return;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                vehiclePicker.Focus();
            });
        }

        public void OnSelectDuration(object sender, EventArgs e)
        {
            if (vehiclePicker.SelectedIndex == -1)
            {
                DisplayAlert("", AppResources.VehicleRequired, "OK");
                return;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                durationPicker.Focus();
            });
        }

        public void OnSelectStartDate(object sender, EventArgs e)
        {
            // The start date opens only once every required field passes, including a non-zero
            // credit cost.
            if (IsRequiredFieldSelected())
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    startDatePicker.Focus();
                });
            }
        }

        public void OnConfirm(object sender, EventArgs e)
        {
            if (IsRequiredFieldSelected())
            {
                Submit();
            }
        }

        public void initData()
        {
            // A non-null state source means the page has already been initialised, so returning
            // visits keep their state.
            if (statePicker.ItemsSource != null)
                return;
            startDescription.Text = $"{AppResources.StartDate}:";
            operatorLabel.Text = $"{AppResources.Operator}:";
            selectedOperatorLabel.Text = $"{AppResources.Operator} {AppResources.Required}";
            statePicker.ItemsSource = Helper.states;
            councilPicker.ItemsSource = councilList;
            vehiclePicker.ItemsSource = vehicleList;
            // Key 0 is on-street and key 1 is gated; initCouncil reads the key to choose councils
            // or operators, and on-street is the default.
            var parkingTypeList = new List<MyKeyValue>();
            parkingTypeList.Add(new MyKeyValue(0, $"E-Permit {AppResources.Onstreet}"));
            parkingTypeList.Add(new MyKeyValue(1, $"E-Permit {AppResources.Gated}"));
            parkingTypePicker.ItemsSource = parkingTypeList;
            parkingTypePicker.SelectedItem = parkingTypeList[0];
            parkingTypeLabel.Text = $"{AppResources.ParkingType}:";
            selectedParkingTypeLabel.Text = parkingTypeList[0].Value;

            // Not awaited: the duration list fills in once getDurationMax answers, after the rest
            // of initData has run.
            initDuration();
            

            // Extending a permit hides the start date row and starts the day after the current
            // end, so an end date D gives a start of D + 1.
            if (originPage.GetType() == typeof(ePermitExtendPage))
            {
                // Submit saves the old end date in previousEndDate before overwriting endDate, so
                // reopening this page for the same extension starts again from the original end
                // rather than the new one.
                if(permit.previousEndDate != DateTime.MinValue)
                {
                    permit.endDate = permit.previousEndDate;
                }
                permit.endDateFormatted = permit.endDate.ToString(Config.DATE_FORMAT_NO_TIME);
                startDateLayout.IsVisible = false;
                startDatePicker.Date = permit.endDate.AddDays(1);
            }
            else
            {
                startDateLabel.Text = DateTime.Now.ToString(Config.DATE_FORMAT_NO_TIME);
            }

            // A permit with no code is treated as new; the IsNew flag goes to the XAML bindings.
            bool isNew = String.IsNullOrEmpty(permit.code);
            BindingContext = new
            {
                IsNew = isNew
            };

            if (isNew)
            {
                // initLocation is not awaited; it runs up to its first await and finishes after
                // the event handlers below are attached.
                initLocation();
                // A lone vehicle is picked automatically, and SetVehicle is called directly
                // because the picker's handlers are not attached yet.
                if (vehicleList.Count == 1)
                {
                    vehiclePicker.SelectedIndex = 0;
                    SetVehicle();
                }
            }
            else
            {
                // The order matters: initCouncil and showSelectedCouncil both call resetLocation,
                // so SetLocation must come after them or the area would be cleared again. A code
                // that is an operator's marks a gated permit, so the gated type lists operators.
                Council council = Helper.councils.Find(c => c.code == permit.code);
                if (council == null)
                {
                    council = Helper.operators.Find(c => c.code == permit.code);
                    parkingTypePicker.SelectedItem = parkingTypeList[1];
                    selectedParkingTypeLabel.Text = parkingTypeList[1].Value;
                }
                // The state is taken from the found council's fk_state; the lookup expects the
                // permit's code to match a council or an operator.
                MyKeyValue state = Helper.states.Find(s => s.Key == council.fk_state);
                statePicker.SelectedItem = state;
                initCouncil();
                councilPicker.SelectedItem = council;
                showSelectedCouncil();
                SetLocation(permit.fk_area, permit.area);
                vehiclePicker.SelectedItem = vehicleList.Find(v => v.vehicleNo == permit.vehicleNo);
                SetVehicle();

                // An existing permit keeps its state, council and vehicle; the duration, start
                // date and parking type pickers stay enabled.
                statePicker.IsEnabled = false;
                councilPicker.IsEnabled = false;
                vehiclePicker.IsEnabled = false;
            }



            // On iOS the choice is handled on Unfocused, when the picker closes; elsewhere it is
            // handled on SelectedIndexChanged. The handlers are attached after the selections made
            // above, so those selections do not fire them.
            if (Device.OS == TargetPlatform.iOS)
            {
                statePicker.Unfocused += (object sender, FocusEventArgs e) =>
                {
                    initCouncil();
                };

                parkingTypePicker.Unfocused += (object sender, FocusEventArgs e) =>
                {
                    showSelectedParkingType();
                };

                councilPicker.Unfocused += (object sender, FocusEventArgs e) =>
                {
                    showSelectedCouncil();
                };

                vehiclePicker.Unfocused += (object sender, FocusEventArgs e) =>
                {
                    SetVehicle();
                };

                durationPicker.Unfocused += (object sender, FocusEventArgs e) =>
                {
                    SetDuration();
                };

                startDatePicker.Unfocused += (object sender, FocusEventArgs e) =>
                {
                    calculateEndDateAndRate(startDatePicker.Date);
                };
            }
            else
            {
                statePicker.SelectedIndexChanged += (object sender, EventArgs e) =>
                {
                    initCouncil();
                };

                parkingTypePicker.SelectedIndexChanged += (object sender, EventArgs e) =>
                {
                    showSelectedParkingType();
                };

                councilPicker.SelectedIndexChanged += (object sender, EventArgs e) =>
                {
                    showSelectedCouncil();
                };

                vehiclePicker.SelectedIndexChanged += (object sender, EventArgs e) =>
                {
                    SetVehicle();
                };

                durationPicker.SelectedIndexChanged += (object sender, EventArgs e) =>
                {
                    SetDuration();
                };

                startDatePicker.DateSelected += (object sender, DateChangedEventArgs e) =>
                {
                    calculateEndDateAndRate(startDatePicker.Date);
                };
            }

        }


        async void initLocation()
        {
            UserDialogs.Instance.ShowLoading(AppResources.DetectingLocation);
            try
            {
                // Asks for location permission when it is not already granted, and shows the
                // enable-GPS alert first when the platform asks for a rationale.
                if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location) != PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                    {
                        await DisplayAlert(AppResources.GPSNotEnabled, AppResources.PleaseEnableGPS, "OK");
                    }

                    await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Location });
                }

                // With geolocation switched off, the page is popped and no area is detected.
                if (!CrossGeolocator.Current.IsGeolocationEnabled)
                {
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert(AppResources.GPSNotEnabled, AppResources.PleaseEnableGPS, "OK");
                    await Navigation.PopAsync();
                    return;
                }

                // Reuses a position already held by ePermitPage; otherwise it asks the geolocator
                // with a desired accuracy of 120 and a 14-second timeout.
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

                // detectArea answers with a status and, on success, a data object that holds
                // fk_area, areaname, fk_council and fk_state.
                var jsonStr = await Config.UrlForAPI
                    .AppendPathSegment("detectArea")
                    .SetQueryParams(new
                    {
                        lat = currentPosition.Latitude,
                        lng = currentPosition.Longitude,
                        c = Config.AccessCode,
                        country = Helper.GetCountryCode()
                    })
                    .GetStringAsync();

                //Convert retrieved data
                JObject jsonObj = JsonConvert.DeserializeObject<JObject>(jsonStr);


                UserDialogs.Instance.HideLoading();

                // The status is compared as the string "1"; any other value falls to the msg
                // branch.
                if (jsonObj["status"].ToString() == "1")
                {

                    // This local areaId hides the field, which is set only through SetLocation at
                    // the end of this branch.
                    int areaId = Convert.ToInt32(jsonObj["data"]["fk_area"].ToString());
                    string areaname = jsonObj["data"]["areaname"].ToString();
                    int fk_council = Convert.ToInt32(jsonObj["data"]["fk_council"].ToString());
                    int fk_state = Convert.ToInt32(jsonObj["data"]["fk_state"].ToString());

       

                    // The order matters: state, then the council list, then the council, and
                    // SetLocation last, because initCouncil and showSelectedCouncil both clear the
                    // area. On non-iOS these SelectedItem assignments also fire the handlers
                    // attached in initData; the direct calls give the same result on iOS.
                    this.statePicker.SelectedItem = Helper.states.Find(s => s.Key == fk_state);
                    initCouncil();
                    // The council is looked up in Helper.councils, which matches the on-street
                    // list that initCouncil builds for the default parking type.
                    this.councilPicker.SelectedItem = Helper.councils.Find(c => c.id == fk_council);
                    showSelectedCouncil();
                    SetLocation(areaId, areaname);
                }
                else
                {
                    string msg = jsonObj["msg"].ToString();
                    // Server messages that mention "detect" are replaced by the localised
                    // CannotDetectArea text; any other message is shown as sent.
                    if (msg.ToLower().Contains("detect"))
                    {
                        msg = AppResources.CannotDetectArea;
                    }
                    await DisplayAlert("", msg, "OK");
                }


            }
            catch (TaskCanceledException)
            {
                // A cancelled task only closes the loading dialog, with no alert.
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception e)
            {
                UserDialogs.Instance.HideLoading();
                string msg = e.Message;
                // A JsonReaderException (exact type only) becomes a generic retry message; any
                // other exception shows its own message.
                if (e.GetType() == typeof(JsonReaderException))
                {
                    msg = AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(AppResources.Error, msg, "OK");
            }
        }

        /// <summary>
        /// Rebuilds the council picker from the chosen state and parking type: councils for key 0,
        /// operators for key 1. With no state chosen it does nothing.
        /// </summary>
        void initCouncil()
        {
            if (statePicker.SelectedIndex > -1)
            {
                var selectedState = (MyKeyValue)statePicker.SelectedItem;
                selectedOperatorLabel.TextColor = Color.Gray;
                selectedOperatorLabel.FontAttributes = FontAttributes.None;
                selectedOperatorLabel.Text = AppResources.CouncilRequired;

                List<Council> list;
                if(((MyKeyValue)parkingTypePicker.SelectedItem).Key == 0)
                {
                    list = Helper.councils.FindAll(c => c.fk_state == selectedState.Key);
                }
                else
                {
                    list = Helper.operators.FindAll(c => c.fk_state == selectedState.Key);
                }
                // A new source drops any earlier council choice, so the operator label goes back
                // to its placeholder and the area is cleared below.
                councilPicker.Items.Clear();
                councilPicker.ItemsSource = list;
                stateLabel.TextColor = Color.Black;
                stateLabel.FontAttributes = FontAttributes.Bold;
                stateLabel.Text = selectedState.Value;
                resetLocation();
            }
        }

        /// <summary>
        /// Fills the duration picker from the server's getDurationMax limit; any failure shows an
        /// alert and leaves the picker empty.
        /// </summary>
        async void initDuration()
        {
            UserDialogs.Instance.ShowLoading();
            var url = Config.UrlForAPI.AppendPathSegment("getDurationMax").SetQueryParams(new
            {
                country = Helper.GetCountryCode()
            });
            try
            {
                var jsonStr = await url.GetStringAsync();
                //Convert retrieved data
                JObject jsonObj = JsonConvert.DeserializeObject<JObject>(jsonStr);
                UserDialogs.Instance.HideLoading();

                if (jsonObj["status"].ToString() == "1")
                {
                    // The list counts from 1 up to the limit in steps of 1: a limit of 3 gives 1,
                    // 2 and 3, a limit of 2.5 gives 1 and 2, and a limit below 1 gives an empty
                    // list.
                    var limit = Convert.ToDecimal(jsonObj["limit"].ToString());

                    var durationList = new List<Duration>();
                    for (decimal i = 1; i <= limit; ++i)
                    {
                        string unit = AppResources.Month;
                        if (i < 1)
                        {
                            unit = AppResources.Week;
                            if (i > 0.25M && Config.Language == "en")
                            {
                                unit = AppResources.Week + "s";
                            }
                        }

                        // In English, counts above 1 get a plural unit, for example "2 Months".
                        if (i > 1 && Config.Language == "en")
                        {
                            unit = AppResources.Month + "s";
                        }

                        // The key is the count shown in the label; it is what getDates receives as
                        // duration and getCreditCost receives as period.
                        durationList.Add(new Duration(i, $"{i} {unit}"));
                    }

                    durationPicker.ItemsSource = durationList;
                }
                else
                {
                    // Any status other than "1" is thrown, so the catch below shows the server's
                    // msg.
                    throw new Exception(jsonObj["msg"].ToString());
                }
            }
            catch (Exception e)
            {
                UserDialogs.Instance.HideLoading();
                string msg = e.Message;
                if (e.GetType() == typeof(JsonReaderException))
                {
                    msg = AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(AppResources.Error, msg, "OK");
            }
        }

        /// <summary>
        /// Shows the chosen parking type and rebuilds the council list for it, which also clears
        /// the council label and the area.
        /// </summary>
        void showSelectedParkingType()
        {
            if (this.parkingTypePicker.SelectedIndex > -1 || this.parkingTypePicker.SelectedItem != null)
            {

                var selectedParkingType = (MyKeyValue)this.parkingTypePicker.SelectedItem;
                selectedParkingTypeLabel.Text = selectedParkingType.Value;
                initCouncil();

            }
        }

        /// <summary>
        /// Shows the chosen council's shortName and clears the area, since an area belongs to the
        /// previously chosen council.
        /// </summary>
        void showSelectedCouncil()
        {
            if (councilPicker.SelectedIndex > -1 || councilPicker.SelectedItem != null)
            {
                var selectedCouncil = (Council)councilPicker.SelectedItem;

                selectedOperatorLabel.TextColor = Color.Black;
                selectedOperatorLabel.FontAttributes = FontAttributes.Bold;
                selectedOperatorLabel.Text = selectedCouncil.shortName;
                resetLocation();
            }
        }

        /// <summary>
        /// Public: it records the area, shows its name and clears ModalDisplayed, so the location
        /// row can open the area page again.
        /// </summary>
        public void SetLocation(int areaId, string area)
        {
            this.areaId = areaId;
            locationLabel.FontAttributes = FontAttributes.Bold;
            locationLabel.TextColor = Color.Black;
            locationLabel.Text = area;
            ModalDisplayed = false;
        }

        /// <summary>
        /// Sets areaId back to the 0 sentinel and shows the gray placeholder, which blocks vehicle
        /// selection and confirmation until a new area is set.
        /// </summary>
        void resetLocation()
        {
            this.areaId = 0;
            this.locationLabel.FontAttributes = FontAttributes.None;
            this.locationLabel.TextColor = Color.Gray;
            this.locationLabel.Text = AppResources.LocationRequired;
        }

        void SetVehicle()
        {
            if (vehiclePicker.SelectedIndex != -1)
            {
                vehicleNoLabel.FontAttributes = FontAttributes.Bold;
                vehicleNoLabel.TextColor = Color.Black;
                // The label shows the picker's display text for the selected vehicle, read from
                // Items at the selected index.
                vehicleNoLabel.Text = vehiclePicker.Items[vehiclePicker.SelectedIndex];
            }
        }

        /// <summary>
        /// After the duration label is updated, the end date and cost are recalculated from the
        /// current start date.
        /// </summary>
        void SetDuration()
        {
            if (durationPicker.SelectedItem != null)
            {
                durationLabel.TextColor = Color.Black;
                durationLabel.FontAttributes = FontAttributes.Bold;
                durationLabel.Text = ((Duration)durationPicker.SelectedItem).Value;
                calculateEndDateAndRate(startDatePicker.Date);
            }
        }

        /// <summary>
        /// Checks the fields in order and alerts on the first one missing, returning false; the
        /// alerts are not awaited.
        /// </summary>
        bool IsRequiredFieldSelected()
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

            if (vehiclePicker.SelectedItem == null)
            {
                DisplayAlert("", AppResources.VehicleRequired, "OK");
                return false;
            }

            if (durationPicker.SelectedItem == null)
            {
                DisplayAlert("", AppResources.DurationRequired, "OK");
                return false;
            }

            // The text comes from the getCreditCost response and is parsed as an integer; zero
            // means no cost was obtained for the council.
            if (Int32.Parse(totalCreditLabel.Text) == 0)
            {
                DisplayAlert("", $"{AppResources.CannotGetPermitRate} {((Council)councilPicker.SelectedItem).name}", "OK");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends three requests in sequence: getDates gives the dates, getCouncilrates gives the
        /// rate id and value, and getCreditCost gives the credit. The loading dialog stays up
        /// across all three.
        /// </summary>
        async void calculateEndDateAndRate(DateTime startDate)
        {
            try
            {
                startDateLabel.TextColor = Color.Black;
                startDateLabel.FontAttributes = FontAttributes.Bold;
                startDateLabel.Text = startDate.ToString(Config.DATE_FORMAT_NO_TIME);
                // endDate first takes the start date, so if the requests fail it holds that value
                // instead of an older result.
                endDate = startDate;

                // The duration is read before any request, so a start date picked with no duration
                // chosen ends in the catch block.
                var duration = ((Duration)durationPicker.SelectedItem).Key;
                UserDialogs.Instance.ShowLoading();

                var url = Config.UrlForAPI.AppendPathSegment("getDates").SetQueryParams(new
                {
                    fk_council = ((Council)councilPicker.SelectedItem).id,
                    date = startDate.ToString("yyyy-MM-dd"),
                    duration = duration,
                    country = Helper.GetCountryCode()
                });

                var jsonStr = await url.GetStringAsync();

                //Convert retrieved data
                JObject jsonObj = JsonConvert.DeserializeObject<JObject>(jsonStr);


                // The server's start and end dates replace the chosen one, and the picker and
                // labels are updated to match; the getDates status is not read.
                startDate = DateTime.Parse(jsonObj["startDate"].ToString());
                endDate = DateTime.Parse(jsonObj["endDate"].ToString());
                startDatePicker.Date = startDate;
                startDateLabel.Text = startDate.ToString(Config.DATE_FORMAT_NO_TIME);
                endDateLabel.Text = $"{AppResources.EndDate}: {endDate.ToString(Config.DATE_FORMAT_NO_TIME)}";

                //Get council rate original amount
                url = Config.UrlForAPI.AppendPathSegment("getCouncilrates").SetQueryParams(new
                {
                    fk_membership = areaId,
                    country = Helper.GetCountryCode()
                });
                jsonStr = await url.GetStringAsync();
                //Convert retrieved data
                jsonObj = JsonConvert.DeserializeObject<JObject>(jsonStr);

                if (jsonObj["status"].ToString() == "1")
                {
                    // Only the rate of type 1 is used; its id is stored on the permit, and its
                    // rate is sent to getCreditCost as density.
                    var councilRate = JsonConvert.DeserializeObject<List<CouncilRate>>(jsonObj["data"].ToString())
                        .Find(r => r.type == 1);

                    permit.fk_councilrates = councilRate.id;

                    url = Config.UrlForAPI.AppendPathSegment("getCreditCost").SetQueryParams(new
                    {
                        density = councilRate.rate,
                        period = duration,
                        country = Helper.GetCountryCode()
                    });

                    jsonStr = await url.GetStringAsync();

                    //Convert retrieved data

                    jsonObj = JsonConvert.DeserializeObject<JObject>(jsonStr);
                    UserDialogs.Instance.HideLoading();
                    if (jsonObj["status"].ToString() == "1")
                    {
                        // The credit is shown as received, and IsRequiredFieldSelected and Submit
                        // later parse it as an integer.
                        totalCreditLabel.Text = $"{jsonObj["credit"].ToString()}";
                    }
                    else
                    {
                        throw new Exception(jsonObj["msg"].ToString());
                    }

                }
                else
                {
                    // The loading dialog is hidden here because this branch throws no exception.
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert("", $"{AppResources.CannotGetPermitRate} {((Council)councilPicker.SelectedItem).name}", "OK");
                }
            }
            catch (Exception e)
            {
                UserDialogs.Instance.HideLoading();
                string msg = e.Message;
                if (e.GetType() == typeof(JsonReaderException))
                {
                    msg = AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(AppResources.Error, msg, "OK");
            }
        }

        /// <summary>
        /// Copies the selections into the permit and returns it to the origin page; an error leaves
        /// the page open with an alert.
        /// </summary>
        private void Submit()
        {
            try
            {
                permit.code = ((Council)councilPicker.SelectedItem).code;
                permit.fk_council = ((Council)councilPicker.SelectedItem).id;
                permit.area = locationLabel.Text;
                // The old end date is kept so that initData can restore it if this extension is
                // edited again.
                permit.previousEndDate = permit.endDate;
                // endDate changes only after calculateEndDateAndRate runs; otherwise the permit's
                // existing end date is kept.
                if(endDate != DateTime.MinValue)
                {
                    permit.endDate = endDate;
                    permit.endDateFormatted = endDate.ToString(Config.DATE_FORMAT_NO_TIME);
                }

                permit.fk_area = areaId;
                permit.permitDuration = ((Duration)durationPicker.SelectedItem).Key;
                permit.vehicleNo = ((Vehicle)vehiclePicker.SelectedItem).vehicleNo;
                permit.vehicleMemberID = ((Vehicle)vehiclePicker.SelectedItem).vehiclememberID;
                permit.startDate = startDatePicker.Date;
                permit.startDateFormatted = startDatePicker.Date.ToString(Config.DATE_FORMAT_NO_TIME);
                // The credit is parsed from the label again, and the amount is derived from it by
                // Helper.CalculateAmount.
                permit.creditRequired = Int32.Parse(totalCreditLabel.Text);
                permit.amountRequired = Helper.CalculateAmount(permit.creditRequired);

                // Any origin other than ePermitAddPage is cast to ePermitExtendPage.
                if (originPage.GetType() == typeof(ePermitAddPage))
                {
                    ((ePermitAddPage)originPage).UpdatePermit(permit);

                    // Groups the selected permits in the add page's list by vehicle number and
                    // council id. Two selected permits with the same vehicle and council id form a
                    // group of 2, which blocks the submit and keeps this page open. The same
                    // vehicle with different councils forms separate groups and is allowed.
                    var duplicates = ((ePermitAddPage)originPage)
                                   .permitList
                                   .Where(item => item.IsSelected)
                                   .Select(wrappedItem => wrappedItem.Item)
                                   .ToList()
                                   .GroupBy(x => new
                                   {
                                       vehicleNo = x.vehicleNo,
                                       council = x.fk_council
                                   }).Where(g => g.Count() > 1)
                                   .Select(y => y.Key).ToList();
                    if (duplicates.Count > 0)
                    {
                        DisplayAlert(AppResources.DuplicatesFound, AppResources.ThisPermitDuplicate, "OK");
                        return;
                    }

                    ((ePermitAddPage)originPage).UpdatePermit(permit);
                }
                else
                {
                    ((ePermitExtendPage)originPage).UpdatePermit(permit);
                }
                // Not awaited; returns to the origin page once the permit has been handed over.
                Navigation.PopAsync();
            }
            catch (Exception e)
            {
                // Any exception while copying the fields shows its message and leaves the page
                // open.
                DisplayAlert(AppResources.Error, e.Message, "OK");
            }
        }
    }
}
