/*
 * Loading popup that a tap on the background does not close.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
	public partial class PopupLoading : PopupPage
	{
        public PopupLoading()
		{
			InitializeComponent();
            CloseWhenBackgroundIsClicked = false;
		}
     
	}
}
