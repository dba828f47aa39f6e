/*
 * A popup page whose rate and cancel handlers do the same thing: each removes the topmost popup
 * through the popup plugin's navigation.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    public partial class PopupRateApp : PopupPage
    {
        public PopupRateApp()
        {
            InitializeComponent();
        }


        public void OnRate(object sender, EventArgs e)
        {
            // The returned task is not awaited, so the handler returns before the popup has
            // finished closing.
            PopupNavigation.PopAsync();
        }

        public void OnCancel(object sender, EventArgs e)
        {
            PopupNavigation.PopAsync();
        }
    }
}
