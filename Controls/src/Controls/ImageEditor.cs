/*
 * Provides a full-screen image annotation editor built on FileEditor. The input bytes or file are
 * decoded into InputImage, and EditorView copies that into an off-screen OutputImage, then replays
 * every finished Tool.Drawing onto it. ImageCtrl shows OutputImage scaled to fit, cut into tiles
 * of at most 2048 pixels a side. It handles fit, pinch zoom, two-finger pan and the touches fed to
 * the active drawing tool. Undo, Clear and Reset rebuild the output from the input and the drawing
 * list. Save re-encodes OutputImage as JPEG or PNG, carries over the GPS EXIF tags of the input,
 * and leaves the editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;

using Lanlavo.Locale;
using Global;
using UI;

namespace Controls
{
    public class ImageEditor : FileEditor
    {
        #region ImageEditor.EditorView Subclass

        /// <summary>
        /// Root view of the editor: it owns the drawing list, the output bitmap and canvas, the
        /// image control and the toolbar of selectors, and it lays them out in a bordered vertical
        /// container.
        /// </summary>
        public class EditorView : ViewGroup
        {
            #region Fields

            private LinearLayout Container;
            private ImageCtrl Image;
            private Toolbar Toolbar;
            public List<SelectorButton> Buttons = new List<SelectorButton>();
            #endregion

            #region Constructor/Destructor

            /// <summary>
            /// The order matters here: _Parent must be set before SetupOutput reads InputImage, and
            /// DrawingObjects must exist before BuildOutput replays it. BuildOutput runs before
            /// Image is created, which is why it checks Image for null.
            /// </summary>
            public EditorView(ImageEditor parent) : base(DrabelioActivity.CurrentActivity)
            {
                // Hold things
                _Parent = parent;
                SetBackgroundColor((Android.Graphics.Color) Common.Setup.Instance.BackgroundColor);
                DrawingObjects = new List<Tool.Drawing>();
                SetupOutput();
                BuildOutput();

                // Set up the core layout container
                LinearLayout.LayoutParams layout = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
                Container = new LinearLayout(Context);
                Container.Orientation = Android.Widget.Orientation.Vertical;
                AddView(Container, layout);

                // Build out top level controls

                // Image control
                Image = new ImageCtrl(this);
                // Weight 1 lets the image control take all the height the toolbar leaves, while
                // its minimum height still holds.
                layout = new LinearLayout.LayoutParams(LayoutParams.MatchParent, Image.MinimumHeight);
                layout.Weight = 1;
                Container.AddView(Image, layout);

                // Tool bar
                List<MenuItem> items = new List<MenuItem>();

                // Reset
                items.Add(new MenuItem(new Button(Context, Resource.Drawable.refresh, Reset, true)));

                // Drawing tool
                Buttons.Add(Tools = new SelectorTool(this));
                Tools.Add(new ToolLine());
                Tools.Add(new ToolRect());
                Tools.Add(new ToolOval());
                Tools.Add(new ToolText(this));
                items.Add(new MenuItem(Tools));

                // Color
                Buttons.Add(Colors = new SelectorColor(this));
                items.Add(new MenuItem(Colors));

                // Width
                Buttons.Add(Widths = new SelectorWidth(this));
                items.Add(new MenuItem(Widths));

                // Font
                Buttons.Add(Fonts = new SelectorFont(this));
                items.Add(new MenuItem(Fonts));

                // Undo
                items.Add(new MenuItem(new Button(Context, Resource.Drawable.undo, Undo, true)));

                // Clear
                items.Add(new MenuItem(new Button(Context, Resource.Drawable.delete, Clear, true)));

                // Every selector also goes into Buttons, so OnLayout can reach their popups.
                Toolbar = new Toolbar(Context, items.ToArray(), Constants.MediumIconSize);
                layout = new LinearLayout.LayoutParams(LayoutParams.MatchParent, Toolbar.MinimumHeight);
                Container.AddView(Toolbar, layout);

                // Border
                ShapeDrawable background = new ShapeDrawable(new RectShape());
                background.Paint.Color = Constants.TableBorder;
                background.Paint.SetStyle(Paint.Style.Stroke);
                background.Paint.StrokeWidth = 2;
                Container.Background = background;

                Container.SetPadding(2, 2, 2, 2);
            }

            /// <summary>
            /// Releases the views, selectors and output bitmap in turn and nulls each reference, so
            /// later calls find null instead of a disposed object.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _Parent = null;
                    if (DrawingObjects != null) DrawingObjects.Clear();
                    DrawingObjects = null;
                    if (OutputImage != null) OutputImage.Dispose();
                    OutputImage = null;
                    if (Toolbar != null) Toolbar.Dispose();
                    Toolbar = null;
                    if (Image != null) Image.Dispose();
                    Image = null;
                    if (Container != null) Container.Dispose();
                    Container = null;
                    if (Buttons != null) Buttons.Clear();
                    Buttons = null;
                    if (Tools != null) Tools.Dispose();
                    Tools = null;
                    if (Colors != null) Colors.Dispose();
                    Colors = null;
                    if (Widths != null) Widths.Dispose();
                    Widths = null;
                    if (Fonts != null) Fonts.Dispose();
                    Fonts = null;
                }

                base.Dispose(disposing);
            }

            #endregion

            #region Layout Handling

            /// <summary>
            /// Places the container inset by Margin on each side. It then hides any visible
            /// selector popup whose bounds no longer equal this view's bounds, and tells the active
            /// tool about the new layout.
            /// </summary>
            protected override void OnLayout(bool changed, int l, int t, int r, int b)
            {
                Rect bounds = this.GetBounds();
                Rect childBounds = new Rect(bounds);
                childBounds.Inset(Margin, Margin);
                Container.Layout(childBounds.Left, childBounds.Top, childBounds.Right, childBounds.Bottom);

                // Only selectors that have built a popup are checked; a popup that still fills the
                // editor exactly is left open.
                foreach (SelectorButton button in Buttons.Where(v => v.Popup != null))
                {
                    if (button.Popup != null && button.Popup.Visibility == ViewStates.Visible)
                    {
                        Rect popupBounds = button.Popup.GetBounds();
                        if (!popupBounds.Equals(bounds)) button.Popup.Visibility = ViewStates.Gone;
                    }
                }

                Tools.Active.OnLayout(this);
            }

            /// <summary>
            /// Measures from the spec and the display size, not from the children. The top two bits
            /// of each spec hold the mode and the rest hold the size.
            /// </summary>
            protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
            {
                // Intentionally ignore children to prevent undesirable behavior
                int specWidth = (widthMeasureSpec & ~(3 << 30));
                // Masking with 3 << 30 keeps only the mode bits, and the complement mask above
                // keeps only the size.
                MeasureSpecMode specSizeWidth = (MeasureSpecMode) (widthMeasureSpec & (3 << 30));
                int specHeight = (heightMeasureSpec & ~(3 << 30));
                MeasureSpecMode specSizeHeight = (MeasureSpecMode) (heightMeasureSpec & (3 << 30));
                Android.Views.Display display = ((Android.App.Activity) DrabelioActivity.CurrentActivity).WindowManager.DefaultDisplay;

                Point screenSize = new Point();
                display.GetSize(screenSize);
                int displayWidth = screenSize.X;
                // An Exactly spec always wins, and an AtMost spec caps the display size. For
                // example, a 1080-wide screen with AtMost 900 measures 900 wide, and with
                // Unspecified it measures 1080.
                if (specSizeWidth == MeasureSpecMode.Exactly || specSizeWidth == MeasureSpecMode.AtMost && displayWidth > specWidth) displayWidth = specWidth;
                int displayHeight = screenSize.Y;
                if (specSizeHeight == MeasureSpecMode.Exactly || specSizeHeight == MeasureSpecMode.AtMost && displayHeight > specHeight) displayHeight = specHeight;
                SetMeasuredDimension(displayWidth, displayHeight);

                // The container is forced to the measured size less the margin on both sides,
                // matching the inset used in OnLayout.
                Container.Measure(MeasureSpec.MakeMeasureSpec(displayWidth - 2 * Margin, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(displayHeight - 2 * Margin, MeasureSpecMode.Exactly));
            }

            #endregion

            #region Event Handling

            /// <summary>
            /// Repaints the output from the input and drawings, and sets the image scale to zero so
            /// the next Draw fits and centres it again. Drawings are kept.
            /// </summary>
            public void Reset()
            {
                BuildOutput();
                Image.ResetImage();
            }

            /// <summary>
            /// Rebuilds the output bitmap and redraws it without changing the zoom or pan.
            /// </summary>
            public void Refresh()
            {
                BuildOutput();
                Image.Refresh();
            }

            /// <summary>
            /// Removes only the most recent drawing. Since BuildOutput redraws everything from the
            /// original input, dropping the last entry and rebuilding is enough to undo it.
            /// </summary>
            public void Undo()
            {
                if (DrawingObjects.Count <= 0)
                {
                    MessageBox.Show(Res.DlgNothingToUndo);
                    return;
                }

                DrawingObjects.RemoveAt(DrawingObjects.Count - 1);
                Refresh();
            }

            /// <summary>
            /// Drops every drawing, and the rebuild shows the plain input image again.
            /// </summary>
            public void Clear()
            {
                DrawingObjects.Clear();
                Refresh();
            }

            #endregion

            #region Private Methods

            /// <summary>
            /// Creates an ARGB_8888 bitmap the same size as InputImage, with a canvas bound to it.
            /// Any earlier canvas and bitmap are disposed first. InputImage must be decoded before
            /// this runs.
            /// </summary>
            private void SetupOutput()
            {
                if (OutputCanvas != null) OutputCanvas.Dispose();
                OutputCanvas = null;

                if (OutputImage != null) OutputImage.Dispose();
                OutputImage = null;

                // Create the output cavas
                OutputImage = Bitmap.CreateBitmap(_Parent.InputImage.Width, _Parent.InputImage.Height, Bitmap.Config.Argb8888);
                OutputCanvas = new Canvas(OutputImage);
            }

            /// <summary>
            /// Repaints OutputImage in full. It first frees the image control's tiles so that the
            /// next Draw re-tiles the new pixels. It then copies InputImage over the whole bitmap
            /// and draws each stored drawing in list order. Later drawings land on top of earlier
            /// ones.
            /// </summary>
            private void BuildOutput()
            {
                if (OutputCanvas == null) return;
                if (Image != null) Image.FreeSegments();

                Rect dst = new Rect(0, 0, OutputImage.Width, OutputImage.Height);
                OutputCanvas.DrawBitmap(_Parent.InputImage, dst, dst, null);

                foreach (Tool.Drawing drawing in DrawingObjects) drawing.Draw(OutputCanvas);
            }

            #endregion

            #region Public Properties

            public ImageEditor _Parent { get; private set; }
            public SelectorTool Tools { get; private set; }
            public SelectorColor Colors { get; private set; }
            public SelectorWidth Widths { get; private set; }
            public SelectorFont Fonts { get; private set; }
            /// <summary>
            /// Finished drawings, in image-pixel coordinates, in the order they were made; the last
            /// one is what Undo removes.
            /// </summary>
            public List<Tool.Drawing> DrawingObjects { get; private set; }
            public Canvas OutputCanvas { get; private set; }
            public Bitmap OutputImage { get; private set; }

            #endregion
        }
        #endregion

        #region ImageEditor.ImageCtrl Subclass

        /// <summary>
        /// Shows the output bitmap with fit, zoom and pan. It converts touches into image
        /// coordinates for the active drawing tool, and acts as its own ScaleGestureDetector
        /// listener for pinch zoom.
        /// </summary>
        public class ImageCtrl : View, ScaleGestureDetector.IOnScaleGestureListener
        {
            #region Fields

            private EditorView _Parent = null;
            private List<Bitmap> ImageSegments;
            private int ImageSegmentCols;
            private int ImageSegmentRows;
            private int ImageSegmentWidth;
            private int ImageSegmentHeight;
            /// <summary>
            /// Screen pixels per image pixel. Zero means not yet fitted, so the next Draw computes
            /// the fit scale.
            /// </summary>
            public float ImageScale;
            /// <summary>
            /// Screen position, relative to this view, of the image's top-left corner.
            /// </summary>
            public Point ImageOffset;
            private Rect LastBounds;

            private ScaleGestureDetector ScaleDetector;
            /// <summary>
            /// Snapshot taken in OnScaleBegin; StartFocus being non-null also marks a pinch in
            /// progress for OnTouchEvent.
            /// </summary>
            private float StartSpan;
            private Point StartFocus;
            private float StartScale;
            private Point StartOffset;
            /// <summary>
            /// Finger position and image offset at the start of a two-finger pan; both are null
            /// when no pan is under way.
            /// </summary>
            private Point PanStart;
            private Point PanOffset;

            /// <summary>
            /// Largest tile edge in pixels; larger scaled images are cut into tiles no bigger than
            /// this.
            /// </summary>
            private const int SegmentMax = 2048;

            /// <summary>
            /// True only while the active tool reports it is drawing; null links along the chain
            /// count as not drawing.
            /// </summary>
            private bool IsDrawing { get { return _Parent != null && _Parent.Tools != null && _Parent.Tools.Active != null && _Parent.Tools.Active.IsDrawing; } }

            #endregion

            #region Constructor/Destructor

            public ImageCtrl(EditorView parent) : base(parent.Context)
            {
                _Parent = parent;
                ScaleDetector = new ScaleGestureDetector(parent.Context, this);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    this.FreeSegments();
                    _Parent = null;
                }

                base.Dispose(disposing);
            }

            #endregion

            #region Drawing

            /// <summary>
            /// A size or position change sets the scale to zero, so the next Draw fits the image to
            /// the new bounds.
            /// </summary>
            protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
            {
                if (changed)
                {
                    ImageScale = 0;
                    ImageOffset = new Point(0, 0);
                }
            }

            /// <summary>
            /// Fits the image when the scale is zero or the width has changed. It builds tiles when
            /// none exist and draws them into the destination rectangle. It then draws the active
            /// tool's drawing in progress, and a finished one moves into the drawing list.
            /// </summary>
            public override void Draw(Canvas canvas)
            {
                base.Draw(canvas);

                if (_Parent == null || _Parent.OutputImage == null) return;

                Rect bounds = this.GetBounds();
                System.Drawing.Size imageSize = new System.Drawing.Size(_Parent.OutputImage.Width, _Parent.OutputImage.Height);
                if (imageSize.Width >= 1 && imageSize.Height >= 1)
                {
                    // Fit example: bounds 1000x800 with a 2000x1000 image give scale min(0.5, 0.8)
                    // = 0.5. The drawn size is then 1000x500, so the offset is (0, 150) and the
                    // image is centred.
                    if (Math.Abs(ImageScale) < 0.00001 || bounds.Width() != LastBounds.Width())
                    {
                        // Make sure it all fits
                        ImageScale = Math.Min((float) bounds.Width() / (float) imageSize.Width, (float) bounds.Height() / (float) imageSize.Height);

                        ImageOffset.X = (bounds.Width() - (int) Math.Ceiling(imageSize.Width * ImageScale)) / 2;
                        ImageOffset.Y = (bounds.Height() - (int) Math.Ceiling(imageSize.Height * ImageScale)) / 2;
                        LastBounds = bounds;
                    }

                    // Output Image
                    Rect dst = new Rect(ImageOffset.X, ImageOffset.Y, ImageOffset.X + (int) Math.Ceiling(imageSize.Width * ImageScale), ImageOffset.Y + (int) Math.Ceiling(imageSize.Height * ImageScale));

                    // Map segmemnts?
                    if (ImageSegments == null)
                    {
                        // Scale doesnt need to be more than 100%
                        Rect scaleTo = new Rect(0, 0, dst.Width(), dst.Height());
                        // Tiles are built at the on-screen size, but never larger than the image
                        // itself. For example, a 400x300 image shown at 800x600 is tiled at
                        // 400x300 and stretched when drawn.
                        if (imageSize.Width < scaleTo.Width() || imageSize.Height < scaleTo.Height())
                        {
                            scaleTo.Right = imageSize.Width;
                            scaleTo.Bottom = imageSize.Height;
                        }

                        // Tiles are only rebuilt when they are missing. Zooming alone reuses the
                        // tiles built at the earlier size and scales them to the new rectangle.
                        BuildScaledSegments(_Parent.OutputImage, scaleTo);
                    }

                    // Draw the output, scale to fit
                    DrawImageSegments(canvas, dst);

                    // Draw the drawing potentially off image bounds
                    Paint paint = new Paint()
                    {
                        Color = Android.Graphics.Color.Gray,
                        TextSize = 14
                    };
                    paint.SetTypeface(Typeface.Default);
                    paint.SetStyle(Paint.Style.Fill);
                }

                // Active drawing object
                if (_Parent != null && _Parent.Tools != null && _Parent.Tools.Active != null && _Parent.Tools.Active.Active != null)
                {
                    // The drawing in progress holds image coordinates, so the canvas is moved and
                    // scaled the same way as the image. The stroke then lines up with the image at
                    // any zoom.
                    canvas.Save();
                    canvas.Translate(ImageOffset.X, ImageOffset.Y);
                    canvas.Scale(ImageScale, ImageScale);
                    _Parent.Tools.Active.Active.Draw(canvas);
                    canvas.Restore();

                    // When the tool reports it is finished, the drawing is stored for good. The
                    // tool is reset, and a refresh is posted so the output is rebuilt after this
                    // draw pass rather than inside it.
                    if (_Parent.Tools.Active.IsFinished)
                    {
                        _Parent.DrawingObjects.Add(_Parent.Tools.Active.Active);
                        _Parent.Tools.Active.Finish();
                        Post(_Parent.Refresh);
                    }
                }
            }

            /// <summary>
            /// Disposes every tile and resets the tile grid; the lock keeps this from interleaving
            /// with BuildScaledSegments or DrawImageSegments.
            /// </summary>
            public void FreeSegments()
            {
                lock (this)
                {
                    if (ImageSegments != null)
                    {
                        foreach (Bitmap segment in ImageSegments)
                        {
                            // An unscaled single tile is OutputImage itself, which EditorView
                            // owns, so it is skipped here.
                            if (segment != _Parent.OutputImage) segment.Dispose();
                        }
                        ImageSegments.Clear();
                    }

                    // Null tiles are what make Draw build the tiles again.
                    ImageSegments = null;
                    ImageSegmentRows = 0;
                    ImageSegmentCols = 0;
                }
            }

            /// <summary>
            /// Scales the image down to the given size when it is narrower than the image. If it
            /// fits in one 2048 tile, the scaled image is kept as the only tile; otherwise it is
            /// cut into a row-major grid of tiles.
            /// </summary>
            private void BuildScaledSegments(Bitmap image, Rect size)
            {
                FreeSegments();

                // No need to scale larger than current screen size
                Bitmap scaled = image;

                if (size.Width() < image.Width) scaled = Bitmap.CreateScaledBitmap(image, size.Width(), size.Height(), true);

                lock (this)
                {
                    ImageSegments = new List<Bitmap>();

                    // Calculate segments
                    ImageSegmentWidth = scaled.Width;
                    ImageSegmentHeight = scaled.Height;

                    // Rounding-up division: a 5000x3000 scaled image gives 3 columns and 2 rows.
                    ImageSegmentRows = (ImageSegmentHeight + SegmentMax - 1) / SegmentMax;
                    ImageSegmentCols = (ImageSegmentWidth + SegmentMax - 1) / SegmentMax;

                    if (ImageSegmentCols == 1 && ImageSegmentRows == 1)
                    {
                        ImageSegments.Add(scaled);
                    }
                    else
                    {
                        // Tiles are added row by row, left to right, which is the row * cols + col
                        // index that DrawImageSegments reads. In the 5000-wide example the columns
                        // are 2048, 2048 and 904 wide.
                        for (int row = 0; row < ImageSegmentHeight; row += SegmentMax)
                        {
                            for (int col = 0; col < ImageSegmentWidth; col += SegmentMax)
                            {
                                int width = Math.Min(SegmentMax, ImageSegmentWidth - col);
                                int height = Math.Min(SegmentMax, ImageSegmentHeight - row);
                                Bitmap segment = Bitmap.CreateBitmap(scaled, col, row, width, height);
                                ImageSegments.Add(segment);
                            }
                        }

                        // Only a temporary scaled copy is disposed, since the tiles hold their own
                        // copies; the source image is left to its owner.
                        if (scaled != image) scaled.Dispose();
                    }
                }
            }

            /// <summary>
            /// Draws each tile at its grid position in dst. Positions and sizes are scaled by dst
            /// width over the tiled image width, which maps tile space onto screen space.
            /// </summary>
            private void DrawImageSegments(Canvas canvas, Rect dst)
            {
                lock (this)
                {
                    // Bitmap filtering smooths the tiles when they are stretched or shrunk.
                    Paint paint = new Paint(PaintFlags.FilterBitmap);
                    float scale = (float) dst.Width() / (float) this.ImageSegmentWidth;

                    for (int row = 0; row < ImageSegmentRows; row++)
                    {
                        for (int col = 0; col < ImageSegmentCols; col++)
                        {
                            int index = row * ImageSegmentCols + col;

                            if (ImageSegments != null && index < ImageSegments.Count)
                            {
                                Bitmap segment = this.ImageSegments[row * ImageSegmentCols + col];
                                // Null tiles and tiles whose native handle is gone are skipped
                                // rather than drawn.
                                if (segment == null || segment.Handle == IntPtr.Zero) continue;

                                Rect src = new Rect(0, 0, segment.Width, segment.Height);
                                // With scale 0.5, the tile at column 1 starts 1024 pixels right of
                                // dst.Left and a 2048-wide tile is drawn 1024 wide.
                                Rect draw = new Rect((int) (col * SegmentMax * scale) + dst.Left, (int) (row * SegmentMax * scale) + dst.Top, 0, 0);
                                draw.Right = draw.Left + (int) (src.Width() * scale);
                                draw.Bottom = draw.Top + (int) (src.Height() * scale);

                                canvas.DrawBitmap(segment, src, draw, paint);
                            }
                        }
                    }
                }
            }
            #endregion

            #region Event Handling

            public void Refresh()
            {
                Invalidate();
            }

            /// <summary>
            /// Sets the scale to zero so the next Draw fits and centres the image again.
            /// </summary>
            public void ResetImage()
            {
                ImageScale = 0;
                Refresh();
            }

            /// <summary>
            /// Returns early while a pinch is in progress or when three or more fingers are down.
            /// One finger, or any touch while a tool is drawing, goes to the drawing tool. Other
            /// multi-finger touches pan the image.
            /// </summary>
            public override bool OnTouchEvent(MotionEvent e)
            {
                bool handled = false;

                // Dont zoom and pan if drawing (probably just support one or the other)
                if (!IsDrawing) handled = ScaleDetector.OnTouchEvent(e);

                // Process unhandled events for drawing
                if (StartFocus != null || e.PointerCount > 2) // Dont process touches while scaling, or 3 fingers (multitouch reset of image drag)
                {
                    // Clearing the pan state means a pan does not resume with a stale start point
                    // once the pinch or extra fingers end.
                    PanStart = null;
                    PanOffset = null;
                    return true;
                }

                // Handle clicking outside of editor, cancelling drawing or panning
                Point screenPoint = new Point((int) e.GetX(), (int) e.GetY());

                if (e.PointerCount == 1 || IsDrawing)
                {
                    // Convert to image coordinates
                    Point imagePoint = new Point((int) Math.Floor((screenPoint.X - ImageOffset.X) / ImageScale), (int) Math.Floor((screenPoint.Y - ImageOffset.Y) / ImageScale));

                    switch (e.Action)
                    {
                        case MotionEventActions.Down:
                            if (_Parent != null && _Parent.Tools != null && _Parent.Tools.Active != null && !_Parent.Tools.Active.IsStarted)
                            {
                                // Scaling is weird, so simmulate a fixed size font
                                float scale = Math.Min(this.ImageScale / DrabelioApplication.DeviceDensity, 1);
                                int fontSize = (int) Math.Ceiling(_Parent.Fonts.Size / scale);
                                int width = (int) Math.Ceiling(SelectorWidth._Width / scale);

                                _Parent.Tools.Active.Start(imagePoint, SelectorColor._Foreground, SelectorColor._Background, width, fontSize);
                                Invalidate();
                                handled = true;
                            }
                            break;

                        case MotionEventActions.Move:
                            if (_Parent != null && _Parent.Tools != null && _Parent.Tools.Active != null && _Parent.Tools.Active.IsStarted)
                            {
                                _Parent.Tools.Active.Move(imagePoint);
                                Invalidate();
                                handled = true;
                            }
                            break;

                        case MotionEventActions.Up:
                            if (_Parent != null && _Parent.Tools != null && _Parent.Tools.Active != null && _Parent.Tools.Active.IsStarted)
                            {
                                _Parent.Tools.Active.End(imagePoint);
                                Invalidate();
                                handled = true;
                            }
                            break;

                        case MotionEventActions.Cancel:
                            if (_Parent != null && _Parent.Tools != null && _Parent.Tools.Active != null && _Parent.Tools.Active.IsStarted)
                            {
                                _Parent.Tools.Active.Cancel();
                                Invalidate();
                                handled = true;
                            }
                            break;
                    }
                }
                else switch (e.Action)
                    {
                        // A pan starts with the first qualifying down, and later downs are ignored
                        // until it ends. A stroke the tool had started is cancelled so the two do
                        // not mix.
                        case MotionEventActions.Down:
                        case MotionEventActions.PointerDown:
                        case MotionEventActions.Pointer2Down:
                            if (PanOffset == null || PanStart == null)
                            {
                                if (_Parent != null && _Parent.Tools != null && _Parent.Tools.Active != null && _Parent.Tools.Active.IsStarted)
                                {
                                    _Parent.Tools.Active.Cancel();
                                }

                                PanStart = screenPoint;
                                PanOffset = new Point(ImageOffset.X, ImageOffset.Y);
                                handled = true;
                            }
                            break;

                        case MotionEventActions.Move:
                            if (PanOffset != null && PanStart != null)
                            {
                                // The new offset is the offset at the start plus the finger's
                                // travel, so a 50-pixel drag moves the image 50 pixels.
                                ImageOffset = new Point(PanOffset.X + screenPoint.X - PanStart.X, PanOffset.Y + screenPoint.Y - PanStart.Y);
                                Invalidate();
                                handled = true;
                            }
                            break;

                        // A lifted finger ends the pan at its final position and clears the pan
                        // state.
                        case MotionEventActions.Up:
                        case MotionEventActions.PointerUp:
                        case MotionEventActions.Pointer2Up:
                            if (PanOffset != null && PanStart != null)
                            {
                                ImageOffset = new Point(PanOffset.X + screenPoint.X - PanStart.X, PanOffset.Y + screenPoint.Y - PanStart.Y);
                                Invalidate();
                                handled = true;
                            }

                            PanStart = null;
                            PanOffset = null;
                            break;

                        // A cancel always stops the pan and any stroke in progress.
                        case MotionEventActions.Cancel:
                            if (_Parent != null && _Parent.Tools != null && _Parent.Tools.Active != null && _Parent.Tools.Active.IsStarted)
                            {
                                _Parent.Tools.Active.Cancel();
                                Invalidate();
                            }

                            PanStart = null;
                            PanOffset = null;
                            handled = true;
                            break;
                    }

                // Pass the event on (such as pan down gesture)
                if (!handled) handled = base.OnTouchEvent(e);

                return handled;
            }

            /// <summary>
            /// Records the span, focus, scale and offset at the start of the pinch and applies the
            /// first step at once. It declines the gesture when there is no output image.
            /// </summary>
            public bool OnScaleBegin(ScaleGestureDetector detector)
            {
                if (_Parent.OutputImage != null)
                {
                    StartSpan = detector.CurrentSpan;
                    StartFocus = new Point((int) detector.FocusX, (int) detector.FocusY);
                    StartScale = ImageScale;
                    StartOffset = ImageOffset;

                    OnScale(detector);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Scales relative to the start by the ratio of the finger spans. The offset is moved
            /// so the image point under the starting focus stays under the fingers, and then moves
            /// with the focus.
            /// </summary>
            public bool OnScale(ScaleGestureDetector detector)
            {
                if (_Parent.OutputImage != null && StartFocus != null)
                {
                    // Shouldnt get too many events of this nature
                    float currentSpan = detector.CurrentSpan;
                    Point currentFocus = new Point((int) detector.FocusX, (int) detector.FocusY);

                    float ratio = currentSpan / StartSpan;
                    float newScale = ratio * StartScale;

                    // Distance from the image corner to the focus at the start; growing it by the
                    // ratio and moving the offset back by the increase keeps that point fixed.
                    int offx = StartFocus.X - StartOffset.X;
                    int offy = StartFocus.Y - StartOffset.Y;
                    // Example: start offset 100, focus 300 and ratio 2 give offx 200 and a new
                    // offset of 100 - 200 = -100. Screen X 300 then maps to (300 + 100) / 2s, the
                    // same image point as 200 / s before.
                    Point newOffset = new Point(StartOffset.X - (int) ((offx * ratio) - offx) + (currentFocus.X - StartFocus.X), StartOffset.Y - (int) ((offy * ratio) - offy) + (currentFocus.Y - StartFocus.Y));

                    ImageScale = newScale;
                    ImageOffset = newOffset;
                    Invalidate();
                }

                return true;
            }

            /// <summary>
            /// Clearing StartFocus ends the pinch, so OnTouchEvent again passes touches to drawing
            /// and panning.
            /// </summary>
            public void OnScaleEnd(ScaleGestureDetector detector)
            {
                StartFocus = null;
            }

            #endregion
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Keeps the file name and completion callback on this class as well as passing them to the
        /// base editor.
        /// </summary>
        public ImageEditor(Recview.RScript.File parent, string filename, byte[] filedata, OnSaveFunc onsave, OnCompleteFunc oncomplete = null) : base(parent, filename, filedata, onsave, oncomplete)
        {
            FileName = filename;
            OnComplete = oncomplete;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Decoded source image; the output is always rebuilt from it, so it stays unchanged until
        /// Cleanup disposes it.
        /// </summary>
        public Bitmap InputImage { get; private set; }
        public EditorView _Top { get; private set; }
        public string FileName { get; private set; }

        #endregion

        #region FileEditor

        /// <summary>
        /// Passed to Bitmap.Compress for every format; Android ignores the quality value when it
        /// encodes PNG.
        /// </summary>
        const int JpegQuality = 95;

        /// <summary>
        /// Returns without opening anything when Manager.Check() fails. Otherwise it decodes
        /// InputImage from the byte input, or from FileName when there is no byte input, and starts
        /// this editor as a fragment. EditorView needs that decoded image when OnCreate builds it.
        /// </summary>
        public override void Edit()
        {
            if (!Manager.Check()) return;

            if (Input != null) InputImage = BitmapFactory.DecodeByteArray(Input, 0, Input.Length);
            else if (FileName != null) InputImage = BitmapFactory.DecodeFile(FileName);

            DrabelioActivity.CurrentActivity.StartFragment(this);
        }

        #region Android

        /// <summary>
        /// Builds the title, the Save menu item and the editor view. Any failure marks the editor
        /// as aborting, backs out of it and shows the exception.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            try
            {
                Title = Res.TitleImageEditor;

                base.OnCreate(savedInstanceState);
                Menu.Add(new MenuItem(Res.ButtonSave, Android.Resource.Drawable.IcMenuSave, OnSaveClicked));
                Top = _Top = new EditorView(this);
            }
            catch (Exception exc)
            {
                IsAborting = true;
                // Once the view exists, the back action is posted to its queue rather than run
                // inside OnCreate.
                if (_Top != null) _Top.Post(OnBackPressed);
                else OnBackPressed();
                MessageBox.Show(exc);
            }
        }

        public override void Cleanup()
        {
            // Leaving the editor, saved or not, completes it, as the PDF editor does when its
            // reader closes.
            Complete();
            // The view goes before InputImage, since it draws from that image.
            if (_Top != null) _Top.Dispose();
            _Top = null;

            if (InputImage != null) InputImage.Dispose();
            InputImage = null;

            base.Cleanup();
        }

        /// <summary>
        /// With no drawings, the editor closes at once. Otherwise the user chooses between Cancel
        /// (index 0, which stays), Save, and leaving without saving.
        /// </summary>
        public override void OnBackPressed()
        {
            if (_Top != null && _Top.DrawingObjects.Count > 0)
            {
                MessageBox.Ask(Res.DlgImageChanged, Res.DlgChangedMsg, new string[] { Res.ButtonCancel, Res.ButtonSave, Res.DlgDontSave }, result =>
                {
                    switch (result)
                    {
                        // Save leaves the editor itself when it finishes, so this choice needs no
                        // separate back call.
                        case 1: Save(); break;
                        case 2: base.OnBackPressed(); break;
                    }
                });
            }
            else base.OnBackPressed();
        }

        #endregion

        /// <summary>
        /// Copies the input to a temporary file to read its GPS EXIF tags, then deletes the copy.
        /// It encodes OutputImage by the file's extension into Output. When tags were found, it
        /// writes them into a temporary copy of the new bytes and reads that copy back as Output.
        /// It then saves through the base editor and leaves.
        /// </summary>
        public override void Save()
        {
            try
            {
                Dictionary<string, string> exif = new Dictionary<string, string>();

                // Save image to a temp location so we can extract exif data
                string path = System.IO.Path.Combine(Constants.TempPath, System.IO.Path.GetFileName(Filename));
                // The temporary copy is named after the file name, in the temp folder.
                if (Input != null) File.WriteAllBytes(path, Input);
                else if (FileName != null) File.Copy(FileName, path, true);
                try
                {
                    // Read the exif off the image so we can preserve the location, etc
                    string[] exifKeys =
                    {
                        "GPSLatitude",
                        "GPSLongitude",
                        "GPSAltitude",
                        "GPSLatitudeRef",
                        "GPSLongitudeRef",
                        "GPSAltitudeRef",
                        "GPSDateStamp",
                        "GPSTimeStamp",
                        "GPSProcessingMethod"
                    };

                    // Only the GPS tags listed above are carried over; empty values are skipped. A
                    // read failure drops all tags and the save goes on without them.
                    ExifInterface originalExif = new ExifInterface(path);
                    if (originalExif != null)
                    {
                        foreach (string key in exifKeys)
                        {
                            string value = originalExif.GetAttribute(key);
                            if (!string.IsNullOrEmpty(value) && !exif.ContainsKey(key)) exif.Add(key, value);
                        }
                    }
                }
                catch (Exception)
                {
                    // If something goes wrong in reading the exif, just ignore it;
                    exif.Clear();
                }

                File.Delete(path);

                // Output image encoding (set to quality 95)
                Bitmap.CompressFormat format = default(Bitmap.CompressFormat);
                // The extension is read without its dot and in lower case, so ".JPG" becomes
                // "jpg"; no extension is treated as jpg.
                string ext = System.IO.Path.GetExtension(Filename); //get the extension
                if (string.IsNullOrEmpty(ext)) ext = "jpg";
                if (ext.StartsWith(".", StringComparison.Ordinal)) ext = ext.Substring(1);
                ext = ext.ToLower();
                switch (ext)
                {
                    case "jpg":
                    case "jpeg":
                        format = Bitmap.CompressFormat.Jpeg;
                        break;

                    case "png":
                        format = Bitmap.CompressFormat.Png;
                        break;

                    // Any other type throws. The outer catch reports it and nothing is saved.
                    default:
                        throw new Exception(Res.ErrCantWriteType0.Fmt(ext));
                }

                using (MemoryStream stream = new MemoryStream())
                {
                    // Output is the plain encoded image; it stays as the result if putting back
                    // the EXIF fails below.
                    _Top.OutputImage.Compress(format, JpegQuality, stream);
                    Output = stream.ToArray();
                }

                // Reinject the exif data
                if (exif.Count > 0)
                {
                    path = System.IO.Path.Combine(Constants.TempPath, System.IO.Path.GetFileName(Filename));
                    try
                    {
                        File.WriteAllBytes(path, Output);
                        ExifInterface newExif = new ExifInterface(path);

                        if (newExif != null)
                        {
                            // The tags are written into the temporary file and the file is read
                            // back, so Output becomes the encoded image with the tags added.
                            foreach (KeyValuePair<string, string> exifTag in exif) newExif.SetAttribute(exifTag.Key, exifTag.Value);
                            newExif.SaveAttributes();

                            Output = File.ReadAllBytes(path);
                        }
                    }
                    catch (Exception)
                    {
                        // Do nothing.  We reverted to the original output if things failed.
                    }

                    // Cleanup
                    File.Delete(path);
                }

                base.Save();
            }
            catch (Exception e)
            {
                MessageBox.Show(new Exception(Res.DlgErrorSavingImage, e));
            }
            // Runs whether the save succeeded or failed, so the editor closes after a save attempt
            // either way.
            base.OnBackPressed();
        }

        public override void Complete()
        {
            base.Complete();
        }

        private void OnSaveClicked(object sender, MenuItem item)
        {
            // Runs Save through MessageBox.Catch when the Save menu item is chosen.
            MessageBox.Catch(Save);
        }
        #endregion

    }
}
