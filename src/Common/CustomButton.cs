using Xamarin.Forms;

namespace ParkByAgent.Common
{
	/// <summary>
	/// A Button of the app's own type, used in XAML; it looks and behaves as the Forms Button.
	/// </summary>
	public class CustomButton : Button
	{
	}
}
