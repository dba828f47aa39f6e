/*
 * Renders every Forms Frame in the app with the frame_shape drawable from the Android resources as
 * its background.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ParkByAgent.Droid;
using Android.Content;
using Android.Views;
using Android.Graphics.Drawables;
using Android.Widget;
using Android.Content.Res;

[assembly: ExportRenderer(typeof(Frame), typeof(FrameRoundedCornerRenderer))]
namespace ParkByAgent.Droid
{
    public class FrameRoundedCornerRenderer : VisualElementRenderer<Frame>
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);
            // This replaces any background the base renderer set for the frame.
            this.SetBackground(this.Resources.GetDrawable(Resource.Drawable.frame_shape));
        }
    }
}
