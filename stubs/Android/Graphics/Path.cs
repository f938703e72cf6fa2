// Stand-in for Mono.Android's Android.Graphics.Path, Matrix and Camera (3D view transform), handed on to SkiaSharp's SKPath and SKMatrix.
using System;
using SkiaSharp;

namespace Android.Graphics
{
    public partial class Path
    {
        internal readonly SKPath Native = new SKPath();

        public void MoveTo(float x, float y) { Native.MoveTo(x, y); }
        public void LineTo(float x, float y) { Native.LineTo(x, y); }
        public void Close() { Native.Close(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Native.Dispose();
            base.Dispose(disposing);
        }
    }

    public partial class Matrix
    {
        internal SKMatrix Native = SKMatrix.Identity;

        public bool IsIdentity { get { return Native.IsIdentity; } }

        /// <summary>M = M * R(degrees): rotation applied before this matrix.</summary>
        public bool PostRotate(float degrees) { Native = Native.PostConcat(SKMatrix.CreateRotationDegrees(degrees)); return true; }
        /// <summary>M = T(dx, dy) * M: translation applied after this matrix.</summary>
        public bool PostTranslate(float dx, float dy) { Native = Native.PostConcat(SKMatrix.CreateTranslation(dx, dy)); return true; }
        /// <summary>M = M * T(dx, dy): translation applied before this matrix.</summary>
        public bool PreTranslate(float dx, float dy) { Native = Native.PreConcat(SKMatrix.CreateTranslation(dx, dy)); return true; }

        internal void Set(SKMatrix m) { Native = m; }
    }

    /// <summary>A camera in 3D space that turns rotations into a perspective matrix for 2D drawing.</summary>
    public partial class Camera : Java.Lang.Object
    {
        /// <summary>Distance of the camera from the view plane, in pixels (Android puts it 8 inches of 72 points away).</summary>
        private const float Distance = 576f;
        private float rotateY;
        private readonly System.Collections.Generic.Stack<float> saved = new System.Collections.Generic.Stack<float>();

        public void Save() { saved.Push(rotateY); }
        public void Restore() { if (saved.Count > 0) rotateY = saved.Pop(); }
        public void RotateY(float deg) { rotateY += deg; }

        /// <summary>Projects a point (x, y, 0) turned about the Y axis onto the view plane seen from the camera.</summary>
        public void GetMatrix(Matrix matrix)
        {
            double rad = rotateY * Math.PI / 180.0;
            float cos = (float)Math.Cos(rad), sin = (float)Math.Sin(rad);
            matrix.Set(new SKMatrix(cos, 0, 0, 0, 1, 0, sin / Distance, 0, 1));
        }
    }
}
