/*
 * Implements a clickable button that shows an optional image and an optional single-line label
 * inside a custom ButtonContainer view group, which sizes and positions both children itself. The
 * constructor resolves the text color, builds rounded normal and disabled backgrounds when a
 * background color is given, and loads the image from the action or from a resource id.
 * ButtonContainer.OnMeasure and OnLayout read the parent Button's image size, margins, label
 * position and background state, so those fields must be set before the container is measured.
 * Clicks run the IAction only while enabled, and SetEnabled swaps the background drawable to match
 * the enabled state.
 */
using System;
using System.Drawing;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

using Common;

using UI;

using static Recview.RScript;

namespace Controls
{
    /// <summary>
    /// The image width and height fields are in density-independent units and are multiplied by
    /// DeviceDensity wherever they are used; zero means the image's intrinsic size in pixels.
    /// </summary>
    public class Button : ControlBase
    {
        /// <summary>
        /// Shared fill color of the rounded background used while the button is disabled.
        /// </summary>
        static private Android.Graphics.Color DisabledColor = Android.Graphics.Color.Gray;

        protected IAction Action;
        private View Control;
        private ButtonContainer Container;
        private Drawable _Image;
        private ImageView _ImageButton;
        private TextView _TextButton;

        /// <summary>
        /// Padding in pixels around the content, only applied when a background shape exists; at
        /// density 2 this is ceil(16) = 16.
        /// </summary>
        private int Margin = (int)Math.Ceiling(DrabelioApplication.DeviceDensity * 8);
        private int ImageWidth;
        private int ImageHeight;
        private int ExtraMargin;
        /// <summary>
        /// Both defaults come from Setup; the constructor always overwrites NormalTextColor with
        /// the resolved text color.
        /// </summary>
        private Android.Graphics.Color NormalTextColor = (Android.Graphics.Color)Setup.Instance.ButtonLightTextColor;
        private Android.Graphics.Color NoBackgroundTextColor = (Android.Graphics.Color)Setup.Instance.ButtonDarkTextColor;
        /// <summary>
        /// Decides whether the label is overlaid on the image (center) or stacked above or below
        /// it, which changes both measuring and layout.
        /// </summary>
        private Recview.RScript.Button.LabelPosEnum LabelPos;
        /// <summary>
        /// Both drawables stay null when the background color is transparent, and that null is what
        /// OnMeasure, OnLayout and SetBackground test to drop the margins.
        /// </summary>
        private LayerDrawable NormalBackground;
        private LayerDrawable DisabledBackground;

        /// <summary>
        /// View group that holds the image view and text view; it measures and lays them out by
        /// hand using its parent Button's fields.
        /// </summary>
        public class ButtonContainer : ViewGroup
        {
            private Button _Parent;

            public ButtonContainer(Context context, Button parent) : base(context)
            {
                _Parent = parent;
            }

