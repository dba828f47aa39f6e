/*
 * Lets the user enter a vehicle number and opens the active parking list for it. While the page is
 * built, it also tries to read the phone's position into a shared static field.
 */
using System;

using ParkByAgent.Common;
using ParkByAgent.Translation;

using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
	public partial class PayParkingPage : ContentPage
	{
        /// <summary>
        /// Static, so other code can read it; it keeps its previous or default value until a
        /// position read succeeds.
        /// </summary>
        public static Position phoneLocation;

        public PayParkingPage()
		{
            InitializeComponent();
            vehicleNoText.Text = "";

			Helper.GetInitialData();

            // Async void, so the constructor returns before the position is known.
            DetectLocation();
        }

        public async void OnSearch(object sender, EventArgs e)
		{
            var vehicleNo = Helper.FormatVehicleNumber(vehicleNoText.Text);
			// Empty after formatting, so input that formats to nothing is rejected.
			if (vehicleNo.Length == 0) {
                await DisplayAlert("", AppResources.VehicleNumberRequired, "OK");
                return;
            }

			var nextPage = new PayParkingActiveListPage(vehicleNo);
			await Navigation.PushAsync(nextPage);
        }

		private async void DetectLocation()
		{
            try
            {
                if (!CrossGeolocator.Current.IsGeolocationEnabled)
                {
                    await DisplayAlert(AppResources.GPSNotEnabled, AppResources.PleaseEnableGPS, "OK");
                    return;
                }

                var locator = CrossGeolocator.Current;
                locator.DesiredAccuracy = 100;

                // Waits up to 20 seconds; a timeout or any other failure is swallowed below, and
                // phoneLocation is left unchanged.
                phoneLocation = await locator.GetPositionAsync(TimeSpan.FromSeconds(20), null, false);
            }
            catch (Exception)
            {
				//ok
			}
        }
	}
}
