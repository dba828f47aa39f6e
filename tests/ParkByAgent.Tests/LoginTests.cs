using System;
using Flurl.Http.Testing;
using Host;
using Xunit;

namespace ParkByAgent.Tests
{
	// Sign in, keep the session, retrieve a password, sign out, the update check.
	public class LoginTests
	{
		[Fact]
		public void LoginShowsHomeWithProfileAndBalance()
		{
			using (var app = new AppDriver())
			{
				var screen = app.Login();
				Assert.Contains("RootPage > NavigationPage > HomePage", screen);
				Assert.Contains("usernameLabel: Label \"Aminah binti Yusof\"", screen);
				Assert.Contains("emailLabel: Label \"aminah@example.com\"", screen);
				Assert.Contains("balanceLabel: Label \"Baki: 500000 Kredit\"", screen);
				Assert.Equal(32, Config.AccessToken.Length);
				Assert.Equal("AC1001", Config.AccessCode);
				Assert.Equal("AG1001", Config.AgentCode);
				Assert.NotEqual("", Config.AgentCompany);
				Assert.Equal("agent1", Config.UserName);
				Assert.Equal("aminah@example.com", Config.Email);
				Assert.Equal(500000, Config.Balance);
				// The password went in the request's body, not its URL.
				Assert.Contains(app.Requests, r => r.EndsWith("/login"));
				Assert.DoesNotContain(app.Requests, r => r.Contains("secret1"));
			}
		}

		[Fact]
		public void LoginRejectsEmptyFieldsNoInternetAndWrongPassword()
		{
			using (var app = new AppDriver())
			{
				app.Start();
				app.Do("type usernameText agent1");
				Assert.Contains("ALERT \"\" \"Sila masukkan nama pengguna dan kata laluan anda.\"", app.Do("tap loginButton"));
				app.Do("answer OK");

				app.Do("type passwordText wrong");
				Assert.Contains("ALERT \"Tidak Dapat Log Masuk\" \"Invalid username or password\"", app.Do("tap loginButton"));
				app.Do("answer OK");

				// The reachability probe finds nothing listening: no request is sent.
				Environment.SetEnvironmentVariable("CONNECTIVITY_HOSTS", "amazon.com=127.0.0.1:1");
				app.Do("type passwordText secret1");
				var screen = app.Do("tap loginButton");
				Assert.Contains("ALERT \"Tiada Sambungan Internet\"", screen);
				Assert.Contains("LoginPage", screen);
				Assert.Equal("", Config.AccessToken);
			}
		}

		[Fact]
		public void RetrievePasswordValidatesAndSendsForKnownUser()
		{
			using (var app = new AppDriver())
			{
				app.Start();
				Assert.Contains("RetrievePasswordPage", app.Do("tap retrievePasswordLabel"));
				Assert.Contains("ALERT \"\" \"Sila masukkan nama pengguna anda.\"", app.Do("tap retrieveButton"));
				app.Run("answer OK", "type usernameText nobody");
				Assert.Contains("ALERT \"\" \"Username not found\"", app.Do("tap retrieveButton"));
				app.Run("answer OK", "type usernameText agent2");
				Assert.Contains("ALERT \"Selesai\"", app.Do("tap retrieveButton"));
				var screen = app.Do("answer OK");
				Assert.Contains("NavigationPage > LoginPage", screen);
				Assert.DoesNotContain("RetrievePasswordPage", screen);
				// The server replaced the password by a temporary one.
				app.Run("type usernameText agent2", "type passwordText secret2");
				Assert.Contains("Invalid username or password", app.Do("tap loginButton"));
			}
		}

		[Fact]
		public void SessionRefreshesBalanceEndsOnExpiryAndLogoutKeepsDeviceSettings()
		{
			using (var app = new AppDriver())
			{
				app.Login();
				// A restart with a valid token: RootPage refreshes the stored balance from the server.
				HostApp.Quit();
				Config.Balance = 999999;
				var screen = app.Start();
				Assert.Contains("balanceLabel: Label \"Baki: 500000 Kredit\"", screen);
				Assert.Equal(500000, Config.Balance);

				// Logout from the menu: the session goes, printer and language stay.
				Config.PrinterName = "ZQ520";
				Config.Language = "en";
				app.Do("menu");
				screen = app.Do("tap logoutButton");
				Assert.Contains("PAGE NavigationPage > LoginPage", screen);
				Assert.Equal("", Config.AccessToken);
				Assert.Equal("Your Name", Config.FullName);
				Assert.Equal("ZQ520", Config.PrinterName);
				Assert.Equal("en", Config.Language);

				// A restart with a token the server no longer knows ends on the login page.
				HostApp.Quit();
				Config.AccessToken = "0123456789abcdef0123456789abcdef";
				screen = app.Start();
				Assert.Contains("PAGE NavigationPage > LoginPage", screen);
				Assert.Equal("", Config.AccessToken);
			}
		}

		[Fact]
		public void UpdateCheckPromptsOnlyForAnotherStoreVersion()
		{
			using (var app = new AppDriver())
			{
				// The store page is not reachable from this device: no prompt.
				Assert.DoesNotContain("ALERT", app.Start());
				HostApp.Quit();

				// HttpTest.Current is ambient (AsyncLocal): made on the UI thread, where App.OnStart runs.
				HttpTest http = null;
				HostApp.Ui.Send(_ => http = new HttpTest(), null);
				try
				{
					http.RespondWith("<html><div itemprop=\"softwareVersion\"> 2.0 </div></html>")
						.RespondWith("<html><div itemprop=\"softwareVersion\"> 1.0 </div></html>");
					var screen = app.Start();
					Assert.Contains("ALERT \"Versi Baharu Tersedia\" \"Sila kemas kini aplikasi ke versi terkini.\" [Kemas Kini Sekarang] [Kemudian]", screen);
					Assert.Contains("OPENED https://play.google.com/store/apps/details?id=parkbyagent.droid&hl=en", app.Do("answer Kemas Kini Sekarang"));

					HostApp.Quit();
					Assert.DoesNotContain("ALERT", app.Start());
					http.ShouldHaveCalled("https://play.google.com/store/apps/details?id=parkbyagent.droid*").Times(2);
				}
				finally
				{
					HostApp.Ui.Send(_ => http.Dispose(), null);
				}
			}
		}
	}
}
