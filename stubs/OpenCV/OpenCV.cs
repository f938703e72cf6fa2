// Stand-in for OpenCV's Android binding (Org.Opencv.Android, .Core, .Imgproc), used by the camera's
// document edge detection. No OpenCV runtime loads here: matrices keep their size and type only,
// the filters leave them as they are, and contour search finds no outline, so the photo is kept
// whole. A perspective warp, which needs an outline, is not available.
using System;
using System.Collections.Generic;

namespace Org.Opencv.Core
{
    public static partial class CvType
    {
        public const int Cv8uc4 = 24;
        public const int Cv32fc2 = 13;
    }

    public partial class Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public partial class Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public partial class Mat : Java.Lang.Object
    {
        internal int Rows;
        internal int Cols;
        internal int Type;

        public Mat() { }
        public Mat(int rows, int cols, int type) { Rows = rows; Cols = cols; Type = type; }

        public Size Size() { return new Size(Cols, Rows); }

        /// <summary>Writes values from (row, col) on; returns the count written.</summary>
        public int Put(int row, int col, double[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (row < 0 || col < 0 || row >= Rows || col >= Cols)
                throw new ArgumentOutOfRangeException(nameof(row));
            return data.Length;
        }

        internal void Create(int rows, int cols, int type) { Rows = rows; Cols = cols; Type = type; }
    }

    public partial class MatOfPoint : Mat
    {
        internal readonly List<Point> Points = new List<Point>();

        public void ConvertTo(Mat m, int rtype)
        {
            if (m is MatOfPoint2f target)
            {
                target.Points.Clear();
                target.Points.AddRange(Points);
            }
            m.Create(Points.Count, 1, rtype);
        }
    }

    public partial class MatOfPoint2f : Mat
    {
        internal readonly List<Point> Points = new List<Point>();

        public long Total() { return Points.Count; }

        public Point[] ToArray() { return Points.ToArray(); }
    }
}

namespace Org.Opencv.Imgproc
{
    using Org.Opencv.Core;

    public static partial class Imgproc
    {
        public const int ColorBgra2gray = 10;
        public const int RetrList = 1;
        public const int ChainApproxSimple = 2;

        public static void CvtColor(Mat src, Mat dst, int code) { dst.Create(src.Rows, src.Cols, src.Type); }

        public static void GaussianBlur(Mat src, Mat dst, Size ksize, double sigmaX) { dst.Create(src.Rows, src.Cols, src.Type); }

        public static void Canny(Mat image, Mat edges, double threshold1, double threshold2) { edges.Create(image.Rows, image.Cols, image.Type); }

        /// <summary>Finds no contour: there is no OpenCV runtime to trace the edges.</summary>
        public static void FindContours(Mat image, IList<MatOfPoint> contours, Mat hierarchy, int mode, int method) { hierarchy.Create(0, 0, 0); }

        /// <summary>The area of the polygon the contour's points make (shoelace formula).</summary>
        public static double ContourArea(Mat contour)
        {
            var pts = contour is MatOfPoint mp ? mp.Points : contour is MatOfPoint2f mf ? mf.Points : null;
            if (pts == null || pts.Count < 3)
                return 0;
            double area = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                area += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(area) / 2;
        }

        /// <summary>The length of the curve through the points, closed or not.</summary>
        public static double ArcLength(MatOfPoint2f curve, bool closed)
        {
            var pts = curve.Points;
            double length = 0;
            for (int i = 1; i < pts.Count; i++)
                length += Math.Sqrt(Math.Pow(pts[i].X - pts[i - 1].X, 2) + Math.Pow(pts[i].Y - pts[i - 1].Y, 2));
            if (closed && pts.Count > 1)
                length += Math.Sqrt(Math.Pow(pts[0].X - pts[pts.Count - 1].X, 2) + Math.Pow(pts[0].Y - pts[pts.Count - 1].Y, 2));
            return length;
        }

        public static void ApproxPolyDP(MatOfPoint2f curve, MatOfPoint2f approxCurve, double epsilon, bool closed)
        {
            throw new NotSupportedException("No OpenCV runtime: polygon approximation is not available.");
        }

        public static Mat GetPerspectiveTransform(Mat src, Mat dst)
        {
            throw new NotSupportedException("No OpenCV runtime: perspective transforms are not available.");
        }

        public static void WarpPerspective(Mat src, Mat dst, Mat m, Size dsize)
        {
            throw new NotSupportedException("No OpenCV runtime: perspective warps are not available.");
        }
    }
}

namespace Org.Opencv.Android
{
    using Org.Opencv.Core;

    public static partial class OpenCVLoader
    {
        /// <summary>False: no OpenCV runtime can be loaded here.</summary>
        public static bool InitDebug() { return false; }
    }

    public static partial class Utils
    {
        public static void BitmapToMat(global::Android.Graphics.Bitmap bmp, Mat mat)
        {
            mat.Create(bmp.Height, bmp.Width, CvType.Cv8uc4);
        }

        public static void MatToBitmap(Mat mat, global::Android.Graphics.Bitmap bmp)
        {
            if (mat.Cols != bmp.Width || mat.Rows != bmp.Height)
                throw new ArgumentException("The matrix and the bitmap differ in size.");
        }
    }
}
