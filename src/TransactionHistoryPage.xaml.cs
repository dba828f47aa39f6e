/*
 * Lists the agent's past transactions grouped by day and opens a receipt for a tapped one. On
 * construction it fetches the history from readTransactionHistory, sorts it newest first and binds
 * day groups to the list view; any empty or error message goes into the list header. A tap passes
 * the item to PrepareDetails, which calls GetDetails for the readTransactionDetails record, maps
 * its fields into labelled receipt rows by transaction type and pushes a ReceiptPage. GetDetails
 * also stores the request ID in the transactionId field, which PrepareDetails reads afterwards, so
 * GetDetails must complete first.
 */
using Acr.UserDialogs;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Flurl;
using ParkByAgent.Translation;

namespace ParkByAgent
{
    public partial class TransactionHistoryPage : ContentPage
    {
        /// <summary>
        /// The bound list source: one Grouping per calendar day, keyed by the formatted day text,
        /// each holding that day's transactions.
        /// </summary>
        private ObservableCollection<Grouping<string, TransactionHistory>> historyGrouped;
        /// <summary>
        /// The ID sent with the latest details request. GetDetails writes it and PrepareDetails
        /// hands it to the receipt page. It holds one rowID, or for permits the JSON array of all
        /// rowIDs.
        /// </summary>
        private string transactionId = string.Empty;

        public TransactionHistoryPage()
        {
            InitializeComponent();
            // loadData is async void and is not awaited, so the constructor returns and
            // Helper.GetInitialData runs while the history request is still pending.
            loadData();
            Helper.GetInitialData();
        }

        /// <summary>
        /// Clears the list selection so the row is not left highlighted, then builds the receipt
        /// for the tapped TransactionHistory.
        /// </summary>
        void OnItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            TransactionHistory history = (TransactionHistory)e.Item;
            PrepareDetails(history);
        }

