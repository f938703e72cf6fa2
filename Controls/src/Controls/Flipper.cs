/*
 * Container that stacks several ControlBase children in one FrameLayout and shows one at a time,
 * switching between them either directly or with a 3D flip animation. Children arrive through
 * AddControl; the first becomes Active and visible, and later ones start hidden. Flip either swaps
 * the Hidden flags at once or runs a FlipAnimation on the whole frame. That animation's listener
 * callbacks on this class move Active to the target when it ends. Label width, stretchability,
 * change detection, refresh and minimum height are gathered over all children, and the active
 * child is told through ITabNotify when it gains or loses focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;

using Common;
using UI;
using static Common.StaticControlData;

namespace Controls
{
  public class Flipper : ControlBase, ITabNotify, Animation.IAnimationListener
  {
    #region Declarations and Initialization

    /// <summary>
    /// Children in the order they were added; Flip(int) and the indexer address them by this
    /// position.
    /// </summary>
    List<ControlBase> Views = new List<ControlBase>();
    FrameLayout Contents;
    /// <summary>
    /// Latest animation, kept until replaced or cleaned up so OnAnimationEnd can read its target
    /// and Flip(int) can see whether it is still running.
    /// </summary>
    FlipAnimation Anim;

    /// <summary>
    /// The getter returns the widest child label, or 0 with no children; the setter gives every
    /// child the same width.
    /// </summary>
    public override int LabelWidth
    {
      get
      {
        int width = 0;
        if (Views.Count > 0)
          width = Views.Max(v => v.LabelWidth);
        return width;
      }
      set
      {
        foreach (var view in Views)
          view.LabelWidth = value;
      }
    }

    /// <summary>
    /// The flipper stretches if any one of its children does.
    /// </summary>
    public override bool IsStretchable
    {
      get
      {
        foreach (var view in Views)
          if (view.IsStretchable)
            return true;
        return false;
      }
    }

    public ControlBase this[int index]
    {
      get { return Views[index]; }
    }

    public int Count
    {
      get { return Views.Count; }
    }

    public ControlBase Active
    {
      get;
      private set;
    }

    public Flipper(Context context)
      : base(context, new StaticControlData())
    {
      Orientation = Orientation.Vertical; // always a vertical layout
      Contents = new FrameLayout(context);
      Contents.SetClipChildren(true);
      Contents.SetClipToPadding(true);
      AddView(Contents, LayoutParams.MatchParent, LayoutParams.MatchParent);

      DontInterceptTouch = true;
    }

    /// <summary>
    /// Each child is disposed here, so a control handed to AddControl belongs to the flipper from
    /// then on.
    /// </summary>
    public override void Cleanup()
    {
      if (Anim != null)
        Anim.Dispose();
      Anim = null;

      foreach (var view in Views)
        view.Dispose();
      Views.Clear();

      if (Contents != null)
        Contents.Dispose();
      Contents = null;

      Active = null;

      base.Cleanup();
    }

    #endregion


    #region Overrides

    /// <summary>
    /// Tallest child minimum height, or 0 when empty; OnMeasure uses it as the height it asks for.
    /// </summary>
    protected override int SuggestedMinimumHeight
    {
      get
      {
        int height = Views.Count > 0 ? Views.Max(n => n.MinimumHeight) : 0;
        return height;
      }
    }

    /// <summary>
    /// The spec is split by hand: the mask bits give the mode and the remaining bits the size.
    /// Width asks for only 1 pixel, so Exactly takes the parent size, AtMost with size 0 gives 0,
    /// and Unspecified stays 1. Height starts at the tallest child minimum; with a minimum of 300,
    /// AtMost 200 gives 200 and Unspecified gives 300.
    /// </summary>
    protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
    {
      int widthSpecSize = widthMeasureSpec & ~(int)MeasureSpecMode.Mask;
      MeasureSpecMode widthSpecMode = (MeasureSpecMode)(widthMeasureSpec & (int)MeasureSpecMode.Mask);
      int heightSpecSize = heightMeasureSpec & ~(int)MeasureSpecMode.Mask;
      MeasureSpecMode heightSpecMode = (MeasureSpecMode)(heightMeasureSpec & (int)MeasureSpecMode.Mask);

      int calcWidth = 1; // no width restriction. Use height to force layouts

      if (widthSpecMode == MeasureSpecMode.Exactly || (widthSpecMode == MeasureSpecMode.AtMost && calcWidth > widthSpecSize))
        calcWidth = widthSpecSize;

      int minHeight = SuggestedMinimumHeight;

      int calcHeight = minHeight;
      if (heightSpecMode == MeasureSpecMode.Exactly || (heightSpecMode == MeasureSpecMode.AtMost && calcHeight > heightSpecSize))
        calcHeight = heightSpecSize;

      SetMeasuredDimension(calcWidth, calcHeight);

      // Children are measured with the specs the flipper received, not with the dimensions it just
      // chose.
      MeasureChildren(widthMeasureSpec, heightMeasureSpec);
    }

    #endregion


    #region Public Methods

    /// <summary>
    /// Activate runs for the first control before it is added to the frame or the list; every later
    /// control starts hidden until flipped to.
    /// </summary>
    public void AddControl(ControlBase ctrl)
    {
      if (Views.Count == 0)
      {
        ctrl.Hidden = false;
        Active = ctrl;
        Activate();
      }
      else
      {
        ctrl.Hidden = true;
      }

      Contents.AddView(ctrl, LayoutParams.MatchParent, LayoutParams.MatchParent);

      Views.Add(ctrl);
      ctrl._Parent = this;
    }

    /// <summary>
    /// Only an active child that implements ITabNotify is notified; other children are ignored.
    /// </summary>
    public void Activate()
    {
      if (Active != null && Active is ITabNotify)
        ((ITabNotify)Active).Activate();
    }

    public void Deactivate()
    {
      if (Active != null && Active is ITabNotify)
        ((ITabNotify)Active).Deactivate();
    }

    /// <summary>
    /// The |= combines results without short-circuiting, so every child refreshes even after one
    /// has already asked for layout.
    /// </summary>
    public override bool Refresh(int level = 0)
    {
      bool needLayout = base.Refresh(level);

      foreach (var ctrl in Views)
        needLayout |= ctrl.Refresh(0);

      return needLayout;
    }

    /// <summary>
    /// Only the children are checked; the base class is not consulted.
    /// </summary>
    public override bool HasChanged()
    {
      foreach (var view in Views)
        if (view.HasChanged())
          return true;

      return false;
    }

    /// <summary>
    /// A view that is not a child throws. With no active child, or when flipping to the active one,
    /// the view is just shown and activated. The animated path leaves Active on the old view until
    /// OnAnimationEnd, while the direct path swaps the Hidden flags, refreshes and activates at
    /// once.
    /// </summary>
    public void Flip(ControlBase view, bool animate = true)
    {
      if (!Views.Contains(view))
        throw new Exception("Flipper.Flip called with a view not in the list");

      if (Active == null || Active == view)
      {
        Active = view;
        view.Hidden = false;
        Activate();
        return;
      }

      // start the flip animation
      if (animate)
      {
        Deactivate();
        if (Anim != null)
          Anim.Dispose();
        Anim = new FlipAnimation(Active, view);
        Anim.SetAnimationListener(this);
        Contents.StartAnimation(Anim);
      }
      else
      {
        Deactivate();
        Active.Hidden = true;
        view.Hidden = false;
        Active = view;
        Refresh();
        Activate();
      }
    }

    /// <summary>
    /// Calls made while an animation runs are ignored, and an index outside the list throws; this
    /// overload always animates.
    /// </summary>
    public void Flip(int index)
    {
      if (Anim != null && Anim.Active)
        return;

      if (index < 0 || index >= Views.Count)
        throw new Exception("Flipper.Flip: Invalid index value " + index.ToString());

      Flip(Views[index]);
    }

    #endregion


    #region Animation.IAnimationListener Members

    public void OnAnimationStart(Animation anim)
    {
      if (Anim != null)
        Anim.Active = true;
    }

    /// <summary>
    /// The animation target becomes Active only here, followed by a refresh so layout follows the
    /// newly visible child.
    /// </summary>
    public void OnAnimationEnd(Animation anim)
    {
      if (Anim != null)
        Anim.Active = false;
      Active = Anim.toView;
      Refresh();
      Activate();
    }

    public void OnAnimationRepeat(Animation anim)
    {
    }

    #endregion

    #region Animation

    /// <summary>
    /// Rotates the whole frame around a vertical axis through its center, linearly over 700 ms. At
    /// the halfway point it hides fromView and shows toView, and subtracts 180 degrees so the
    /// second half turns from edge-on back to flat. At time 0.25 the angle is 45 degrees and at
    /// 0.75 it is 135 minus 180, or -45; forward then negates both.
    /// </summary>
    public class FlipAnimation : Animation
    {
      Android.Graphics.Camera camera;

      float centerX;
      float centerY;

      public bool Active { get; set; }
      public ControlBase fromView { get; private set; }
      public ControlBase toView { get; private set; }
      bool forward = true;

      public FlipAnimation(ControlBase fromView, ControlBase toView)
      {
        this.fromView = fromView;
        this.toView = toView;
        Duration = 700; // milliseconds
        Interpolator = new LinearInterpolator();
      }

      /// <summary>
      /// Swapping the views and stopping the negation makes the same flip turn the other way.
      /// </summary>
      public void Reverse()
      {
        forward = false;
        ControlBase t = toView;
        toView = fromView;
        fromView = t;
      }

      /// <summary>
      /// The center uses integer division of the animated size, so a width of 301 gives centerX
      /// 150.
      /// </summary>
      public override void Initialize(int width, int height, int parentWidth, int parentHeight)
      {
        base.Initialize(width, height, parentWidth, parentHeight);
        centerX = (width / 2);
        centerY = (height / 2);
        camera = new Android.Graphics.Camera();
      }

      /// <summary>
      /// The camera rotates about the origin, so PreTranslate moves the center to the origin before
      /// the rotation and PostTranslate moves it back, which turns the frame about its own center.
      /// </summary>
      protected override void ApplyTransformation(float interpolatedTime, Transformation t)
      {
        double rad = Math.PI * interpolatedTime;
        var degrees = (float)(180.0 * rad / Math.PI);

        if (interpolatedTime >= 0.5f)
        {
          degrees -= 180f;
          fromView.Hidden = true;
          toView.Hidden = false;
        }

        if (forward)
          degrees = -degrees;

        Android.Graphics.Matrix matrix = t.Matrix;
        camera.Save();
        camera.RotateY(degrees);
        camera.GetMatrix(matrix);
        camera.Restore();
        matrix.PreTranslate(-centerX, -centerY);
        matrix.PostTranslate(centerX, centerY);
      }
    }
    #endregion
  }
}
