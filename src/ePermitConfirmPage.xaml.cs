/*
 * Lets the user confirm and pay for a list of permits. The constructor shows the permits and the
 * total credit passed in by the caller. OnPay asks for confirmation and checks that total against
 * Config.Balance. It then turns each permit into an add or extend payload, serializes the list to
 * JSON, and sends it as a query parameter to the addPermit or extendPermit API. On status "1" the
 * response data goes to ShowReceipt. ShowReceipt deducts the total locally, copies server-assigned
 * IDs and credits onto the matching permits, and pushes a ReceiptPage once its print content is
 * set. The extend flag chosen at construction decides the API name, the payload shape and the
 * transaction type used for printing.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ParkByAgent.Translation;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using Newtonsoft.Json;

namespace ParkByAgent
{
    public partial class ePermitConfirmPage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor; it selects between the extend and add branches in both
        /// OnPay and ShowReceipt.
        /// </summary>
        bool extend;
        Member member;
        List<Permit> permitList;
        /// <summary>
        /// Taken from the caller as given and never recomputed from permitList. The same number is
        /// compared against the balance, shown on screen and later deducted.
        /// </summary>
        int totalCreditRequired;

        public ePermitConfirmPage (Member member, List<Permit> permitList, int totalCreditRequired, bool extend = false)
		{
			InitializeComponent ();
            this.extend = extend;
            this.member = member;
            this.permitList = permitList;

            memberNameLabel.Text = member.name;
            ePermitListView.ItemsSource = permitList;

            // Selection is cleared at once so rows never stay highlighted; tapping a row does
            // nothing else on this page.
            ePermitListView.ItemSelected += (object sender, SelectedItemChangedEventArgs e) =>
            {
                ePermitListView.SelectedItem = null;
            };

            this.totalCreditRequired = totalCreditRequired;
            totalCreditLabel.Text = totalCreditRequired.ToString();
        }

        async void OnPay(object sender, EventArgs e)
        {
            if (!await DisplayAlert(AppResources.PleaseConfirm, AppResources.AreYouSureToProceed, AppResources.Confirm, AppResources.Cancel))
            {
                return;
            }

            // The balance check runs locally before any request. For example, 30 required against
            // a balance of 20 sends nothing. The user may instead open the top-up page modally,
            // and OnPay returns either way.
            if (totalCreditRequired > Config.Balance)
            {
                if (await DisplayAlert(AppResources.NotEnoughCredit, AppResources.WouldYouTopupNow, AppResources.Topup, AppResources.Cancel))
                {
                    TopupPage topupPage = new TopupPage();
                    await Navigation.PushModalAsync(topupPage);
                }
                return;
            }

            // The loading indicator is hidden on both the success path and the exception path
            // below.
            UserDialogs.Instance.ShowLoading(null);

            string permits = string.Empty;
            string apiName = "addPermit";

            // Extend payloads carry only the existing permit ID, vehicle member, duration, rate ID
            // and previous end date. The local fk_councilrates is sent under the name
            // permitRateID.
            if (extend)
            {
                apiName = "extendPermit";
                List<PermitForExtend> permitExtendList = new List<PermitForExtend>();

                foreach (Permit permit in permitList)
                {
                    PermitForExtend permitForExtend = new PermitForExtend();
                    permitForExtend.permitID = permit.permitID;
                    permitForExtend.fk_vehiclemember = permit.vehicleMemberID;
                    permitForExtend.permitDuration = permit.permitDuration;
                    permitForExtend.permitRateID = permit.fk_councilrates;
                    // Dates are sent as strings in Config.API_DATE_FORMAT, not as JSON dates.
                    permitForExtend.previousEndDate = permit.previousEndDate.ToString(Config.API_DATE_FORMAT);
                    permitExtendList.Add(permitForExtend);
                }

                permits = JsonConvert.SerializeObject(permitExtendList);
            }
            else
            {
                List<PermitForAdd> permitAddList = new List<PermitForAdd>();

                foreach (Permit permit in permitList)
                {
                    PermitForAdd permitForAdd = new PermitForAdd();
                    // The member key comes from the page's member, not from the permit, so every
                    // permit in one payment belongs to that member.
                    permitForAdd.fk_member = member.fk_member;
                    permitForAdd.fk_vehiclemember = permit.vehicleMemberID;
                    permitForAdd.vehicleNo = permit.vehicleNo;
                    permitForAdd.fk_council = permit.fk_council;
                    permitForAdd.fk_councilrates = permit.fk_councilrates;
                    permitForAdd.fk_area = permit.fk_area;
                    permitForAdd.permitDuration = permit.permitDuration;
                    permitForAdd.startDate = permit.startDate.ToString(Config.API_DATE_FORMAT);
                    permitForAdd.endDate = permit.endDate.ToString(Config.API_DATE_FORMAT);
                    permitAddList.Add(permitForAdd);
                }

                permits = JsonConvert.SerializeObject(permitAddList);
            }


            // The whole JSON array travels as the permits query parameter of a GET request, next
            // to the access token and country code.
            Url url = Config.UrlForAPI
                .AppendPathSegment(apiName)
                .SetQueryParams(new
                {
                    permits,
                    accesstoken = Config.AccessToken,
                    country = Helper.GetCountryCode()
                });

            try
            {
                JObject response = JsonConvert.DeserializeObject<JObject>(await url.GetStringAsync());

                UserDialogs.Instance.HideLoading();

                // Status "1" means success. Any other status shows the server's msg text, leaves
                // the balance untouched and opens no receipt.
                if (response["status"].ToString() == "1")
                {
                    ShowReceipt(response["data"]);
                }
                else
                {
                    await DisplayAlert("", response["msg"].ToString(), "OK");
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                string message = ex.Message;

                // Only an exact JsonReaderException, such as a non-JSON response body, gets the
                // generic retry text. Any other exception, subclasses included, shows its own
                // message.
                if (ex.GetType() == typeof(Newtonsoft.Json.JsonReaderException))
                {
                    message = AppResources.PleaseRetryAgain;
                }

                await DisplayAlert(AppResources.Error, message, "OK");
            }

        }

        /// <summary>
        /// Its property names become the JSON keys the addPermit API receives, so renaming one
        /// changes the request.
        /// </summary>
        private class PermitForAdd
        {
            public int fk_member { get; set; }
            public int? fk_vehiclemember { get; set; }
            public string vehicleNo { get; set; }
            public int fk_council { get; set; }
            public int fk_councilrates { get; set; }
            public int fk_area { get; set; }
            public decimal permitDuration { get; set; }
            public string startDate { get; set; }
            public string endDate { get; set; }
        };

        /// <summary>
        /// Its property names become the JSON keys the extendPermit API receives.
        /// </summary>
        private class PermitForExtend
        {
            public int permitID { get; set; }
            public int? fk_vehiclemember { get; set; }
            public string previousEndDate { get; set; }
            public decimal permitDuration { get; set; }
            public int permitRateID { get; set; }
        }

        async void ShowReceipt(JToken receipt)
        {
            // The balance is reduced locally by the amount charged rather than read back from the
            // response.
            Config.Balance -= totalCreditRequired;

            List<Permit> receiptPermits = JsonConvert.DeserializeObject<List<Permit>>(receipt["permits"].ToString());

            foreach (Permit item in receiptPermits)
            {
                // Returned permits are matched to local ones by vehicle number plus council code:
                // code locally, councilCode in the response. A returned permit with no match is
                // ignored, and that local permit keeps its old ID and credit.
                Permit selectedPermit = permitList.Find(p => p.vehicleNo == item.vehicleNo && p.code == item.councilCode);

                if (selectedPermit != null)
                {
                    selectedPermit.permitID = item.permitID;
                    selectedPermit.permitCredit = item.permitCredit;
                }
            }

            // Keys are localized resource strings, so they double as the labels on the receipt.
            Dictionary<string, string> receiptDetails = new Dictionary<string, string>();
            receiptDetails.Add(AppResources.ReceiptNo, receipt["receiptNo"].ToString());
            receiptDetails.Add(AppResources.Date, receipt["date"].ToString());
            receiptDetails.Add(AppResources.Description, receipt["description"].ToString());

            // The receipt goes to the member's email, falling back to the mobile number when the
            // email is null or empty.
            ReceiptPage receiptPage = new ReceiptPage(string.IsNullOrEmpty(member.email) ? member.mobileNo : member.email, permitList, receiptDetails, extend, false, "");

            Dictionary<string, string> extra = new Dictionary<string, string>();
            // GST rate and amount from the response are passed only as extras for the print
            // content.
            extra.Add("gstrate", receipt["gstrate"].ToString());
            extra.Add("gstamount", receipt["gstamount"].ToString());

            // The print content is set before the page is pushed.
            await receiptPage.setPrintContent((int)(extend ? Config.TransactionType.ExtendPermit : Config.TransactionType.AddPermit), receiptDetails, extra);

            await Navigation.PushAsync(receiptPage);
        }
    }
}
