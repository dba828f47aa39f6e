using Xamarin.Forms;

namespace ParkByAgent.Common
{
	/// <summary>
	/// One option of a SegmentedControl; its Text is also the value the control takes when it is
	/// chosen.
	/// </summary>
	public class SegmentedControlOption : View
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SegmentedControlOption), null);

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}
	}
}