            /// <summary>
            /// Computes the desired size from the image and text, shrinking the image while keeping
            /// its aspect ratio when it exceeds the offered space, then clamps to the spec.
            /// </summary>
            protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
            {
                var measure_width = MeasureSpec.GetSize(widthMeasureSpec);
                var measure_width_mode = MeasureSpec.GetMode(widthMeasureSpec);
                var measure_height = MeasureSpec.GetSize(heightMeasureSpec);
                var measure_height_mode = MeasureSpec.GetMode(heightMeasureSpec);

                // Children are measured first so the text view's measured width and height are
                // available below.
                MeasureChildren(widthMeasureSpec, heightMeasureSpec);

                int text_width = _Parent._TextButton != null ? _Parent._TextButton.MeasuredWidth : 0;
                int text_height = _Parent._TextButton != null ? _Parent._TextButton.MeasuredHeight : 0;
                // A zero configured size falls back to the drawable's intrinsic size, which is
                // already in pixels and so is not scaled by density.
                int width = (int)Math.Floor(_Parent.ImageWidth * DrabelioApplication.DeviceDensity);
                if (width == 0 && _Parent._Image != null)
                {
                    width = _Parent._Image.IntrinsicWidth;
                }
                int height = (int)Math.Floor(_Parent.ImageHeight * DrabelioApplication.DeviceDensity);
                if (height == 0 && _Parent._Image != null)
                {
                    height = _Parent._Image.IntrinsicHeight;
                }

                // The image is too large if it can't fit in the available space.
                if (measure_width_mode != MeasureSpecMode.Unspecified || measure_height_mode != MeasureSpecMode.Unspecified)
                {
                    // Comparing with a size of zero from an Unspecified dimension counts as not
                    // fitting; the zero is then replaced by the image size below.
                    if (height > measure_height || width > measure_width)
                    {
                        // It doesn't fit, need to scale it.
                        var container = new System.Drawing.Rectangle(0, 0, measure_width, measure_height);

                        if (container.Width == 0) container.Width = width;
                        if (container.Height == 0) container.Height = height;

                        // Reduce to remaining height.
                        if (_Parent.LabelPos != Recview.RScript.Button.LabelPosEnum.center && measure_height_mode != MeasureSpecMode.Unspecified)
                        {
                            // The label only takes vertical space when it is stacked, so its
                            // height is removed from the room left for the image.
                            container.Height -= text_height;
                        }

                        var obj = new System.Drawing.Rectangle(0, 0, width, height);

                        // Maintatin aspect ratio.
                        obj = FitRect(container, obj);
                        // Example at density 2: intrinsic 100x100, AtMost 200x80, bottom label 30
                        // high gives a 200x50 container, so the image becomes 50x50.
                        width = obj.Width;
                        height = obj.Height;
                    }
                }

                // Compute overall width and height
                int w = 0;
                int h = 0;

                // The overall width is the larger of the image and text width
                w = Math.Max(width, text_width);

                // For overall height, if text is overlaid, it's the greater of the two
                // Otehrwise, is the sum of the two.
                if (_Parent.LabelPos == Recview.RScript.Button.LabelPosEnum.center)
                {
                    // Continuing the example, a stacked label gives h = 50 + 30 = 80.
                    h = Math.Max(height, text_height);
                }
                else
                {
                    h = height + text_height;
                }

                // If there's a background image, add that margin in
                if (_Parent.NormalBackground != null)
                {
                    // Margins are added on both sides; with Margin 16 and no extra margin, h grows
                    // from 80 to 112, and the AtMost check below then clamps it back to 80.
                    w += _Parent.Margin * 2 + _Parent.ExtraMargin * 2;
                    h += _Parent.Margin * 2 + _Parent.ExtraMargin * 2;
                }

                // Exactly always wins; AtMost only limits the size when the content is larger.
                if (measure_width_mode == MeasureSpecMode.Exactly || (measure_width_mode == MeasureSpecMode.AtMost && w > measure_width))
                {
                    w = measure_width;
                }

                if (measure_height_mode == MeasureSpecMode.Exactly || (measure_height_mode == MeasureSpecMode.AtMost && h > measure_height))
                {
                    h = measure_height;
                }

                SetMeasuredDimension(w, h);
            }

            protected override void OnLayout(bool changed, int l, int t, int r, int b)
            {
                // With a background, a 2 pixel horizontal inset is used, and Margin plus
                // ExtraMargin insets the top and bottom; r1 and b1 are converted to coordinates
                // local to this view.
                int margin = 2;
                int l1 = _Parent.Margin + _Parent.ExtraMargin;
                int r1 = r - l - 2;
                int b1 = b - t - _Parent.Margin - _Parent.ExtraMargin;
                if (_Parent.NormalBackground == null)
                {
                    margin = 0;
                    l1 = 0;
                    r1 = r - l;
                    b1 = b - t;
                }

                // If no label, just center the image or label
                if (_Parent.LabelPos == Recview.RScript.Button.LabelPosEnum.center || _Parent._ImageButton == null || _Parent._TextButton == null)
                {
                    // The overlaid case and the single-child case both give each child the full
                    // inner area, centered.
                    if (_Parent._ImageButton != null)
                    {
                        LayoutImage(margin, l1, r1, b1);
                    }

                    if (_Parent._TextButton != null)
                    {
                        LayoutText(margin, l1, r1, b1);
                    }
                    return;
                }

                // The text takes its measured height off the top or bottom of the area and the
                // image gets what remains.
                int h = _Parent._TextButton.MeasuredHeight;

                if (_Parent.LabelPos == Recview.RScript.Button.LabelPosEnum.top)
                {
                    // The first argument is the left edge and the second is the top, so l1 here is
                    // the top inset, not a horizontal position.
                    LayoutText(margin, l1, r1, l1 + h);
                    l1 += h;
                }
                else
                {
                    // For any stacked position other than top, the label is laid out at the
                    // bottom.
                    LayoutText(margin, b1 - h, r1, b1);
                    b1 -= h;
                }

                LayoutImage(margin, l1, r1, b1);
            }

