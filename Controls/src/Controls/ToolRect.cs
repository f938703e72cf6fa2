/*
 * Rectangle tool: DrawingRect paints the drawing's bounding rectangle, first filled with the
 * background colour and then outlined with the foreground colour. The constructor records
 * DrawingRect as the drawing type and uses an icon decoded once from the activity resources.
 */
using UI;
using Android.Content;
using Android.Graphics;

namespace Controls
{
    public class ToolRect : Tool
    {
        public class DrawingRect : Drawing
        {
            public DrawingRect(Point start, Color foreground, Color background, int width, int fontsize)
                : base(start, foreground, background, width, fontsize)
            {
            }

            public override void Draw(Canvas canvas)
            {
                bool odd = (Width % 2 == 1);
                // A half-pixel shift for odd stroke widths keeps the border edges on whole pixels
                // instead of blurring across two.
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
                // A transparent colour skips its pass; filling before stroking keeps the border
                // visible over the fill.
                if (Background != Color.Transparent)
                {
                    paint.Color = Background;
                    paint.SetStyle(Paint.Style.Fill);
                    canvas.DrawRect(rect, paint);
                }
                if (Foreground != Color.Transparent)
                {
                    paint.Color = Foreground;
                    paint.SetStyle(Paint.Style.Stroke);
                    canvas.DrawRect(rect, paint);
                }
                canvas.Restore();
            }
        }

        private static readonly Bitmap ToolImage = BitmapFactory.DecodeResource(DrabelioActivity.CurrentActivity.Resources, Resource.Drawable.rect);

        public ToolRect()
            : base(ToolImage)
        {
            DrawingType = typeof(DrawingRect);
        }
    }
}
