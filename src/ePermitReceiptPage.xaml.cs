/*
 * Shows a receipt for a permit payment: receipt number, date, agent code, description, member
 * contact and the permits. One constructor reads a response JToken with lowercase keys and prefers
 * the mobile number over the email. The other takes a ready contact string and a dictionary keyed
 * by the literal strings "Receipt No", "Date" and "Description". The buttons send email through a
 * popup, return to the home page, or handle printing. Notify shows a message on the main thread.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;

namespace ParkByAgent
{
    public partial class ePermitReceiptPage : ContentPage
    {
        public List<Permit> permitList;
        public string rowID = string.Empty;
        public bool extend;

        public ePermitReceiptPage (Member member, List<Permit> permitList, JToken receipt, bool extend = false)
		{
			InitializeComponent ();
            Title = "Successful";
            this.extend = extend;

            this.permitList = permitList;

            receiptNoLabel.Text = receipt["receiptNo"].ToString();
            receiptDateLabel.Text = receipt["date"].ToString();
            agentCodeLabel.Text = Config.AgentCode;
            descriptionLabel.Text = receipt["description"].ToString();

            // The mobile number wins whenever it is non-empty; otherwise the email is shown.
            if (!string.IsNullOrEmpty(member.mobileNo))
            {
                memberLabel.Text = member.mobileNo;
            }
            else
            {
                memberLabel.Text = member.email;
            }

            ePermitListView.ItemsSource = permitList;

            // Selection is cleared at once so rows never stay highlighted.
            ePermitListView.ItemSelected += (object sender, SelectedItemChangedEventArgs e) =>
            {
                ePermitListView.SelectedItem = null;
            };
        }

        public ePermitReceiptPage(string member, List<Permit> permitList, Dictionary<string, string> receipt, bool extend = false)
        {
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, true);
            this.extend = extend;

            this.permitList = permitList;

            // These keys are literal English text. A dictionary keyed by localized labels works
            // here only where those labels equal these strings exactly.
            receiptNoLabel.Text = receipt["Receipt No"].ToString();
            receiptDateLabel.Text = receipt["Date"].ToString();
            agentCodeLabel.Text = Config.AgentCode;
            descriptionLabel.Text = receipt["Description"].ToString();
            memberLabel.Text = member;
            
            ePermitListView.ItemsSource = permitList;
            ePermitListView.ItemSelected += (object sender, SelectedItemChangedEventArgs e) =>
            {
                ePermitListView.SelectedItem = null;
            };
        }

        void OnEmail(object sender, EventArgs e)
        {
            // Requires the app's MainPage to be a RootPage whose Detail is a NavigationPage; the
            // casts throw otherwise.
            var mainPage = ((RootPage)Application.Current.MainPage).Detail;
            object currentPage = ((NavigationPage)mainPage).CurrentPage;
            // The navigation stack's current page is handed to the email popup by reference.
            PopupNavigation.PushAsync(new PopupEmail(ref currentPage));
        }

        void OnDone(object sender, EventArgs e)
        {
            ((RootPage)Application.Current.MainPage).NavigateTo(new MenuItem
            {TargetType = typeof(HomePage) });
        }

        void OnPrint(object sender, EventArgs e)
        {
            
        }

        public void Notify(string msg)
        {
            // The alert is marshalled onto the main thread, so Notify can be called from a
            // background thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage.DisplayAlert("", msg, "OK");
            });
        }
    }
}
