// The agent's profile (view, edit), credit and online top-up, top-up history and the
// change-password popup, driven from the Host's start against the API stand-in.
using Host;
using ParkByAgent.Translation;
using Xunit;

namespace ParkByAgent.Tests
{
	public class ProfileTests
	{
		/// <summary>
		/// The online top-up portal. The top-up page closes only when its web view goes to this
		/// address followed by "-close", exactly as written.
		/// </summary>
		const string Portal = "https://portal.example/wva/online-payment-topup";

		// Signs in and opens the profile page from the menu's name header.
		static void OpenProfile(AppDriver app)
		{
			Assert.Contains("HomePage", app.Login());
			// Tapping the name label in the menu opens the profile page.
			Assert.Contains("ProfilePage", app.Run("menu", "tap nameLabel"));
		}

		[Fact]
		public void AgentProfileEditSavesOnServerAndInConfig()
		{
			using (var app = new AppDriver())
			{
				OpenProfile(app);
				var screen = app.Do("tap agentProfileButton");
				Assert.Contains("TOOLBAR [" + AppResources.Edit + "]", screen);
				Assert.Contains("agentCodeLabel: Label \"AG1001\"", screen);
				Assert.Contains("nameLabel: Label \"Aminah binti Yusof\"", screen);
				// In view mode, the labels show and the entries are hidden.
				Assert.Contains("nameEntry: Entry \"Aminah binti Yusof\" (hidden)", screen);

				// Edit swaps labels for entries and the toolbar to Save. The name is typed with
				// surrounding spaces and is saved trimmed as "Ali Baba".
				screen = app.Run("tap " + AppResources.Edit, "type nameEntry  Ali Baba ", "type phoneEntry 0111222333");
				Assert.Contains("TOOLBAR [" + AppResources.Save + "]", screen);
				Assert.Contains("nameLabel: Label \"Aminah binti Yusof\" (hidden)", screen);

				screen = app.Do("tap " + AppResources.Save);
				Assert.Contains("\"\" \"" + AppResources.ProfileUpdated + "\" [OK]", screen);
				Assert.Contains("nameLabel: Label \"Ali Baba\"", screen);
				Assert.Contains("phoneLabel: Label \"0111222333\"", screen);
				Assert.Contains("TOOLBAR [" + AppResources.Edit + "]", screen);
				// A successful save updates Config as well as the labels and the server.
				Assert.Equal("Ali Baba", Config.FullName);
				Assert.Equal("0111222333", Config.MobilePhone);
				var profile = app.Api("readAgentProfile")["data"];
				Assert.Equal("Ali Baba", (string)profile["name"]);
				Assert.Equal("0111222333", (string)profile["mobileNo"]);
				// The menu header picks up the new name.
				Assert.Contains("nameLabel: Label \"Ali Baba\"", app.Run("answer OK", "menu"));

				// A refusal shows the server's msg; Config and the labels keep the saved values.
				app.Run("tap nameLabel", "tap agentProfileButton", "tap " + AppResources.Edit, "type nameEntry  ");
				// A name of only spaces is refused by the server; its msg is shown.
				screen = app.Do("tap " + AppResources.Save);
				Assert.Contains("\"\" \"Name is required\" [OK]", screen);
				Assert.Contains("nameLabel: Label \"Ali Baba\"", screen);
				Assert.Equal("Ali Baba", Config.FullName);
			}
		}

		[Fact]
		public void CreditTopupOpensPortalAndItsCloseAddressStoresTheBalance()
		{
			using (var app = new AppDriver())
			{
				OpenProfile(app);
				var screen = app.Do("tap creditButton");
				// The balance shows 500000. The online payment button stays hidden until
				// topupButton is tapped, and a second tap hides it again.
				Assert.Contains("balanceLabel: Label \"500000 credits\"", screen);
				Assert.Contains("onlinePaymentButton: Button \"" + AppResources.OnlinePayment + "\" (hidden)", screen);
				Assert.DoesNotContain("(hidden)", app.Do("tap topupButton"));
				Assert.Contains("(hidden)", app.Do("tap topupButton"));

				screen = app.Run("tap topupButton", "tap onlinePaymentButton");
				Assert.Contains("PAGE TopupPage (modal)", screen);
				// The portal is opened with the current access token and lang=my.
				Assert.Contains("topupWebView: WebView " + Portal + "?accessToken=" + Config.AccessToken + "&lang=my", screen);

				// A stale stored balance: the close address reads the server's balance into Config.
				HostApp.Ui.Invoke(() => Config.Balance = 1);
				// Loading the close address closes the modal and stores the server's 500000.
				screen = app.Do("web topupWebView " + Portal + "-close");
				Assert.Contains("PAGE RootPage > NavigationPage > ProfileCreditPage", screen);
				Assert.DoesNotContain("(modal)", screen);
				Assert.Equal(500000, Config.Balance);
			}
		}

