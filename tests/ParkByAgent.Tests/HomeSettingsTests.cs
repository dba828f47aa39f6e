/*
 * Exercises the home page and the menu: grid cells and menu rows opening their pages, the general
 * settings that set the low-credit threshold, and the language switch. The last two are checked
 * again after a quit and restart through HostApp. The last test builds a HomeMenu directly,
 * without the driver, to check how its items are paired into grid rows.
 */
using System.Collections.Generic;
using Host;
using Xunit;

namespace ParkByAgent.Tests
{
	// Home page, menu navigation, settings and language.
	public class HomeSettingsTests
	{
		[Fact]
		public void HomeGridAndMenuOpenTheirPages()
		{
			using (var app = new AppDriver())
			{
				var screen = app.Login();
				// The home grid shows two menu titles per row.
				Assert.Contains("[0] Bayar Letak Kereta | Jual Kredit", screen);
				Assert.Contains("[1] Pendaftaran Ahli | Sejarah Transaksi", screen);
				Assert.Contains("PAGE RootPage > NavigationPage > SellCreditPage title \"Jual Kredit\"", app.Do("tap Jual Kredit"));

				app.Do("menu");
				// Menu rows are taken by index: 4 opens ePermitPage, 7 opens
				// MemberRegistrationPage and 0 returns home.
				screen = app.Do("row menuListView 4");
				Assert.Contains("NavigationPage > ePermitPage title \"Mohon Petak Khas\"", screen);
				app.Do("menu");
				Assert.Contains("NavigationPage > MemberRegistrationPage title \"Pendaftaran Ahli\"", app.Do("row menuListView 7"));
				app.Do("menu");
				screen = app.Do("row menuListView 0");
				Assert.Contains("PAGE RootPage > NavigationPage > HomePage", screen);
				// Back on the home page at the root leaves the app instead of navigating.
				Assert.Equal("the app went to the background", app.Do("back").Split('\n')[0]);

				app.Do("menu");
				Assert.Contains("NavigationPage > ProfilePage", app.Do("tap nameLabel"));
				app.Do("menu");
				screen = app.Do("tap settingsButton");
				Assert.Contains("NavigationPage > SettingsPage", screen);
				Assert.Contains("versionText: Label \"v1.0\"", screen);
			}
		}

		[Fact]
		public void LowCreditAlertFollowsGeneralSettingsAcrossRestart()
		{
			using (var app = new AppDriver())
			{
				// agent2 holds 300 credits, below the default threshold of 500.
				Assert.Contains("ALERT \"Amaran Kredit Rendah\" \"Baki kredit anda kurang daripada 500 Kredit\"", app.Login("agent2", "secret2"));
				app.Run("answer OK", "menu", "tap settingsButton", "tap generalButton", "type balanceAlertText abc");
				// A non-numeric threshold is refused and nothing is saved.
				Assert.Contains("ALERT \"\" \"Amaun Tidak Sah\"", app.Do("tap saveButton"));
				Assert.Equal(500, Config.BalanceAlert);

				// At a threshold of 200, agent2's 300 credits no longer raise the alert on
				// reaching home.
				app.Run("answer OK", "type balanceAlertText 200", "type summonPerPageText 5", "tap saveButton", "menu");
				var screen = app.Do("row menuListView 0");
				Assert.Contains("HomePage", screen);
				Assert.DoesNotContain("ALERT", screen);

				// Quit then Start: no alert, and both entries keep the saved values.
				HostApp.Quit();
				Assert.DoesNotContain("ALERT", app.Start());
				screen = app.Run("menu", "tap settingsButton", "tap generalButton");
				Assert.Contains("balanceAlertText: Entry \"200\"", screen);
				Assert.Contains("summonPerPageText: Entry \"5\"", screen);
			}
		}

		[Fact]
		public void LanguageSwitchRebuildsPagesInTheChosenLanguage()
		{
			using (var app = new AppDriver())
			{
				app.Login();
				app.Run("menu", "tap settingsButton", "tap languageButton");
				// Switching rebuilds the pages from the home page, already in English, and shows
				// the confirmation alert.
				var screen = app.Do("tap languageENButton");
				Assert.Contains("ALERT \"\" \"Language changed successfully\"", screen);
				Assert.Contains("PAGE RootPage > NavigationPage > HomePage", screen);
				Assert.Contains("balanceLabel: Label \"Balance: 500000 Credits\"", screen);
				Assert.Contains("[0] Pay Parking | Sell Credit", screen);
				Assert.Equal("en", Config.Language);

				// The choice survives a restart.
				HostApp.Quit();
				Assert.Contains("[0] Pay Parking | Sell Credit", app.Start());
				screen = app.Run("menu", "tap settingsButton", "tap languageButton", "tap languageBMButton");
				Assert.Contains("balanceLabel: Label \"Baki: 500000 Kredit\"", screen);
				Assert.Equal("ms", Config.Language);
			}
		}

		[Fact]
		public void HomeMenuPairsAnOddCountWithAnEmptyLastSlot()
		{
			// Three items give two pairs, (A, B) and (C, padding): the odd count is filled with an
			// item whose Title is the empty string.
			var items = new List<MenuItem> { new MenuItem { Title = "A" }, new MenuItem { Title = "B" }, new MenuItem { Title = "C" } };
			var pairs = new HomeMenu(items).ModelPairs;
			Assert.Equal(2, pairs.Count);
			Assert.Equal("B", pairs[0].Item2.Title);
			Assert.Equal("C", pairs[1].Item1.Title);
			Assert.Equal("", pairs[1].Item2.Title);
		}
	}
}