        /// <summary>
        /// Fetches the history and fills the list. Errors do not escape: a failure status from the
        /// server becomes the list header, and exceptions become an alert.
        /// </summary>
        async private void loadData()
        {
            // An empty collection is bound first so the list shows nothing while the request runs.
            // It is replaced as a whole once data arrives.
            historyGrouped = new ObservableCollection<Grouping<string, TransactionHistory>>();
            historyListView.ItemsSource = historyGrouped;

            UserDialogs.Instance.ShowLoading(null);

            // The request carries the access token and country code as query parameters. The
            // response is read as a JSON object with status, data and msg fields.
            Url url = Config.UrlForAPI.AppendPathSegment("readTransactionHistory").SetQueryParams(new
            {
                accessToken = Config.AccessToken,
                countryCode = Helper.GetCountryCode()
            });

            try
            {
                var result = await url.GetStringAsync();
                var jObject = JsonConvert.DeserializeObject<JObject>(result);
                // The loading dialog is hidden both here and in the catch, so it closes whichever
                // way the request ends.
                UserDialogs.Instance.HideLoading();

                // The status is compared as text, so only the exact value "1" counts as success.
                if (jObject["status"].ToString() == "1")
                {
                    var historyList = JsonConvert.DeserializeObject<System.Collections.Generic.List<TransactionHistory>>(jObject["data"].ToString());
                    // Sorting before grouping orders both levels, because group order follows
                    // first appearance. Days therefore come newest first, and so do the items
                    // within each day. For example, two items on one day and one on the day before
                    // give two groups: the later day first, with its later item on top.
                    var sorted = from history in historyList
                              orderby history.transactionDate descending
                              group history by history.transactionDate.ToString("dd MMMM yyyy") into transactionGroup
                              select new Grouping<string, TransactionHistory>(transactionGroup.Key, transactionGroup);
                    historyGrouped = new ObservableCollection<Grouping<string, TransactionHistory>>(sorted);
                    historyListView.ItemsSource = historyGrouped;

                    // An empty list still binds an empty collection; the header then carries the
                    // localized no-result text.
                    if (historyList.Count == 0)
                    {
                        historyListView.Header = AppResources.NoResultFound;
                        historyListView.HorizontalOptions = LayoutOptions.Center;
                    }
                }
                else
                {
                    string errormsg = jObject["msg"].ToString();
                    // Any server message containing "found", in any letter case, is replaced by
                    // the localized no-result text. Other messages are shown as sent.
                    if (errormsg.ToLower().Contains("found"))
                    {
                        errormsg = AppResources.NoResultFound;
                    }
                    historyListView.Header = errormsg;
                    historyListView.HorizontalOptions = LayoutOptions.Center;
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();

                string errormsg = ex.Message;
                // This is an exact type check. Only a JsonReaderException, raised when the
                // response is not valid JSON, becomes the generic retry message; any other
                // exception shows its own message.
                if (ex.GetType() == typeof(JsonReaderException))
                {
                    errormsg = AppResources.PleaseRetryAgain;
                }

                await DisplayAlert(AppResources.Error, errormsg, "OK");
            }
        }

        /// <summary>
        /// Builds the receipt rows for one history item and opens its ReceiptPage. Any exception
        /// ends in an alert with its message and no navigation. This covers a failed details
        /// request, a missing field whose null token is read, and a number that will not convert.
        /// </summary>
        async private void PrepareDetails(TransactionHistory history)
        {
            try
            {
                // These rows are common to every type. The keys are localized labels, so each must
                // be distinct: Dictionary.Add throws on a repeated label, and that lands in the
                // catch below.
                Dictionary<string, string> receipt = new Dictionary<string, string>
                {
                    { AppResources.ReceiptNo, history.referenceNo },
                    { AppResources.Date, history.transactionDate.ToString(Config.DATE_FORMAT) },
                    { AppResources.AgentCode, Config.AgentCode },
                    { AppResources.AgentCompany, Config.AgentCompany },
                    { AppResources.Description, history.description }
                };

                UserDialogs.Instance.ShowLoading(null);
                    
                // This must finish before transactionId is read below, because GetDetails sets it
                // for this item.
                Newtonsoft.Json.Linq.JToken transactionDetails = await GetDetails(history);

                // Only a non-null details token leads to a receipt page.
                if (transactionDetails != null)
                {
                    string email = string.Empty;
                    ReceiptPage receiptPage = null;
                    Dictionary<string, string> moreData = new Dictionary<string, string>();
                    
                    switch (history.type)
                    {
                        case (int)Config.TransactionType.PayParking:
                        case (int)Config.TransactionType.ExtendParking:
                            // Replace strips every colon from the form labels, so a label ending
                            // in ':' becomes a plain row title.
                            receipt.Add(AppResources.StateLabel.Replace(":", ""), transactionDetails["state"].ToString());
                            receipt.Add(AppResources.CouncilLabel.Replace(":", ""), transactionDetails["council"].ToString());
                            receipt.Add(AppResources.LocationLabel.Replace(":", ""), transactionDetails["area"].ToString());
                            receipt.Add(AppResources.VehicleNumber, transactionDetails["vehicleNo"].ToString());

                            // parkingDuration is in whole minutes; 90, for example, becomes a
                            // TimeSpan of 1 hour 30 minutes before Config.TIME_FORMAT renders it.
                            // A non-integer string makes Convert.ToInt32 throw.
                            TimeSpan durationInTimeSpan = TimeSpan.FromMinutes(Convert.ToInt32(transactionDetails["parkingDuration"].ToString()));
                            // The same duration is labelled as the parking duration for a new
                            // session and as the extension for an extend.
                            if (history.type == (int)Config.TransactionType.PayParking)
                            {
                                receipt.Add(AppResources.ParkingDurationLabel.Replace(":", ""), string.Format(Config.TIME_FORMAT, durationInTimeSpan));
                            }
                            else
                            {
                                receipt.Add(AppResources.Extend, string.Format(Config.TIME_FORMAT, durationInTimeSpan));
                            }

                            receipt.Add(AppResources.StartTime, DateTime.Parse(transactionDetails["startTime"].ToString()).ToString(Config.DATE_FORMAT));
                            receipt.Add(AppResources.EndTime, DateTime.Parse(transactionDetails["endTime"].ToString()).ToString(Config.DATE_FORMAT));
                            receipt.Add(AppResources.TotalCredits, transactionDetails["parkingCredit"].ToString());
                            // The amount row is derived from the credit count by
                            // Helper.CalculateAmount, not read from the response.
                            receipt.Add(AppResources.TotalAmount, Helper.CalculateAmount(Convert.ToInt32(transactionDetails["parkingCredit"].ToString())));

                            // moreData carries values the receipt rows do not show and passes them
                            // to setPrintContent.
                            moreData.Add("customerCode", transactionDetails["customerCode"].ToString());
                            moreData.Add("gstrate", transactionDetails["gstrate"].ToString());
                            moreData.Add("gstamount", transactionDetails["gstamount"].ToString());

                            break;
                        case (int)Config.TransactionType.SellCredit:
                            receipt.Add(AppResources.Name, transactionDetails["name"].ToString());
                            // The JObject indexer yields null only when the property is absent, so
                            // mobileNo is used only when email is missing entirely. An email
                            // present as JSON null gives an empty string, and with neither field
                            // the row is empty.
                            if (transactionDetails["email"] != null){
                                email = transactionDetails["email"].ToString();
                            }
                            else if(transactionDetails["mobileNo"] != null)
                            {
                                email = transactionDetails["mobileNo"].ToString();
                            }

                            receipt.Add(AppResources.EmailOrMobile, email);
                            receipt.Add(AppResources.TotalAmount, "RM " + transactionDetails["amount"].ToString());
                            receipt.Add(AppResources.PreviousBalance, transactionDetails["previousBalance"].ToString() + " " + AppResources.Credits);
                            receipt.Add(AppResources.CurrentBalance, transactionDetails["currentBalance"].ToString() + " " + AppResources.Credits);
                            
                            // The print total is the whole-number amount times
                            // Config.CONVERSION_RATE, so an amount of 10 gives ten times the rate.
                            // A decimal amount string makes the conversion throw.
                            moreData.Add("total", (Convert.ToInt32(transactionDetails["amount"].ToString()) * Config.CONVERSION_RATE).ToString());

                            break;
                        case (int)Config.TransactionType.AddPermit:
                        case (int)Config.TransactionType.ExtendPermit:

                            // This uses the same email-then-mobileNo fallback as the credit sale
                            // above.
                            if (transactionDetails["email"] != null)
                            {
                                email = transactionDetails["email"].ToString();
                            }
                            else if (transactionDetails["mobileNo"] != null)
                            {
                                email = transactionDetails["mobileNo"].ToString();
                            }

                            // Each permit gets display fields filled from its own data: dates
                            // without time, code from council, credit required from permit credit,
                            // and an amount derived from that credit.
                            var permits = JsonConvert.DeserializeObject<List<Permit>>(transactionDetails["permits"].ToString());

                            foreach (var permit in permits)
                            {
                                permit.startDateFormatted = permit.startDate.ToString(Config.DATE_FORMAT_NO_TIME);
                                permit.endDateFormatted = permit.endDate.ToString(Config.DATE_FORMAT_NO_TIME);
                                permit.code = permit.council;
                                permit.creditRequired = permit.permitCredit;
                                permit.amountRequired = Helper.CalculateAmount(permit.permitCredit);
                            }

                            // Only the permit types build the page here, using the permit-list
                            // constructor; the flag is true for an extension. At this point
                            // transactionId holds the JSON array that GetDetails sent.
                            receiptPage = new ReceiptPage(email, permits, receipt, history.type == (int)Config.TransactionType.ExtendPermit, true, receipt[AppResources.Description]);
                            receiptPage.TransactionID = transactionId;

                            // These are added after the page is built and reach it through
                            // setPrintContent below.
                            moreData.Add("gstrate", transactionDetails["gstrate"].ToString());
                            moreData.Add("gstamount", transactionDetails["gstamount"].ToString());

                            break;
                        case (int)Config.TransactionType.PayCompound:
                            receipt.Add(AppResources.CompoundNo, transactionDetails["compoundNo"].ToString());
                            receipt.Add(AppResources.OffenceCode, transactionDetails["offenceCode"].ToString());
                            receipt.Add(AppResources.StateLabel.Replace(":", ""), transactionDetails["state"].ToString());
                            receipt.Add(AppResources.CouncilLabel.Replace(":", ""), transactionDetails["council"].ToString());
                            receipt.Add(AppResources.Area, transactionDetails["area"].ToString());
                            receipt.Add(AppResources.Street, transactionDetails["street"].ToString());
                            receipt.Add(AppResources.BayNumber, transactionDetails["bay"].ToString());
                            receipt.Add(AppResources.VehicleNumber, transactionDetails["vehicleNo"].ToString());
                            receipt.Add(AppResources.VehicleType, transactionDetails["vehicleType"].ToString());
                            receipt.Add(AppResources.VehicleColor, transactionDetails["vehicleColour"].ToString());
                            receipt.Add(AppResources.VehicleModel, transactionDetails["vehicleModel"].ToString());
                            // For compounds the credit row is computed as charge times
                            // Config.CONVERSION_RATE, while the amount row shows the charge itself
                            // after RM.
                            receipt.Add(AppResources.TotalCredits, (Convert.ToInt32(transactionDetails["charge"].ToString()) * Config.CONVERSION_RATE).ToString());
                            receipt.Add(AppResources.TotalAmount, string.Format("RM{0}", transactionDetails["charge"]));

                            break;
                        case (int)Config.TransactionType.AddReserveBay:
                        case (int)Config.TransactionType.ExtendReserveBay:
                            // The rows of the bay receipt (ReserveBayDetailsPage.ShowReceipt), with the
                            // same company rule for the type and the credit paid.
                            receipt.Add(AppResources.Type, string.IsNullOrEmpty(transactionDetails["registrationNo"]?.ToString()) ? AppResources.Personal : AppResources.Commercial);
                            receipt.Add(AppResources.StateLabel.Replace(":", ""), transactionDetails["state"].ToString());
                            receipt.Add(AppResources.CouncilLabel.Replace(":", ""), transactionDetails["council"].ToString());
                            receipt.Add(AppResources.LocationLabel.Replace(":", ""), transactionDetails["area"].ToString());
                            receipt.Add(AppResources.BayNumber, transactionDetails["bayNo"].ToString());
                            receipt.Add(AppResources.Purpose, transactionDetails["purpose"].ToString());
                            receipt.Add(AppResources.VehicleType, transactionDetails["vehicle"].ToString());
                            // Bay dates drop the time part, unlike the parking start and end
                            // times.
                            receipt.Add(AppResources.StartDate, DateTime.Parse(transactionDetails["startDate"].ToString()).ToString(Config.DATE_FORMAT_NO_TIME));
                            receipt.Add(AppResources.EndDate, DateTime.Parse(transactionDetails["endDate"].ToString()).ToString(Config.DATE_FORMAT_NO_TIME));
                            receipt.Add(AppResources.TotalCredits, transactionDetails["credit"].ToString());
                            receipt.Add(AppResources.TotalAmount, Helper.CalculateAmount(Convert.ToInt32(transactionDetails["credit"].ToString())));

                            // Bay receipts pass only the customer code as extra print data.
                            moreData.Add("customerCode", transactionDetails["customerCode"].ToString());

                            break;
                    }

                    // A type with no case above gets only the common rows. For the generic page
                    // the enum name, such as PayParking, is passed as a string to the ReceiptPage
                    // constructor.
                    Config.TransactionType transactionType = (Config.TransactionType)history.type;

                    if (receiptPage == null)
                    {
                        // The description row is read back from the dictionary built at the top.
                        receiptPage = new ReceiptPage(receipt, transactionType.ToString(), transactionId, true, receipt[AppResources.Description]);
                    }

                    // This is awaited so the print content is set before the loading dialog closes
                    // and the page is shown.
                    await receiptPage.setPrintContent(history.type, receipt, moreData);

                    UserDialogs.Instance.HideLoading();

                    await Navigation.PushAsync(receiptPage);
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                await DisplayAlert(AppResources.Error, ex.Message, "OK");
            }
        }

        /// <summary>
        /// Returns the data token from readTransactionDetails for one history item. When status is
        /// not "1" it throws an Exception carrying the server msg, which PrepareDetails shows as an
        /// alert. As a side effect it writes transactionId.
        /// </summary>
        async Task<JToken> GetDetails(TransactionHistory transaction)
        {
            // Permit transactions send every rowID as JSON array text; for example, IDs a and b
            // become ["a","b"]. All other types send only the first rowID, and an empty rowID list
            // makes First throw.
            if (transaction.type == (int)Config.TransactionType.AddPermit || transaction.type == (int)Config.TransactionType.ExtendPermit)
            {
                transactionId = JsonConvert.SerializeObject(transaction.rowID);
            }
            else
            {
                transactionId = transaction.rowID.First();
            }

            // The query holds the ID, the numeric transaction type, the access token and the
            // country code.
            var result = await Config.UrlForAPI
                            .AppendPathSegment("readTransactionDetails")
                            .SetQueryParams(new
                            {
                                transactionID = transactionId,
                                type = transaction.type,
                                accessToken = Config.AccessToken,
                                countryCode = Helper.GetCountryCode()
                            })
                            .GetStringAsync();

            var jObject = JsonConvert.DeserializeObject<JObject>(result);
            if (jObject["status"].ToString() == "1")
            {
                return jObject["data"];
            }

            throw new Exception(jObject["msg"].ToString());
        }
    }
}
