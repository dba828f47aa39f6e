using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ParkByAgent.Common
{
	/// <summary>
	/// A row of options of which one is chosen; the renderer writes the chosen option's Text into
	/// SelectedValue, and ValueChanged is raised whenever SelectedValue changes.
	/// </summary>
	[ContentProperty("Children")]
	public class SegmentedControl : View
	{
		public static readonly BindableProperty SelectedValueProperty = BindableProperty.Create(nameof(SelectedValue), typeof(string), typeof(SegmentedControl), null,
			propertyChanged: (bindable, oldValue, newValue) => ((SegmentedControl)bindable).ValueChanged?.Invoke(bindable, EventArgs.Empty));

		public event EventHandler ValueChanged;

		public IList<SegmentedControlOption> Children { get; } = new List<SegmentedControlOption>();

		public string SelectedValue
		{
			get { return (string)GetValue(SelectedValueProperty); }
			set { SetValue(SelectedValueProperty, value); }
		}
	}
}
