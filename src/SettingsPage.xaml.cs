/*
 * Handles the settings screen. It shows the version reported by the platform, pushes the general
 * and printer settings pages, opens the profile through the root page and toggles a language
 * panel. Each language button stores a culture name in Config.Language and then calls
 * ChangeLanguage to apply it.
 */
using System;
using ParkByAgent.Translation;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            InitializeComponent();

            versionText.Text = string.Format("v{0}", DependencyService.Get<IInfoService>().AppVersionName);
        }

        void OnGeneral(object sender, EventArgs e)
        {
            Navigation.PushAsync(new SettingsGeneralPage());
        }

        void OnPrinter(object sender, EventArgs e)
        {
            Navigation.PushAsync(new SettingsPrinterPage());
        }

        /// <summary>
        /// The cast throws if the main page is not a RootPage.
        /// </summary>
        void OnProfile(object sender, EventArgs e)
        {
            ((RootPage)Application.Current.MainPage).NavigateTo(new MenuItem { TargetType = typeof(ProfilePage) });
        }

        void OnLanguage(object sender, EventArgs e)
        {
            languageLayout.IsVisible = !languageLayout.IsVisible;
        }

        void SetLanguageBM(object sender, EventArgs e)
        {
            Config.Language = "ms";
            ChangeLanguage("Tentapan bahasa telah berjaya ditukar");
        }

        void SetLanguageEN(object sender, EventArgs e)
        {
            Config.Language = "en";
            ChangeLanguage("Language changed successfully");
        }

        /// <summary>
        /// Reads Config.Language, so callers must set it first. MainPage is replaced last, so a
        /// fresh RootPage is built after the new culture is applied.
        /// </summary>
        void ChangeLanguage(string message)
        {
            CultureInfo ci = new CultureInfo(Config.Language);
            AppResources.Culture = ci;
            DependencyService.Get<ILocalize>().SetLocale(ci);

            DisplayAlert("", message, "OK");

            Application.Current.MainPage = new RootPage();
        }
    }
}
