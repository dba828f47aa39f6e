/*
 * Shows the agent's profile from the values held in Config and lets five of its fields be edited
 * in place. Each editable field has a label and an entry, both filled at construction, and one
 * toolbar button swaps which of each pair is visible. Pressing it while the entries show sends the
 * edited values to the server through UpdateProfile. Only on a success status does
 * UpdateLocalProfile copy them into Config, refresh the labels and have the menu page and home
 * page refresh too.
 */
using System;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ParkByAgent.Translation;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    public partial class ProfileAgentPage : ContentPage
    {
        public ProfileAgentPage()
        {
            InitializeComponent();

            agentCodeLabel.Text = Config.AgentCode;
            nameLabel.Text = Config.FullName;
            emailLabel.Text = Config.Email;
            agentCompanyLabel.Text = Config.AgentCompany;
            companyRegNoLabel.Text = Config.CompanyRegNo;
            gstNoLabel.Text = Config.GstNo;
            phoneLabel.Text = Config.MobilePhone;
            faxLabel.Text = Config.Fax;
            websiteLabel.Text = Config.Website;

            nameEntry.Text = Config.FullName;
            phoneEntry.Text = Config.MobilePhone;
            gstNoEntry.Text = Config.GstNo;
            faxEntry.Text = Config.Fax;
            websiteEntry.Text = Config.Website;

            // This is the Save/Edit button. The handler reaches it again as ToolbarItems[0], so it
            // must stay the first toolbar item.
            this.ToolbarItems.Add(new ToolbarItem()
            {
                Text = AppResources.Edit,
                Order = ToolbarItemOrder.Primary,
                Command = new Command(() => {
                    // The name entry's visibility stands for the whole edit mode: if it is
                    // visible, the user has just pressed Save.
                    if (nameEntry.IsVisible)
                    {
                        // UpdateProfile is async void and is not awaited, so the fields flip back
                        // to labels at once, before the server answers and whether or not the
                        // update succeeds.
                        UpdateProfile();
                    }
                    nameEntry.IsVisible = !nameEntry.IsVisible;
                    nameLabel.IsVisible = !nameLabel.IsVisible;

                    phoneEntry.IsVisible = !phoneEntry.IsVisible;
                    phoneLabel.IsVisible = !phoneLabel.IsVisible;

                    gstNoEntry.IsVisible = !gstNoEntry.IsVisible;
                    gstNoLabel.IsVisible = !gstNoLabel.IsVisible;

                    faxEntry.IsVisible = !faxEntry.IsVisible;
                    faxLabel.IsVisible = !faxLabel.IsVisible;

                    websiteEntry.IsVisible = !websiteEntry.IsVisible;
                    websiteLabel.IsVisible = !websiteLabel.IsVisible;

                    this.ToolbarItems[0].Text = nameEntry.IsVisible ? AppResources.Save : AppResources.Edit;
                })
            });
        }

        async void UpdateProfile()
        {
            // The edited values, trimmed of surrounding spaces, go to the server as query
            // parameters of a GET request, together with the access token and the country code.
            Url url = Config.UrlForAPI
                .AppendPathSegment("updateProfile")
                .SetQueryParams(new
                {
                    name = nameEntry.Text.Trim(),
                    mobileNo = phoneEntry.Text.Trim(),
                    gstNo = gstNoEntry.Text.Trim(),
                    fax = faxEntry.Text.Trim(),
                    website = websiteEntry.Text.Trim(),
                    accessToken = Config.AccessToken,
                    country = Helper.GetCountryCode()
                });

            try
            {
                var strRes = await url.GetStringAsync();
                var res = JsonConvert.DeserializeObject<JObject>(strRes);

                await PopupNavigation.PopAllAsync();

                // Any status other than "1" shows the server's msg text instead.
                if (res["status"].ToString() == "1") //success
                {
                    UpdateLocalProfile();
                    await this.DisplayAlert("", AppResources.ProfileUpdated, "OK");
                    return;
                }

                await this.DisplayAlert("", res["msg"].ToString(), "OK");
            }
            catch (Exception ex)
            {
                await PopupNavigation.PopAllAsync();
                string msg = ex.Message;
                // A JsonReaderException means the reply was not JSON, so the retry text replaces
                // the parser's message. The test compares exact types, so it does not match
                // subclasses.
                if (ex.GetType() == typeof(JsonReaderException)) msg = AppResources.PleaseRetryAgain;
                await this.DisplayAlert(AppResources.Error, msg, "OK");
            }
        }

        void UpdateLocalProfile()
        {
            Config.FullName = nameEntry.Text.Trim();
            Config.MobilePhone = phoneEntry.Text.Trim();
            Config.GstNo = gstNoEntry.Text.Trim();
            Config.Fax = faxEntry.Text.Trim();
            Config.Website = websiteEntry.Text.Trim();

            nameLabel.Text = Config.FullName;
            phoneLabel.Text = Config.MobilePhone;
            gstNoLabel.Text = Config.GstNo;
            faxLabel.Text = Config.Fax;
            websiteLabel.Text = Config.Website;

            //refresh master page
            MenuPage menuPage = (MenuPage)((RootPage)Application.Current.MainPage).Master;
            menuPage.UpdateProfile();

            //refresh home page
            Page homePage = this.Navigation.NavigationStack[0];
            if (homePage.GetType() == typeof(HomePage))
            {
                ((HomePage)homePage).UpdateProfile();
            }
        }
    }
}
