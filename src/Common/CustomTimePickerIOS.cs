using Xamarin.Forms;

namespace ParkByAgent.Common
{
	/// <summary>
	/// The duration picker on iOS: a TimePicker whose Time is the duration; the minute interval and
	/// minimum duration are kept for its renderer.
	/// </summary>
	public class CustomTimePickerIOS : TimePicker
	{
		public int MinuteInterval { get; private set; }
		public int MinimumDurationMinutes { get; private set; }

		public CustomTimePickerIOS(int minuteInterval, int minimumDurationMinutes)
		{
			MinuteInterval = minuteInterval;
			MinimumDurationMinutes = minimumDurationMinutes;
		}
	}
}
