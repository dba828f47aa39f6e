/*
 * Checks that a fresh start shows the login page, and that after signing in and quitting the host,
 * a restart goes straight to the home page using the stored token.
 */
using Host;
using Xunit;

namespace ParkByAgent.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartsOnLoginWithoutTokenAndOnHomeWithStoredToken()
		{
			using (var app = new AppDriver())
			{
				var screen = app.Start();
				Assert.Contains("LoginPage", screen);
				Assert.Contains("usernameText", screen);

				app.Do("type usernameText agent1");
				app.Do("type passwordText secret1");
				Assert.Contains("HomePage", app.Do("tap loginButton"));

				HostApp.Quit();
				screen = app.Start();
				Assert.Contains("RootPage > NavigationPage > HomePage", screen);
				Assert.DoesNotContain("LoginPage", screen);
			}
		}
	}
}
