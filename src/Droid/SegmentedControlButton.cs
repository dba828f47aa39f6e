/*
 * Draws one option of a segmented control as a radio button whose text colour follows its checked
 * state and which, while checked, carries a bar along its bottom edge. The constructor reads the
 * colours and the bar height once from the layout's attributes. A CheckedChange handler recolours
 * the text, and OnDraw paints the bar over the button's own drawing.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;
using Android.Widget;

namespace ParkByAgent.Droid
{
    /// <summary>
    /// One option of the SegmentedControl's RadioGroup, inflated from
    /// Resources/layout/SegmentedControlButton.xml; the SegmentedControlOption attributes give its
    /// text colours and the line drawn under the checked option.
    /// </summary>
    public class SegmentedControlButton : RadioButton
    {
        private int checkedTextColor;
        private int uncheckedTextColor;
        private Paint linePaint = new Paint();
        private int lineHeight;

        public SegmentedControlButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            TypedArray a = context.ObtainStyledAttributes(attrs, Resource.Styleable.SegmentedControlOption);
            checkedTextColor = a.GetColor(Resource.Styleable.SegmentedControlOption_segmentCheckedTextColor, Android.Graphics.Color.White);
            uncheckedTextColor = a.GetColor(Resource.Styleable.SegmentedControlOption_segmentUncheckedTextColor, Android.Graphics.Color.Black);
            linePaint.Color = new Android.Graphics.Color(a.GetColor(Resource.Styleable.SegmentedControlOption_segmentLineColor, Android.Graphics.Color.Transparent));
            lineHeight = a.GetDimensionPixelSize(Resource.Styleable.SegmentedControlOption_segmentLineHeight, 0);
            a.Recycle();

            // The first colour is set here because CheckedChange fires only on later changes.
            SetTextColor(new Android.Graphics.Color(Checked ? checkedTextColor : uncheckedTextColor));
            CheckedChange += (sender, e) => SetTextColor(new Android.Graphics.Color(e.IsChecked ? checkedTextColor : uncheckedTextColor));
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            if (Checked && lineHeight > 0)
            {
                // The bar covers the full width and the bottom lineHeight pixels: with Height 48
                // and lineHeight 4, it spans rows 44 to 48.
                canvas.DrawRect(0, Height - lineHeight, Width, Height, linePaint);
            }
        }
    }
}
