/*
 * Shows a popup listing key/value details, and on confirm closes every popup and then runs the
 * pending action on whichever known page is on top of the main detail navigation stack, while
 * cancel closes only the top popup.
 */
using System;
using System.Collections.Generic;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    public partial class PopupConfirmPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public PopupConfirmPage(Dictionary<string, string> details)
        {
            InitializeComponent();
            listView.ItemsSource = details;
            // Each row gets 23 units of height, so four entries give a 92-unit list.
            listView.HeightRequest = details.Count * 23;
            // Clearing the selection stops a tapped row from staying highlighted.
            listView.ItemSelected += (sender, e) =>
            {
                ((ListView)sender).SelectedItem = null;
            };
        }

        async void OnConfirm(object sender, EventArgs e)
        {
            await PopupNavigation.PopAllAsync();
            // The casts assume the main page is a RootPage whose Detail is a NavigationPage, and
            // they throw otherwise.
            var page = ((Xamarin.Forms.NavigationPage)((RootPage)Xamarin.Forms.Application.Current.MainPage).Detail).CurrentPage;

            // These are exact type matches, so a subclass page or any other page gets no action.
            if (page.GetType() == typeof(PayParkingExtendPage))
            {
                ((PayParkingExtendPage)page).ExtendParking();
            }
            else if (page.GetType() == typeof(SellCreditPage))
            {
                ((SellCreditPage)page).TransferCredit();
            }
            else if (page.GetType() == typeof(PayParkingDetailsPage))
            {
                ((PayParkingDetailsPage)page).MakePayment();
            }
            else if (page.GetType() == typeof(ReserveBayDetailsPage))
            {
                ((ReserveBayDetailsPage)page).Submit();
            }
        }
        void OnCancel(object sender, System.EventArgs e)
        {
            PopupNavigation.PopAsync();
        }
    }
}
