/*
 * Holds one drawer menu entry: its title, icon, target page type with constructor arguments, and
 * two colors. Changes to the colors raise PropertyChanged, so bound views repaint when the
 * selection moves. Both colors start from Config's drawer values.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace ParkByAgent
{
    public class MenuItem : INotifyPropertyChanged
    {

        private Color _backgroundColor = Color.FromHex(Config.DRAWER_COLOR);
        private Color _textColor = Color.FromHex(Config.DRAWER_TEXT_COLOR);

        public string Title { get; set; }

        public string IconSource { get; set; }

        public Type TargetType { get; set; }

        public bool ShowInHome { get; set; }

        public object[] Args { get; set; }

        public Color BackgroundColor
        {
            get
            {
                return _backgroundColor;
            }

            set
            {
                _backgroundColor = value;
                // Bindings to BackgroundColor refresh from this event, which fires on every set,
                // even when the color is unchanged.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BackgroundColor"));
            }
        }

        public Color TextColor
        {
            get
            {
                return _textColor;
            }

            set
            {
                _textColor = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TextColor"));
            }
        }

        /// <summary>
        /// A selected item gets the drawer color as background with white text. An unselected item
        /// only gets its text color reset, and its background stays as it was.
        /// </summary>
        public void SetColors(bool isSelected)
        {
            if (isSelected)
            {
                BackgroundColor = Color.FromHex(Config.DRAWER_COLOR);
                TextColor = Color.White;
            }
            else
            {
                TextColor = Color.FromHex(Config.DRAWER_TEXT_COLOR);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
