/*
 * Lists a member's existing permits for the chosen vehicles so they can be picked for extension.
 * The constructor binds an empty ObservableCollection and starts listPermitByMember. That method
 * fetches all of the member's permits and adds, unselected, only those whose vehicle number
 * matches one of selectedVehicles. Tapping a row opens ePermitDetailsPage with this page passed
 * along, so UpdatePermit can later swap in the edited permit and mark it selected. OnNext hands
 * the selected permits to PrepareSummary, which validates them and pushes ePermitConfirmPage in
 * extend mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using Newtonsoft.Json;
using ParkByAgent.Translation;

namespace ParkByAgent
{
    public partial class ePermitExtendPage : ContentPage
    {
        public ePermitExtendPage(Member member, List<Vehicle> selectedVehicles)
        {
            InitializeComponent();
            this.member = member;
            this.selectedVehicles = selectedVehicles;
            memberNameLabel.Text = member.name;
            ePermitListView.ItemsSource = permitList;
            // listPermitByMember is async void, so the constructor returns and the page shows
            // before the list arrives.
            listPermitByMember();
        }

        private Member member;
        private List<Vehicle> selectedVehicles;

        /// <summary>
        /// Each entry pairs a permit with its own IsSelected flag; only flagged entries reach
        /// PrepareSummary.
        /// </summary>
        ObservableCollection<SelectableListviewItem<Permit>> permitList = new ObservableCollection<SelectableListviewItem<Permit>>();

        void OnTap(object sender, ItemTappedEventArgs e)
        {
            Permit tappedItem = ((SelectableListviewItem<Permit>)e.Item).Item;
            // This page is passed in so the details page can report an edited permit back through
            // UpdatePermit.
            ePermitDetailsPage ePermitDetailsPage = new ePermitDetailsPage(selectedVehicles, tappedItem, this);
            Navigation.PushAsync(ePermitDetailsPage);
            ((ListView)sender).SelectedItem = null;
        }

        void OnAddPermit(object sender, EventArgs e)
        {
            // Adding a permit opens ePermitAddPage with the same member and vehicle selection.
            ePermitAddPage ePermitAddPage = new ePermitAddPage(member, selectedVehicles);
            Navigation.PushAsync(ePermitAddPage);
        }

        void OnNext(object sender, EventArgs e)
        {
            // Wrappers are filtered by IsSelected and unwrapped, and extend is passed as true.
            PrepareSummary(permitList.Where(item => item.IsSelected).Select(wrappedItem => wrappedItem.Item).ToList(), true);
        }

        private async void listPermitByMember()
        {
            UserDialogs.Instance.ShowLoading(null);

            Url url = Config.UrlForAPI
                .AppendPathSegment("listPermitByMember")
                .SetQueryParams(new
                {
                    member = member.fk_member,
                    accesstoken = Config.AccessToken,
                    country = Helper.GetCountryCode()
                });

            try
            {
                JObject response = JsonConvert.DeserializeObject<JObject>(await url.GetStringAsync());


                UserDialogs.Instance.HideLoading();

                if (response["status"].ToString() == "1")
                {
                    // The permit array sits under data.permits in the response.
                    var items = JsonConvert.DeserializeObject<ObservableCollection<Permit>>(response["data"]["permits"].ToString());

                    foreach (Permit permit in items)
                    {
                        // The end date is formatted once here, without time, for display in the
                        // list.
                        permit.endDateFormatted = permit.endDate.ToString(Config.DATE_FORMAT_NO_TIME);

                        // Permits for vehicles outside selectedVehicles are dropped. For example,
                        // with only one of a member's three vehicles chosen, only that vehicle's
                        // permits appear.
                        Vehicle selectedVeh = selectedVehicles.Find(v => v.vehicleNo == permit.vehicleNo);
                        if (selectedVeh != null)
                        {
                            permitList.Add(new SelectableListviewItem<Permit> { Item = permit, IsSelected = false });
                        }
                    }

                    ePermitListView.ItemsSource = permitList;

                    // An empty filtered list shows the no-result text as the list header instead
                    // of rows.
                    if (permitList.Count <= 0)
                    {
                        ePermitListView.Header = AppResources.NoResultFound;
                        ePermitListView.HorizontalOptions = LayoutOptions.Center;
                    }
                }
                else
                {
                    string errorMessage = response["msg"].ToString();
                    // Any server message containing "found", in any letter case, is replaced with
                    // the localized no-result text; other messages are shown as sent.
                    if (errorMessage.ToLower().Contains("found"))
                    {
                        errorMessage = AppResources.NoResultFound;
                    }
                    ePermitListView.Header = errorMessage;
                    ePermitListView.HorizontalOptions = LayoutOptions.Center;
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                string message = ex.Message;

                if (ex.GetType() == typeof(Newtonsoft.Json.JsonReaderException))
                {
                    message = AppResources.PleaseRetryAgain;
                }

                await DisplayAlert(AppResources.Error, message, "OK");
            }
        }

        public void UpdatePermit(Permit updatedPermit)
        {
            // updatedPermit must carry the permitID of an item already in the list. That item is
            // marked selected and its permit replaced.
            SelectableListviewItem<Permit> selectedPermit = permitList.ToList().Find(p => p.Item.permitID == updatedPermit.permitID);
            selectedPermit.IsSelected = true;
            selectedPermit.Item = updatedPermit;

            // The ItemsSource is cleared and set again so the list shows the replaced permit.
            ePermitListView.ItemsSource = null;
            ePermitListView.ItemsSource = permitList;
        }

        /// <summary>
        /// Checks run in order: nothing selected, then a missing start date, then duplicates; only
        /// when all pass is the confirm page opened. ePermitAddPage passes its new permits with
        /// extend false.
        /// </summary>
        public void PrepareSummary(List<Permit> selectedPermits, bool extend)
        {
            if (selectedPermits.Count == 0)
            {
                DisplayAlert("", AppResources.PermitRequired, "OK");
                return;
            }

            bool hasEmptyStartDate = false;
            // Credits are summed across the selected permits. For example, 10 and 15 give 25,
            // which the confirm page checks against the balance.
            int totalCreditRequired = 0;

            foreach (Permit permit in selectedPermits)
            {
                // DateTime.MinValue, the default for DateTime, stands for a start date never set.
                if (permit.startDate == DateTime.MinValue)
                {
                    hasEmptyStartDate = true;
                }

                totalCreditRequired += permit.creditRequired;
            }

            if (hasEmptyStartDate)
            {
                DisplayAlert("", AppResources.OneOrMorePermitsNoStartDate, "OK");
                return;
            }

            // Permits count as duplicates when vehicle number, start date and council all match.
            // For example, the same car for the same council starting on the same day, listed
            // twice.
            var query = from x in selectedPermits
                        group x by new { x.vehicleNo, x.startDate, x.fk_council } into g
                        where g.Count() > 1
                        select g.Key;

            if (query.ToList().Count > 0)
            {
                DisplayAlert(AppResources.DuplicatesFound, AppResources.OneOrMorePermitsDuplicate, "OK");
                return;
            }

            ePermitConfirmPage ePermitConfirmPage = new ePermitConfirmPage(member, selectedPermits, totalCreditRequired, extend);
            Navigation.PushAsync(ePermitConfirmPage);
        }
    }
}
