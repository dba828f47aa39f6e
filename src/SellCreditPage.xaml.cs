/*
 * Lets the agent sell credit, entered in whole RM, to a member found by email or mobile number.
 * OnPay checks the input and the agent's balance. FindMember then looks the member up and shows a
 * PopupConfirmPage with the details. TransferCredit makes the sale using the email, mobileNo and
 * amount fields that OnPay and FindMember leave behind, so it must come after them. On success,
 * ShowReceipt lowers Config.Balance and opens a printable ReceiptPage.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Flurl;
using Newtonsoft.Json;
using Flurl.Http;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Rg.Plugins.Popup.Services;
using ParkByAgent.Translation;

namespace ParkByAgent
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SellCreditPage : ContentPage
	{
		/// <summary>
		/// Whole RM entered by the agent; the credits sold are this value times
		/// Config.CONVERSION_RATE.
		/// </summary>
		private int amount;
		private string name;
		private string memberBalance;
		/// <summary>
		/// Trimmed text of the member field, which FindMember sorts into either email or mobileNo.
		/// </summary>
		private string member;
		private string email, mobileNo;


		/// <summary>
		/// Inclusive bounds in RM, shown on the page and enforced by OnPay.
		/// </summary>
		private const int MIN_AMOUNT = 1;
		private const int MAX_AMOUNT = 200;

		public SellCreditPage()
		{
			InitializeComponent();

			memberText.Text = "";
			minimumLabel.Text = string.Format("{0}: RM{1}", AppResources.Minimum, MIN_AMOUNT);
			maximumLabel.Text = string.Format("{0}: RM{1}", AppResources.Maximum, MAX_AMOUNT);
		}


		public async void OnPay(object sender, EventArgs e)
		{
			string invalidAmountHeader = AppResources.InvalidAmount;
			string invalidAmountDetails = string.Format(AppResources.AmountRequirement, MIN_AMOUNT, MAX_AMOUNT);

			// Empty or whitespace-only input is rejected before the amount is parsed.
			member = memberText.Text.Trim();

			if (member.Length == 0)
			{
				await DisplayAlert("", AppResources.EmailOrMobileRequired, "OK");
				return;
			}

			// is amount an integer number
			if (!Int32.TryParse(creditText.Text, out amount))
			{
				// TryParse fails on empty text and on decimals such as "10.5", so only whole RM
				// amounts get through.
				await DisplayAlert(invalidAmountHeader, invalidAmountDetails, "OK");
				return;
			}
			// is amount within minimum/maximum range
			if (amount > MAX_AMOUNT || amount < MIN_AMOUNT)
			{
				// For example, 0 and 250 are rejected, while 1 and 200 are accepted.
				await DisplayAlert(invalidAmountHeader, invalidAmountDetails, "OK");
				return;
			}
			// check balance
			if ((amount * Config.CONVERSION_RATE) > Config.Balance)
			{
				// The credits needed exceed the agent's balance. The agent may open a top-up page
				// modally, but either way this payment ends here and has to be started again.
				if (await DisplayAlert(AppResources.NotEnoughCredit, AppResources.WouldYouTopupNow, AppResources.Topup, AppResources.Cancel))
				{
					TopupPage topupPage = new TopupPage();
					await Navigation.PushModalAsync(topupPage);
				}
				return;
			}
			// Reached only after every check passes; FindMember shows the member for confirmation,
			// and no credit moves in this step.
			await FindMember();
		}

		public async void TransferCredit()
		{
			UserDialogs.Instance.ShowLoading();

			// Sends credits, not RM: with a rate of 100, an amount of 20 sends 2000. Exactly one
			// of email and mobileNo is non-empty, as FindMember left them.
			Url url = Config.UrlForAPI
							.AppendPathSegment("sellCredit")
							.SetQueryParams(new
							{
								email = email,
								mobileNo = mobileNo,
								credit = amount * Config.CONVERSION_RATE,
								accessToken = Config.AccessToken,
								countryCode = Helper.GetCountryCode()
							});

			try
			{
				var response = await url.GetStringAsync();

				JObject jsonObject = JsonConvert.DeserializeObject<JObject>(response);

				UserDialogs.Instance.HideLoading();

				if (jsonObject["status"].ToString() == "1")
				{
					// Not awaited; ShowReceipt shows its own alert if any expected field is
					// missing from the reply.
					ShowReceipt(jsonObject);
				}
				else
				{
					await DisplayAlert("", jsonObject["msg"].ToString(), "OK");
				}
			}
			catch (Exception e)
			{
				UserDialogs.Instance.HideLoading();

				string errorMessage = e.Message;

				if (e.GetType() == typeof(JsonReaderException))
				{
					errorMessage = AppResources.PleaseRetryAgain;
				}

				await DisplayAlert(AppResources.Error, errorMessage, "OK");
			}
		}

        private async void ShowReceipt(JToken result)
        {
            try
            {
                JToken data = result["data"];
                // The receipt number and the transaction id come from the top level of the reply
                // and the other figures from "data", while the date is the device's current time.
                var receiptDetails = new Dictionary<string, string>()
                {
                    { AppResources.ReceiptNo, result["referenceNo"].ToString() },
                    { AppResources.Date, DateTime.Now.ToString(Config.DATE_FORMAT) },
                    { AppResources.AgentCode, Config.AgentCode },
                    { AppResources.AgentCompany, Config.AgentCompany },
                    { AppResources.Description , data["description"].ToString() },
                    { AppResources.Name, name },
                    { AppResources.EmailOrMobile, data["to"].ToString() },
                    { AppResources.TotalAmount, string.Format("RM {0}", data["rm"]) },
                    { AppResources.TotalCredits, string.Format("{0} {1}", data["credit"], AppResources.Credits) },
                    { AppResources.PreviousBalance, string.Format("{0} {1}", data["previousBalance"], AppResources.Credits) },
                    { AppResources.CurrentBalance, string.Format("{0} {1}", data["newBalance"], AppResources.Credits) }
            };

                // The agent's local balance is reduced by the credit the server reports, not by
                // amount * CONVERSION_RATE, so it matches the printed receipt.
                var creditUsed = Convert.ToInt32(data["credit"].ToString());
                Config.Balance = Config.Balance - creditUsed;


                var receiptPage = new ReceiptPage(receiptDetails, Config.TransactionType.SellCredit.ToString(), result["id"].ToString(), false, "");

                // print
                var printDetails = new Dictionary<string, string>();
                printDetails.Add("total", data["credit"].ToString());
                // Print content is set before the page is pushed, and "total" carries the credit
                // count the server reported.
                await receiptPage.setPrintContent((int)Config.TransactionType.SellCredit, receiptDetails, printDetails);

                await Navigation.PushAsync(receiptPage);
            }
            catch (Exception e)
            {
                await DisplayAlert("", e.Message, "OK");
            }
        }


		private async System.Threading.Tasks.Task FindMember()
		{
			// reset
			email = "";
			// Both are cleared so that an identifier from an earlier lookup is not sent along with
			// the new one.
			mobileNo = "";

			if (Helper.IsEmail(member))
			{
				email = member;
			}
			else
			{
				// Anything not matching the email pattern is sent as a mobile number; IsPhone is
				// not applied here.
				mobileNo = member;
			}

			UserDialogs.Instance.ShowLoading();

			Url url = Config.UrlForAPI
							.AppendPathSegment("findMember")
							.SetQueryParams(new
							{
								email = email,
								mobileNo = mobileNo,
								memberID = "",
								accessToken = Config.AccessToken,
								countryCode = Helper.GetCountryCode()
							});

			try
			{
				var response = await url.GetStringAsync();

				JObject jsonObject = JsonConvert.DeserializeObject<JObject>(response);

				UserDialogs.Instance.HideLoading();

				if (jsonObject["status"].ToString() == "1")
				{
					// Kept in a field because ShowReceipt later puts the name on the receipt.
					name = jsonObject["data"]["name"].ToString();
					memberBalance = jsonObject["data"]["creditBalance"].ToString();

					// The total line shows the RM amount followed by its credit count; for
					// example, RM 20 lists 2000 credits at a rate of 100.
					var details = new Dictionary<string, string>()
					{
						{ AppResources.Email, jsonObject["data"]["email"].ToString() },
						{ AppResources.Mobile, jsonObject["data"]["mobileNo"].ToString() },
						{ AppResources.Name, name },
						{ AppResources.TotalAmount, string.Format("RM {0} ({1} {2})", amount, amount * Config.CONVERSION_RATE, AppResources.Credits)},
						{ AppResources.CurrentBalance, string.Format("{0} {1}", memberBalance, AppResources.Credits)}
					};

					await PopupNavigation.PushAsync(new PopupConfirmPage(details));
				}
				else
				{
					// Any non-"1" status is shown as member not found, whatever message the server
					// returns.
					await DisplayAlert("", AppResources.MemberNotFound, "OK");
				}
			}
			catch (Exception e)
			{
				UserDialogs.Instance.HideLoading();

				string errorMessage = e.Message;

				if (e.GetType() == typeof(JsonReaderException))
				{
					errorMessage = AppResources.PleaseRetryAgain;
				}

				await DisplayAlert(AppResources.Error, errorMessage, "OK");
			}
		}

	}
}
