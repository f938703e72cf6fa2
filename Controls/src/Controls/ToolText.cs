/*
 * Text stamp tool: text typed into an on-screen EditText is kept in a static field shared by all
 * instances, and a tap or drag on the canvas places a DrawingText holding that string. Activating
 * the tool shows the textbox and soft keyboard, deactivating hides it, and OnLayout pins it along
 * the top of the host view. Start, Move and End do nothing while the text is empty, and a plain
 * tap sizes the drawing from the measured text.
 */
using Common;

using UI;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Views.InputMethods;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Text;
using Android.Text.Style;
using Android.Text.Method;

namespace Controls
{
    public class ToolText : Tool
    {
        public class DrawingText : Drawing
        {
            /// <summary>
            /// String captured at Start; Draw lays out and measures this value.
            /// </summary>
            public string TextValue;

            public DrawingText(Point start, Color foreground, Color background, int width, int fontsize)
                : base(start, foreground, background, width, fontsize)
            {
            }

            public override void Draw(Canvas canvas)
            {
                // Draws only while the shared static Text is non-empty.
                if (!string.IsNullOrEmpty(ToolText.Text))
                {
                    bool odd = (Width % 2 == 1);
                    float vals = odd ? 0.5f : 0;
                    canvas.Save();
                    var rect = new RectF(BoundingRect());

                    // A box under one pixel wide or high leaves no room for text; the saved canvas
                    // state is restored before returning.
                    if ((rect.Width() < 1) || (rect.Height() < 1))
                    {
                        canvas.Restore();
                        return;
                    }

                    TextPaint paint = new TextPaint(PaintFlags.AntiAlias);

                    if (Background != Color.Transparent)
                    {
                        if (odd)
                        {
                            rect.Offset(vals, vals);
                        }

                        paint.StrokeWidth = Width;
                        paint.StrokeCap = Paint.Cap.Round;
                        paint.Color = Background;
                        paint.SetStyle(Paint.Style.Fill);
                        canvas.DrawRect(rect, paint);
                        paint.Color = Foreground;
                        paint.SetStyle(Paint.Style.Stroke);
                        canvas.DrawRect(rect, paint);
                        // Pulls the text area in by the stroke width plus two pixels per side and
                        // undoes the half-pixel shift, so text starts clear of the border; without
                        // a background the text uses the whole rectangle.
                        rect.Inset(Width + 2, Width + 2);
                        if (odd)
                        {
                            rect.Offset(-vals, -vals);
                        }
                    }

                    var inset = new RectF(rect);
                    // The clip is one pixel wider than the text area on each side so antialiased
                    // glyph edges are not cut off.
                    inset.Inset(-1, -1);
                    canvas.ClipRect(inset);
                    // With a transparent foreground, the text falls back to white on a dark
                    // background and black otherwise.
                    if (Foreground != Color.Transparent)
                    {
                        paint.Color = Foreground;
                    }
                    else if (Background.IsDark())
                    {
                        paint.Color = Color.White;
                    }
                    else
                    {
                        paint.Color = Color.Black;
                    }
                    paint.SetStyle(Paint.Style.Fill);
                    paint.SetTypeface(Typeface.Default);
                    paint.TextSize = Fontsize;

                    // StaticLayout wraps at this width; the floor of 1 keeps the width positive.
                    int width = (int)System.Math.Max(rect.Width(), 1);
                    StaticLayout layout = new StaticLayout(TextValue, paint, width, Layout.Alignment.AlignNormal, 1.0f, 0, false);
                    Rect visual = new Rect();
                    paint.GetTextBounds(TextValue, 0, TextValue.Length, visual);
                    int baseline = layout.GetLineBaseline(0);
                    float x = rect.Left;
                    // visual.Top is the ink top relative to the baseline and is negative, so
                    // baseline + visual.Top is the gap above the first glyph; e.g. baseline 17 and
                    // visual.Top -13 give y = rect.Top - 3, putting the ink one pixel below
                    // rect.Top.
                    float y = rect.Top - (baseline + visual.Top) + 1;
                    canvas.Translate(x, y);
                    layout.Draw(canvas);

                    canvas.Restore();
                }
            }
        }

        private static readonly Bitmap ToolImage = BitmapFactory.DecodeResource(DrabelioActivity.CurrentActivity.Resources, Resource.Drawable.text);
        private const int WindowMargin = 16;
        private const int TapMargin = 4;
        private const int TextMargin = 2;
        private const int TextSize = 18;
        /// <summary>
        /// Static, so typed text outlives any one ToolText and seeds each new textbox.
        /// </summary>
        private static string Text = "";
        private ViewGroup Window;
        private EditText Textbox;

