/*
 * Popup that asks the server to mail a transaction's receipt to an entered address. The
 * transaction type and id come from the page that opened the popup, which is expected to be a
 * ReceiptPage or an ePermitReceiptPage. After the request, the loading dialog is hidden and the
 * outcome message is passed back to that same page through its Notify method.
 */
using System;
using System.Net.Http;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
	public partial class PopupEmail : PopupPage
	{
        /// <summary>
        /// Held as object and checked by exact type on each send. Any other page type leaves the
        /// transaction fields empty and gets no Notify call.
        /// </summary>
        object originPage;

		public PopupEmail(ref object originPage)
		{
			InitializeComponent();
            this.originPage = originPage;
            emailText.Text = string.Empty;
		}

        public async void OnSend(object sender, EventArgs e)
        {
            errorLabel.Text = "";

            string email = emailText.Text.Trim();
            if (email.Length == 0)
            {
                errorLabel.Text = Translation.AppResources.EmailRequired;
                return;
            }
            else if (!Helper.IsEmail(email))
            {
                errorLabel.Text = Translation.AppResources.InvalidEmail;
                return;
            }

            string transactionType = string.Empty, transactionId = string.Empty;

            // GetType equality matches exact types only, so a subclass of either receipt page
            // falls through both branches.
            if (originPage.GetType() == typeof(ReceiptPage))
            {
                transactionType = ((ReceiptPage)originPage).TransactionType;
                transactionId = ((ReceiptPage)originPage).TransactionID;

            }
            else if (originPage.GetType() == typeof(ePermitReceiptPage))
            {
                if (((ePermitReceiptPage)originPage).extend)
                {
                    transactionType = Config.TransactionType.ExtendPermit.ToString();

                }
                else
                {
                    transactionType = Config.TransactionType.AddPermit.ToString();
                }

                // A single permit row sends its rowID. Otherwise all permit ids in permitList are
                // joined, so ids 12 and 15 become "[12,15]".
                if (((ePermitReceiptPage)originPage).rowID != String.Empty)
                {
                    transactionId = ((ePermitReceiptPage)originPage).rowID;
                }
                else
                {
                    string saveLoc = string.Empty;
                    foreach (Permit obj in ((ePermitReceiptPage)originPage).permitList)
                    {
                        saveLoc += obj.permitID + ",";
                    }

                    transactionId = string.Format("[{0}]", saveLoc.TrimEnd(','));
                }
            }

            UserDialogs.Instance.ShowLoading(Translation.AppResources.Sending);

            // The transaction values and the email travel as query parameters of a GET to
            // mailToClient.
            var url = Config.UrlForAPI.AppendPathSegment("mailToClient").SetQueryParams(new
            {
                transactionType = transactionType,
                transactionId = transactionId,
                email = email,
                lang = Helper.GetCountryCode()
            });

            string msg;

            try
            {
                JObject result = JsonConvert.DeserializeObject<JObject>(await url.GetStringAsync());

                // The popups close before the status is read, so both success and a server-side
                // error end with the popup gone.
                await PopupNavigation.PopAllAsync(true);

                if (result["status"].ToString() == "1")
                {
                    msg = Translation.AppResources.EmailSent;
                }
                else
                {
                    msg = result["msg"].ToString();
                }

            }
            catch (JsonReaderException)
            {
                // Unlike the general catch, this path leaves the popups open while the retry
                // message goes to the origin page.
                msg = Translation.AppResources.PleaseRetryAgain;
            }
            catch (Exception ex)
            {
                await PopupNavigation.PopAllAsync(true);
                msg = ex.Message;
            }
            finally
            {
                // Runs on every path, so the loading dialog shown before the request is dismissed.
                UserDialogs.Instance.HideLoading();
            }

            if (originPage.GetType() == typeof(ReceiptPage))
            {
                ((ReceiptPage)originPage).Notify(msg);

            }
            else if (originPage.GetType() == typeof(ePermitReceiptPage))
            {
                ((ePermitReceiptPage)originPage).Notify(msg);
            }
        }

        public void OnCancel(object sender, EventArgs e)
        {
            PopupNavigation.PopAsync(true);
        }

        /// <summary>
        /// Lets the caller prefill the address after construction.
        /// </summary>
        public void SetEmail(string email)
        {
            emailText.Text = email;
        }
	}
}
