/*
 * Turns a Forms label into a tap target that opens a 24-hour time picker for a duration. The
 * picker is built when the element is attached and starts at the element's minimum duration. The
 * minute step is taken from the element's MinuteInterval. Tapping the native view shows the
 * dialog, and so does any change to the element's TextColor. A chosen time is written back to the
 * label as HH:mm.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ParkByAgent.Common;
using ParkByAgent.Droid;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;

[assembly: ExportRenderer(typeof(CustomTimePickerAndroid), typeof(CustomTimePickerRenderer))]
namespace ParkByAgent.Droid
{
	public class CustomTimePickerRenderer : LabelRenderer
	{
		/// <summary>
		/// The dialog is built in OnElementChanged, so it exists only after a non-null element has
		/// been attached.
		/// </summary>
		public TimePickerDialogIntervals timePickerDlg;
		/// <summary>
		/// Set only when a native control exists, so UpdateDuration writes to the element that was
		/// attached.
		/// </summary>
		Label label;
		protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
		{
			base.OnElementChanged(e);
            // A renderer detached from its label has nothing to set up.
            if (e.NewElement == null)
                return;

            // The minute interval is set on the TimePickerDialogIntervals type rather than on this
            // dialog, and it is set before the dialog is constructed.
            TimePickerDialogIntervals.TimePickerInterval = ((CustomTimePickerAndroid)e.NewElement).MinuteInterval;
            // For example, a MinimumDurationMinutes of 90 gives ts.Hours 1 and ts.Minutes 30, so
            // the dialog opens at 1:30.
            TimeSpan ts = TimeSpan.FromMinutes(((CustomTimePickerAndroid)e.NewElement).MinimumDurationMinutes);

            timePickerDlg = new TimePickerDialogIntervals(Context,
                (sender, eventArgs) => { UpdateDuration(sender, eventArgs); },
                ts.Hours, ts.Minutes, true);

            if (Control != null)
            {
                label = e.NewElement;
                label.Focus();
                // The label starts at the minimum duration, as the dialog does and as the page
                // prices it.
                label.Text = ts.Hours.ToString("00") + ":" + ts.Minutes.ToString("00");
                this.Control.Focusable = true;
                this.Control.FocusableInTouchMode = true;
                this.Control.Clickable = false;
                this.Control.Click += Control_Click;
            }
        }

        private void Control_Click(object sender, EventArgs ea)
        {
            timePickerDlg.Show();
        }

        private void UpdateDuration(object sender, TimePickerDialog.TimeSetEventArgs e)
        {
            label.Focus();
            if (Convert.ToInt32(Android.OS.Build.VERSION.Sdk) >= 21)
            {
                Control.RequestFocus();
            }
            // The hour and minute are zero-padded, so a pick of 2 hours and 5 minutes shows
            // "02:05".
            label.Text = e.HourOfDay.ToString("00") + ":" + e.Minute.ToString("00");
            // The label takes focus before the text changes and loses it after, so its Focused and
            // Unfocused handlers run on either side of the new value.
            label.Unfocus();
        }

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName.Equals("TextColor"))
            {
                // Changing TextColor on the element opens the picker as if the control had been
                // tapped.
                timePickerDlg.Show();
            }
        }
	}
}