            /// <summary>
            /// Remeasures the label with the slot as an AtMost limit and moves its top down to
            /// center it vertically, while its bottom stays at the slot's bottom.
            /// </summary>
            private void LayoutText(int l1, int t1, int r1, int b1)
            {
                // Get the size used by the text and center it
                var width = r1 - l1;
                var height = b1 - t1;

                _Parent._TextButton.Measure(MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.AtMost), MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost));
                var text_top_margin = (height - _Parent._TextButton.MeasuredHeight) / 2;
                text_top_margin += (_Parent._TextButton.LineHeight - _Parent._TextButton.MeasuredHeight) / 2;
                _Parent._TextButton.Layout(l1, t1 + text_top_margin, r1, b1);
            }

            /// <summary>
            /// Places the image inside the given rectangle: it starts from the configured or
            /// intrinsic size, fits that to the slot, then fits the image's own aspect ratio within
            /// that result and never exceeds the intrinsic size.
            /// </summary>
            private void LayoutImage(int l1, int t1, int r1, int b1)
            {
                // Get the size available
                var container = new System.Drawing.Rectangle(l1, t1, r1 - l1, b1 - t1);

                // Get the image size
                var obj = new System.Drawing.Rectangle(0, 0, _Parent._Image.IntrinsicWidth, _Parent._Image.IntrinsicHeight);

                // If image size is specified, use that
                if (_Parent.ImageWidth > 0)
                {
                    // The configured size overrides the intrinsic size separately on each axis, so
                    // the aspect ratio can change before fitting.
                    obj.Width = (int)Math.Floor(_Parent.ImageWidth * DrabelioApplication.DeviceDensity);
                }

                if (_Parent.ImageHeight > 0)
                {
                    obj.Height = (int)Math.Floor(_Parent.ImageHeight * DrabelioApplication.DeviceDensity);
                }

                // Abide by the constraint of the container (the width of the image can't exceed the width of the container)
                obj = FitRect(container, obj);

                // Abide by the constraint of the image (the image can't be larger than the image itself.
                obj = FitRect(obj, new System.Drawing.Rectangle(0, 0, _Parent._Image.IntrinsicWidth, _Parent._Image.IntrinsicHeight));
                // FitRect also scales up, so a result larger than the image is brought back to the
                // image's own size, centered.
                if (obj.Width > _Parent._Image.IntrinsicWidth || obj.Height > _Parent._Image.IntrinsicHeight)
                {
                    obj = new System.Drawing.Rectangle(obj.X + (obj.Width - _Parent._Image.IntrinsicWidth) / 2, obj.Y + (obj.Height - _Parent._Image.IntrinsicHeight) / 2, _Parent._Image.IntrinsicWidth, _Parent._Image.IntrinsicHeight);
                }

                // Only called when _ImageButton exists, which the constructor creates only when
                // _Image is non-null.
                _Parent._ImageButton.Layout(obj.Left, obj.Top, obj.Right, obj.Bottom);
            }

