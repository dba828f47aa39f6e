// Stand-in for the FreshEssentials package: BindablePicker, a Picker that fills its Items from its
// own ItemsSource (the DisplayProperty of each item, or its ToString) and keeps SelectedItem in
// step with SelectedIndex. Base Picker.ItemsSource stays unset, so Items.Clear() is allowed, and
// SelectedItem may hold an object that is not in the list (SelectedIndex is then -1).
using System.Collections;
using Xamarin.Forms;

namespace FreshEssentials
{
	public class BindablePicker : Picker
	{
		public static new readonly BindableProperty ItemsSourceProperty =
			BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(BindablePicker), null,
				propertyChanged: (b, o, n) => ((BindablePicker)b).FillItems());

		public static new readonly BindableProperty SelectedItemProperty =
			BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(BindablePicker), null, BindingMode.TwoWay,
				propertyChanged: (b, o, n) => ((BindablePicker)b).OnSelectedItemChanged(n));

		public static readonly BindableProperty DisplayPropertyProperty =
			BindableProperty.Create(nameof(DisplayProperty), typeof(string), typeof(BindablePicker), string.Empty,
				propertyChanged: (b, o, n) => ((BindablePicker)b).FillItems());

		bool syncing;

		public BindablePicker()
		{
			SelectedIndexChanged += (sender, e) =>
			{
				if (!syncing)
					SelectedItem = SelectedIndex < 0 || ItemsSource == null || SelectedIndex >= ItemsSource.Count ? null : ItemsSource[SelectedIndex];
			};
		}

		public new IList ItemsSource
		{
			get { return (IList)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public new object SelectedItem
		{
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		public string DisplayProperty
		{
			get { return (string)GetValue(DisplayPropertyProperty); }
			set { SetValue(DisplayPropertyProperty, value); }
		}

		void FillItems()
		{
			Items.Clear();
			if (ItemsSource == null)
			{
				SelectedItem = null;
				return;
			}
			foreach (var item in ItemsSource)
			{
				object text = item;
				if (item != null && !string.IsNullOrEmpty(DisplayProperty))
					text = item.GetType().GetProperty(DisplayProperty)?.GetValue(item)
						?? item.GetType().GetField(DisplayProperty)?.GetValue(item);
				Items.Add(text?.ToString() ?? string.Empty);
			}
			// A selected item that is not in the new list is dropped.
			if (SelectedItem != null && ItemsSource.IndexOf(SelectedItem) < 0)
				SelectedItem = null;
			else
				OnSelectedItemChanged(SelectedItem);
		}

		void OnSelectedItemChanged(object item)
		{
			syncing = true;
			SelectedIndex = item == null || ItemsSource == null ? -1 : ItemsSource.IndexOf(item);
			syncing = false;
		}
	}
}
