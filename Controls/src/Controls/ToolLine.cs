/*
 * Freehand stroke tool: DrawingLine appends every position passed to Move to a polyline and
 * renders it as round-capped segments in the foreground colour. The tool icon is decoded once from
 * the current activity's resources, and the constructor records DrawingLine as this tool's drawing
 * type.
 */
using UI;
using Android.Content;
using Android.Graphics;
using System.Collections.Generic;

namespace Controls
{
    public class ToolLine : Tool
    {
        public class DrawingLine : Drawing
        {
            /// <summary>
            /// Sampled positions in order; the start point is always the first entry.
            /// </summary>
            private readonly List<Point> Points = new List<Point>();

            public DrawingLine(Point start, Color foreground, Color background, int width, int fontsize)
                : base(start, foreground, background, width, fontsize)
            {
                Points.Add(start);
            }

            public override void Move(Point pos)
            {
                Points.Add(pos);
                base.Move(pos);
            }

            public override void Draw(Canvas canvas)
            {
                // A single point forms no segment, so nothing appears until Move has added a
                // second point.
                if (Points.Count > 1)
                {
                    canvas.Save();

                    // Odd stroke widths are shifted half a pixel so the stroke edges fall on whole
                    // pixels; e.g. width 3 centred on x=10 spans 8.5 to 11.5, but centred on 10.5
                    // it spans 9 to 12.
                    bool odd = (Width % 2 == 1);
                    Paint paint = new Paint(PaintFlags.AntiAlias);
                    paint.Color = Foreground;
                    paint.StrokeWidth = Width;
                    paint.StrokeCap = Paint.Cap.Round;
                    paint.SetStyle(Paint.Style.Stroke);
                    for (int p = 0; p < Points.Count - 1; p++)
                    {
                        if (odd)
                        {
                            canvas.DrawLine(Points[p].X + 0.5f, Points[p].Y + 0.5f,
                                            Points[p + 1].X + 0.5f, Points[p + 1].Y + 0.5f, paint);
                        }
                        else
                        {
                            canvas.DrawLine(Points[p].X, Points[p].Y,
                                            Points[p + 1].X, Points[p + 1].Y, paint);
                        }
                    }

                    canvas.Restore();
                }
            }
        }

        private static readonly Bitmap ToolImage = BitmapFactory.DecodeResource(DrabelioActivity.CurrentActivity.Resources, Resource.Drawable.line);

        public ToolLine()
            : base(ToolImage)
        {
            DrawingType = typeof(DrawingLine);
        }
    }
}
