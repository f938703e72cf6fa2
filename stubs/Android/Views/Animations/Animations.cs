// Stand-in for Mono.Android's Android.Views.Animations: an animation runs its frames through the UI queue
// (ApplyTransformation at evenly spaced times, then the end), telling its listener; nothing is drawn.
using System;
using Android.Graphics;

namespace Android.Views.Animations
{
    public partial interface IInterpolator
    {
        float GetInterpolation(float input);
    }

    public partial class LinearInterpolator : Java.Lang.Object, IInterpolator
    {
        public LinearInterpolator() { }
        public float GetInterpolation(float input) { return input; }
    }

    // What an animation frame does to the view: its matrix.
    public partial class Transformation : Java.Lang.Object
    {
        public Transformation() { }
        public Matrix Matrix { get; } = new Matrix();
    }

    public abstract partial class Animation : Java.Lang.Object
    {
        // Frames per animation, evenly spaced over its duration.
        private const int Frames = 10;

        protected Animation() { }

        public partial interface IAnimationListener
        {
            void OnAnimationStart(Animation animation);
            void OnAnimationEnd(Animation animation);
            void OnAnimationRepeat(Animation animation);
        }

        private IAnimationListener _Listener;
        public void SetAnimationListener(IAnimationListener listener) { _Listener = listener; }

        public long Duration { get; set; }
        public IInterpolator Interpolator { get; set; }

        public virtual void Initialize(int width, int height, int parentWidth, int parentHeight) { }

        protected virtual void ApplyTransformation(float interpolatedTime, Transformation t) { }

        // Started on `view`: the frames are posted to the UI queue one after the other.
        internal void Start(View view)
        {
            var parent = view.Parent as View;
            Initialize(view.Width, view.Height, parent?.Width ?? view.Width, parent?.Height ?? view.Height);
            view.Post(() => _Listener?.OnAnimationStart(this));
            for (int i = 0; i <= Frames; i++)
            {
                float time = (float)i / Frames;
                view.Post(() =>
                {
                    float it = Interpolator != null ? Interpolator.GetInterpolation(time) : time;
                    ApplyTransformation(it, new Transformation());
                });
            }
            view.Post(() =>
            {
                if (view.Animation == this) view.Animation = null;
                _Listener?.OnAnimationEnd(this);
            });
        }
    }
}
