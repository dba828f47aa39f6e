using System;
using ParkByAgent.Translation;
using Xamarin.Forms;

namespace ParkByAgent
{
	/// <summary>
	/// Edits the general settings kept in Config: the balance below which the low-credit alert
	/// shows, and the number of summonses per page.
	/// </summary>
	public partial class SettingsGeneralPage : ContentPage
	{
		public SettingsGeneralPage()
		{
			InitializeComponent();
			balanceAlertText.Text = Config.BalanceAlert.ToString();
			summonPerPageText.Text = Config.SummonPerPage.ToString();
		}

		void OnSave(object sender, EventArgs e)
		{
			int balanceAlert, summonPerPage;
			// Both must be whole numbers; nothing is stored otherwise.
			if (!Int32.TryParse(balanceAlertText.Text, out balanceAlert) || !Int32.TryParse(summonPerPageText.Text, out summonPerPage))
			{
				DisplayAlert("", AppResources.InvalidAmount, "OK");
				return;
			}

			Config.BalanceAlert = balanceAlert;
			Config.SummonPerPage = summonPerPage;
			Navigation.PopAsync();
		}
	}
}
