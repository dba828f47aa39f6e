/*
 * Builds the home screen from the menu entries flagged for it, shown as pairs in a two-column
 * list, and fills the profile and balance labels from Config. Each time the page appears, it warns
 * if the stored balance is below the alert threshold.
 */
using System.Linq;
using System;
using Xamarin.Forms;

namespace ParkByAgent
{
	public partial class HomePage : ContentPage
	{
		public HomePage()
		{
			InitializeComponent();

            // Keeps entries whose ShowInHome is true. In MenuListData these are pay parking, sell
            // credit, member registration and transaction history.
            var homeMenus = new MenuListData().Where(m => m.ShowInHome != false).ToList();
            var model = new HomeMenu(homeMenus);


			TwoColumnListView.ItemsSource = model.ModelPairs;

			TwoColumnListView.ItemSelected += (sender, e) =>
			{
				// Clearing the selection lets the same tile be picked again. The handler then
				// fires again with a null item, which only clears it once more.
				TwoColumnListView.SelectedItem = null;
			};

			usernameLabel.Text = Config.FullName;
			emailLabel.Text = Config.Email;
			UpdateProfile();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			CheckBalance();
		}

		void OnProfile(object sender, EventArgs e)
		{
			var rootPage = (RootPage)App.Current.MainPage;
			rootPage.NavigateTo(new MenuItem { TargetType = typeof(ProfilePage) });
		}

		public void UpdateProfile()
		{
			balanceLabel.Text = string.Format("{0}: {1} {2}", Translation.AppResources.Balance, Config.Balance, Translation.AppResources.Credits);
			usernameLabel.Text = Config.FullName;
			emailLabel.Text = Config.Email;
		}

		private void CheckBalance()
		{
			// The comparison is strict: with a balance of 10 and an alert level of 10 there is no
			// warning, but a balance of 9 warns.
			if (Config.Balance < Config.BalanceAlert)
			{
				DisplayAlert(Translation.AppResources.LowCreditAlert, string.Format("{0} {1} {2}", Translation.AppResources.LowCreditMessage, Config.BalanceAlert, Translation.AppResources.Credits), "OK");
			}
		}
	}
}
