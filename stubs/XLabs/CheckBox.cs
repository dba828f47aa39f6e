// Stand-in for the XLabs.Forms package (XLabs.Forms.Controls): CheckBox, with a bindable Checked
// and the text shown beside it.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
	public class CheckBox : View
	{
		public static readonly BindableProperty CheckedProperty =
			BindableProperty.Create(nameof(Checked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay);

		public static readonly BindableProperty DefaultTextProperty =
			BindableProperty.Create(nameof(DefaultText), typeof(string), typeof(CheckBox), string.Empty);

		public bool Checked
		{
			get { return (bool)GetValue(CheckedProperty); }
			set { SetValue(CheckedProperty, value); }
		}

		public string DefaultText
		{
			get { return (string)GetValue(DefaultTextProperty); }
			set { SetValue(DefaultTextProperty, value); }
		}
	}
}
