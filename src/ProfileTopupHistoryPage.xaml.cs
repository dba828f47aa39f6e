/*
 * Fetches the agent's top-up history from the server when the page is built and shows it in a list
 * grouped by day, newest first. Once data arrives, historyGrouped is replaced rather than edited
 * and then bound to the list again. Tapping a row turns that record into a labelled receipt and
 * opens ReceiptPage with it, after the receipt's print content has been prepared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ParkByAgent.Translation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    public partial class ProfileTopupHistoryPage : ContentPage
    {
        /// <summary>
        /// This is the list's ItemsSource. The list keeps its own reference, so each new collection
        /// assigned here must be bound again.
        /// </summary>
        ObservableCollection<Grouping<string, TopupHistory>> historyGrouped;

        public ProfileTopupHistoryPage()
        {
            InitializeComponent();
            // loadData is async void and is not awaited, so construction finishes before the
            // request does.
            loadData();
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;

            var historyDetails = (TopupHistory)e.Item;

            PrepareDetails(historyDetails);
        }

        async void loadData()
        {
            // An empty collection is bound first, so the list shows nothing while the data loads.
            historyGrouped = new ObservableCollection<Grouping<string, TopupHistory>>();

            listviewHistory.ItemsSource = historyGrouped;
            UserDialogs.Instance.ShowLoading();

            Url url = Config.UrlForAPI
                .AppendPathSegment("readTopupHistory")
                .SetQueryParams(new
                {
                    accessToken = Config.AccessToken,
                    country = Helper.GetCountryCode()
                });

            try
            {
                var strRes = await url.GetStringAsync();
                var res = JsonConvert.DeserializeObject<JObject>(strRes);

                UserDialogs.Instance.HideLoading();

                if (res["status"].ToString() == "1") //success
                {
                    var history = JsonConvert.DeserializeObject<List<TopupHistory>>(res["data"].ToString());

                    // The sort must come before GroupBy, which keeps the order in which keys and
                    // items are first seen. As a result, days come newest first and each day's
                    // items are newest first. Each key is the day written as day, full month name
                    // and year in the current culture.
                    var grouped = history
                                .OrderByDescending(h => h.transactionDate)
                                .GroupBy(h => h.transactionDate.ToString("dd MMMM yyyy"))
                                .Select(transactionGroup => new Grouping<string, TopupHistory>(transactionGroup.Key, transactionGroup));
                    
                    historyGrouped = new ObservableCollection<Grouping<string, TopupHistory>>(grouped);
                    listviewHistory.ItemsSource = historyGrouped;
                    // An empty data array still counts as success, so the no-result header is set
                    // here as well.
                    if (history.Count == 0)
                    {
                        listviewHistory.Header = AppResources.NoResultFound;
                        listviewHistory.HorizontalOptions = LayoutOptions.Center;
                    }
                }
                else
                {
                    string msg = res["msg"].ToString();
                    // Any server message containing "found", in any letter case, is replaced by
                    // the localised no-result text.
                    if (msg.ToLower().Contains("found")) msg = AppResources.NoResultFound;
                    listviewHistory.Header = msg;
                    listviewHistory.HorizontalOptions = LayoutOptions.Center;
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                string msg = ex.Message;
                if (ex.GetType() == typeof(JsonReaderException)) msg = AppResources.PleaseRetryAgain;
                await this.DisplayAlert(AppResources.Error, msg, "OK");
            }
        }

        async void PrepareDetails(TopupHistory history)
        {
            try
            {
                // The keys are localised labels, so two labels with the same text would make the
                // initialiser or Add throw ArgumentException.
                Dictionary<string, string> data = new Dictionary<string, string>()
                {
                    { AppResources.ReceiptNo, history.receiptNo },
                    { AppResources.Date, history.transactionDate.ToString(Config.DATE_FORMAT)},
                    { AppResources.AgentCode, Config.AgentCode },
                    { AppResources.AgentCompany, Config.AgentCompany },
                    { AppResources.Description, history.description },
                };

                Dictionary<string, string> totalDict = new Dictionary<string, string>();
                data.Add(AppResources.Email, Config.Email);
                data.Add(AppResources.TotalAmount, Helper.CalculateAmount(history.credit));
                data.Add(AppResources.TotalCredits, $"{history.credit} {AppResources.Credits}");

                // Only the credit total goes into the totals passed on for printing.
                totalDict.Add("total", history.credit.ToString());


                Config.TransactionType transType = Config.TransactionType.Topup;

                var receiptPage = new ReceiptPage(data, transType.ToString(), history.receiptNo, true, AppResources.Details);
                // The print content is prepared before the page is pushed, so it is ready when the
                // receipt opens.
                await receiptPage.setPrintContent((int)transType, data, totalDict);
                UserDialogs.Instance.HideLoading();

                await this.Navigation.PushAsync(receiptPage);
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                await this.DisplayAlert(AppResources.Error, ex.Message, "OK");
            }
        }
    }
}
