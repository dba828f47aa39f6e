/*
 * Shows a message in a popup with two buttons that both close it through PopupNavigation; the
 * do-not-show button also turns off Config.ShowOffBluetooth first.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PopupWithDoNotShowAgain : PopupPage
	{
		public PopupWithDoNotShowAgain(string message)
		{
			InitializeComponent();
			// messageLabel comes from the XAML, so it exists only after InitializeComponent has
			// run.
			messageLabel.Text = message;
		}

		/// <summary>
		/// Closes the popup and stops ReceiptPage from showing it again.
		/// </summary>
		void OnDoNotShowAgain(object sender, EventArgs e)
		{
			Config.ShowOffBluetooth = false;
			PopupNavigation.PopAsync();
		}

		void OnOK(object sender, EventArgs e)
		{
			PopupNavigation.PopAsync();
		}
	}
}
