/*
 * Shows the credit balance held in Config and offers top-up. One handler shows or hides the top-up
 * method section, and another opens TopupPage as a modal page. DisplayStatus shows a fixed success
 * alert.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    public partial class ProfileCreditPage : ContentPage
    {
        public ProfileCreditPage()
        {
            InitializeComponent();

            balanceLabel.Text = $"{Config.Balance.ToString()} credits";
        }

        void OnTopupMethod(object sender, EventArgs e)
        {
            topupMethodLayout.IsVisible = !topupMethodLayout.IsVisible;
        }

        void OnOnlinePayment(object sender, EventArgs e)
        {
            TopupPage topupPage = new TopupPage();
            // The push is not awaited, so the handler returns before the modal page appears.
            this.Navigation.PushModalAsync(topupPage);
        }

        void DisplayStatus()
        {
            var msg = "Payment have been received.\n";
            msg += " Your receipt no: 0123456780\n";
            msg += " Previous balance: ******\n";
            msg += " Topup amount: ******\n";
            msg += " New balance: ******\n";

            this.DisplayAlert("Successful", msg, "OK");
        }
    }
}
