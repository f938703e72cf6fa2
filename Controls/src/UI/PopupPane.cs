/*
 * Draws a popup window with a speech-bubble background whose arrow points down at an anchor view,
 * and builds a field picker on top of it. PopupPane.Show sizes the popup and clamps it to the
 * screen. It then traces an outline with the arrow at the right, center or left of the bottom
 * edge, and places the window above the anchor. PopupFieldSelector fills the wrapper with a title
 * and a list whose first row means no field and whose other rows are the options. Tapping a row
 * sets SelectedField, hides the popup and runs the callback, while FieldAdapter and
 * FieldOptionView read the selector's options, images and selection directly.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Util;
using Android.Views;
using Android.Widget;
using Cache;
using Common;
using Functions;
using Global;
using Lanlavo.Locale;
using static Global.Constants;
using static Lanlavo.Locale.ResStringExtensions;

using ListItem = Cache.Field;


namespace UI
{
    public class PopupPane : PopupWindow
    {
        /// <summary>
        /// Vertical layout used as the content view, to which subclasses add their rows. Its bottom
        /// padding includes ArrowHeight so content sits above the arrow.
        /// </summary>
        protected LinearLayout Wrapper;

        /// <summary>
        /// Density-scaled sizes of 12 and 8 units rounded up, for example 24 and 16 pixels at
        /// density 2.
        /// </summary>
        protected int ArrowHeight = (int)Math.Ceiling(12 * DrabelioApplication.DeviceDensity);
        protected int Margin = (int)Math.Ceiling(8 * DrabelioApplication.DeviceDensity);
        /// <summary>
        /// Raw pixel stroke width; the outline path is inset by it on every side so the stroke
        /// stays inside the drawable.
        /// </summary>
        protected const int StrokeWidth = 3;
        protected GravityFlags ArrowGravity = GravityFlags.Right;

        public PopupPane(Context context)
            : base(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
        {
            Wrapper = new LinearLayout(context);
            Wrapper.Orientation = Orientation.Vertical;
            Wrapper.SetPadding(Margin, Margin, Margin, Margin + ArrowHeight);
            ContentView = Wrapper;
            Focusable = true;
            Touchable = true;
        }

        /// <summary>
        /// A zero width or height means the wrapper is measured unconstrained and its natural size
        /// is used. Both values are then capped to the screen size minus two margins, and the
        /// height also loses the anchor height.
        /// </summary>
        public virtual void Show(View anchor, int width, int height)
        {
            if (width == 0 || height == 0)
            {
                Wrapper.Measure(0, 0);
                if (width == 0) width = Wrapper.MeasuredWidth;
                if (height == 0) height = Wrapper.MeasuredHeight;
            }

            DisplayMetrics dm = Wrapper.Resources.DisplayMetrics;
            width = Math.Min(width, dm.WidthPixels - Margin * 2);
            height = Math.Min(height, dm.HeightPixels - Margin * 2 - anchor.Height);

            int off = 0;

            // The outline starts at the left edge just above the arrow band, then runs up, across
            // the top and down the right side. The switch adds the arrow tip and bottom segments,
            // and Close joins back to the start.
            Path arrow = new Path();
            arrow.MoveTo(StrokeWidth, height - StrokeWidth - ArrowHeight);
            arrow.LineTo(StrokeWidth, StrokeWidth);
            arrow.LineTo(width - StrokeWidth, StrokeWidth);
            arrow.LineTo(width - StrokeWidth, height - StrokeWidth - ArrowHeight);

            switch (ArrowGravity)
            {
                case GravityFlags.Right:
                    arrow.LineTo(width - StrokeWidth, height - StrokeWidth);
                    arrow.LineTo(width - StrokeWidth - ArrowHeight, height - StrokeWidth - ArrowHeight);
                    // Right: the tip is at the bottom-right corner. The x offset puts the popup's
                    // right edge at the anchor's center; for example, width 200 and anchor width
                    // 100 give off = -150.
                    off = -width + anchor.Width / 2;
                    break;

                case GravityFlags.Center:
                    arrow.LineTo(width / 2 + ArrowHeight, height - StrokeWidth - ArrowHeight);
                    arrow.LineTo(width / 2, height - StrokeWidth);
                    arrow.LineTo(width / 2 - ArrowHeight, height - StrokeWidth - ArrowHeight);
                    // Center: the tip is at width/2 and the popup's middle lines up with the
                    // anchor's middle; width 200 and anchor 100 give off = -50.
                    off = -width / 2 + anchor.Width / 2;
                    break;

                case GravityFlags.Left:
                    arrow.LineTo(StrokeWidth + ArrowHeight, height - StrokeWidth - ArrowHeight);
                    arrow.LineTo(StrokeWidth, height - StrokeWidth);
                    // Left: the tip is at the left edge, and the popup starts at the anchor's
                    // horizontal center.
                    off = anchor.Width / 2;
                    break;
            }
            arrow.Close();

            // The same path is used twice: filled with the setup background color and stroked in
            // gray. The layers are ordered fill first so the outline draws on top.
            ShapeDrawable fill = new ShapeDrawable(new PathShape(arrow, width, height));
            fill.Paint.Color = Setup.Instance.BackgroundColor;
            fill.Paint.SetStyle(Paint.Style.Fill);

            ShapeDrawable stroke = new ShapeDrawable(new PathShape(arrow, width, height));
            stroke.Paint.Color = Color.Gray;
            stroke.Paint.SetStyle(Paint.Style.Stroke);
            stroke.Paint.StrokeWidth = StrokeWidth;

            SetBackgroundDrawable(new LayerDrawable(new Drawable[] { fill, stroke }));

            // A y offset of -(height + anchor.Height) moves the window from below the anchor to
            // directly above it, so the arrow points down at it. Update then applies the computed
            // size.
            ShowAsDropDown(anchor, off, -(height + anchor.Height));
            Update(width, height);
        }

        public virtual void Show(View anchor)
        {
            Show(anchor, 0, 0);
        }

        public void Hide()
        {
            Dismiss();
        }
    }

    public class PopupFieldSelector : PopupPane
    {
        /// <summary>
        /// List row i shows Options[i - 1], and row 0 is the "None" row.
        /// </summary>
        Field[] Options;
        public Field SelectedField;
        /// <summary>
        /// When true, the selected row shows the down chevron instead of the up one.
        /// </summary>
        bool Reverse;
        SelectorCallback Action;

        TextView Title;
        ListView Table;
        FieldAdapter Adapter;
        Drawable BlankImage, UpImage, DownImage;

        public PopupFieldSelector(Context context, string title, Field[] options, Field selected_field, bool reverse, SelectorCallback action)
            : base(context)
        {
            Options = options;
            SelectedField = selected_field;
            Reverse = reverse;
            Action = action;

            // The selector centers its arrow under the anchor.
            ArrowGravity = GravityFlags.Center;

            BlankImage = context.Resources.GetDrawable(Resource.Drawable.blank);
            UpImage = context.Resources.GetDrawable(Resource.Drawable.chevron_up);
            DownImage = context.Resources.GetDrawable(Resource.Drawable.chevron_down);

            Title = new TextView(context);
            Title.Text = title;
            Title.SetTextSize(ComplexUnitType.Sp, Setup.Instance.PopupFont.Size);
            Title.SetTypeface(Setup.Instance.PopupFont, Setup.Instance.PopupFont);
            Title.SetTextColor(Setup.Instance.FieldLabelFont.Color);
            Title.SetBackgroundColor(Setup.Instance.BackgroundColor);
            Title.SetPadding(Margin, 0, Margin, Margin);
            Wrapper.AddView(Title, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

            Adapter = new FieldAdapter(this);
            Table = new ListView(context);
            Table.Adapter = Adapter;
            Wrapper.AddView(Table, LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
        }

        /// <summary>
        /// Measures the title and every adapter row, including the "None" row at index 0 (Length +
        /// 1 rows), adds one divider per option, and keeps the widest width. Margins and the arrow
        /// band are then added so the base Show receives the full popup size.
        /// </summary>
        public override void Show(View anchor)
        {
            Title.Measure(0, 0);
            int height = Title.MeasuredHeight;
            int width = Title.MeasuredWidth;
            for (int i = 0; i <= Options.Length; i++)
            {
                View v = Table.Adapter.GetView(i, null, Table);
                v.Measure(0, 0);
                height += v.MeasuredHeight;
                width = Math.Max(width, v.MeasuredWidth);
            }
            height += Table.DividerHeight * Options.Length;
            base.Show(anchor, width + Margin * 2, height + Margin * 2 + ArrowHeight);
        }

        /// <summary>
        /// Index 0 or anything outside 1..Length clears the selection, and row i otherwise selects
        /// Options[i - 1]. The popup hides before the callback runs, so the callback sees the
        /// updated SelectedField.
        /// </summary>
        public void Select(int index)
        {
            if (index > 0 && index <= Options.Length)
                SelectedField = Options[index - 1];
            else
                SelectedField = null;
            Hide();
            Action(this);
        }

        public delegate void SelectorCallback(PopupFieldSelector selector);

        public class FieldAdapter : BaseAdapter
        {
            PopupFieldSelector _parent;

            public FieldAdapter(PopupFieldSelector parent)
            {
                _parent = parent;
            }

            public override int Count
            {
                // One more than the option count, for the leading "None" row.
                get { return _parent.Options.Length + 1; }
            }

            /// <summary>
            /// A recycled FieldOptionView is rebound to the new index; any other old view is
            /// replaced with a new row.
            /// </summary>
            public override View GetView(int index, View oldview, ViewGroup parent)
            {
                View view = oldview;
                if (oldview is FieldOptionView)
                    ((FieldOptionView)oldview).Set(index);
                else
                    view = new FieldOptionView(_parent, index);
                return view;
            }

            /// <summary>
            /// Items are only boxed positions, because rows read their data from the parent
            /// selector.
            /// </summary>
            public override Java.Lang.Object GetItem(int position)
            {
                return new Java.Lang.Integer(position);
            }

            public override long GetItemId(int position)
            {
                return position;
            }
        }

        public class FieldOptionView : LinearLayout
        {
            PopupFieldSelector _parent;
            ImageView _icon;
            TextView _name;
            int _index;

            /// <summary>
            /// Builds a horizontal row with a square icon of SmallIconSize and a label filling the
            /// rest, then binds it to index. The click handler uses whichever index was bound most
            /// recently.
            /// </summary>
            public FieldOptionView(PopupFieldSelector parent, int index)
            : base(parent.Wrapper.Context)
            {
                _parent = parent;
                _index = index;
                Orientation = Orientation.Horizontal;
                SetBackgroundColor(Color.White);
                SetPadding(2,2,2,2);
                this.Click += HandleClick;

                LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(SmallIconSize, SmallIconSize);
                lp.Gravity = GravityFlags.Top | GravityFlags.CenterHorizontal;
                _icon = new ImageView(parent.Wrapper.Context);
                _icon.SetScaleType(ImageView.ScaleType.FitCenter);
                _icon.SetPadding(IconPadding, IconPadding, IconPadding, IconPadding);
                AddView(_icon, lp);

                _name = new TextView(parent.Wrapper.Context);
                _name.SetTextSize(ComplexUnitType.Sp, Setup.Instance.PopupFont.Size);
                _name.SetTypeface(Setup.Instance.PopupFont, Setup.Instance.PopupFont);
                _name.Gravity = GravityFlags.CenterVertical;
                AddView(_name, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

                Set(index);
            }

            void HandleClick(object sender, EventArgs e)
            {
                _parent.Select(_index);
            }

            /// <summary>
            /// Row 0 and out-of-range indexes show "None" with no field. The icon is a chevron when
            /// the row's field equals SelectedField, so the "None" row shows a chevron when nothing
            /// is selected.
            /// </summary>
            public void Set(int index)
            {
                _index = index;
                Field f = null;
                if (index > 0 && index <= _parent.Options.Length)
                    f = _parent.Options[index - 1];
                _name.Text = f != null ? f.Label : "None";
                _icon.SetImageDrawable(f == _parent.SelectedField ? (_parent.Reverse ? _parent.DownImage : _parent.UpImage) : _parent.BlankImage);
            }
        }
    }

}
