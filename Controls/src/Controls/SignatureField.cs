/*
 * Form field where the user draws a signature by finger; it stores the strokes as point vectors in
 * the field data and redraws them fitted to the control. SignatureField holds the SignatureData
 * and the NeedScaling flag. The nested SignatureCtrl paints the strokes, collects touch points
 * into a new vector and handles pinch gestures that resize and move the stored signature. A
 * finished stroke is appended on touch up and written back at once through SaveToData, and the
 * Clear and Fit buttons call OnClear and OnFit on the field. Points move between screen and data
 * coordinates through ScalePtToData and ScalePtToDev.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Java.Interop;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Views;
using Android.Widget;

using Global;
using UI;

namespace Controls
{
  public class SignatureField : FieldBase
  {
    #region Declarations and Initialization

    private Recview.RScript.Signature Data;
    private SignatureCtrl Signature;
    /// <summary>
    /// While false, the next Draw calls scaleToFit and then sets it to true; OnFit and any layout
    /// change set it back to false so the signature is fitted again.
    /// </summary>
    private bool NeedScaling = false;
    private Recview.RScript.Signature.SignatureData SigData;

    // ctor
    public SignatureField(Context context, Recview.RScript.Signature data)
      : base(context, data)
    {
      Data = data;
      IsStretchable = !Data.NoStretch;
      DontInterceptTouch = true;

      // This runs before Signature exists, which is why OnFit checks Signature for null.
      GetFromData();

      // Ctrl and Signature refer to the same drawing control.
      Ctrl = Signature = new SignatureCtrl(context, this);
      LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
      AddView(Signature, layoutParams);

      SetEnabled(IsEnabled);
    }

    #endregion

    /// <summary>
    /// Estimate: the drawing area's minimum plus this field's padding, plus the label height when
    /// the label sits above.
    /// </summary>
    protected override int SuggestedMinimumHeight
    {
      get
      {
        int height = Signature.MinimumHeight + PaddingTop + PaddingBottom;

        if (Data.LabelAbove && Label != null)
        {
          height += Label.MeasuredHeight; // may or may not be up-to-date; that's ok, this is just an estimate! 
        }

        return height;
      }
    }

    /// <summary>
    /// A change of size or position sets the flag back, so the next draw fits the signature to the
    /// new bounds.
    /// </summary>
    protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
    {
      base.OnLayout(changed, left, top, right, bottom);
      if (changed)
        NeedScaling = false;
    }

    /// <summary>
    /// The stored value replaces SigData and is refitted when either side is null or the two
    /// differ; an equal value keeps the current object along with its scale and offset.
    /// </summary>
    public override void GetFromData()
    {
      var spd = (Recview.RScript.Signature.SignatureData)FieldData.GetObj(false);

      if (spd == null ||
          SigData == null ||
          !spd.Equals(SigData))
      {
        SigData = spd;
        OnFit();
      }
    }

    /// <summary>
    /// After a clear, this stores null.
    /// </summary>
    public override void SaveToData()
    {
      FieldData.SetObj(SigData);
    }

    /// <summary>
    /// Clearing writes null to the field data straight away, not only when the form is saved.
    /// </summary>
    public void OnClear()
    {
      // clear the current signature
      SigData = null;
      SaveToData();
      Signature.Invalidate();
    }

    /// <summary>
    /// With no signature, the flag is left alone and only a redraw is requested.
    /// </summary>
    public void OnFit()
    {
      // rescale the signature to fit the control on the next draw
      if (SigData != null)
        NeedScaling = false;
      if (Signature != null)
        Signature.Invalidate();
    }

    public override void SetEnabled(bool enabled)
    {
      base.SetEnabled(enabled);
      Signature.SetEnabled(enabled);
    }

    #region Signature Control

    /// <summary>
    /// ViewGroup that paints the signature, places the Clear and Fit buttons in its bottom-left
    /// corner, and turns touches into strokes or into pinch zoom and pan.
    /// </summary>
    public class SignatureCtrl : ViewGroup, ScaleGestureDetector.IOnScaleGestureListener
    {
      private SignatureField _Parent;
      private Recview.RScript.Signature.SignatureData.PointVector NewVector;
      private Paint BackgroundPaint;
      private Paint Pen;
      private ScaleGestureDetector ScaleDetector;
      private float StartSpan;
      private PointF StartFocus;
      private int StartScale;
      private Recview.RScript.Signature.SignatureData.Point StartOffset;
      private bool IsDrawing;
      /// <summary>
      /// A touch counts as drawing rather than a tap once its vector has more points than this, or
      /// once it moves farther than MinVectorDelta in either axis.
      /// </summary>
      private const int MinVectorCount = 4;
      private const int MinVectorDelta = 16;
      private Button ClearButton;
      private Button FitButton;
      private const int ButtonMargin = 4;

      /// <summary>
      /// Data.Height is scaled by device density and padding is added; Height 100 at density 2 with
      /// the padding of 2 set in SetEnabled gives 204.
      /// </summary>
      protected override int SuggestedMinimumHeight
      {
        get
        {
          int height = (int)(_Parent.Data.Height * UI.DrabelioApplication.DeviceDensity) + PaddingTop + PaddingBottom;
          return height;
        }
      }

      /// <summary>
      /// Returning the computed value here lets parents that read MinimumHeight see the configured
      /// height.
      /// </summary>
      public override int MinimumHeight
      {
        get
        {
          return SuggestedMinimumHeight;
        }
      }

      // ctor
      public SignatureCtrl(Context context, SignatureField parent)
        : base(context)
      {
        _Parent = parent;

        BackgroundPaint = new Paint();
        BackgroundPaint.Color = Color.White;
        BackgroundPaint.SetStyle(Paint.Style.Fill);

        Pen = new Paint();
        Pen.Color = Color.Black;
        Pen.SetStyle(Paint.Style.Stroke);
        Pen.StrokeWidth = 3f;
        Pen.AntiAlias = true;

        ScaleDetector = new ScaleGestureDetector(context, this);

        ClearButton = new Button(context, Lanlavo.Locale.Res.ButtonClear, _Parent.OnClear, Common.Setup.Instance.ButtonNormalColor);
        AddView(ClearButton);

        FitButton = new Button(context, Lanlavo.Locale.Res.ButtonFit, _Parent.OnFit, Common.Setup.Instance.ButtonNormalColor);
        AddView(FitButton);

        SetEnabled(_Parent.IsEnabled);
      }

      /// <summary>
      /// Same rule as the flipper: width is 1 unless the parent fixes it, and height is the
      /// configured minimum, capped under AtMost.
      /// </summary>
      protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
      {
        int widthSpecSize = widthMeasureSpec & ~(int)MeasureSpecMode.Mask;
        MeasureSpecMode widthSpecMode = (MeasureSpecMode)(widthMeasureSpec & (int)MeasureSpecMode.Mask);
        int heightSpecSize = heightMeasureSpec & ~(int)MeasureSpecMode.Mask;
        MeasureSpecMode heightSpecMode = (MeasureSpecMode)(heightMeasureSpec & (int)MeasureSpecMode.Mask);

        int calcWidth = 1;
        if (widthSpecMode == MeasureSpecMode.Exactly || (widthSpecMode == MeasureSpecMode.AtMost && calcWidth > widthSpecSize))
          calcWidth = widthSpecSize;

        int minHeight = SuggestedMinimumHeight;

        int calcHeight = minHeight;
        if (heightSpecMode == MeasureSpecMode.Exactly || (heightSpecMode == MeasureSpecMode.AtMost && calcHeight > heightSpecSize))
          calcHeight = heightSpecSize;

        SetMeasuredDimension(calcWidth, calcHeight);

        MeasureChildren(widthMeasureSpec, heightMeasureSpec);
      }

      /// <summary>
      /// Buttons are placed only when the bounds change; ButtonMargin is in raw pixels and is not
      /// scaled by density.
      /// </summary>
      protected override void OnLayout(bool changed, int l, int t, int r, int b)
      {
        if (changed)
        {
          int buttonMargin = ButtonMargin;

          ClearButton.Layout(buttonMargin,
                             Height - ClearButton.MeasuredHeight - buttonMargin,
                             buttonMargin + ClearButton.MeasuredWidth,
                             Height - buttonMargin);

          FitButton.Layout(ClearButton.Right + buttonMargin,
                           ClearButton.Top + 0,
                           ClearButton.Right + buttonMargin + FitButton.MeasuredWidth,
                           ClearButton.Bottom + 0);
        }
      }

      /// <summary>
      /// The buttons are hidden when disabled, and the background is rebuilt as a white or
      /// read-only fill under a 2-pixel border.
      /// </summary>
      public void SetEnabled(bool enabled)
      {
        ClearButton.Hidden = !enabled;
        FitButton.Hidden = !enabled;

        var backgroundBox = new ShapeDrawable(new RectShape());
        backgroundBox.Paint.Color = enabled ? Color.White : Common.Setup.Instance.ReadonlyBackgroundColor;
        backgroundBox.Paint.SetStyle(Paint.Style.Fill);

        var borderBox = new ShapeDrawable(new RectShape());
        borderBox.Paint.Color = Constants.TableBorder;
        borderBox.Paint.SetStyle(Paint.Style.Stroke);
        borderBox.Paint.StrokeWidth = 2f;

        Background = new LayerDrawable(new Drawable[] { backgroundBox, borderBox });

        int padding = 2;
        SetPadding(padding, padding, padding, padding);
      }

      /// <summary>
      /// Fitting happens here, the first time the drawing rectangle is known after a reset. Strokes
      /// are drawn after base.Draw, so they appear on top of the buttons, and an unfinished vector
      /// is shown only once it has two points.
      /// </summary>
      public override void Draw(Canvas canvas)
      {
        base.Draw(canvas);

        Rect rect = this.GetDrawingRect();

        if (_Parent.SigData != null)
        {
          if (!_Parent.NeedScaling)
          {
            _Parent.SigData.scaleToFit(rect.Width(), rect.Height());
            _Parent.NeedScaling = true;
          }

          foreach (var v in _Parent.SigData)
            DrawVector(canvas, rect, v);

          if (NewVector != null && NewVector.Count > 1)
            DrawVector(canvas, rect, NewVector);
        }
      }

      /// <summary>
      /// A two-point vector whose points are equal is drawn as a single dot; any other vector
      /// becomes a polyline. Each point is converted to device space and shifted by the drawing
      /// rectangle's left and top.
      /// </summary>
      void DrawVector(Canvas canvas, Rect bounds, Recview.RScript.Signature.SignatureData.PointVector vector)
      {
        Recview.RScript.Signature.SignatureData.Point p;

        // Is this a dot? If so, draw it like a dot.
        if (vector.Count == 2)
        {
          if (vector[0].IsEqual(vector[1]))
          {
            p = _Parent.SigData.ScalePtToDev(vector[0]);
            p.x += bounds.Left;
            p.y += bounds.Top;
            canvas.DrawPoint((float)p.x, (float)p.y, Pen);
            return;
          }
        }

        Path path = null;
        foreach (var v in vector)
        {
          p = _Parent.SigData.ScalePtToDev(v);
          p.x += bounds.Left;
          p.y += bounds.Top;

          if (path == null)
          {
            path = new Path();
            path.MoveTo((float)p.x, (float)p.y);
          }
          else
            path.LineTo((float)p.x, (float)p.y);
        }
        if (path != null)
          canvas.DrawPath(path, Pen);
      }

      /// <summary>
      /// The scale detector only sees events while no stroke is being drawn. A running pinch, or a
      /// second pointer, discards the unfinished stroke, drops a signature that has no strokes, and
      /// consumes the event.
      /// </summary>
      public override bool OnTouchEvent(MotionEvent e)
      {
        bool processing = false;

        if (!IsDrawing)
          ScaleDetector.OnTouchEvent(e);

        if (!IsDrawing && (StartFocus != null || e.PointerCount > 1))
        {
          // stop a current drawing operation
          if (NewVector != null)
          {
            // back out current activity
            if (_Parent.SigData.Count == 0)
              _Parent.SigData = null;
            NewVector = null;
            Invalidate();
          }
          return true;
        }

        var hist = new List<PointF>();
        for (var i = 0; i < e.HistorySize; i++)
          hist.Add(new PointF(e.GetHistoricalX(i), e.GetHistoricalY(i)));
        hist.Add(new PointF(e.GetX(), e.GetY()));

        // This query is deferred, so _Parent.SigData is read only while pts is enumerated; on
        // Down, a signature created just below is already there when the points are converted.
        var pts = from p in hist select _Parent.SigData.ScalePtToData(new Recview.RScript.Signature.SignatureData.Point((int)p.X, (int)p.Y));

        switch (e.Action)
        {
          // A vector is started only when the field is enabled; otherwise NewVector stays null and
          // Move and Up add nothing.
          case MotionEventActions.Down:
            IsDrawing = false;
            if (_Parent.SigData == null)
              _Parent.SigData = new Recview.RScript.Signature.SignatureData((int)Constants.DPI);
            if (_Parent.IsEnabled)
            {
              NewVector = new Recview.RScript.Signature.SignatureData.PointVector();
              foreach (var pt in pts)
                NewVector.AddPoint(pt, false);
            }
            processing = true;
            break;
          // Once the vector has two or more points, a count above 4 or a scaled start-to-end
          // distance above 16 switches to drawing. With Scale equal to ScaleBase, moving from x 10
          // to x 30 gives 20, which counts. From then on the scale detector is no longer fed, so a
          // second finger will not zoom.
          case MotionEventActions.Move:
            if (NewVector != null)
            {
              foreach (var pt in pts)
              {
                if (NewVector.AddPoint(pt, false))
                  Invalidate();
              }

              if (!IsDrawing && NewVector != null && NewVector.Count > 1)
              {
                // We determined to draw (not tap), if delta of touching points are bigger than MinVectorDelta.
                // Touching points values are stored in NewVector.
                var ptStart = NewVector[0];
                var ptEnd = NewVector[NewVector.Count - 1];
                int scaledVecDeltaX = Math.Abs(ptStart.x - ptEnd.x) * _Parent.SigData.Scale / _Parent.SigData.ScaleBase;
                int scaledVecDeltaY = Math.Abs(ptStart.y - ptEnd.y) * _Parent.SigData.Scale / _Parent.SigData.ScaleBase;
                if ((NewVector.Count > MinVectorCount) || (scaledVecDeltaX > MinVectorDelta) || (scaledVecDeltaY > MinVectorDelta))
                  IsDrawing = true;
              }
            }
            processing = true;
            break;
          // The finished stroke is appended and saved to the field data at once.
          case MotionEventActions.Up:
            IsDrawing = false;
            if (NewVector != null)
            {
              foreach (var pt in pts)
                NewVector.AddPoint(pt, true);
              _Parent.SigData.Add(NewVector);
              NewVector = null;
              _Parent.SaveToData();
              Invalidate();
            }
            processing = true;
            break;
          // A cancelled touch drops the unfinished stroke, and drops the signature too if it still
          // has no strokes.
          case MotionEventActions.Cancel:
            IsDrawing = false;
            // back out current activity
            if (NewVector != null && _Parent.SigData.Count == 0)
              _Parent.SigData = null;
            NewVector = null;
            Invalidate();
            processing = true;
            break;
        }
        // Actions not handled above go to the base class.
        if (!processing)
          processing = base.OnTouchEvent(e);

        return processing;
      }

      /// <summary>
      /// A pinch starts only with an existing signature and no stroke in progress; it records the
      /// starting span, focus, scale and offset, and applies the first step straight away.
      /// </summary>
      public bool OnScaleBegin(ScaleGestureDetector detector)
      {
        if (_Parent.SigData != null && !IsDrawing)
        {
          StartSpan = detector.CurrentSpan;
          StartFocus = new PointF(detector.FocusX, detector.FocusY);
          StartScale = _Parent.SigData.Scale;
          StartOffset = _Parent.SigData.Offset;

          OnScale(detector);
          return true;
        }

        return false;
      }

      /// <summary>
      /// Scale is the start scale times the span ratio: from 100, with the span going from 200 to
      /// 300, it becomes 150. The offset moves by the focus shift divided by that ratio, so a
      /// 30-pixel shift at 1.5 moves it 20.
      /// </summary>
      public bool OnScale(ScaleGestureDetector detector)
      {
        if (_Parent.SigData != null && StartFocus != null)
        {
          float currentSpan = detector.CurrentSpan;
          PointF focus = new PointF(detector.FocusX, detector.FocusY);

          float scaleFactor = currentSpan / StartSpan;
          int scale = (int)(scaleFactor * StartScale);
          var offset = new Recview.RScript.Signature.SignatureData.Point((int)(StartOffset.x + (focus.X - StartFocus.X) / scaleFactor), (int)(StartOffset.y + (focus.Y - StartFocus.Y) / scaleFactor));

          _Parent.SigData.Resize(scale, StartScale, offset, Width, Height);

          Invalidate();
        }

        return true;
      }

      /// <summary>
      /// Clearing StartFocus ends the pinch mode that OnTouchEvent and OnScale check for.
      /// </summary>
      public void OnScaleEnd(ScaleGestureDetector detector)
      {
        StartFocus = null;
      }
    }
    #endregion
  }
}
