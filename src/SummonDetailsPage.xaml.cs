/*
 * Shows one summons and lets the agent pay it with credits. The constructor works out the credit
 * cost, writes the display text into the summons and binds the page to it. OnPay asks for
 * confirmation and then runs MakePayment. That method checks the locally held balance, offers a
 * top-up when the balance is short, and otherwise calls paySummon. On success it lowers the local
 * balance and ShowReceipt builds the receipt and pushes a ReceiptPage.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ParkByAgent.Common;
using ParkByAgent.Translation;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ParkByAgent
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SummonDetailsPage : ContentPage
    {
        public SummonDetailsPage(Summon summon)
        {
            InitializeComponent();

            // Convert.ToInt32 on a decimal rounds to the nearest integer, with halves going to the
            // even number. For example, a charge of 10 at a rate of 2 gives 20 credits.
            totalCreditRequired = Convert.ToInt32(summon.charge * Config.CONVERSION_RATE);
            // This changes the Summon object passed in, so the same instance held by a
            // SummonListPage shows the new text too.
            summon.AmountAndCredit = string.Format("RM{0} ({1} {2})", summon.charge, totalCreditRequired, AppResources.Credits);

            this.summon = summon;
            // Only the exact string "1" shows the button; null or any other value hides it.
            payButton.IsVisible = summon.allowCompoundPayment == "1";
            BindingContext = this.summon;
        }

        Summon summon;
        int totalCreditRequired;

        async void OnPay(System.Object sender, System.EventArgs e)
        {
            var response = await DisplayAlert(AppResources.Confirm, AppResources.PaySummonNow, "OK", AppResources.Cancel);

            if (response)
                MakePayment();
        }

        async void MakePayment()
        {
            // The check uses the cached Config.Balance, not a fresh server balance.
            if (totalCreditRequired > Config.Balance)
            {
                var response = await DisplayAlert(AppResources.NotEnoughCredit, AppResources.WouldYouTopupNow, AppResources.Topup, AppResources.Cancel);
                if (response)
                {
                    TopupPage topUpPage = new TopupPage();
                    await Navigation.PushModalAsync(topUpPage);
                }

                // The method returns whether or not a top-up was started, so the agent must press
                // pay again afterwards.
                return;
            }

            UserDialogs.Instance.ShowLoading();

            Url url = Config.UrlForAPI.AppendPathSegment("paySummon").SetQueryParams(new
            {
                summon_id = summon.id,
                accessToken = Config.AccessToken,
                country_code = Helper.GetCountryCode()
            });

            try
            {
                JObject json = JsonConvert.DeserializeObject<JObject>(await url.GetStringAsync());
                UserDialogs.Instance.HideLoading();
                if (json["status"].ToString() == "1")
                {
                    // The local balance is lowered only when the server reports success, to match
                    // the charge made there.
                    Config.Balance -= totalCreditRequired;
                    ShowReceipt(json["data"]);
                }
                else
                {
                    await DisplayAlert("", json["msg"].ToString(), "OK");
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
        }

        async void ShowReceipt(JToken data)
        {
            // The keys are localized labels, and adding two equal keys throws, so every label must
            // be distinct. The colons are removed from the state and council labels for receipt
            // use.
            Dictionary<string, string> receiptDetails = new Dictionary<string, string>
            {
                { AppResources.ReceiptNo, data["receiptNo"].ToString() },
                { AppResources.Date, data["date"].ToString() },
                { AppResources.AgentCode, Config.AgentCode },
                { AppResources.Description, AppResources.PaySummonMenu },
                { AppResources.CompoundNo, summon.compoundNo},
                { AppResources.OffenceCode, summon.offenceCode},
                { AppResources.StateLabel.Replace(":",""), summon.state},
                { AppResources.CouncilLabel.Replace(":",""), summon.council},
                { AppResources.Area, summon.area},
                { AppResources.BayNumber, summon.bay},
                { AppResources.VehicleNumber, summon.vehicleNo},
                { AppResources.TotalAmount, string.Format("RM{0}", summon.charge)},
                { AppResources.TotalCredits, Convert.ToInt32(summon.charge * Config.CONVERSION_RATE).ToString()},
            };

            // The same enum value is passed as a string to the ReceiptPage constructor and as an
            // int to setPrintContent.
            var reportedType = Config.TransactionType.PayCompound;
            var id = data["transactionID"].ToString();
            var receiptPage = new ReceiptPage(receiptDetails, reportedType.ToString(), id, false, "");
            var extraInfo = new Dictionary<string, string>();
            
            // The print content is prepared before the page is shown.
            await receiptPage.setPrintContent((int)reportedType, receiptDetails, extraInfo);

            await Navigation.PushAsync(receiptPage);
        }
    }
}