            // Squish obj to fit inside container, centering it
            private System.Drawing.Rectangle FitRect(System.Drawing.Rectangle container, System.Drawing.Rectangle obj)
            {
                // Scales obj, up or down, to the largest size with its aspect ratio that fits
                // container, centered within it. Example: container 100x50 and obj 200x200 give
                // scales 0.5 and 0.25, so the result is 50x50 at X offset 25.
                var r = new System.Drawing.Rectangle(container.X, container.Y, obj.Width, obj.Height);
                // A zero-width or zero-height obj divides by zero and yields an infinite float
                // scale rather than throwing.
                var xscale = (float)container.Width / r.Width;
                var yscale = (float)container.Height / r.Height;

                // Equal scales mean the aspect ratios already match, so the container size is used
                // as is.
                if (xscale == yscale)
                {
                    r.Width = container.Width;
                    r.Height = container.Height;
                }
                else if (xscale < yscale)
                {
                    // Scale x, and adjust y
                    r.Width = container.Width;
                    r.Height = (int)Math.Ceiling(r.Height * xscale);
                }
                else
                {
                    r.Width = (int)Math.Ceiling(r.Width * yscale);
                    r.Height = container.Height;
                }

                // Center the result
                r.X += (container.Width - r.Width) / 2;
                // Integer division rounds the centering offset down.
                r.Y += (container.Height - r.Height) / 2;

                return r;
            }
        }

        /// <summary>
        /// Main constructor. A transparent text_color means the color is chosen automatically, a
        /// transparent bg_color means there is no background shape or margin, and extra_margin is
        /// in density-independent units.
        /// </summary>
        public Button(Context context, IAction action, Android.Graphics.Color bg_color, Android.Graphics.Color text_color, Setup.Font font = null, Recview.RScript.Button.LabelPosEnum label_pos = Recview.RScript.Button.LabelPosEnum.bottom, int image_width = 0, int image_height = 0, int extra_margin = 0, int res_id = 0, bool use_tint = false) : base(context, action)
        {
            Action = action;
            LabelPos = label_pos;
            ImageWidth = image_width;
            ImageHeight = image_height;
            ExtraMargin = (int)Math.Ceiling(DrabelioApplication.DeviceDensity * extra_margin);

            // Automatic color order: the font's valid color, then the no-background color, then a
            // dark text color on a light background or a light text color on a dark one.
            if (text_color == Android.Graphics.Color.Transparent)
            {
                if (font != null && font.Color != null && font.Color.IsValid)
                {
                    text_color = (Android.Graphics.Color)font.Color;
                }
                else if (bg_color == Android.Graphics.Color.Transparent)
                {
                    text_color = NoBackgroundTextColor;
                }
                else if (!bg_color.IsDark())
                {
                    text_color = (Android.Graphics.Color)Setup.Instance.ButtonDarkTextColor;
                }
                else
                {
                    text_color = (Android.Graphics.Color)Setup.Instance.ButtonLightTextColor;
                }
            }
            NormalTextColor = text_color;

            // Control and Container refer to the same view, so enabling, background and padding
            // changes apply to the container holding both children.
            Control = Container = new ButtonContainer(context, this);
            Container.Clickable = true;
            Container.Click += ControlClicked;
            Container.SetBackgroundColor(bg_color);

            // Create the normal and disabled backgrounds if a background color exists.
            if (bg_color != Android.Graphics.Color.Transparent)
            {
                // The rounded shape uses an 8 dp radius on all four corners; the eight values are
                // the x and y radii of each corner.
                var corner_radius = (int)(8 * DrabelioApplication.DeviceDensity);
                ShapeDrawable shape = new ShapeDrawable(new RoundRectShape(new float[] { corner_radius, corner_radius, corner_radius, corner_radius, corner_radius, corner_radius, corner_radius, corner_radius }, null, null));
                shape.Paint.Color = bg_color;
                shape.Paint.SetStyle(Paint.Style.Fill);
                shape.Paint.StrokeWidth = 2;
                NormalBackground = new LayerDrawable(new Drawable[] { shape });

                if (DisabledBackground == null)
                {
                    shape = new ShapeDrawable(new RoundRectShape(new float[] { corner_radius, corner_radius, corner_radius, corner_radius, corner_radius, corner_radius, corner_radius, corner_radius }, null, null));
                    shape.Paint.Color = DisabledColor;
                    shape.Paint.SetStyle(Paint.Style.Fill);
                    shape.Paint.StrokeWidth = 2;
                    DisabledBackground = new LayerDrawable(new Drawable[] { shape });
                }
            }
            else
            {
                Control.SetBackgroundColor(bg_color);
            }

            // Load the images
            string image = action.GetImage();
            // The action's image name is tried first, and the resource id is used only if that
            // name yields no drawable.
            if (!string.IsNullOrEmpty(image))
            {
                _Image = LoadImage(image);
            }

            // If no image was loaded, use the resource image
            if (_Image == null && res_id != 0)
            {
                _Image = Resources.GetDrawable(res_id);
            }

            // Display the images
            if (_Image != null)
            {
                _ImageButton = new ImageView(context);
                _ImageButton.SetImageDrawable(_Image);
                _ImageButton.SetScaleType(ImageView.ScaleType.FitCenter);
                _ImageButton.SetAdjustViewBounds(true);
                _ImageButton.SetBackgroundColor(Android.Graphics.Color.Transparent);

                // Tinting applies the toolbar tint color to the image only, not to the label.
                if (use_tint)
                {
                    _ImageButton.SetColorFilter(ToolbarButton.TintColor);
                }
                Container.AddView(_ImageButton);
            }

            string label = action.GetLabel();
            // With neither a label nor a loaded image, the image name itself is shown as text so
            // the button is not empty.
            if (string.IsNullOrEmpty(label) && _ImageButton == null)
            {
                label = image;
            }

            if (!string.IsNullOrEmpty(label))
            {
                _TextButton = new TextView(context);
                // The ButtonLabel setter only writes when _TextButton exists, so this must come
                // after the text view is created.
                ButtonLabel = label;
                _TextButton.SetBackgroundColor(Android.Graphics.Color.Transparent);
                // The label is kept on one line and truncated at the end with an ellipsis when it
                // is too wide.
                _TextButton.SetSingleLine(true);
                _TextButton.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
                _TextButton.SetTextColor(NormalTextColor);
                if (font != null)
                {
                    _TextButton.SetTextSize(ComplexUnitType.Sp, font.Size);
                    _TextButton.SetTypeface(font, font);
                }
                _TextButton.Gravity = GravityFlags.Center;
                _TextButton.SetIncludeFontPadding(true);
                Container.AddView(_TextButton);
            }

            // The container wraps its content horizontally, fills the height, and takes weight 1
            // inside this control.
            LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
            lp.Weight = 1;
            lp.Gravity = GravityFlags.Center;
            AddView(Container, lp);

            // Applies the initial enabled state, which also installs the normal or disabled
            // background and clears the padding.
            SetEnabled(IsEnabled);
        }

        /// <summary>
        /// Automatic text color, the given or default button font, and a label below the image.
        /// </summary>
        public Button(Context context, IAction action, Android.Graphics.Color bg_color, Setup.Font font = null) : this(context, action, bg_color, Android.Graphics.Color.Transparent, font != null ? font : Setup.Instance.ButtonFont, Recview.RScript.Button.LabelPosEnum.bottom)
        {
        }

        /// <summary>
        /// Wraps a label and delegate into a SimpleAction and uses the default font.
        /// </summary>
        public Button(Context context, string label, System.Action action, Android.Graphics.Color bg_color) : this(context, new SimpleAction(label, action), bg_color, null)
        {
        }

        /// <summary>
        /// Background comes from Setup's highlight or normal button color.
        /// </summary>
        public Button(Context context, IAction action, bool highlight = false) : this(context, action, (Android.Graphics.Color)(highlight ? Setup.Instance.ButtonHighlightColor : Setup.Instance.ButtonNormalColor), Android.Graphics.Color.Transparent, Setup.Instance.ButtonFont, Recview.RScript.Button.LabelPosEnum.bottom)
        {
        }

        public Button(Context context, string label, System.Action action, bool highlight = false) : this(context, new SimpleAction(label, action), highlight)
        {
        }

        /// <summary>
        /// Image-only button from a resource id: a transparent background means no rounded shape
        /// and no margins, with an optional tint.
        /// </summary>
        public Button(Context context, int res_id, System.Action action, bool use_tint = false) : this(context, new SimpleAction(action), Android.Graphics.Color.Transparent, Android.Graphics.Color.Transparent, null, Recview.RScript.Button.LabelPosEnum.bottom, 0, 0, 0, res_id, use_tint)
        {
        }

        public void ControlClicked(object sender, EventArgs e)
        {
            // Clicks on a disabled button are ignored; otherwise the keyboard is dismissed before
            // the action runs inside MessageBox.Catch.
            if (IsEnabled)
            {
                DropKeyboard();
                MessageBox.Catch(() => Action.Execute());
            }
        }

        public override bool Refresh(int level = 0)
        {
            // The label is re-read from the action before the base refresh runs.
            RefreshLabel();

            return base.Refresh(level);
        }

        /// <summary>
        /// Returns an empty string when the button has no label view; setting has no effect in that
        /// case.
        /// </summary>
        public string ButtonLabel
        {
            get
            {
                if (_TextButton != null)
                {
                    return _TextButton.Text;
                }

                return "";
            }
            protected set
            {
                if (_TextButton != null)
                {
                    _TextButton.Text = value;
                }
            }
        }

        /// <summary>
        /// Pulls the current label text from the action; the force flag is not used.
        /// </summary>
        public override void RefreshLabel(bool force = false)
        {
            var button_label = Action.GetLabel();

            ButtonLabel = button_label;
        }

        /// <summary>
        /// A color set here is replaced by NormalTextColor the next time SetBackground runs with
        /// the button enabled.
        /// </summary>
        public void SetTextColor(Android.Graphics.Color color)
        {
            if (_TextButton != null)
            {
                _TextButton.SetTextColor(color);
            }
        }

        //---------------------------------------------------------------------------------------
        // Event handlers
        //---------------------------------------------------------------------------------------
        public override void SetEnabled(bool enabled)
        {
            Control.Enabled = enabled;

            // Re-applies the background for the new state.
            SetBackground();
        }

        private void SetBackground()
        {
            if (NormalBackground != null)
            {
                // Only the enabled branch restores the text color; disabling leaves the label
                // color unchanged.
                if (Control.Enabled)
                {
                    Control.Background = NormalBackground;

                    if (_TextButton != null)
                    {
                        _TextButton.SetTextColor(NormalTextColor);
                    }
                }
                else
                {
                    Control.Background = DisabledBackground;
                }
                // Padding is reset because assigning a background drawable can change the view's
                // padding, and the container manages its own margins.
                Control.SetPadding(0, 0, 0, 0);
            }
        }
    }
}
