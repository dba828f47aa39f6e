/*
 * Defines the navigation entries used by the side drawer and the home grid, in display order. Each
 * entry holds a translated title, an icon resource, a home-grid flag and the page type to open.
 * RootPage.NavigateTo creates that page from TargetType and passes Args to its constructor.
 */
using System.Collections.Generic;

namespace ParkByAgent
{
	/// <summary>
	/// Deriving from List lets an instance serve directly as an ItemsSource or be filtered with
	/// LINQ. Each construction builds a fresh set with titles read from the current translation
	/// resources.
	/// </summary>
	public class MenuListData : List<MenuItem>
	{
		public MenuListData()
		{
			Add(new MenuItem
			{
				Title = Translation.AppResources.Home,
				IconSource = "drawer_home",
                ShowInHome = false,
				TargetType = typeof(HomePage)
			});

            Add(new MenuItem
            {
                Title = Translation.AppResources.PayParkingMenu,
                IconSource = "drawer_pay",
                ShowInHome = true,
                TargetType = typeof(PayParkingPage)
            });

			Add(new MenuItem
			{
				Title = Translation.AppResources.SellCreditMenu,
				IconSource = "drawer_sell_credit",
				ShowInHome = true,
				TargetType = typeof(SellCreditPage)
			});

            // Two entries share this page type. Args false here and true in the next entry go to
            // the constructor, so ePermitPage needs a one-argument constructor accepting a bool.
            Add(new MenuItem
            {
                Title = Translation.AppResources.ePermitMenu,
                IconSource = "drawer_epermit_renew",
                ShowInHome = false,
                TargetType = typeof(ePermitPage),
                Args = new object[] { false }
            });

            Add(new MenuItem
            {
                Title = Translation.AppResources.ApplyReserveBayMenu,
                IconSource = "drawer_reserve_bay",
                ShowInHome = false,
                TargetType = typeof(ePermitPage),
                Args = new object[] { true }
            });

			Add(new MenuItem
			{
				Title = Translation.AppResources.CheckReserveBayMenu,
				IconSource = "drawer_check_bay",
				ShowInHome = false,
				TargetType = typeof(ReserveBayCheckPage)
			});


			Add(new MenuItem
			{
				Title = Translation.AppResources.PaySummonMenu,
				IconSource = "drawer_summon",
				ShowInHome = false,
				TargetType = typeof(SummonPage)
			});

			// The empty-string argument makes Activator.CreateInstance choose a one-argument
			// constructor of MemberRegistrationPage.
			Add(new MenuItem
			{
				Title = Translation.AppResources.MemberRegistrationMenu,
                IconSource = "drawer_registration",
                ShowInHome = true,
                TargetType = typeof(MemberRegistrationPage),
                Args = new object[] { "" }
            });

            Add(new MenuItem
            {
                Title = Translation.AppResources.TransactionHistoryMenu,
                IconSource = "drawer_transaction_history",
                ShowInHome = true,
                TargetType = typeof(TransactionHistoryPage)
            });


			// This entry reuses the reserve-bay icon. Entries without Args pass null to
			// CreateInstance, which then uses the parameterless constructor.
			Add(new MenuItem
			{
				Title = Translation.AppResources.Topup,
				IconSource = "drawer_reserve_bay",
				ShowInHome = false,
				TargetType = typeof(ProfileCreditPage)
			});
		}
	}
}
