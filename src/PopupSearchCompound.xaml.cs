/*
 * A popup that asks for one search value and hands it to the page beneath it. The placeholder
 * shows what kind of value is wanted and is reused in the empty-input message. OK trims the input
 * and, if the current detail page is a SummonPage, calls its SearchSummon. Cancel calls that
 * page's StartScan instead. Both then close the popup.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using ParkByAgent.Common;
using ParkByAgent.Translation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupSearchCompound : PopupPage
    {
        public PopupSearchCompound(string searchType)
        {
            InitializeComponent();
            // The search type text doubles as the hint and as the subject of the "please enter"
            // message.
            searchText.Placeholder = searchType;
        }

        void OnOK(System.Object sender, System.EventArgs e)
        {
            errorLabel.Text = "";
            string value = searchText.Text;
            // Null or empty input shows the message and returns, so the popup stays open.
            if (string.IsNullOrEmpty(value))
            {
                errorLabel.Text = AppResources.PleaseEnter + searchText.Placeholder;
                return;
            }

            value = value.Trim();

            // The casts expect the main page to be a RootPage whose Detail is a NavigationPage;
            // any other layout throws InvalidCastException.
            RootPage rootPage = (RootPage)Application.Current.MainPage;
            NavigationPage navPage = (NavigationPage)rootPage.Detail;
            var currentPage = navPage.CurrentPage;
            // This is an exact type match, so a subclass of SummonPage would not be searched.
            if (currentPage.GetType() == typeof(SummonPage))
            {
                ((SummonPage)currentPage).SearchSummon(value);
            }

            PopupNavigation.PopAsync();
        }

        public void OnCancel(System.Object sender, System.EventArgs e)
        {
            // Same lookup as OnOK, but here the scanner is restarted, because SummonPage turns
            // scanning off before opening this popup.
            RootPage rootPage = (RootPage)Application.Current.MainPage;
            NavigationPage navPage = (NavigationPage)rootPage.Detail;
            var currentPage = navPage.CurrentPage;
            if (currentPage.GetType() == typeof(SummonPage))
            {
                ((SummonPage)currentPage).StartScan();
            }

            PopupNavigation.PopAsync();
        }
    }
}
