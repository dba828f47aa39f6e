// Stand-in for the ZXing.Net.Mobile.Forms package: ZXingDefaultOverlay, the texts above and below
// the camera preview and a flash button. Its labels bind to TopText/BottomText, so the caller sets
// the overlay as its own BindingContext.
using System;
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
	public delegate void FlashButtonClickedDelegate(Button sender, EventArgs e);

	public class ZXingDefaultOverlay : Grid
	{
		public static readonly BindableProperty TopTextProperty =
			BindableProperty.Create(nameof(TopText), typeof(string), typeof(ZXingDefaultOverlay), string.Empty);

		public static readonly BindableProperty BottomTextProperty =
			BindableProperty.Create(nameof(BottomText), typeof(string), typeof(ZXingDefaultOverlay), string.Empty);

		public static readonly BindableProperty ShowFlashButtonProperty =
			BindableProperty.Create(nameof(ShowFlashButton), typeof(bool), typeof(ZXingDefaultOverlay), false);

		public event FlashButtonClickedDelegate FlashButtonClicked;

		public ZXingDefaultOverlay()
		{
			RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var topText = new Label();
			topText.SetBinding(Label.TextProperty, nameof(TopText));
			Children.Add(topText, 0, 0);

			var bottomText = new Label();
			bottomText.SetBinding(Label.TextProperty, nameof(BottomText));
			Children.Add(bottomText, 0, 2);

			var flash = new Button { Text = "Flash" };
			flash.SetBinding(IsVisibleProperty, nameof(ShowFlashButton));
			flash.Clicked += (sender, e) => FlashButtonClicked?.Invoke(flash, e);
			Children.Add(flash, 0, 1);
		}

		public string TopText
		{
			get { return (string)GetValue(TopTextProperty); }
			set { SetValue(TopTextProperty, value); }
		}

		public string BottomText
		{
			get { return (string)GetValue(BottomTextProperty); }
			set { SetValue(BottomTextProperty, value); }
		}

		public bool ShowFlashButton
		{
			get { return (bool)GetValue(ShowFlashButtonProperty); }
			set { SetValue(ShowFlashButtonProperty, value); }
		}
	}
}
