// Stand-in for Mono.Android's Android.Widget.TextView, EditText and Button: the text, hint, font and line
// settings are kept; setting the text raises the text-change events; measuring uses the font's real metrics.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    public partial class TextView
    {
        public TextView(Context context) : base(context) { }
        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        // The paint the text would be drawn with: size and face, used to measure.
        private TextPaint _Paint;
        public TextPaint Paint
        {
            get
            {
                if (_Paint == null)
                {
                    _Paint = new TextPaint(PaintFlags.AntiAlias);
                    _Paint.TextSize = 14f * Display.Metrics.ScaledDensity;
                }
                return _Paint;
            }
        }

        // ---- text ----
        private string _Text = "";
        private IInputFilter[] _Filters = new IInputFilter[0];

        public string Text
        {
            get { return _Text; }
            set { Replace(0, _Text.Length, value ?? ""); }
        }

        // Puts `text` in place of _Text[start..end) through the input filters and raises the change events.
        internal void Replace(int start, int end, string text)
        {
            foreach (var f in _Filters)
                text = f.Filter(text, _Text, start, end) ?? text;
            string old = _Text;
            _Text = old.Substring(0, start) + text + old.Substring(end);
            SelectionStart = SelectionEnd = start + text.Length;
            OnTextChanged(_Text, start, end - start, text.Length);
            TextChanged?.Invoke(this, new TextChangedEventArgs(_Text, start, end - start, text.Length));
            AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs());
            RequestLayout();
        }

        protected virtual void OnTextChanged(IEnumerable<char> text, int start, int lengthBefore, int lengthAfter) { }

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

        public void SetFilters(IInputFilter[] filters) { _Filters = filters ?? new IInputFilter[0]; }

        public string Hint { get; set; }

        internal int SelectionStart { get; set; }
        internal int SelectionEnd { get; set; }

        // ---- font and colour ----
        public Color CurrentTextColor { get; private set; } = Color.Black;
        public void SetTextColor(Color color) { CurrentTextColor = color; Invalidate(); }

        public void SetTextSize(ComplexUnitType unit, float size)
        {
            var m = Display.Metrics;
            switch (unit)
            {
                case ComplexUnitType.Dip: size *= m.Density; break;
                case ComplexUnitType.Sp: size *= m.ScaledDensity; break;
                case ComplexUnitType.Pt: size *= m.Xdpi / 72f; break;
                case ComplexUnitType.In: size *= m.Xdpi; break;
                case ComplexUnitType.Mm: size *= m.Xdpi / 25.4f; break;
            }
            Paint.TextSize = size;
            RequestLayout();
        }

        public void SetTypeface(Typeface tf)
        {
            Paint.SetTypeface(tf);
            RequestLayout();
        }

        public void SetTypeface(Typeface tf, TypefaceStyle style)
        {
            // Unlike Android, which creates the styled face from tf's own family, this stub builds
            // any non-normal style from the default family, so tf's family is dropped.
            if (style != TypefaceStyle.Normal || tf == null)
                tf = Typeface.Create((string)null, style);
            SetTypeface(tf);
        }

        // The height of one line of text in pixels, from the font's metrics.
        public int LineHeight
        {
            get
            {
                var fm = Paint.GetFontMetricsInt();
                return fm.Descent - fm.Ascent;
            }
        }

        // ---- lines and layout of the text ----
        private int _MinLines = 1, _MaxLines = int.MaxValue;
        private bool _SingleLine;

        public void SetLines(int lines) { _MinLines = _MaxLines = lines; RequestLayout(); }
        public void SetMinLines(int minLines) { _MinLines = minLines; RequestLayout(); }
        public void SetMaxLines(int maxLines) { _MaxLines = maxLines; RequestLayout(); }
        public void SetSingleLine() { SetSingleLine(true); }
        public void SetSingleLine(bool singleLine)
        {
            _SingleLine = singleLine;
            if (singleLine) _MinLines = _MaxLines = 1;
            else _MaxLines = int.MaxValue;
            RequestLayout();
        }
        /// <summary>
        /// Both are ignored here, while Android lets horizontally scrolling text grow wider than
        /// the view and adds or removes the font's extra top and bottom padding; OnMeasure never
        /// accounts for either.
        /// </summary>
        public void SetHorizontallyScrolling(bool whether) { }
        public void SetIncludeFontPadding(bool includepad) { }

        public TextUtils.TruncateAt Ellipsize { get; set; }

        // A width of exactly this many pixels (-1: as the text needs).
        private int _Width = -1;
        public void SetWidth(int pixels) { _Width = pixels; RequestLayout(); }

        // The first line's baseline: below the top padding by the font's ascent.
        public override int Baseline => PaddingTop - Paint.GetFontMetricsInt().Ascent;

        public GravityFlags Gravity { get; set; } = GravityFlags.Top | GravityFlags.Left;

        public InputTypes InputType { get; set; }

        public ImeAction ImeOptions { get; set; }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            var lines = _Text.Split('\n');
            float widest = Android.Text.Layout.GetDesiredWidth(_Text, Paint);
            if (_Text.Length == 0 && !string.IsNullOrEmpty(Hint)) widest = Paint.MeasureText(Hint);
            int width = _Width >= 0 ? _Width : (int)Math.Ceiling(widest) + PaddingLeft + PaddingRight;
            width = LayoutHelper.Resolve(width, widthMeasureSpec);

            // Lines wrap at the width, unless the text stays on one line.
            int count = 0;
            int room = Math.Max(1, width - PaddingLeft - PaddingRight);
            foreach (var l in lines)
                count += _SingleLine ? 1 : Math.Max(1, (int)Math.Ceiling(Paint.MeasureText(l) / room));
            count = Math.Max(_MinLines, Math.Min(_MaxLines, count));
            int height = count * LineHeight + PaddingTop + PaddingBottom;
            height = Math.Max(height, SuggestedMinimumHeight);
            SetMeasuredDimension(width, LayoutHelper.Resolve(height, heightMeasureSpec));
        }

        // ---- the editor action (the keyboard's Done/Go key) ----
        public partial interface IOnEditorActionListener
        {
            bool OnEditorAction(TextView v, ImeAction actionId, KeyEvent e);
        }

        public partial class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) { Handled = handled; ActionId = actionId; Event = e; }
            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
        }

        private IOnEditorActionListener _OnEditorActionListener;
        public void SetOnEditorActionListener(IOnEditorActionListener l) { _OnEditorActionListener = l; }
        public event EventHandler<EditorActionEventArgs> EditorAction;

        // The keyboard's action key was pressed (the host runner calls this after typing).
        public virtual void OnEditorAction(ImeAction actionCode)
        {
            if (_OnEditorActionListener != null && _OnEditorActionListener.OnEditorAction(this, actionCode, null)) return;
            if (EditorAction != null)
            {
                var args = new EditorActionEventArgs(true, actionCode, null);
                EditorAction(this, args);
                if (args.Handled) return;
            }
            // Only Done does anything here, by clearing focus; Android's TextView also moves focus
            // for Next and Previous, which this stub ignores.
            if (actionCode == ImeAction.Done) ClearFocus();
        }
    }

    public partial class EditText
    {
        public EditText(Context context) : base(context) { Focusable = true; FocusableInTouchMode = true; Clickable = true; }
        protected EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>
        /// Any index is kept as it is, while Android's EditText throws for an index outside the
        /// text.
        /// </summary>
        public void SetSelection(int index) { SelectionStart = SelectionEnd = index; }
    }

    public partial class Button
    {
        public Button(Context context) : base(context) { Focusable = true; Clickable = true; Gravity = GravityFlags.Center; }
        protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}
