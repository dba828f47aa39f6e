/*
 * Drives the reserve-bay screens end to end through AppDriver and checks both the rendered screen
 * text and the server state read back through app.Api. Each test opens its own AppDriver in a
 * using block, signs in, and reaches the member's bays through OpenMemberBays. Applying and
 * extending then go through the additional info page, Proceed, the details page, a confirm popup
 * and the receipt. After a purchase, Bay and Balance read back the stored bay and the agent's
 * credit, so a charge is checked as the balance read before, minus the rate times the months.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using ParkByAgent.Translation;
using Xunit;

namespace ParkByAgent.Tests
{
	// Apply for, extend and check a reserved bay (seed: member 1 aisyah, bays 8001 B12
	// Specific/Active and 8002 M05 Any/Expired in MBSI; rates 21 Perniagaan 30000, 22 Kediaman 20000).
	public class ReserveBayTests
	{
		/// <summary>
		/// Looks the bay up in the member's stored bays by its number; Single throws, failing the
		/// test, if no bay or more than one bay carries that number.
		/// </summary>
		static JsonNode Bay(AppDriver app, string bayNo) =>
			app.Api("findMemberBay", "email=aisyah@example.com")["data"]["bay"].AsArray().Single(b => (string)b["bayNo"] == bayNo);

		/// <summary>
		/// Reads the signed-in agent's credit balance from the server, so charges can be compared
		/// before and after a purchase.
		/// </summary>
		static int Balance(AppDriver app) => (int)app.Api("readCreditBalance", "")["data"]["creditBalance"];

		/// <summary>
		/// The trailing space in the format is part of the expected text, so a matched date must be
		/// followed by a space on the screen.
		/// </summary>
		static string Day(DateTime d) => d.ToString("dd/MM/yyyy ", CultureInfo.InvariantCulture);

		// From the start, signed in: the reserve-bay menu entry and the member's search.
		static string OpenMemberBays(AppDriver app, string member = "aisyah@example.com")
		{
			app.Login();
			// Menu row 4 must land on ePermitPage, which hosts the member search; the assert stops
			// the test early if the menu order differs.
			Assert.Contains("ePermitPage", app.Run("menu", "row menuListView 4"));
			return app.Run("type searchText " + member, "tap searchButton");
		}

		// Proceeds from the additional info page; returns the details page with the area detected.
		static string Proceed(AppDriver app)
		{
			// The area name is checked here because both apply flows rely on Jalan Melati being
			// detected before a purpose or vehicle is picked.
			var screen = app.Do("tap proceedButton");
			Assert.Contains("ReserveBayDetailsPage", screen);
			Assert.Contains("locationLabel: Label \"Jalan Melati\"", screen);
			return screen;
		}

		[Fact]
		public void AppliesForSpecificVehiclesAndPrintsTheReceipt()
		{
			using (var app = new AppDriver())
			{
				var screen = OpenMemberBays(app);
				// The balance is read before any purchase so that the later check can subtract
				// exactly one month at rate 21.
				int balance = Balance(app);
				Assert.Contains("[0] B12 | Pusat Bandar Seri Indah | Specific | Active", screen);
				Assert.Contains("[1] M05 | Jalan Melati | Any | Expired", screen);
				// Skip leaves the bay list for the additional info page, where an NRIC is entered
				// so it ends up in the stored transactionInfo.
				app.Run("tap skipButton", "type NRICText 900101145678");
				Proceed(app);
				app.Run("tap purposeLabel", "pick purposePicker 0", "tap vehicleNoLabel");
				// "Specific" opens the member's vehicles: each row shows the plate and the model.
				screen = app.Do("pick vehiclePicker 1");
				Assert.Contains("ReserveBaySelectVehiclePage (modal)", screen);
				Assert.Contains("Switch False | WXY1234 | Proton Saga", screen);
				Assert.Contains("Switch False | BKL88 | Honda City", screen);
				// Submitting with no vehicle switched on raises an alert and keeps the modal open,
				// so the later submit is still inside it.
				Assert.Contains(AppDriver.Alert(AppResources.VehicleRequired), app.Do("tap submitButton"));
				// Switching on row 1 (BKL88) and submitting returns that plate to the details page
				// as the vehicle label.
				app.Run("answer OK", "check vehicleListView 1 true");
				screen = app.Do("tap submitButton");
				Assert.Contains("vehicleNoLabel: Label \"BKL88\"", screen);

				// A start a week ahead keeps the end date independent of today: one month from a
				// start of 10 March ends on 9 April, as the confirm popup shows.
				var start = DateTime.Today.AddDays(7);
				app.Run("tap durationLabel", "pick durationPicker 0", "type bayText C7", "tap startDateLabel", "date startDatePicker " + start.ToString("yyyy-MM-dd"));
				screen = app.Do("tap confirmButton");
				Assert.Contains("PopupConfirmPage (popup)", screen);
				Assert.Contains(AppResources.EndDate + " | " + Day(start.AddMonths(1).AddDays(-1)), screen);
				screen = app.Do("tap confirmButton");
				Assert.Contains("ReceiptPage", screen);
				Assert.Contains("Reserved bay C7 at Jalan Melati (MBSI), 1 month(s)", screen);
				Assert.Contains(AppResources.Type + " | " + AppResources.Personal, screen);
				Assert.Contains("printButton: Button \"" + AppResources.PrintSlip + "\"", screen);

				// Rate 21 for one month costs 30000 credits, taken from the agent's balance.
				Assert.Equal(balance - 30000, Balance(app));
				var bay = Bay(app, "C7");
				Assert.Equal("Specific", (string)bay["vehicle"]);
				// Chosen vehicles are stored as a bracketed list of vehicle ids, with rate 21 for
				// the Perniagaan purpose.
				Assert.Equal("[12]", (string)bay["fk_vehiclemember"]);
				Assert.Equal(21, (int)bay["fk_councilrates"]);
				Assert.Equal("900101145678", (string)bay["transactionInfo"]["nric"]);
				Assert.Equal("0123456789", (string)bay["transactionInfo"]["mobileNo"]);
			}
		}

		[Fact]
		public void ExtendsABayWithItsStoredVehicleAndPurpose()
		{
			using (var app = new AppDriver())
			{
				// The mobile number finds the same member as the e-mail, so the seeded bays B12
				// and M05 are listed.
				OpenMemberBays(app, "0123456789");
				int balance = Balance(app);
				// Row 1 is M05, the expired bay; opening it goes to extension, with the bay number
				// locked.
				var screen = app.Do("row bayListView 1");
				Assert.Contains("bayText: Entry \"M05\" (disabled)", screen);
				// The stored purpose (rate 22) and vehicle type are selected, not merely shown; the
				// purposes are those of the bay's area.
				Assert.Contains("purposeLabel: Label \"Kediaman\"", screen);
				Assert.Contains("purposePicker: Picker 1 \"Kediaman\" items [0:Perniagaan | 1:Kediaman] (hidden)", screen);
				Assert.Contains("vehicleNoLabel: Label \"" + AppResources.Any + "\"", screen);
				Assert.Contains("vehiclePicker: Picker 0 ", screen);

				// The expired bay runs on from today.
				screen = app.Run("tap durationLabel", "pick durationPicker 1");
				// Picker index 1 is two months; because M05 has expired, the start date becomes
				// today rather than its old end date.
				Assert.Contains("startDateLabel: Label \"" + Day(DateTime.Today) + "\"", screen);
				screen = app.Do("tap confirmButton");
				Assert.Contains(AppResources.Purpose + " | Kediaman", screen);
				screen = app.Do("tap confirmButton");
				Assert.Contains("ReceiptPage", screen);
				Assert.Contains("Reserved bay extension M05 at Jalan Melati (MBSI), 2 month(s)", screen);
				Assert.Contains(AppResources.Purpose + " | Residential", screen);
				// The receipt shows the period confirmed and charged, not the bay's old dates.
				Assert.Contains(AppResources.StartDate + " | " + Day(DateTime.Today), screen);
				Assert.Contains(AppResources.EndDate + " | " + Day(DateTime.Today.AddMonths(2).AddDays(-1)), screen);

				// Two months at rate 22 (20000 each) cost 40000 credits.
				Assert.Equal(balance - 40000, Balance(app));
				var bay = Bay(app, "M05");
				Assert.Equal("Active", (string)bay["status"]);
				// The stored end date is today plus two months less a day, so the bay is Active
				// again for exactly the period charged.
				Assert.Equal(DateTime.Today.AddMonths(2).AddDays(-1), DateTime.Parse((string)bay["endDate"], CultureInfo.InvariantCulture));
				Assert.Equal("Any", (string)bay["vehicle"]);
			}
			// A bay for specific vehicles is extended with the vehicles it has.
			using (var app = new AppDriver())
			{
				OpenMemberBays(app, "0123456789");
				// Row 0 is B12, a Specific bay; its type is carried over, so the extension needs
				// no vehicle pick and goes straight to the receipt.
				Assert.Contains("vehicleNoLabel: Label \"" + AppResources.Specific + "\"", app.Do("row bayListView 0"));
				Assert.Contains("ReceiptPage", app.Run("tap durationLabel", "pick durationPicker 0", "tap confirmButton", "tap confirmButton"));
				// The extension keeps B12's own vehicle list rather than replacing it.
				Assert.Equal("[11]", (string)Bay(app, "B12")["fk_vehiclemember"]);
			}
		}

		[Fact]
		public void ChecksAMembersBays()
		{
			using (var app = new AppDriver())
			{
				app.Login();
				// Menu row 5 opens the check page, which only lists bays and offers no purchase.
				Assert.Contains("ReserveBayCheckPage", app.Run("menu", "row menuListView 5"));
				// An empty search is refused with an alert before any lookup.
				Assert.Contains(AppDriver.Alert(AppResources.EmailOrMobileRequired), app.Do("tap searchButton"));
				Assert.Contains(AppDriver.Alert(AppResources.MemberNotFound), app.Run("answer OK", "type searchText nobody@example.com", "tap searchButton"));
				var screen = app.Run("answer OK", "type searchText tan@example.com", "tap searchButton");
				// A member who exists but has no bays gets an empty list whose header says so, not
				// an alert.
				Assert.Contains("bayListView: ListView header \"" + AppResources.NoResultFound + "\"", screen);

				screen = app.Run("type searchText 0123456789", "tap searchButton");
				// With results, the list has no header text, so the line ends right after
				// ListView.
				Assert.Contains("bayListView: ListView\n", screen);
				// Each row shows council, area, vehicle type, status and the start and end dates;
				// the seeded B12 runs from 30 days ago to 60 days ahead.
				Assert.Contains("[0] B12 | MBSI | Pusat Bandar Seri Indah | Specific | Active | " + Day(DateTime.Today.AddDays(-30)) + " | " + Day(DateTime.Today.AddDays(60)), screen);
				Assert.Contains("[1] M05 | MBSI | Jalan Melati | Any | Expired", screen);
			}
		}

		[Fact]
		public void PersonalFieldsAreCheckedInOrder()
		{
			using (var app = new AppDriver())
			{
				OpenMemberBays(app);
				// The personal form is prefilled from the member's record and the commercial
				// fields stay hidden until the type changes.
				var screen = app.Do("tap skipButton");
				Assert.Contains("nameText: Entry \"Nur Aisyah binti Kamal\"", screen);
				Assert.Contains("commercialLayout: StackLayout (hidden)", screen);

				// A type action with no value clears the field, so every required field starts
				// empty.
				app.Run("type nameText", "type mobileText", "type emailText");
				Assert.Contains(AppDriver.Alert(AppResources.PleaseEnter + " " + AppResources.Name), app.Do("tap proceedButton"));
				Assert.Contains(AppDriver.Alert(AppResources.PleaseEnter + " " + AppResources.NRICorPassport), app.Run("answer OK", "type nameText Siti", "tap proceedButton"));
				// At least 9 characters once trimmed.
				Assert.Contains(AppDriver.Alert(AppResources.InvalidNRICPassport), app.Run("answer OK", "type NRICText  12345678", "tap proceedButton"));
				// Nine characters pass, and the check moves on to the mobile field.
				Assert.Contains(AppDriver.Alert(AppResources.PleaseEnter + " " + AppResources.Mobile), app.Run("answer OK", "type NRICText 123456789", "tap proceedButton"));
				Assert.Contains(AppDriver.Alert(AppResources.PleaseEnter + " " + AppResources.Email), app.Run("answer OK", "type mobileText 0111", "tap proceedButton"));
				app.Run("answer OK", "type emailText siti@example.com");
				Proceed(app);
			}
		}

		[Fact]
		public void CommercialFieldsAreCheckedAndTheCompanyMobileIsSent()
		{
			using (var app = new AppDriver())
			{
				OpenMemberBays(app);
				app.Do("tap skipButton");
				// Reserve type 1 is Commercial; it hides the personal fields and shows the company
				// fields.
				var screen = app.Do("pick reserveType 1");
				Assert.Contains("personalLayout: StackLayout (hidden)", screen);
				// The company name entry must no longer render as hidden once Commercial is
				// picked.
				Assert.DoesNotContain("companyNameText: Entry \"\" placeholder \"" + AppResources.Company + "\" (hidden)", screen);

				// Each required field in order: its alert, then it is filled (fax and address 2 are optional).
				var fields = new[]
				{
					("companyNameText", AppResources.Company, "Syarikat Maju"), ("companyRegNoText", AppResources.CompanyRegNo, "123456-X"),
					("companyAddress1Text", AppResources.Address, "1 Jalan Satu"), ("companyCityText", AppResources.City, "Shah Alam"),
					("companyPostCodeText", AppResources.Postcode, "40000"), ("companyStateText", AppResources.StateLabel.Replace(":", ""), "Selangor"),
					("companyPhoneText", AppResources.OfficePhone, "0355551234"), ("companyContactText", AppResources.ContactPerson, "Encik Ali"),
					("companyMobileText", AppResources.Mobile, "0177771234"),
				};
				// Each pass taps proceed with the field still empty, expects the alert naming it,
				// then fills it; the order proves the fields are checked one at a time.
				foreach (var (name, label, value) in fields)
				{
					Assert.Contains(AppDriver.Alert(AppResources.PleaseEnter + " " + label), app.Do("tap proceedButton"));
					app.Run("answer OK", "type " + name + " " + value);
				}
				Proceed(app);

				// Purpose 1 and vehicle type 0 (Any) need no vehicle list, so this goes straight
				// from picks to the confirm popup.
				app.Run("tap purposeLabel", "pick purposePicker 1", "tap vehicleNoLabel", "pick vehiclePicker 0", "tap durationLabel", "pick durationPicker 0", "type bayText K1", "tap confirmButton");
				screen = app.Do("tap confirmButton");
				Assert.Contains(AppResources.Type + " | " + AppResources.Commercial, screen);
				// For a commercial bay, transactionInfo stores the company name, its registration
				// number and the company mobile.
				var info = Bay(app, "K1")["transactionInfo"];
				Assert.Equal("Syarikat Maju", (string)info["name"]);
				Assert.Equal("123456-X", (string)info["registrationNo"]);
				Assert.Equal("0177771234", (string)info["mobileNo"]);
				// No NRIC is sent for a commercial bay.
				Assert.Null(info["nric"]);
			}
		}
	}
}
