/*
 * Renders a SegmentedControl as a horizontal RadioGroup. Each child becomes a
 * SegmentedControlButton inflated from a layout. The first and last buttons get their own
 * background drawables. When a button is checked, its text is copied into the element's
 * SelectedValue.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using ParkByAgent.Common;
using ParkByAgent.Droid;
using Android.Content;
using Android.Views;
using Android.Graphics.Drawables;
using Android.Widget;
using Android.Content.Res;

[assembly: ExportRenderer(typeof(SegmentedControl), typeof(SegmentedControlRenderer))]

namespace ParkByAgent.Droid
{
    public class SegmentedControlRenderer : ViewRenderer<SegmentedControl, RadioGroup>
    {
        public SegmentedControlRenderer()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<SegmentedControl> e)
        {
            base.OnElementChanged(e);
            // A renderer detached from its control has nothing to set up.
            if (e.NewElement == null)
                return;

            LayoutInflater inflater = (LayoutInflater)Context.GetSystemService(Context.LayoutInflaterService);

            RadioGroup radioGroup = new RadioGroup(Context);
            radioGroup.Orientation = Orientation.Horizontal;
            radioGroup.CheckedChange += (sender, eventArgs) =>
            {
                // The sender is the RadioGroup itself, not a button.
                RadioGroup radioButton = (RadioGroup)sender;

                // An id of -1 means the check was cleared, and in that case SelectedValue is left
                // unchanged.
                if (radioButton.CheckedRadioButtonId != -1)
                {
                    int id = radioButton.CheckedRadioButtonId;
                    Android.Views.View radioButton1 = radioButton.FindViewById(id);
                    // The checked id is resolved to its view and then to its index. That child is
                    // then fetched and cast to RadioButton to read its text.
                    int radioId = radioButton.IndexOfChild(radioButton1);
                    var btn = (RadioButton)radioButton.GetChildAt(radioId);
                    string selection = (btn).Text;
                    // The value stored is the button's label, so children with the same text give
                    // the same SelectedValue.
                    e.NewElement.SelectedValue = selection;
                }
            };

            for (int i = 0; i < e.NewElement.Children.Count; i++)
            {
                var childItem = e.NewElement.Children[i];
                // Inflating with a null root returns the layout's root view, which the cast
                // requires to be a SegmentedControlButton.
                var seg = (SegmentedControlButton)inflater.Inflate(Resource.Layout.SegmentedControlButton, null);
                seg.Text = childItem.Text;
                // With three children, index 0 gets SegmentedControlOne, index 2 gets
                // SegmentedControlThree, and index 1 keeps the layout's background. With a single
                // child, only the first branch runs.
                if (i == 0)
                    seg.SetBackgroundResource(Resource.Drawable.SegmentedControlOne);
                else if (i == e.NewElement.Children.Count - 1)
                    seg.SetBackgroundResource(Resource.Drawable.SegmentedControlThree);

                radioGroup.AddView(seg);
            }

            // The group becomes the native view only after all of its buttons have been added.
            this.SetNativeControl(radioGroup);
        }
    }
}
