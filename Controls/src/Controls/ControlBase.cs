/*
 * Provides the shared base for form controls laid out as a horizontal LinearLayout: an optional
 * label, an inner control in Ctrl, enabled and visible state, label sizing, image loading and
 * gradient backgrounds. Enabled state combines the control's own flag, its IControlData disable
 * state and the parent chain through _Parent. Visibility combines the control's own flag with the
 * data's Hidden state, and a Flipper parent decides it outright. Refresh compares these computed
 * states with what is shown, applies any change and then reflows labels or the page. Page is
 * resolved by walking _Parent until a control with an explicit page is found.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using UI;
using Common;

namespace Controls
{
    public abstract class ControlBase : LinearLayout
    {
        public ControlBase _Parent { get; set; }
        protected IControlData ControlData {get; private set;}
        public Color ContainerBackgroundColor { get; set; }
        public Color RowBackgroundColor { get; set; }
        public Color ColumnBackgroundColor { get; set; }

        public View Ctrl {get; protected set;}
        private Boolean EnabledDirect = true;
        /// <summary>
        /// Enabled only if the control's own flag is set, the data reports DisableEnum.Enabled, and
        /// every ancestor reached through _Parent is enabled. The parent is asked only while the
        /// result is still true.
        /// </summary>
        public virtual Boolean IsEnabled {
            get{
                Boolean enabled = EnabledDirect;
                if(ControlData != null){
                    enabled &= ControlData.DisableState() == DisableEnum.Enabled;
                }
                if (enabled && _Parent != null){
                    enabled &= _Parent.IsEnabled;
                }
                return enabled;
            }
            set { EnabledDirect = value; }
        }
        private Boolean VisibleDirect = true;
        public virtual Boolean IsVisible {
            get {
                Boolean visible = VisibleDirect;
                if (ControlData != null){
                    visible &= !(ControlData.DisableState() == DisableEnum.Hidden);
                }
                // Under a Flipper parent, the earlier result is replaced: the control counts as
                // visible exactly when it is the flipper's Active child.
                if (_Parent is Flipper){
                    visible = ((Flipper)_Parent).Active == this;
                }
                return visible;
                }
            set { VisibleDirect = value;}
        }
        /// <summary>
        /// Hiding uses Gone, so a hidden control takes up no layout space. Any state other than
        /// Visible reads as hidden.
        /// </summary>
        public virtual Boolean Hidden {
            get {return Visibility != ViewStates.Visible;}
            set { Visibility = value ? ViewStates.Gone : ViewStates.Visible; }
        }
        protected Boolean _WasEnabled = true;
        /// <summary>
        /// Subclasses that override SuggestedMinimumHeight, such as fixed spaces and images, report
        /// their height through this property.
        /// </summary>
        public override int MinimumHeight {
            get {
                return SuggestedMinimumHeight;
            }
        }

        protected const int LabelMargin = 4;
        public TextView Label { get; protected set; }
        protected int ExtraLabelWidth;
        protected const float Radius = 8;
        protected const int HPadding = 8;
        protected const int VPadding = 2;
        private int DesiredLabelWidth;
        protected Boolean NoAutoLabelWidth;
        /// <summary>
        /// Only labels placed beside the field take part in label alignment. A control with no
        /// label, with NoAutoLabelWidth set, or that is not visible reports 0. On the first read
        /// the label's laid-out width is cached, and ExtraLabelWidth is added to it.
        /// </summary>
        public virtual int LabelWidth
        {
            get
            {
                if (NoAutoLabelWidth)
                    return 0;
                if (Label == null)
                    return 0;
                if (!IsVisible)
                    return 0;
                if (DesiredLabelWidth == 0)
                    DesiredLabelWidth = Label.Width;
                return DesiredLabelWidth + ExtraLabelWidth;
            }
            set
            {
                if( !NoAutoLabelWidth && Label != null )
                {
                    // The value covers the whole label column, so ExtraLabelWidth is taken off for
                    // the TextView itself; for example, 120 with ExtraLabelWidth 20 gives a label
                    // 100 wide.
                    int desired = value - ExtraLabelWidth;
                    if (Label.Width != desired  &&  Visibility == ViewStates.Visible)
                    {
                        Label.SetWidth(desired);
                        // NeedsLayout stays true until the next OnLayout clears it.
                        NeedsLayout = true;
                        Post(() =>
                        {
                            // The layout request is posted and runs only while the native peer
                            // still exists, because the view may have been disposed before the
                            // posted action runs.
                            if (Handle != IntPtr.Zero)
                            {
                                RequestLayout();
                            }
                        });
                    }
                }
            }
        }


        public delegate void EditModeHandler();
        public virtual void EditMode_Clicked() { }

        public ControlBase(Context context, IControlData controldata)
            : base(context)
        {
            ControlData = controldata;
            Orientation=Orientation.Horizontal;
            // These values are snapshots taken at construction. Refresh later compares against
            // them to find changes, and Hidden is set so the initial visibility matches the data.
            _WasEnabled = IsEnabled;
            Hidden = !IsVisible;

        }

        public ControlBase(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cleanup runs only on explicit disposal, not from the finalizer path.
                Cleanup();
            }
            base.Dispose(disposing);
        }

        public virtual void Cleanup()
        {
            ControlData = null;
            Label = null;
        }

        /// <summary>
        /// Recalculates if the form's contents have changed from form point of view
        /// </summary>
        public virtual Boolean HasChanged() {
            return false;
        }

        public virtual Boolean RespondsToEditMode { 
            get { return _RespondsToEditMode; } 
            set { _RespondsToEditMode = value; } 
        }
        protected bool _RespondsToEditMode;

        /// <summary>
        /// With above set, the label may wrap and is aligned left and bottom; the caller stacks it
        /// over the control. Beside the control, the label is a single right-aligned line with an
        /// ellipsis and LabelMargin of right padding before the field. The bold flag chooses the
        /// bold or the normal label font for colour, size and typeface.
        /// </summary>
        public void AddLabel(Context context, string label, Boolean bold, Boolean above)
        {
            LinearLayout.LayoutParams labelParams = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent,
                ViewGroup.LayoutParams.WrapContent);

            Label = new TextView(context);
            Label.Text = label;
            if (above)
                Label.SetSingleLine(false);
            else
            {
                Label.SetMaxLines(1);
                Label.SetLines(1);
                Label.SetSingleLine(true);
            }
            Label.Gravity = (above ? GravityFlags.Left : GravityFlags.Right) | GravityFlags.Bottom;
            if (!above)
            {
                Label.Ellipsize = TextUtils.TruncateAt.End;
                Label.SetPadding(0, 0, LabelMargin, 0);
            }
            Label.SetTextColor(bold ? Common.Setup.Instance.FieldLabelBoldFont.Color : Common.Setup.Instance.FieldLabelFont.Color);
            Common.Setup.Font font = bold ? Common.Setup.Instance.FieldLabelBoldFont : Common.Setup.Instance.FieldLabelFont;
            Label.SetTextSize(ComplexUnitType.Sp, font.Size);
            Label.SetTypeface(font, font);
            AddView(Label, labelParams);
        }

        public virtual void SetLabelWidth()
        {
        }

        public virtual void DropKeyboard()
        {
            TabPage Form = Page;
            if (Form != null)
                Form.DropKeyboard();
        }

        /// <summary>
        /// The label text comes from ControlData, which must still be set. When the text changes,
        /// or force is true, the label width is measured again from the text, and the page's top
        /// control realigns all labels. This needs Page to be reachable.
        /// </summary>
        public virtual void RefreshLabel(bool force = false)
        {
            if (Label != null)
            {
                string label = ControlData.GetLabel();
                if (!Label.Text.Equals(label) || force)
                {
                    Label.Text = label;
                    // The text width is rounded up and LabelMargin is added; for example, a text
                    // measuring 57.3 px gives 58 + 4 = 62.
                    DesiredLabelWidth = (int)Math.Ceiling(Label.Paint.MeasureText(label)) + LabelMargin;
                    Page.TopControl.SetLabelWidth();
                    Page.TopControl.RequestLayout();
                }
            }
        }

        /// <summary>
        /// Returns true when the enabled state has changed since the last Refresh, or the shown
        /// Hidden state no longer matches IsVisible. _RefreshRunning stops re-entry: a nested call
        /// with a level below the current depth skips the work. It still records the enabled state
        /// and still returns the flag.
        /// </summary>
        public virtual bool Refresh(int level = 0) {
            Boolean enabled = IsEnabled;
            Boolean visible = IsVisible;
            // For example, if _WasEnabled is true, the control is now disabled and its visibility
            // is unchanged, the flag is true and only the enabled branch runs.
            Boolean visibilityChanged = (_WasEnabled != enabled) || !(Hidden == (!visible));
            _WasEnabled = enabled;
            if (_RefreshRunning <= level)
            {
                _RefreshRunning++;
                try
                {
                    if (visibilityChanged)
                    {
                        SetEnabled(_WasEnabled);
                        Invalidate();
                        // A visibility change toggles the view and forces a label refresh, which
                        // realigns label widths for the page. A change in enabled state alone
                        // refreshes the page instead.
                        if (Hidden != !visible)
                        {
                            Hidden = !visible;
                            RefreshLabel(true);
                        }
                        else
                        {
                            Page?.Refresh();
                        }
                    }
                }
                finally
                {
                    _RefreshRunning--;
                }
            }
            return visibilityChanged;
        }
        protected int _RefreshRunning;

        public virtual void Reload()
        {
        }

        public virtual void SetEnabled(Boolean enabled)
        {
            if (Ctrl != null)
            {
                Ctrl.Enabled = enabled;
            }
        }

        public virtual void SetRequired(Boolean required)
        {
            if (Label != null)
            {
                // Required fields use the bold label font, the same one AddLabel uses for bold
                // labels.
                Label.SetTextColor(required ? Common.Setup.Instance.FieldLabelBoldFont.Color : Common.Setup.Instance.FieldLabelFont.Color);
                Common.Setup.Font font = required ? Common.Setup.Instance.FieldLabelBoldFont : Common.Setup.Instance.FieldLabelFont;
                Label.SetTextSize(ComplexUnitType.Sp, font.Size);
                Label.SetTypeface(font, font);
            }
        }
        protected bool _ScanTarget;
        /// <summary>
        /// Setting the property always calls ShowScanTarget(true), whatever value is assigned.
        /// </summary>
        public virtual bool ScanTarget {
            get { return _ScanTarget; }
            set { _ScanTarget = value;
                  ShowScanTarget(true);
                }
        }

        public virtual void ShowScanTarget(bool show_indicator)
        {
        }
        protected static ScannerPopup Scanner;

        /// <summary>
        /// Looks up an image in this order: the app's drawable resources, then the system
        /// drawables, both using the lowercased name; then a file. If all fail and the name ends in
        /// .png, it tries again without the extension. For example, "Logo.png" is next looked up as
        /// the resource "logo".
        /// </summary>
        public Drawable LoadImage(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string lowercase = name.ToLower();
            int id = Resources.GetIdentifier(lowercase, "drawable", Context.PackageName);
            if (id != 0)
                return Resources.GetDrawable(id);
            id = Android.Content.Res.Resources.System.GetIdentifier(lowercase, "drawable", "android");
            if( id != 0 )
                return Android.Content.Res.Resources.System.GetDrawable(id);
            Drawable result = LoadImageFile(name);
            // Strip .png to see if it will load
            if (result == null && name.EndsWith(".png", StringComparison.CurrentCultureIgnoreCase))
            {
                result = LoadImage(name.Substring(0, name.Length - 4));
            }
            return result;
        }

        /// <summary>
        /// Checks HomePath first, then ExternalStorageDirectory, and decodes the first file that
        /// exists. InScaled false keeps the bitmap at the file's pixel size instead of rescaling it
        /// for screen density. Returns null when the name is empty or no file exists.
        /// </summary>
        public static Drawable LoadImageFile(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            var paths = new string[] { Global.Constants.HomePath, Global.Constants.ExternalStorageDirectory };
            foreach (var path in paths)
            {
                string full_path = System.IO.Path.Combine(path, name);
                if (System.IO.File.Exists(full_path))
                {
                    using (var input = System.IO.File.OpenRead(full_path))
                    {
                        BitmapFactory.Options options = new BitmapFactory.Options()
                        {
                            InDensity = 160,
                            InScaled = false
                        };
                        return Drawable.CreateFromResourceStream(Android.App.Application.Context.Resources, null, input, name, options);
                    }
                }
            }
            return null;
        }

        public static GradientDrawable CreateGradient(Android.Graphics.Color gradient_color, float reduction, bool rounded, bool frame, bool start_middle)
        {
            float hue = (gradient_color.GetHue()) / 360;
            float sat = gradient_color.GetSaturation();
            float bri = gradient_color.GetBrightness();
            // Moves the brightness that fraction of the way toward 1 to get the lighter top
            // colour; for example, brightness 0.4 with reduction 0.5 gives 0.7.
            bri += (1 - bri) * reduction;
            Android.Graphics.Color top_color = ColorExtensions.FromHSL(hue, sat, bri);
            int[] colors = new int[]
                            {
                                top_color.ToArgb(),
                                gradient_color.ToArgb(),
                                gradient_color.ToArgb(),
                            };
            // With three stops the lighter shade fades into the base colour by the middle, and the
            // lower half is solid. With two stops the fade spans the full height.
            if (!start_middle)
                colors = new int[]
                            {
                                top_color.ToArgb(),
                                gradient_color.ToArgb(),
                            };
            GradientDrawable gradient = new GradientDrawable(
                    GradientDrawable.Orientation.TopBottom,
                    colors);
            if (rounded)
                gradient.SetCornerRadius(Radius);
            if (frame)
                gradient.SetStroke(2, gradient_color);
            return gradient;
        }

        public static GradientDrawable CreateGradient(Android.Graphics.Color gradient_color, bool rounded, bool frame, bool start_middle)
        {
            return CreateGradient(gradient_color, 0.5f, rounded, frame, start_middle);
        }

        public static GradientDrawable CreateGradient(Android.Graphics.Color gradient_color)
        {
            return CreateGradient(gradient_color, 0.5f, true, true, true);
        }

        public virtual bool IsStretchable { get; set; }
        /// <summary>
        /// An explicitly assigned page wins. Otherwise the page is inherited from the nearest
        /// ancestor in the _Parent chain, and null is returned when the chain ends without one.
        /// </summary>
        public TabPage Page
        {
            get 
            {
                TabPage page = _Page;
                if( page == null )
                {
                    if( _Parent == null)
                        return null;
                    return _Parent.Page;
                }
                return page;
            }
            set { _Page = value; }
        }
        private TabPage _Page;
        public bool NeedsLayout { get; private set; }
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            NeedsLayout = false;
        }
        public bool DontInterceptTouch { get; set; }
        public View DependantView { get; set; }
    }
}
