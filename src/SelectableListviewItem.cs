using System.ComponentModel;

namespace ParkByAgent
{
	/// <summary>
	/// Wraps a list item with a selected flag for a list row with a switch; both setters raise
	/// PropertyChanged so the bound row follows changes made in code.
	/// </summary>
	public class SelectableListviewItem<T> : INotifyPropertyChanged
	{
		private T _item;
		private bool _isSelected;

		public T Item
		{
			get
			{
				return _item;
			}

			set
			{
				_item = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
			}
		}

		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}

			set
			{
				_isSelected = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected"));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
