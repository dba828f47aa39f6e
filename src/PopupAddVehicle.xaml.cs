/*
 * Popup that collects a vehicle number and description, validates both, and passes the new Vehicle
 * to the page that opened it. That page is either set by the caller through originPage or taken
 * from the current detail page, and only three page types accept the vehicle. The popup closes
 * after any accepted entry, and also on cancel.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using ParkByAgent.Translation;

namespace ParkByAgent
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupAddVehicle : PopupPage
    {
        /// <summary>
        /// Public so the opener can name itself as the recipient; when left null, OnConfirm falls
        /// back to the top detail page.
        /// </summary>
        public Page originPage;
        public PopupAddVehicle()
        {
            InitializeComponent();
            enterVehicleLabel.Text = string.Format("{0} {1}", AppResources.PleaseEnter, AppResources.VehicleNumber);
            enterDescLabel.Text = string.Format("{0} {1}", AppResources.PleaseEnter, AppResources.Description);
            // The entries start empty rather than null, so the Trim and length checks in OnConfirm
            // see a string.
            vehicleText.Text = "";
            descText.Text = "";
        }

        public void OnConfirm(object sender, EventArgs e)
        {
            // The vehicle number is checked first, so with both fields blank only its prompt is
            // shown.
            string vehicleNo = Helper.FormatVehicleNumber(vehicleText.Text);
            string description = descText.Text.Trim();

            if (vehicleNo.Length == 0)
            {
                DisplayAlert("", string.Format("{0} {1}", AppResources.PleaseEnter, AppResources.VehicleNumber), "OK");
                return;
            }
            else if (description.Length == 0)
            {
                DisplayAlert("", string.Format("{0} {1}", AppResources.PleaseEnter, AppResources.Description), "OK");
                return;
            }

            Vehicle vehicle = new Vehicle() { vehicleNo = vehicleNo, description = description };
            if (originPage == null)
            {
                originPage = (((RootPage)Application.Current.MainPage).Detail as NavigationPage).CurrentPage;
            }
            // An origin page of any other type receives nothing, yet the popup still closes below.
            if (originPage.GetType() == typeof(MemberRegistrationAddVehiclePage))
            {
                ((MemberRegistrationAddVehiclePage)originPage).AddVehicle(vehicle);
            }
            else if (originPage.GetType() == typeof(ePermitSelectVehiclePage))
            {
                ((ePermitSelectVehiclePage)originPage).AddVehicle(vehicle);
            }
            else if (originPage.GetType() == typeof(ReserveBaySelectVehiclePage))
            {
                ((ReserveBaySelectVehiclePage)originPage).AddVehicle(vehicle);
            }

            // Closes with animation; the popup shows no result once the vehicle has been handed to
            // the origin page.
            PopupNavigation.PopAsync(true);
        }

        public void OnCancel(object sender, EventArgs e)
        {
            PopupNavigation.PopAsync(true);
        }
    }
}