		[Fact]
		public void TopupPageClosesOnlyOnTheExactCloseAddress()
		{
			using (var app = new AppDriver())
			{
				OpenProfile(app);
				app.Run("tap creditButton", "tap topupButton", "tap onlinePaymentButton");
				HostApp.Ui.Invoke(() => Config.Balance = 1);
				// Three near misses: the portal itself with a query, the close address with a
				// query, and the close address over http. None of them closes the page or reloads
				// the balance.
				foreach (var url in new[] { Portal + "?accessToken=x&amount=10", Portal + "-close?status=1", "http://portal.example/wva/online-payment-topup-close" })
				{
					var screen = app.Do("web topupWebView " + url);
					Assert.Contains("PAGE TopupPage (modal)", screen);
					Assert.Contains("loadingLabel: Label \"" + AppResources.Loading + "\" (hidden)", screen);
				}
				Assert.Equal(1, Config.Balance);
			}
		}

		[Fact]
		public void TopupHistoryGroupsByDateOpensReceiptsAndSaysWhenEmpty()
		{
			using (var app = new AppDriver())
			{
				OpenProfile(app);
				var screen = app.Do("tap topupHistoryButton");
				var culture = AppResources.Culture;
				// Formats a day offset from today in the resource culture, as the list's date
				// headers are written.
				string Day(int days) => System.DateTime.Now.AddDays(days).ToString("dd MMMM yyyy", culture);
				int newer = screen.IndexOf("-- " + Day(-2) + "\n    [0] TP0000102 | Online top-up | 20000 | Success");
				int older = screen.IndexOf("-- " + Day(-10) + "\n    [1] TP0000101 | Online top-up | 50000 | Success");
				// The newer top-up's group comes first, and row numbers run on across groups: the
				// older one is row 1.
				Assert.True(newer > 0 && older > newer, screen);

				// Row 1 is the older top-up, TP0000101, opened as a receipt.
				screen = app.Do("row listviewHistory 1");
				Assert.Contains("PAGE RootPage > NavigationPage > ReceiptPage title \"" + AppResources.Details + "\"", screen);
				Assert.Contains(AppResources.ReceiptNo + " | TP0000101", screen);
				Assert.Contains(AppResources.TotalCredits + " | 50000 " + AppResources.Credits, screen);
				Assert.Contains(AppResources.AgentCode + " | AG1001", screen);

				// agent2 has no top-ups.
				app.Run("back", "back", "back", "menu", "tap logoutButton", "type usernameText agent2", "type passwordText secret2", "tap loginButton");
				// The first answer dismisses agent2's login alert. With no top-ups, the list
				// header says no result.
				Assert.Contains("listviewHistory: ListView header \"" + AppResources.NoResultFound + "\"", app.Run("answer OK", "menu", "tap nameLabel", "tap topupHistoryButton"));
			}
		}

		[Fact]
		public void ChangePasswordLogsOutAndTheNewPasswordSignsIn()
		{
			using (var app = new AppDriver())
			{
				OpenProfile(app);
				var screen = app.Run("tap changePasswordButton", "type currentPasswordText wrong1", "type passwordText newpass1", "type confirmPasswordText newpass1", "tap okButton");
				Assert.Contains("PAGE PopupChangePassword (popup)", screen);
				// A wrong current password keeps the popup open and shows the server's message.
				Assert.Contains("errorLabel: Label \"Current password is incorrect\"", screen);

				screen = app.Run("type currentPasswordText secret1", "tap okButton");
				// A successful change logs out to the login page and clears the access token.
				Assert.Contains("PAGE NavigationPage > LoginPage", screen);
				Assert.Contains("\"\" \"Password changed, please login again\" [OK]", screen);
				Assert.True(string.IsNullOrEmpty(Config.AccessToken));
				// The passwords went in the request's body, not its URL.
				Assert.Contains(app.Requests, r => r.EndsWith("/changePassword"));
				Assert.DoesNotContain(app.Requests, r => r.Contains("newpass1"));

				app.Run("answer OK", "type usernameText agent1", "type passwordText secret1");
				// The old password is now refused, and the new one signs in.
				Assert.Contains("Invalid username or password", app.Do("tap loginButton"));
				app.Run("answer OK", "type passwordText newpass1");
				Assert.Contains("RootPage > NavigationPage > HomePage", app.Do("tap loginButton"));
			}
		}

		[Fact]
		public void ChangePasswordChecksFieldsInOrderBeforeAskingTheServer()
		{
			using (var app = new AppDriver())
			{
				OpenProfile(app);
				app.Do("tap changePasswordButton");
				// Steps build on each other: each step fills one more field, so each tap of OK
				// shows the next missing or mismatched value. The first step types nothing.
				var steps = new[]
				{
					("show", AppResources.ExistingPasswordRequired),
					("type currentPasswordText secret1", AppResources.NewPasswordRequired),
					("type passwordText newpass1", AppResources.ConfirmPasswordRequired),
					("type confirmPasswordText newpass2", AppResources.PasswordNotMatch),
				};
				foreach (var (command, message) in steps)
				{
					app.Do(command);
					Assert.Contains("errorLabel: Label \"" + message + "\"", app.Do("tap okButton"));
				}
				// The old password still signs in, so none of the refused attempts reached the
				// server's change.
				Assert.Equal("1", (string)app.Api("login", "username=agent1&password=secret1")["status"]);
			}
		}
	}
}
