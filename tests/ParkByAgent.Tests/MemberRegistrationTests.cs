/*
 * Drives member registration through AppDriver's text commands and checks the resulting screens,
 * alerts and server lookups. SmsOutbox captures all console output while it lives, so a test can
 * read back the verification code sent to a mobile number. Each test creates the outbox before the
 * driver, so the driver is disposed first and the console is restored last. OpenRegistration signs
 * in and opens menu row 7. Register fills the form and taps register.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ParkByAgent.Translation;
using Xunit;

namespace ParkByAgent.Tests
{
	public class MemberRegistrationTests
	{
		// The API stand-in is the SMS gateway: it prints each SMS on stdout, read here as sent.
		sealed class SmsOutbox : IDisposable
		{
			/// <summary>
			/// Holds the writer that was current at construction, so Dispose can put it back.
			/// </summary>
			readonly TextWriter console = Console.Out;
			/// <summary>
			/// Collects every line printed while the outbox lives. CodeSentTo searches all of it,
			/// so if several codes went to one number, Regex.Match returns the first.
			/// </summary>
			readonly StringWriter printed = new StringWriter();
			public SmsOutbox() { Console.SetOut(printed); }
			/// <summary>
			/// The mobile is concatenated into the pattern unescaped, which works for plain digits.
			/// If no SMS to that number was printed, the match fails and Groups[1].Value is an
			/// empty string.
			/// </summary>
			public string CodeSentTo(string mobile) => Regex.Match(printed.ToString(), @"\[SMS to " + mobile + @"\] Your verification code is (\d+)").Groups[1].Value;
			/// <summary>
			/// Restores the original writer, then replays the captured text so it still appears in
			/// the test output.
			/// </summary>
			public void Dispose() { Console.SetOut(console); console.Write(printed.ToString()); }
		}

		static void OpenRegistration(AppDriver app)
		{
			app.Login();
			// The assertion checks the screen that Run returns after both commands.
			Assert.Contains("MemberRegistrationPage", app.Run("menu", "row menuListView 7"));
		}

		static string Register(AppDriver app, string name, string mobile, string email, bool terms)
		{
			// The bool is appended through its ToString, so the command reads "check tncCheckbox
			// True" or "check tncCheckbox False".
			app.Run("type nameText " + name, "type mobileText " + mobile, "type emailText " + email, "check tncCheckbox " + terms);
			return app.Do("tap registerButton");
		}

		[Fact]
		public void RegistersMemberWithOneVehicle()
		{
			using (var sms = new SmsOutbox())
			using (var app = new AppDriver())
			{
				OpenRegistration(app);
				// The terms link opens a web view; back returns to the unfilled form.
				Assert.Contains("tncWebView: WebView https://portal.example/wv/tnc", app.Do("tap tncLabel"));
				app.Do("back");

				Assert.Contains("MemberRegistrationVerifyPage", Register(app, "Ali bin Abu", "0171234567", "ali@example.com", true));
				var code = sms.CodeSentTo("0171234567");
				Assert.Matches(@"^\d{6}$", code);
				// Not verified yet, so not a member yet.
				Assert.Equal("0", app.Api("findMember", "mobileNo=0171234567")["status"].ToString());

				app.Do("type verifyCodeText " + code);
				Assert.Contains(AppDriver.Alert(AppResources.MobileVerified), app.Do("tap nextButton"));
				var screen = app.Do("answer OK");
				Assert.Contains("MemberRegistrationAddVehiclePage", screen);
				// The password notice appears because an e-mail was given; the test without an
				// e-mail expects no alert here.
				Assert.Contains($"ALERT \"{AppResources.Done}\" \"{AppResources.PasswordWillBeSent}\"", screen);
				app.Do("answer OK");

				Assert.Contains("PopupAddVehicle (popup)", app.Do("tap addButton"));
				screen = app.Run("type vehicleText wa 1234 b", "type descText Myvi putih", "tap confirmButton");
				Assert.DoesNotContain("PopupAddVehicle", screen);
				// The typed "wa 1234 b" is listed upper-cased with spaces removed, while the
				// description is kept as typed.
				Assert.Contains("[0] WA1234B | Myvi putih", screen);

				Assert.Contains("NavigationPage > HomePage", app.Do("tap doneButton"));
				var member = app.Api("findMember", "email=ali@example.com")["data"];
				Assert.Equal("Ali bin Abu", member["name"].ToString());
				Assert.Equal("0171234567", member["mobileNo"].ToString());
				Assert.Equal("WA1234B", member["vehicles"][0]["vehicleNo"].ToString());
				Assert.Equal("Myvi putih", member["vehicles"][0]["description"].ToString());
			}
		}

		[Fact]
		public void FieldsAreCheckedInOrderBeforeRegistering()
		{
			using (var app = new AppDriver())
			{
				OpenRegistration(app);
				// Each tuple is (name, mobile, email, terms, expected alert). Every step retypes
				// all fields, and terms is always false, so no step registers. The rows show the
				// order: name, mobile present, e-mail format (skipped when empty, as row five
				// shows), mobile validity, then terms.
				var steps = new[]
				{
					("", "", "bad", false, $"{AppResources.PleaseEnter} {AppResources.Name}"),
					("Ali", "", "bad", false, $"{AppResources.PleaseEnter} {AppResources.Mobile}"),
					// The e-mail is checked before the mobile.
					("Ali", "123", "ali@example", false, AppResources.InvalidEmail),
					("Ali", "123", "ali@@example.com", false, AppResources.InvalidEmail),
					("Ali", "123456789", "", false, AppResources.InvalidMobile),
					("Ali", "123456789", "ali@example.com", false, AppResources.InvalidMobile),
					// IsPhone asks only for more than 9 characters.
					("Ali", "012-345 67", "ali.abu@mail.example.com", false, AppResources.TnCRequired),
					("Ali", "0171112222", "", false, AppResources.TnCRequired),
				};
				foreach (var (name, mobile, email, terms, message) in steps)
				{
					var screen = Register(app, name, mobile, email, terms);
					// Every refusal must leave the app on the registration page; the alert is
					// answered before the next step.
					Assert.Contains(AppDriver.Alert(message), screen);
					Assert.Contains("NavigationPage > MemberRegistrationPage", screen);
					app.Do("answer OK");
				}
			}
		}

		[Fact]
		public void WrongSmsCodeAndEmptyVehicleFieldsAreRefused()
		{
			using (var sms = new SmsOutbox())
			using (var app = new AppDriver())
			{
				OpenRegistration(app);
				Register(app, "Siti", "0181112222", "", true);
				Assert.Contains(AppDriver.Alert(AppResources.PleaseKeyInVerificationCode), app.Do("tap nextButton"));
				app.Do("answer OK");
				// Picks a code that differs from the sent one: if 123456 was sent, 654321 is used,
				// otherwise 123456.
				var wrong = sms.CodeSentTo("0181112222") == "123456" ? "654321" : "123456";
				app.Do("type verifyCodeText " + wrong);
				var screen = app.Do("tap nextButton");
				// The server's own message is shown, and the app stays on the verify page.
				Assert.Contains(AppDriver.Alert("Invalid verification code"), screen);
				Assert.Contains("NavigationPage > MemberRegistrationVerifyPage", screen);
				app.Do("answer OK");
				Assert.Equal("0", app.Api("findMember", "mobileNo=0181112222")["status"].ToString());

				app.Do("type verifyCodeText " + sms.CodeSentTo("0181112222"));
				app.Do("tap nextButton");
				// No e-mail given: no password notice.
				screen = app.Do("answer OK");
				Assert.Contains("MemberRegistrationAddVehiclePage", screen);
				Assert.DoesNotContain("ALERT", screen);

				app.Do("tap addButton");
				Assert.Contains(AppDriver.Alert($"{AppResources.PleaseEnter} {AppResources.VehicleNumber}"), app.Run("type descText Axia", "tap confirmButton"));
				app.Do("answer OK");
				// A number of only "-" and spaces is refused as if empty.
				screen = app.Run("type vehicleText - -", "tap confirmButton");
				Assert.Contains(AppDriver.Alert($"{AppResources.PleaseEnter} {AppResources.VehicleNumber}"), screen);
				app.Do("answer OK");
				// The description is only whitespace. It is refused, and the popup stays open.
				screen = app.Run("type vehicleText BKL 9", "type descText  ", "tap confirmButton");
				Assert.Contains(AppDriver.Alert($"{AppResources.PleaseEnter} {AppResources.Description}"), screen);
				Assert.Contains("PopupAddVehicle (popup)", screen);
				app.Do("answer OK");
				// None of the refused attempts stored a vehicle for the member.
				Assert.Empty(app.Api("findMember", "mobileNo=0181112222")["data"]["vehicles"].AsArray());
			}
		}
	}
}
