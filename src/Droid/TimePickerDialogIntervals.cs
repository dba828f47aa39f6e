using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Widget;

namespace ParkByAgent.Droid
{
    /// <summary>
    /// A spinner-style TimePickerDialog whose minutes step by TimePickerInterval; the minute
    /// handed to the callback is the real minute, not the spinner's position.
    /// </summary>
    public class TimePickerDialogIntervals : TimePickerDialog
    {
        public static int TimePickerInterval = 1;

        public TimePickerDialogIntervals(Context context, EventHandler<TimeSetEventArgs> callBack, int hourOfDay, int minute, bool is24HourView)
            : base(context, Android.Resource.Style.ThemeHoloLightDialogNoActionBar,
                (sender, e) => callBack(sender, new TimeSetEventArgs(e.View, e.HourOfDay, e.Minute * TimePickerInterval)),
                hourOfDay, minute / TimePickerInterval, is24HourView)
        {
        }

        public override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();

            // The minute spinner shows only the multiples of the interval; its value is the
            // multiple's position.
            Java.Lang.Class classForId = Java.Lang.Class.ForName("com.android.internal.R$id");
            TimePicker timePicker = FindViewById<TimePicker>(classForId.GetField("timePicker").GetInt(null));
            NumberPicker minuteSpinner = timePicker.FindViewById<NumberPicker>(classForId.GetField("minute").GetInt(null));

            List<string> displayedValues = new List<string>();
            for (int i = 0; i < 60; i += TimePickerInterval)
            {
                displayedValues.Add(i.ToString("00"));
            }
            minuteSpinner.MinValue = 0;
            minuteSpinner.MaxValue = displayedValues.Count - 1;
            minuteSpinner.SetDisplayedValues(displayedValues.ToArray());
        }
    }
}
