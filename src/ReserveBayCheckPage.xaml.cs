/*
 * Looks up a member by the email or mobile number typed into searchText and lists that member's
 * reserved bays in bayListView. OnSearch checks the input, stores it in the email or mobileNo
 * field and calls the findMember endpoint. When that returns status "1", it starts
 * listBayByMember, which sends the same two fields to findMemberBay and binds the results. Because
 * the fields are shared, listBayByMember relies on OnSearch having filled them first. Each request
 * shows a loading dialog and hides it on both the success and the error path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using ParkByAgent.Translation;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Acr.UserDialogs;
using Flurl.Http;
using Flurl;

namespace ParkByAgent
{
    public partial class ReserveBayCheckPage : ContentPage
    {
        /// <summary>
        /// After a search, exactly one of email and mobileNo holds the input and the other is "".
        /// Both are always sent as query parameters.
        /// </summary>
        string email;
        string mobileNo;

        public ReserveBayCheckPage()
        {
            InitializeComponent();
        }

        async public void OnSearch(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(searchText.Text))
            {
                await DisplayAlert("", AppResources.EmailOrMobileRequired, "OK");
                return;
            }
            string value = searchText.Text.Trim();
            email = "";
            mobileNo = "";
            // Any input that Helper.IsEmail rejects is sent as a mobile number without further
            // checks.
            if (Helper.IsEmail(value))
            {
                email = value;
            }
            else
            {
                mobileNo = value;
            }

            UserDialogs.Instance.ShowLoading();
            var url = Config.UrlForAPI
                .AppendPathSegment("findMember")
                .SetQueryParams(new { email = email, mobileNo = mobileNo, redBluePermitNumber = "", accessToken = Config.AccessToken, countryCode = Helper.GetCountryCode() })
                .ToString();

            try
            {
                JObject json = JsonConvert.DeserializeObject<JObject>(await url.GetStringAsync());
                UserDialogs.Instance.HideLoading();

                // Status is compared as the string "1". Any other value counts as member not
                // found.
                if (json["status"].ToString() == "1")
                {
                    // listBayByMember is async void and not awaited, so it handles its own errors
                    // and dialogs.
                    listBayByMember();
                }
                else
                {
                    await DisplayAlert("", AppResources.MemberNotFound, "OK");
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                string errorMessage = ex.Message;
                // This is an exact type check. Non-JSON responses get a generic retry message,
                // while other failures show the exception text.
                if (ex.GetType() == typeof(JsonReaderException))
                {
                    errorMessage = AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(AppResources.Error, errorMessage, "OK");
            }
        }

        void OnTap(object sender, ItemTappedEventArgs e)
        {
            var listview = (ListView)sender;
            // Clearing the selection stops the tapped row from staying highlighted. Tapping does
            // nothing else.
            listview.SelectedItem = null;
        }

        async void listBayByMember()
        {
            UserDialogs.Instance.ShowLoading();
            var url = Config.UrlForAPI
                .AppendPathSegment("findMemberBay")
                .SetQueryParams(new { email = email, mobileNo = mobileNo, accessToken = Config.AccessToken, countryCode = Helper.GetCountryCode()  })
                .ToString();

            try
            {
                JObject json = JsonConvert.DeserializeObject<JObject>(await url.GetStringAsync());
                UserDialogs.Instance.HideLoading();

                if (json["status"].ToString() == "1")
                {
                    List<ReserveBay> listReserveBay = new List<ReserveBay>();
                    // If data.bay is absent, the empty list is still bound, which leads to the
                    // no-result header below.
                    if (json["data"]["bay"] != null)
                    {
                        listReserveBay = JsonConvert.DeserializeObject<List<ReserveBay>>(json["data"]["bay"].ToString());
                        foreach (var reserveBay in listReserveBay)
                        {
                            // The dates are turned into display strings with
                            // Config.DATE_FORMAT_NO_TIME, dropping the time part.
                            reserveBay.startDateFormatted = reserveBay.startDate.ToString(Config.DATE_FORMAT_NO_TIME);
                            reserveBay.endDateFormatted = reserveBay.endDate.ToString(Config.DATE_FORMAT_NO_TIME);
                        }
                    }
                    bayListView.ItemsSource = listReserveBay;

                    // With no bays, the header carries the message and is centred. Otherwise the
                    // header is removed and the list fills the width.
                    if (listReserveBay.Count <= 0)
                    {
                        bayListView.Header = AppResources.NoResultFound;
                        bayListView.HorizontalOptions = LayoutOptions.Center;
                    }
                    else
                    {
                        bayListView.Header = null;
                        bayListView.HorizontalOptions = LayoutOptions.Fill;
                    }
                }
                else
                {
                    // On a failed status, the list is cleared and the server's msg text is shown
                    // as the header instead of a dialog.
                    bayListView.ItemsSource = null;
                    bayListView.Header = json["msg"].ToString();
                    bayListView.HorizontalOptions = LayoutOptions.Center;
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                string errorMessage = ex.Message;
                if (ex.GetType() == typeof(JsonReaderException))
                {
                    errorMessage = AppResources.PleaseRetryAgain;
                }
                await DisplayAlert(AppResources.Error, errorMessage, "OK");
            }
        }
    }
}
