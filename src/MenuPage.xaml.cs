/*
 * Drawer page that lists every MenuListData entry beside settings, profile and logout actions. Its
 * list view is exposed as Menu so RootPage can handle selections. Each button handler casts the
 * app's main page to RootPage and asks it to navigate.
 */
using System;
using Xamarin.Forms;

namespace ParkByAgent
{
	public partial class MenuPage : ContentPage
	{
		public ListView Menu { get; set; }

		public MenuPage()
		{
			InitializeComponent();

			if(Device.OS == TargetPlatform.Android)
			{
				settingsButton.WidthRequest = 65;
				settingsButton.HeightRequest = 55;
			}

			menuListView.BackgroundColor = Color.FromHex(Config.DRAWER_COLOR);
			menuListView.ItemsSource = new MenuListData();

			Menu = menuListView;
			UpdateProfile();
		}

		void OnSettings(object sender, EventArgs e)
		{
			var rootPage = (RootPage)App.Current.MainPage;
			rootPage.NavigateTo(new MenuItem { TargetType = typeof(SettingsPage) });
		}

		void OnProfile(object sender, EventArgs e)
		{
			var rootPage = (RootPage)Application.Current.MainPage;
			rootPage.NavigateTo(new MenuItem { TargetType = typeof(ProfilePage) });
		}

		void OnLogout(object sender, EventArgs e)
		{
			var rootPage = (RootPage)Application.Current.MainPage;
			// Logout goes through NavigateTo with LoginPage as the target. NavigateTo treats that
			// type as a logout and clears Config instead of pushing a page.
			rootPage.NavigateTo(new MenuItem { TargetType = typeof(LoginPage) });
		}

		public void UpdateProfile()
		{
			nameLabel.Text = Config.FullName;
		}
        
	}
}
