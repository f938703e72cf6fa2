/*
 * Arranges a set of child controls in a vertical or horizontal strip, optionally framed by a drawn
 * box and headed by a text label. The outer view always stacks the optional label above an inner
 * ContentView, and AddControl places each child into that inner view and records it in Controls,
 * so the two stay in step. Layout settings such as orientation, box drawing, equal sizing and
 * per-child widths are fixed at construction and read by AddControl for each child added. Enabled
 * state, stretchability, change detection, refresh and label widths are all worked out from the
 * children. The static Row, Col and Box helpers choose the orientation and framing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.OS;
using Java.Lang;
using Android.Text;

namespace Controls
{
    public class GroupBox : ControlBase
    {
        /// <summary>
        /// Caps any label width pushed to the children at half of this group's current pixel width.
        /// </summary>
        private const float MaxLabelFraction = 0.5f;

        /// <summary>
        /// Given in density-independent units, like ChildSpacing and ChildIndent, and multiplied by
        /// the device density wherever padding or margins are set.
        /// </summary>
        public const int Margin = 8;
        public int ChildSpacing = Margin;
        public bool Vertical;
        public bool DrawBox;
        public bool EqualSize;
        /// <summary>
        /// One entry per child, by position. A negative entry is a layout weight and a non-negative
        /// one is a fixed width in density-independent units; see AddControl.
        /// </summary>
        protected int[] Widths;
        public int ChildIndent;

        public List<ControlBase> Controls = new List<ControlBase>();
        public ContentView Contents;

        public override int LabelWidth
        {
            // Widest child label plus the indent, so a boxed group reports room for its inner
            // padding. With no children the result is just ChildIndent.
            get
            {
                int width = 0;

                if (Controls.Count > 0)
                {
                    width = Controls.Max(v => v.LabelWidth);
                }

                width += ChildIndent;

                return width;
            }

            // Example: Width 300 and value 200 clamps to 150, and with ChildIndent 8 each child
            // gets 142. Before layout, Width is 0, the clamp yields 0, and no child is changed.
            set
            {
                var width = value;
                if (width > Width * MaxLabelFraction)
                    width = (int)(Width * MaxLabelFraction);

                if (width > 0)
                {
                    foreach (var c in Controls)
                    {
                        c.LabelWidth = width - ChildIndent;
                    }
                }
            }
        }

        public bool NoStretch
        {
            get;
            set;
        }

        private bool _CheckingEnable;
        public override bool IsEnabled
        {
            // The group is enabled when at least one child is enabled and the base state is
            // enabled. An empty or null Controls list counts as enabled without checking the base.
            get
            {
                // Re-entrant guard: a child that asks back up the tree while this loop runs gets
                // true instead of recursing forever.
                if (_CheckingEnable)
                    return true;

                if (Controls == null || Controls.Count == 0)
                    return true;

                _CheckingEnable = true;

                bool enabled = false;
                foreach (var c in Controls)
                    enabled |= c.IsEnabled;

                if (enabled)
                    enabled = base.IsEnabled;

                _CheckingEnable = false;

                return enabled;
            }
        }

        public override bool IsStretchable
        {
            // NoStretch overrides the children. Otherwise one stretchable child is enough, and an
            // empty group does not stretch.
            get
            {
                if (NoStretch)
                    return false;

                foreach (var c in Controls)
                {
                    if (c.IsStretchable)
                        return true;
                }

                return false;
            }
        }

        public int Count
        {
            get
            {
                return Controls.Count;
            }
        }

        public ControlBase this[int index]
        {
            get
            {
                return Controls[index];
            }
        }

        public class GroupboxLabel : TextView
        {
            /// <summary>
            /// Colour, size and typeface are read from the shared setup once, so existing labels do
            /// not follow later setup changes.
            /// </summary>
            public GroupboxLabel(Context context, string text)
                : base(context)
            {
                Text = text;
                this.SetBackgroundColor(Color.Transparent);
                SetTextColor(Common.Setup.Instance.GroupboxFont.Color);
                SetTextSize(ComplexUnitType.Sp, Common.Setup.Instance.GroupboxFont.Size);

                //https://stackoverflow.com/questions/39422118/activity-not-recreated-after-running-setdefaultnightmodeautobatter-with
                // NightMode will not update type faced, so do it manually.
                SetTypeface((Typeface)Common.Setup.Instance.GroupboxFont, (TypefaceStyle)Common.Setup.Instance.GroupboxFont);
            }
        }

        protected GroupboxLabel BoxLabel;

        public class ContentView : LinearLayout
        {
            private GroupBox _Parent;
            /// <summary>
            /// Kept so SetBackground(true) can restore the custom colour after the group has been
            /// disabled and re-enabled.
            /// </summary>
            private Color _BackgroundColor = Common.Setup.Color.Clear;

            public ContentView(Context context, GroupBox parent,Color backgroundcolor)
                : base(context)
            {
                // The inner view takes the group's orientation, so Vertical must already be set
                // before this view is built.
                Orientation = parent.Vertical ? Orientation.Vertical : Orientation.Horizontal;
                _Parent = parent;

                // Runs before _BackgroundColor is assigned, so the custom colour is applied by the
                // explicit call that follows.
                SetBackground(true);
                _BackgroundColor = backgroundcolor;
                SetBackgroundColor(_BackgroundColor);
            }

            public ContentView(Context context, GroupBox parent) : base(context)
            {
                Orientation = parent.Vertical ? Orientation.Vertical : Orientation.Horizontal;
                _Parent = parent;

                SetBackground(true);
            }

            protected override void Dispose(bool disposing)
            {
                // Child views that are ControlBase instances are disposed with the container,
                // which is how Cleanup releases every added control.
                if (disposing)
                {
                    int cnt = ChildCount;
                    for (int i = 0; i < cnt; i++)
                    {
                        var c = GetChildAt(i);
                        if (c is ControlBase)
                            ((ControlBase)c).Dispose();
                    }
                }

                base.Dispose(disposing);
            }

            public void SetBackground(bool enabled)
            {
                if (_Parent.DrawBox)
                {
                    // Two layers: a filled rectangle whose colour shows the enabled state, and a
                    // 2-pixel stroked border drawn over it. The 2-pixel padding keeps children
                    // from covering the stroke.
                    var shapes = new ShapeDrawable(new RectShape());
                    shapes.Paint.Color = enabled ? Global.Constants.GroupBoxBackground : Common.Setup.Instance.ReadonlyBackgroundColor;
                    shapes.Paint.SetStyle(Paint.Style.Fill);
                    var borderstroke = new ShapeDrawable(new RectShape());
                    borderstroke.Paint.Color = Global.Constants.GroupBoxBorder;
                    borderstroke.Paint.SetStyle(Paint.Style.Stroke);
                    borderstroke.Paint.StrokeWidth = 2;
                    Background = new LayerDrawable(new Drawable[] { shapes, borderstroke });
                    var border = 2;
                    SetPadding(border, border, border, border);
                }
                else
                {
                    if (enabled)
                        SetBackgroundColor(_BackgroundColor);
                    else
                        SetBackgroundColor(Common.Setup.Instance.ReadonlyBackgroundColor);

                    // Negative padding offsets the half-spacing margins AddControl gives each
                    // child, so the outermost children sit flush with the edges. With ChildSpacing
                    // 8 at density 2, the padding is -8 and each child margin is 8.
                    var padding = (int)(-_Parent.ChildSpacing / 2 * DrabelioApplication.DeviceDensity);
                    if (_Parent.Vertical)
                    {
                        SetPadding(0, padding, 0, padding);
                    }
                    else
                    {
                        SetPadding(padding, 0, padding, 0);
                    }
                }
            }
        }

        public GroupBox(Context context, Common.IControlData controldata, bool vertical, bool draw_box, bool equal_size, int[] widths=null) : base(context, controldata)
        {
            Vertical = vertical;
            DrawBox = draw_box;
            EqualSize = equal_size;
            Widths = widths;

            var p = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent,
                ViewGroup.LayoutParams.WrapContent);
            // The outer view always stacks vertically, label on top and contents below, whatever
            // the orientation of the children.
            Orientation = Orientation.Vertical;

            // A label view exists only if the label is non-empty here. RefreshLabel cannot add one
            // later.
            if (!string.IsNullOrEmpty(ControlData.GetLabel()))
            {
                BoxLabel = new GroupboxLabel(context, ControlData.GetLabel());

                AddView(BoxLabel, p);
            }

            // Boxed groups indent their children so content clears the border.
            if (DrawBox)
            {
                ChildIndent = Margin;
            }

            //Check if we have a custom groupbox bacground color.
            if (controldata.GetType().GetProperty("RowBackgroundColor") != null)
            {
                Recview.RScript.Row row = (Recview.RScript.Row)controldata;
                if (row.RowBackgroundColor != null)
                {
                    Contents = new ContentView(context, this, (Android.Graphics.Color)row.RowBackgroundColor);
                }
                else
                {
                    Contents = new ContentView(context, this);
                }
            }
            else if (controldata.GetType().GetProperty("ColumnBackgroundColor") != null)
            {
                Recview.RScript.Col col = (Recview.RScript.Col)controldata;
                if (col.ColumnBackgroundColor != null)
                {
                    Contents = new ContentView(context, this, (Android.Graphics.Color)col.ColumnBackgroundColor);
                }
                else
                {
                    Contents = new ContentView(context, this);
                }
            }
            else
            {
                Contents = new ContentView(context, this);
            }

            var p2 = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.MatchParent,
                ViewGroup.LayoutParams.WrapContent);
            AddView(Contents, p2);
        }

        public GroupBox(Context context, Common.IControlData controldata) : this(context, controldata, true, true, false) { }
        public GroupBox(Context context, string label): this(context, new Common.StaticControlData(label), true, true, false) { }
        public GroupBox(Context context) : this(context, new Common.StaticControlData(), true, true, false) { }

        /// <summary>
        /// Equal sizing is switched on only when no widths are given. Otherwise the widths decide
        /// the sizes.
        /// </summary>
        public static GroupBox Row(Context context, Common.IControlData controldata, int[] widths)
        {
            return new GroupBox(context, controldata, false, false, widths == null || widths.Length == 0, widths);
        }

        public static GroupBox Row(Context context, Common.IControlData controldata, bool equal_size)
        {
            return new GroupBox(context, controldata, false, false, equal_size);
        }

        public static GroupBox Row(Context context, bool equal_size)
        {
            return new GroupBox(context, new Common.StaticControlData(), false, false, equal_size);
        }

        public static GroupBox Row(Context context, Common.IControlData controldata)
        {
            return new GroupBox(context, controldata, false, false, false);
        }
        public static GroupBox Row(Context context)
        {
            return new GroupBox(context, new Common.StaticControlData(), false, false, false);
        }

        public static GroupBox Col(Context context, Common.IControlData controldata)
        {
            return new GroupBox(context, controldata, true, false, false);
        }
        public static GroupBox Col(Context context)
        {
            return new GroupBox(context, new Common.StaticControlData(), true, false, false);
        }

        public static GroupBox Box(Context context, string label)
        {
            return new GroupBox(context, new Common.StaticControlData(label), true, true, false);
        }
        /// <summary>
        /// Depth-first search in insertion order through nested groups. The first button whose
        /// label equals the text wins, and null means no match anywhere.
        /// </summary>
        public Button FindButtonlWithLabel(string controlToFind)
        {
            foreach (var control in Controls)
            {
                if (control is Button)
                {
                    var ctrl = (Button)control;
                    if (!ctrl.ButtonLabel.Equals(controlToFind))
                    {
                        continue;
                    }

                    return ctrl;
                }
                else if (control is GroupBox)
                {
                    var found = ((GroupBox)control).FindButtonlWithLabel(controlToFind);
                    if (found != null)
                        return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Disposing Contents also disposes every child control. Controls is then null, so the
        /// group must not be refreshed, searched or added to afterwards.
        /// </summary>
        public override void Cleanup()
        {
            if (BoxLabel != null)
                BoxLabel.Dispose();
            BoxLabel = null;

            if (Contents != null)
                Contents.Dispose();
            Contents = null;

            Controls = null;

            base.Cleanup();
        }

        public void AddControl(ControlBase ctrl)
        {
            // Children fill the cross axis and wrap along the main axis.
            var p = new LinearLayout.LayoutParams(
                Vertical ? ViewGroup.LayoutParams.MatchParent : ViewGroup.LayoutParams.WrapContent,
                Vertical ? ViewGroup.LayoutParams.WrapContent : ViewGroup.LayoutParams.MatchParent);

            // One stretchable child makes the inner view fill the outer view in both directions,
            // so the weight has space to grow into.
            if (ctrl.IsStretchable)
            {
                p.Weight = 1;
                Contents.LayoutParameters = new LinearLayout.LayoutParams(
                    ViewGroup.LayoutParams.MatchParent,
                    ViewGroup.LayoutParams.MatchParent);
            }

            // Unboxed groups space children with half the spacing on each side along the main
            // axis, and ContentView's negative padding cancels the outer halves.
            if (!DrawBox)
            {
                var spacing = (int)(ChildSpacing * DrabelioApplication.DeviceDensity);
                if (Vertical)
                {

                    p.SetMargins(0, spacing / 2, 0, spacing / 2);
                }
                else
                {

                    p.SetMargins(spacing / 2, 0, spacing / 2, 0);
                }
            }

            // Zero size along the main axis with weight 1 shares the space evenly among all
            // equal-sized children.
            if (EqualSize)
            {
                p.Weight = 1;
                if (Vertical)
                {
                    p.Height = 0;
                }
                else
                {
                    p.Width = 0;
                }
            }

            // Applied last, so it overrides the equal-size and stretch weights. The index is
            // Controls.Count before this child is added, which is the child's own position.
            // Example with Widths {100, -2}: child 0 gets 100 times density pixels with weight 0,
            // child 1 gets weight 2, and child 2 falls outside the array, so w stays -1 and it
            // gets weight 1.
            if (Widths != null && Widths.Length > 0)
            {
                var w = -1;
                var idx = Controls.Count;
                if (idx >= 0 && idx < Widths.Length)
                {
                    w = Widths[idx];
                }

                if (w < 0)
                {
                    p.Weight = -w;
                    p.Width = 0;
                }
                else
                {
                    p.Weight = 0;
                    p.Width = (int)(w * DrabelioApplication.DeviceDensity);
                }
            }

            // Padding sits inside each child: the full indent across the group's axis and half of
            // it along the axis.
            var padding = (int)(ChildIndent * DrabelioApplication.DeviceDensity);
            if (Vertical)
            {
                ctrl.SetPadding(padding, padding / 2, padding, padding / 2);
            }
            else
            {
                ctrl.SetPadding(padding / 2, padding, padding / 2, padding);
            }

            // The view is added before the list and the parent link is set last, so Controls index
            // positions match the order of views in Contents.
            Contents.AddView(ctrl, p);
            Controls.Add(ctrl);
            ctrl._Parent = this;
        }

        /// <summary>
        /// Returns a new list in insertion order, leaving out hidden children.
        /// </summary>
        public List<ControlBase> GetVisibleControls()
        {
            List<ControlBase> result = new List<ControlBase>();

            foreach (var c in Controls)
            {
                if (!c.Hidden)
                    result.Add(c);
            }

            return result;

        }

        /// <summary>
        /// A call runs only while the running counter is at most the given level. A top call at
        /// level 0 raises the counter to 1, so any re-entrant Refresh() at level 0 during the
        /// children's refresh is skipped and returns false. The finally block restores the counter
        /// even if a refresh throws. The result comes only from the base refresh.
        /// </summary>
        public override bool Refresh(int level=0)
        {
            var result = false;

            if (_RefreshRunning <= level)
            {
                _RefreshRunning++;
                try
                {
                    result = base.Refresh(_RefreshRunning);

                    foreach (var control in Controls)
                    {
                        control.Refresh();
                    }
                }
                finally
                {
                    _RefreshRunning--;
                }
            }

            return result;
        }

        /// <summary>
        /// The force flag is not used. The text is re-read from the control data on every call.
        /// </summary>
        public override void RefreshLabel(bool force = false)
        {
            var temp = ControlData.GetLabel();
            if (BoxLabel != null)
                BoxLabel.Text = temp;
        }

        public override void SetEnabled(bool enabled)
        {
            // The base runs first, then the inner background is redrawn to show the enabled or
            // read-only colour.
            base.SetEnabled(enabled);

            if (Contents != null)
                Contents.SetBackground(enabled);
        }

        /// <summary>
        /// Reads the widest child label and writes it back, so every child label gets the same
        /// width, capped by the setter.
        /// </summary>
        public override void SetLabelWidth()
        {
            var Width = LabelWidth;
            LabelWidth = Width;
        }

        public override bool HasChanged()
        {
            // True as soon as any child reports a change. An empty group reports false.
            foreach (var c in Controls)
            {
                if (c.HasChanged())
                    return true;
            }
            return false;
        }
    }
}
