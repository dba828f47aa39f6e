using Xamarin.Forms;

namespace ParkByAgent.Common
{
	/// <summary>
	/// A duration picker shown as a Label; the Android renderer (CustomTimePickerRenderer) opens a
	/// time dialog whose minutes step by MinuteInterval and writes the chosen duration as "HH:mm"
	/// into Text.
	/// </summary>
	public class CustomTimePickerAndroid : Label
	{
		public int MinuteInterval { get; private set; }
		public int MinimumDurationMinutes { get; private set; }

		public CustomTimePickerAndroid(int minuteInterval, int minimumDurationMinutes)
		{
			MinuteInterval = minuteInterval;
			MinimumDurationMinutes = minimumDurationMinutes;
		}
	}
}
