/*
 * Oval tool: DrawingOval paints an ellipse inscribed in the drawing's bounding rectangle, filling
 * it with the background colour and then stroking its outline with the foreground colour. The
 * constructor records DrawingOval as the drawing type and uses an icon decoded once from the
 * activity resources.
 */
using UI;
using Android.Content;
using Android.Graphics;

namespace Controls
{
    public class ToolOval : Tool
    {
        public class DrawingOval : Drawing
        {
            public DrawingOval(Point start, Color foreground, Color background, int width, int fontsize)
                : base(start, foreground, background, width, fontsize)
            {
            }

            public override void Draw(Canvas canvas)
            {
                bool odd = (Width % 2 == 1);
                // Odd stroke widths get a half-pixel shift so the outline edges land on whole
                // pixels; even widths already do.
                float vals = odd ? 0.5f : 0;
                RectF rect = new RectF(BoundingRect());
                if (odd)
                {
                    rect.Offset(vals, vals);
                }

                canvas.Save();
                Paint paint = new Paint(PaintFlags.AntiAlias);
                paint.StrokeWidth = Width;
                paint.StrokeCap = Paint.Cap.Round;
                // Each pass is skipped when its colour is transparent, and the fill comes first so
                // the outline stays on top of it.
                if (Background != Color.Transparent)
                {
                    paint.Color = Background;
                    paint.SetStyle(Paint.Style.Fill);
                    canvas.DrawOval(rect, paint);
                }
                if (Foreground != Color.Transparent)
                {
                    paint.Color = Foreground;
                    paint.SetStyle(Paint.Style.Stroke);
                    canvas.DrawOval(rect, paint);
                }
                canvas.Restore();
            }
        }

        private static readonly Bitmap ToolImage = BitmapFactory.DecodeResource(DrabelioActivity.CurrentActivity.Resources, Resource.Drawable.oval);

        public ToolOval()
            : base(ToolImage)
        {
            DrawingType = typeof(DrawingOval);
        }
    }
}
