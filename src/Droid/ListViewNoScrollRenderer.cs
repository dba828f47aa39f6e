/*
 * Registers this renderer for every Forms ListView, but its setup only calls the base renderer.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ParkByAgent.Droid;

[assembly: ExportRenderer(typeof(ListView), typeof(ListViewNoScrollRenderer))]
namespace ParkByAgent.Droid
{
	public class ListViewNoScrollRenderer : ListViewRenderer
	{
		protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
		{
			base.OnElementChanged(e);

            var view = e.NewElement;
        }
	}
}
