/*
 * Hosts the app after login, with a MenuPage drawer and a detail navigation stack rooted at
 * HomePage. NavigateTo handles both drawer picks and button handlers: it rebuilds the home stack,
 * pushes a new page or logs out. On each appearance it checks connectivity and calls the
 * credit-balance endpoint to detect an expired token. It refreshes the home balance when that call
 * succeeds.
 */
using System;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace ParkByAgent
{
	public class RootPage : MasterDetailPage
	{
		MenuPage menuPage;
		/// <summary>
		/// Each SetHomePage call replaces this stack, dropping any pages pushed earlier.
		/// </summary>
		NavigationPage naviPage;
		public RootPage()
		{
			menuPage = new MenuPage();
			Master = menuPage;

			// This must run before any NavigateTo call, because pushes go to naviPage.
			SetHomePage();
			menuPage.Menu.ItemSelected += (sender, e) => {
				if (e.SelectedItem != null)
				{
					NavigateTo(e.SelectedItem as MenuItem);
				}
				// Clearing the selection lets the same entry be chosen again. The null event this
				// raises is skipped by the check above.
				menuPage.Menu.SelectedItem = null;
			};

			MasterBehavior = MasterBehavior.Popover;
		}

		protected override void OnAppearing()
		{
			CheckInternet();

			CheckTokenExpired();

			base.OnAppearing();
		}

		public void NavigateTo(MenuItem menu)
		{
			if (menu.TargetType == typeof(LoginPage))
			{
				Logout();
				return;
			}

			if (menu.TargetType == typeof(HomePage))
			{
				SetHomePage();
			}
			else
			{
				// Builds the page by reflection. Args must match a constructor of TargetType, or
				// this call throws.
				Page displayPage = (Page)Activator.CreateInstance(menu.TargetType, menu.Args);
                
                if(menu.Title != null){
                    displayPage.Title = menu.Title;
                }
				naviPage.PushAsync(displayPage);
			}

			IsPresented = false;
		}

		/// <summary>
		/// Config is cleared first. The new login stack then replaces MainPage, so this RootPage is
		/// discarded.
		/// </summary>
		private void Logout()
		{
			Config.Clear();

			NavigationPage naviPage = new NavigationPage(new LoginPage());
			naviPage.BarBackgroundColor = Color.FromHex(Application.Current.Resources["PrimaryColor"].ToString());


			Application.Current.MainPage = naviPage;
		}

		private void SetHomePage()
		{
			var homePage = new HomePage();
			naviPage = new NavigationPage(homePage);
			naviPage.BarBackgroundColor = Color.FromHex(Application.Current.Resources["PrimaryColor"].ToString());
			naviPage.BarTextColor = Color.White;
			// Every push onto this stack re-runs the connectivity check.
			naviPage.Pushed += (sender, e) =>
			{
				CheckInternet();
			};

			Detail = naviPage;
		}

		async private void CheckTokenExpired()
		{
			Acr.UserDialogs.UserDialogs.Instance.ShowLoading();

			var creditBalanceUrl = Config.UrlForAPI.AppendPathSegment("readCreditBalance")
											   .SetQueryParams(new
											   {
												   accessToken = Config.AccessToken
											   });
			try
			{
				var result = JsonConvert.DeserializeObject<JObject>(await creditBalanceUrl.GetStringAsync());

				Acr.UserDialogs.UserDialogs.Instance.HideLoading();

				// Only a status "0" whose msg contains "expired" logs the user out. Other statuses
				// and exceptions leave the session in place.
				if (result["status"].ToString() == "0" && result["msg"].ToString().Contains("expired"))
				{
					Logout();
				}
				else if (result["status"].ToString() == "1")
				{
					// The new balance is stored only when the visible detail page is HomePage.
					var curPage = ((NavigationPage)((RootPage)App.Current.MainPage).Detail).CurrentPage;

					if (curPage.GetType() == typeof(HomePage))
					{
						Config.Balance = (int)result["data"]["creditBalance"];
						((HomePage)curPage).UpdateProfile();
					}
				}
			}
			catch (Exception)
			{
				Acr.UserDialogs.UserDialogs.Instance.HideLoading();
			}
		}

		async private void CheckInternet()
		{
			bool isConnected = await Helper.IsConnected();

			if (!isConnected)
			{
				Acr.UserDialogs.UserDialogs.Instance.HideLoading();

				await DisplayAlert(Translation.AppResources.NoInternetData, Translation.AppResources.MakeSureConnectToInternet, "OK");
			}
		}
	}
}
