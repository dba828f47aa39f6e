/*
 * Sets up the app's language and first page, then checks the Play Store listing for a different
 * version on start. The constructor applies Config.Language to the translated resources and the
 * platform locale, and creates an empty API URL file if none exists. It opens RootPage when an
 * access token is stored, otherwise a login page inside a colored navigation bar.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using HtmlAgilityPack;
using System.Linq;
using Flurl.Http;
using Flurl;
using System.Globalization;
using ParkByAgent.Translation;

namespace ParkByAgent
{
	public partial class App : Application
	{
		public App()
		{
			InitializeComponent();

			// The culture has to be set before AppResources.TimeFormat is read below, so the time
			// format follows the chosen language.
			CultureInfo cultureInfo = new CultureInfo(Config.Language);
			ParkByAgent.Translation.AppResources.Culture = cultureInfo;
			DependencyService.Get<ILocalize>().SetLocale(cultureInfo);
			string fileName = Config.API_URL_FILENAME;
			if (!DependencyService.Get<IInfoService>().FileExists(fileName))
			{
				DependencyService.Get<IInfoService>().SaveFileAsync(fileName, "");
			}
			Config.TIME_FORMAT = AppResources.TimeFormat;
			if (Config.AccessToken != "")
			{
				MainPage = new RootPage();
			}
			else
			{
				var nav = new NavigationPage(new LoginPage());
				nav.BarBackgroundColor = Color.FromHex(Application.Current.Resources["PrimaryColor"].ToString());
				MainPage = nav;
			}
		}

		protected override void OnStart()
		{
			// Not awaited, so startup goes on while the store page downloads; CheckForUpdate
			// catches its own exceptions.
			CheckForUpdate();
		}

		protected override void OnSleep()
		{
		}

		protected override void OnResume()
		{
		}

		private async Task CheckForUpdate()
        {
			try
			{
				string packageName = DependencyService.Get<IInfoService>().PackageName;
				string storeUrl = string.Format("https://play.google.com/store/apps/details?id={0}&hl=en", packageName);

				var storeHtml = await storeUrl.GetStringAsync();
				HtmlDocument doc = new HtmlDocument();
				doc.LoadHtml(storeHtml);

				// Any mismatch with the installed version name triggers the prompt, not only a
				// higher store version; for example, store "2.1" against installed "2.1.0" still
				// prompts.
				if (doc.DocumentNode.Descendants("div").FirstOrDefault(x => x.Attributes.Contains("itemprop") && x.Attributes["itemprop"].Value == "softwareVersion").InnerText.Trim() != DependencyService.Get<IInfoService>().AppVersionName)
				{
					var message = AppResources.PleaseUpdate;
					var answer = await MainPage.DisplayAlert(AppResources.NewVersionAvailable, message, AppResources.UpdateNow, AppResources.Later);
					if (answer)
					{
						Device.OpenUri(new Uri(storeUrl));
					}
				}
			}
			catch
			{
			}
        }
    }
}
