/*
 * Drives paying for and extending parking through AppDriver and checks the screens, alerts, Config
 * and the server's data. Search signs in, opens menu row 1, types a plate and taps search.
 * SeedWith parses seed.json from the test output folder, lets a test edit it, and writes it to a
 * temp file that is passed to AppDriver as seed and deleted in finally. With the default driver
 * the area detected is Jalan Melati (MBSI), priced at 40 credits per 30 minutes: 60 minutes cost
 * 80 and 90 minutes cost 120. NearLebuhPantai places the device at Lebuh Pantai for the MPTJ
 * tests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using ParkByAgent.Translation;
using Xunit;

namespace ParkByAgent.Tests
{
	public class ParkingTests
	{
		/// <summary>
		/// Passed as the driver's gps; the tests expect the area Lebuh Pantai to be detected from
		/// it.
		/// </summary>
		const string NearLebuhPantai = "5.4164,100.3327";

		// Signs in and searches the plate on the pay parking page; returns the screen after the search.
		static string Search(AppDriver app, string plate)
		{
			app.Login();
			app.Run("menu", "row menuListView 1");
			app.Run("type vehicleNoText " + plate);
			return app.Do("tap searchButton");
		}

		// A seed file for the API stand-in: seed.json with a change.
		static string SeedWith(Action<JsonNode> change)
		{
			// AppContext.BaseDirectory is the folder the test assembly runs from, where seed.json
			// must be present.
			var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
			change(seed);
			// GetTempFileName creates an empty file with a unique name. The caller owns it and
			// deletes it in finally.
			var file = Path.GetTempFileName();
			File.WriteAllText(file, seed.ToJsonString());
			return file;
		}

		[Fact]
		public void PaysParkingAtDetectedAreaForMemberUpToReceipt()
		{
			using (var app = new AppDriver())
			{
				// The plate is typed in lower case with a space; the result shows it normalised as
				// WXY1234 with its active parking.
				var screen = Search(app, "wxy 1234");
				Assert.Contains("PayParkingActiveListPage", screen);
				Assert.Contains("[0] WXY1234 | Jalan Melati", screen);
				// Skipping the active list leads to the profile list, whose first row is used
				// below.
				Assert.Contains("[0] Nur Aisyah binti Kamal", app.Do("tap skipButton"));

				// Detection preselects state, council and area; the council minimum is priced and paid.
				screen = app.Do("row profileListView 0");
				Assert.Contains("PayParkingDetailsPage", screen);
				Assert.Contains("stateLabel: Label \"Selangor\"", screen);
				Assert.Contains("councilLabel: Label \"MB Seri Indah\"", screen);
				Assert.Contains("locationLabel: Label \"Jalan Melati\"", screen);
				Assert.Contains("durationLabel: Label \"00:30\"", screen);
				// Without a chosen duration, the council minimum of 00:30 is priced at 40 credits.
				Assert.Contains("totalCreditLabel: Label \"40\"", screen);

				screen = app.Do("tap payButton");
				Assert.Contains("PopupConfirmPage (popup)", screen);
				// The popup shows the duration label without its colon.
				Assert.Contains(AppResources.ParkingDurationLabel.Replace(":", "") + " | 00:30", screen);
				Assert.Contains(AppResources.TotalCredits + " | 40", screen);

				screen = app.Do("tap confirmButton");
				Assert.Contains("NavigationPage > ReceiptPage", screen);
				Assert.Matches(AppResources.ReceiptNo + @" \| RC\d+", screen);
				Assert.Contains("Parking WXY1234 at Jalan Melati (MBSI), 30 min", screen);
				Assert.Contains(AppResources.TotalCredits + " | 40 " + AppResources.Credits, screen);
				// 500000 − 40 = 499960, checked both in Config here and on the server below.
				Assert.Equal(499960, Config.Balance);

				var active = app.Api("findActiveParking", "vehicleNo=WXY1234")["data"].AsArray();
				// After payment the server lists two active parkings for the plate.
				Assert.Equal(2, active.Count);
				Assert.Equal(499960, (int)app.Api("readCreditBalance", "")["data"]["creditBalance"]);
			}
		}

		[Fact]
		public void ExtendsActiveParkingUpToReceipt()
		{
			using (var app = new AppDriver())
			{
				Search(app, "WXY1234");
				// The end time is read before extending, so the receipt and the server's new end
				// can be compared with it plus one hour.
				var end = DateTime.Parse((string)app.Api("findActiveParking", "vehicleNo=WXY1234")["data"][0]["endTime"]);
				var screen = app.Do("row activeParkingListView 0");
				Assert.Contains("PayParkingExtendPage", screen);
				Assert.Contains("Jalan Melati", screen);

				app.Do("tap extendButton");
				// Picking the extension time opens the confirm popup directly. One hour costs 80,
				// twice the 40 for 30 minutes.
				screen = app.Do("time durationPickerAndroid 01:00");
				Assert.Contains("PopupConfirmPage (popup)", screen);
				Assert.Contains(AppResources.Extend + " | 01:00", screen);
				Assert.Contains(AppResources.TotalCredits + " | 80", screen);

				screen = app.Do("tap confirmButton");
				Assert.Contains("NavigationPage > ReceiptPage", screen);
				Assert.Contains("Parking extension WXY1234 at Jalan Melati (MBSI), 60 min", screen);
				// The receipt formats the end time in the Malay culture as dd/MM/yyyy hh:mm tt.
				Assert.Contains(AppResources.EndTime + " | " + end.AddHours(1).ToString("dd/MM/yyyy hh:mm tt", new CultureInfo("ms")), screen);
				// 500000 − 80 = 499920, and the server's end time moves by exactly one hour.
				Assert.Equal(499920, Config.Balance);
				Assert.Equal(end.AddHours(1), DateTime.Parse((string)app.Api("findActiveParking", "vehicleNo=WXY1234")["data"][0]["endTime"]));
			}
		}

		[Fact]
		public void ExtensionUnderTheCouncilMinimumReportsAFailedRateLookup()
		{
			// MPTJ (minimum 60 minutes) has no parking rate; PKM5566 is parked there now.
			var file = SeedWith(seed =>
			{
				// Drops rate id 3, starts the PKM5566 parking 30 minutes ago, and removes its
				// agent field.
				var rates = seed["rates"].AsArray();
				rates.Remove(rates.First(r => (int)r["id"] == 3));
				var parking = seed["parkings"].AsArray().First(p => (string)p["vehicleNo"] == "PKM5566").AsObject();
				parking["startMinutes"] = -30;
				parking.Remove("agent");
			});
			try
			{
				using (var app = new AppDriver(gps: NearLebuhPantai, seed: file))
				{
					Search(app, "PKM5566");
					app.Run("row activeParkingListView 0", "tap extendButton");
					// 15 minutes is under the 60-minute minimum. The server's "No rate found" must
					// surface as an error alert, with no leftover loading indicator and no crash.
					var screen = app.Do("time durationPickerAndroid 00:15");
					Assert.Contains("ALERT \"" + AppResources.Error + "\" \"No rate found\" [OK]", screen);
					Assert.DoesNotContain("LOADING", screen);
					Assert.DoesNotContain("CRASH", screen);
				}
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void AfterATopUpThePriceFollowsTheDurationAndExtendingConfirmsAgain()
		{
			using (var app = new AppDriver())
			{
				// agent2 holds 300 credits: four hours (320) opens the top-up page, which is closed.
				app.Login("agent2", "secret2");
				// The first answer dismisses the alert shown at agent2's login. Four hours cost
				// 320 credits, more than the 300 held, so paying asks whether to top up.
				app.Run("answer OK", "menu", "row menuListView 1", "type vehicleNoText WXY1234", "tap searchButton", "tap skipButton", "row profileListView 0", "tap durationRow", "time durationPickerAndroid 04:00", "tap payButton");
				Assert.Contains("TopupPage (modal)", app.Do("answer " + AppResources.Topup));
				// Back closes the top-up page. Picking 01:00 then re-prices the details page to
				// 80.
				app.Run("back", "tap durationRow");
				var screen = app.Do("time durationPickerAndroid 01:00");
				Assert.Contains("durationLabel: Label \"01:00\"", screen);
				Assert.Contains("totalCreditLabel: Label \"80\"", screen);

				// The same on the extension page: after the top-up page, an affordable hour is confirmed.
				app.Run("back", "back", "row activeParkingListView 0", "tap extendButton", "time durationPickerAndroid 04:00");
				// On the extension page, four hours again lead to the top-up page. After closing
				// it, extending is retried with an hour.
				app.Run("answer " + AppResources.Topup, "back", "tap extendButton");
				screen = app.Do("time durationPickerAndroid 01:00");
				Assert.Contains("PopupConfirmPage (popup)", screen);
				Assert.Contains(AppResources.TotalCredits + " | 80", screen);
			}
		}

		[Fact]
		public void WithGpsOffTheDetailsPageSaysSoAndCloses()
		{
			// A null gps means GPS is off.
			using (var app = new AppDriver(gps: null))
			{
				app.Login();
				var screen = app.Run("menu", "row menuListView 1");
				Assert.Contains("ALERT \"" + AppResources.GPSNotEnabled + "\"", screen);
				app.Run("answer OK", "type vehicleNoText WXY1234", "tap searchButton", "tap skipButton");
				// The second skip opens the details page with no profile chosen.
				screen = app.Do("tap skipButton");
				Assert.Contains("PayParkingDetailsPage", screen);
				Assert.Contains("ALERT \"" + AppResources.GPSNotEnabled + "\" \"" + AppResources.PleaseEnableGPS + "\"", screen);
				// Answering OK closes the details page back to profile selection, with no further
				// alert.
				screen = app.Do("answer OK");
				Assert.Contains("NavigationPage > SelectProfilePage", screen);
				Assert.DoesNotContain("ALERT", screen);
			}
		}

		[Fact]
		public void VehicleNumberIsNormalisedAndRequired()
		{
			using (var app = new AppDriver())
			{
				// "@# -" has no letters or digits, so nothing remains after normalisation and the
				// search is refused on the same page.
				var screen = Search(app, "@# -");
				Assert.Contains("NavigationPage > PayParkingPage", screen);
				Assert.Contains("ALERT \"\" \"" + AppResources.VehicleNumberRequired + "\"", screen);

				// " bkl-8 8 " becomes BKL88. The plate has no result, and skip carries it on to
				// the profile page.
				app.Run("answer OK", "type vehicleNoText  bkl-8 8 ");
				screen = app.Do("tap searchButton");
				Assert.Contains("vehicleNoLabel: Label \"BKL88\"", screen);
				Assert.Contains(AppResources.NoResultFound, screen);
				screen = app.Do("tap skipButton");
				Assert.Contains("vehicleNoLabel: Label \"BKL88\"", screen);
				Assert.Contains("[0] Nur Aisyah binti Kamal", screen);
			}
		}

		[Fact]
		public void AgentPicksStateThenItsCouncilThenAFilteredArea()
		{
			// 1.0,1.0 matches no area, so nothing is preselected and the agent picks each level.
			using (var app = new AppDriver(gps: "1.0,1.0"))
			{
				Search(app, "PKM5566");
				app.Do("tap skipButton");
				var screen = app.Do("tap skipButton");
				Assert.Contains("ALERT \"\" \"" + AppResources.CannotDetectArea + "\"", screen);
				app.Do("answer OK");

				app.Do("tap stateRow");
				// Picking a state reloads the council picker with that state's councils only;
				// switching back to index 0 restores Selangor's.
				screen = app.Do("pick statePicker 1");
				Assert.Contains("stateLabel: Label \"Pulau Pinang\"", screen);
				Assert.Contains("items [0:Majlis Perbandaran Tanjung Jaya]", screen);
				app.Do("tap stateRow");
				screen = app.Do("pick statePicker 0");
				Assert.Contains("items [0:Majlis Bandaraya Seri Indah]", screen);

				app.Do("tap councilRow");
				app.Do("pick councilPicker 0");
				screen = app.Do("tap locationRow");
				Assert.Contains("PayParkingSelectAreaPage", screen);
				Assert.Contains("[0] Jalan Melati", screen);
				Assert.Contains("[1] Pusat Bandar Seri Indah", screen);
				// The area filter ignores case ("pUSat" finds "Pusat"), and the filtered list is
				// numbered from 0 again.
				screen = app.Do("type searchBar pUSat");
				Assert.Contains("[0] Pusat Bandar Seri Indah", screen);
				Assert.DoesNotContain("Jalan Melati", screen);

				screen = app.Do("row areaListView 0");
				Assert.Contains("locationLabel: Label \"Pusat Bandar Seri Indah\"", screen);
				Assert.Contains("totalCreditLabel: Label \"40\"", screen);
				app.Do("tap durationRow");
				screen = app.Do("time durationPickerAndroid 01:30");
				Assert.Contains("durationLabel: Label \"01:30\"", screen);
				// 90 minutes cost three times 40, which is 120.
				Assert.Contains("totalCreditLabel: Label \"120\"", screen);
			}
		}

		[Fact]
		public void ZeroCreditExplainsItselfAndIsNotPaid()
		{
			// MPTJ: minimum 60 minutes, steps of 45, never enforced.
			var file = SeedWith(seed =>
			{
				var mptj = seed["councils"].AsArray().First(c => (string)c["code"] == "MPTJ");
				// Sets the duration step to 45 minutes and clears the enforcement days.
				mptj["parkingDurationGap"] = 45;
				mptj["enforceDays"] = new JsonArray();
			});
			try
			{
				using (var app = new AppDriver(gps: NearLebuhPantai, seed: file))
				{
					Search(app, "PKM5566");
					app.Do("tap skipButton");
					var screen = app.Do("tap skipButton");
					Assert.Contains("locationLabel: Label \"Lebuh Pantai\"", screen);
					// The details page checks its starting duration as soon as it opens and
					// reports the 45-minute step.
					Assert.Contains("ALERT \"" + AppResources.InvalidDuration + "\" \"" + string.Format(AppResources.PleaseSelectCorrectInterval, 45) + "\"", screen);
					app.Run("answer OK", "tap durationRow");
					screen = app.Do("time durationPickerAndroid 00:45");
					// 00:45 matches the step but is below the 60-minute minimum.
					Assert.Contains("ALERT \"\" \"" + string.Format(AppResources.MinDurationIs, 60) + "\"", screen);
					app.Run("answer OK", "tap durationRow");
					screen = app.Do("time durationPickerAndroid 03:00");
					// 03:00 is 4 × 45 and at least 60, so it is accepted. With no enforcement days
					// it is priced at 0, and the reason is shown.
					Assert.Contains("totalCreditLabel: Label \"0\"", screen);
					Assert.Contains("ALERT \"\" \"" + AppResources.PeriodNotEnforcementTime + "\"", screen);

					app.Do("answer OK");
					screen = app.Do("tap payButton");
					// Paying zero credits is refused with the same alert, no confirm popup opens,
					// and the balance stays at 500000.
					Assert.Contains("ALERT \"\" \"" + AppResources.PeriodNotEnforcementTime + "\"", screen);
					Assert.DoesNotContain("PopupConfirmPage", screen);
					Assert.Equal(500000, (int)app.Api("readCreditBalance", "")["data"]["creditBalance"]);
				}
			}
			finally { File.Delete(file); }
		}
	}
}
