/*
 * Code-behind for a profile menu whose handlers each open another page: three push onto the
 * navigation stack, while password change opens as an Rg.Plugins.Popup popup.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
	public partial class ProfilePage : ContentPage
	{
		public ProfilePage()
		{
			InitializeComponent();
		}

	    async void OnAgentProfile(object sender, EventArgs e)
	    {
	        var page = new ProfileAgentPage();
	        await Navigation.PushAsync(page);
	    }
	    
	    async void OnCredit(object sender, EventArgs e)
	    {
	        var page = new ProfileCreditPage();
	        await Navigation.PushAsync(page);
	    }

	    async void OnTopupHistory(object sender, EventArgs e)
	    {
	        var page = new ProfileTopupHistoryPage();
	        await Navigation.PushAsync(page);
	    }

        void OnChangePassword(object sender, EventArgs e)
        {
            // The push is not awaited, so the handler returns before the animated popup push
            // finishes.
            Rg.Plugins.Popup.Services.PopupNavigation.PushAsync(new PopupChangePassword(), true);
        }
    }
}