        public ToolText(ViewGroup window)
            : base(ToolImage)
        {
            Window = window;
            DrawingType = typeof(DrawingText);

            Textbox = new EditText(window.Context);
            Textbox.SetTextColor(Color.Black);
            Textbox.SetTypeface(Typeface.Default, TypefaceStyle.Normal);
            Textbox.SetTextSize(ComplexUnitType.Sp, TextSize);
            Textbox.SetSingleLine();
            Textbox.SetBackgroundColor(Color.White);
            Textbox.ImeOptions = ImeAction.Done;
            Textbox.AfterTextChanged += (object sender, AfterTextChangedEventArgs e) =>
            {
                Text = Textbox.Text;
            };
            Textbox.EditorAction += Textbox_EditorAction;
            Textbox.Text = Text;
            Textbox.Visibility = ViewStates.Gone;
            // A white fill under a 2-pixel black border gives the textbox a framed look.
            ShapeDrawable back = new ShapeDrawable(new RectShape());
            back.Paint.Color = Color.White;
            back.Paint.SetStyle(Paint.Style.Fill);
            ShapeDrawable border = new ShapeDrawable(new RectShape());
            border.Paint.Color = Color.Black;
            border.Paint.SetStyle(Paint.Style.Stroke);
            border.Paint.StrokeWidth = 2F;
            Drawable[] layer = new Drawable[2] { back, border };
            Textbox.Background = new LayerDrawable(layer);
            Window.AddView(Textbox);
        }

        public override void Start(Point pos, Color foreground, Color background, int width, int fontsize)
        {
            if (Textbox.HasFocus)
            {
                Textbox.ClearFocus();
            }
            if (!string.IsNullOrEmpty(Text))
            {
                base.Start(pos, foreground, background, width, fontsize);
                var drawing = Active as DrawingText;
                drawing.TextValue = Text;
            }
            else
            {
                // With no text there is nothing to place, so a tone plays and no drawing starts.
                MessageBox.PlayTone();
            }
        }

        public override bool Move(Point pos)
        {
            return !string.IsNullOrEmpty(Text) && base.Move(pos);
        }

        public override void End(Point pos)
        {
            if (!string.IsNullOrEmpty(Text))
            {
                // A release within 4 pixels of the start on both axes counts as a tap, and the end
                // point is sized to the text: e.g. start (100,50) with text measured 60×14 gives
                // (161,64); with a background and width 3, each coordinate grows by 10 to
                // (171,74), matching the border inset in Draw.
                if ((System.Math.Abs(pos.X - Active.StartPos.X) <= TapMargin) && (System.Math.Abs(pos.Y - Active.StartPos.Y) <= TapMargin))
                {
                    var size = MeasureText(Text);
                    pos.X = Active.StartPos.X + size.Width + TextMargin - 1;
                    pos.Y = Active.StartPos.Y + size.Height;
                    if (Active.Background != Color.Transparent)
                    {
                        pos.X += (Active.Width * 2) + TapMargin;
                        pos.Y += (Active.Width * 2) + TapMargin;
                    }
                }
                base.End(pos);
            }
        }

        /// <summary>
        /// Width is the larger of the ink bounds and the advance width, since either can exceed the
        /// other. Reads the active drawing's font size, so a drawing must already be started.
        /// </summary>
        public System.Drawing.Size MeasureText(string text)
        {
            TextPaint paint = new TextPaint(PaintFlags.AntiAlias);
            paint.SetTypeface(Typeface.Default);
            paint.TextSize = Active.Fontsize;
            Rect bound = new Rect();
            paint.GetTextBounds(text, 0, text.Length, bound);
            int width1 = bound.Width();
            int width2 = (int)Layout.GetDesiredWidth(text, paint);

            return new System.Drawing.Size(System.Math.Max(width1, width2), bound.Height());
        }

        public override void OnActivate()
        {
            base.OnActivate();
            // The textbox is shown, focused and given the keyboard only if it is not already
            // visible.
            if (Textbox.Visibility != ViewStates.Visible)
            {
                Textbox.Visibility = ViewStates.Visible;
                Textbox.RequestFocus();
                SetKeyboard(true);
            }
        }

        private void Textbox_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            // The Done key ends editing and hides the keyboard; Text already holds the typed
            // value.
            if (e.ActionId == ImeAction.Done)
            {
                Textbox.ClearFocus();
                SetKeyboard(false);
            }
        }

        private void SetKeyboard(bool show)
        {
            Window.RequestFocus();
            var imm = Window.Context.GetSystemService(Context.InputMethodService);
            // The service lookup may return null or another type, and then the keyboard is left as
            // it is.
            if ((imm != null) && (imm is InputMethodManager))
            {
                var imethod = imm as InputMethodManager;
                if (show)
                {
                    imethod.ShowSoftInput(Textbox, ShowFlags.None);
                }
                else
                {
                    imethod.HideSoftInputFromWindow(Textbox.WindowToken, HideSoftInputFlags.None);
                }
            }
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();
            Textbox.Visibility = ViewStates.Gone;
        }

        public override void OnLayout(ViewGroup window)
        {
            base.OnLayout(window);
            var area = window.GetBounds();
            // Keeps a 16 dp margin, converted to pixels by device density, inside the host bounds.
            area.Inset((int)(WindowMargin * DrabelioApplication.DeviceDensity), (int)(WindowMargin * DrabelioApplication.DeviceDensity));
            int width = area.Width();
            int height = area.Height();

            // Measured with AtMost limits, then given only its measured height, so the textbox
            // sits as one strip along the top of the margin area.
            Textbox.Measure(View.MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.AtMost), View.MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost));
            area.Bottom = area.Top + Textbox.MeasuredHeight;
            Textbox.Layout(area.Left, area.Top, area.Right, area.Bottom);
        }
    }
}
