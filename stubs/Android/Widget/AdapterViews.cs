// Stand-in for Mono.Android's Android.Widget adapter views: AdapterView, AbsListView, ListView, AbsSpinner,
// Spinner and AutoCompleteTextView. A list builds its rows through the adapter's GetView when it is shown
// (ShownRows), and ClickRow presses a row as a tap does; a spinner or drop-down opens its items in a popup.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Database;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    /// <summary>
    /// Gives list and spinner widgets that take their rows and the shown item from an adapter, and
    /// rebuild them after the adapter reports a change through the shared Observer. A list builds
    /// its rows lazily. A new adapter or a data change only marks them dirty, and ShownRows,
    /// measuring or ClickRow builds them through LayoutChildren, reusing old rows of the same view
    /// type. Spinner and AutoCompleteTextView show their items in a PopupWindow holding a ListView,
    /// whose ItemClick sets the selection or the text and closes the popup.
    /// </summary>
    public enum ChoiceMode { None = 0, Single = 1, Multiple = 2 }

    public enum SpinnerMode { Dialog = 0, Dropdown = 1 }

    public abstract partial class AdapterView : ViewGroup
    {
        public const int InvalidPosition = -1;

        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public partial class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position) { Position = position; }
            public int Position { get; }
        }

        // The handlers ask the spinner for its selection.
        public partial class ItemSelectedEventArgs : EventArgs { }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        // An item was pressed: raises ItemClick; false if nothing listens.
        internal bool PerformItemClick(int position)
        {
            if (ItemClick == null) return false;
            ItemClick(this, new ItemClickEventArgs(position));
            return true;
        }

        internal void RaiseItemSelected()
        {
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs());
        }

        // The adapter's data changed: the rows are built anew when next shown.
        internal sealed class Observer : DataSetObserver
        {
            private readonly AdapterView _Owner;
            internal Observer(AdapterView owner) { _Owner = owner; }
            public override void OnChanged() { _Owner.OnDataChanged(); }
        }

        internal virtual void OnDataChanged() { RequestLayout(); }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom) { }
    }

    public abstract partial class AdapterView<T> : AdapterView where T : class, IAdapter
    {
        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public abstract T Adapter { get; set; }
    }

    public abstract partial class AbsListView : AdapterView<IListAdapter>
    {
        private IListAdapter _Adapter;
        private Observer _Observer;
        private bool _RowsDirty = true;
        private readonly Dictionary<int, bool> _Checked = new Dictionary<int, bool>();

        protected AbsListView(Context context) : base(context) { }
        protected AbsListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public override IListAdapter Adapter
        {
            get { return _Adapter; }
            set
            {
                if (_Adapter != null && _Observer != null) _Adapter.UnregisterDataSetObserver(_Observer);
                _Adapter = value;
                _Checked.Clear();
                if (_Adapter != null) _Adapter.RegisterDataSetObserver(_Observer ??= new Observer(this));
                OnDataChanged();
            }
        }

        internal override void OnDataChanged()
        {
            _RowsDirty = true;
            base.OnDataChanged();
        }

        public ChoiceMode ChoiceMode { get; set; }

        public void SetItemChecked(int position, bool value)
        {
            if (ChoiceMode == ChoiceMode.None) return;
            if (ChoiceMode == ChoiceMode.Single && value) _Checked.Clear();
            _Checked[position] = value;
            // A checked row shows activated, as the list marks rows that aren't checkable themselves.
            if (!_RowsDirty)
                for (int i = 0; i < ChildCount; i++) GetChildAt(i).Activated = IsItemChecked(i);
        }

        internal bool IsItemChecked(int position) { return _Checked.TryGetValue(position, out var v) && v; }

        /// <summary>
        /// This stub leaves the body empty, so the list never scrolls; Android's list animates a
        /// scroll that brings the position into view.
        /// </summary>
        public void SmoothScrollToPosition(int position) { }

        // The drawable resource that marks the pressed row (nothing is drawn).
        private int _SelectorResource;
        public void SetSelector(int resID) { _SelectorResource = resID; }

        // Builds one row view per item through the adapter, handing back the old row of the same
        // view type for reuse, and makes them the list's children.
        protected virtual void LayoutChildren()
        {
            var old = new Dictionary<int, Queue<View>>();
            for (int i = 0; i < ChildCount; i++)
            {
                var v = GetChildAt(i);
                int type = RowTypes.TryGetValue(v, out var t) ? t : 0;
                if (!old.TryGetValue(type, out var q)) old[type] = q = new Queue<View>();
                q.Enqueue(v);
            }
            RemoveAllViews();
            RowTypes.Clear();
            _RowsDirty = false;
            if (_Adapter == null) return;
            int count = _Adapter.Count;
            // One row is built for every item in the adapter, unlike Android's list, which asks
            // the adapter only for the rows that fit on screen.
            for (int i = 0; i < count; i++)
            {
                int type = _Adapter.GetItemViewType(i);
                View convert = old.TryGetValue(type, out var q) && q.Count > 0 ? q.Dequeue() : null;
                var row = _Adapter.GetView(i, convert, this);
                if (row == null) continue;
                (row.Parent as ViewGroup)?.RemoveView(row);
                RowTypes[row] = type;
                row.Activated = ChoiceMode != ChoiceMode.None && IsItemChecked(i);
                AddView(row, -1, row.LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
            }
        }

        private readonly Dictionary<View, int> RowTypes = new Dictionary<View, int>();

        // The row views as the list shows them now (built on demand), in item order.
        public IList<View> ShownRows()
        {
            if (_RowsDirty) LayoutChildren();
            var rows = new List<View>();
            for (int i = 0; i < ChildCount; i++) rows.Add(GetChildAt(i));
            return rows;
        }

        // Taps the row at `position`: a row that handles clicks itself gets the click, else the list
        // raises ItemClick (and checks the row in a choice mode). False if the row is disabled or absent.
        public bool ClickRow(int position)
        {
            var rows = ShownRows();
            if (position < 0 || position >= rows.Count || _Adapter == null || !_Adapter.IsEnabled(position)) return false;
            var row = rows[position];
            if (row.HasOnClickListeners) return row.PerformClick();
            if (ChoiceMode == ChoiceMode.Multiple) SetItemChecked(position, !IsItemChecked(position));
            else if (ChoiceMode == ChoiceMode.Single) SetItemChecked(position, true);
            return PerformItemClick(position);
        }

        // Measures the rows one under the other (unbounded height, as a list's content).
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            var rows = ShownRows();
            int w = 0, h = 0;
            int rowWidthSpec = GetChildMeasureSpec(widthMeasureSpec, PaddingLeft + PaddingRight, ViewGroup.LayoutParams.MatchParent);
            foreach (var r in rows)
            {
                if (r.Visibility == ViewStates.Gone) continue;
                r.Measure(rowWidthSpec, MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
                w = Math.Max(w, r.MeasuredWidth);
                // Every row, the last included, adds DividerSpace, while Android's list puts a
                // divider only between rows. For example, 3 rows 40 high with DividerHeight 2
                // measure 126 here and 124 on Android.
                h += r.MeasuredHeight + DividerSpace;
            }
            SetMeasuredContent(w, h, widthMeasureSpec, heightMeasureSpec);
        }

        internal virtual int DividerSpace => 0;

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            int y = PaddingTop;
            foreach (var r in ShownRows())
            {
                if (r.Visibility == ViewStates.Gone) continue;
                r.Layout(PaddingLeft, y, PaddingLeft + r.MeasuredWidth, y + r.MeasuredHeight);
                y += r.MeasuredHeight + DividerSpace;
            }
        }
    }

    public partial class ListView : AbsListView
    {
        public ListView(Context context) : base(context) { }
        protected ListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Drawable Divider { get; set; }
        public int DividerHeight { get; set; }
        internal override int DividerSpace => DividerHeight;
    }

    public abstract partial class AbsSpinner : AdapterView<ISpinnerAdapter>
    {
        private ISpinnerAdapter _Adapter;
        private Observer _Observer;
        private int _Selected = InvalidPosition;
        private int _Reported = InvalidPosition;

        protected AbsSpinner(Context context) : base(context) { }
        protected AbsSpinner(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public override ISpinnerAdapter Adapter
        {
            get { return _Adapter; }
            set
            {
                if (_Adapter != null && _Observer != null) _Adapter.UnregisterDataSetObserver(_Observer);
                _Adapter = value;
                if (_Adapter != null) _Adapter.RegisterDataSetObserver(_Observer ??= new Observer(this));
                _Reported = InvalidPosition;
                _Selected = _Adapter != null && _Adapter.Count > 0 ? 0 : InvalidPosition;
                OnDataChanged();
                SelectionChanged();
            }
        }

        internal override void OnDataChanged()
        {
            int count = _Adapter?.Count ?? 0;
            if (_Selected >= count) _Selected = count - 1;
            if (_Selected < 0 && count > 0) _Selected = 0;
            ShowSelected();
            base.OnDataChanged();
            SelectionChanged();
        }

        public int SelectedItemPosition => _Selected;

        public void SetSelection(int position)
        {
            int count = _Adapter?.Count ?? 0;
            if (position < 0 || position >= count) return;
            _Selected = position;
            ShowSelected();
            SelectionChanged();
        }

        // The closed spinner shows the selected item's view as its one child.
        private void ShowSelected()
        {
            var old = GetChildAt(0);
            RemoveAllViews();
            if (_Adapter == null || _Selected < 0 || _Selected >= _Adapter.Count) return;
            var v = _Adapter.GetView(_Selected, old, this);
            if (v == null) return;
            (v.Parent as ViewGroup)?.RemoveView(v);
            AddView(v, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
        }

        // As on Android, ItemSelected comes through the UI queue once the shown selection differs from
        // the one last reported (also for the first item after an adapter is set).
        private void SelectionChanged()
        {
            Post(() =>
            {
                if (_Selected == _Reported || _Selected < 0) return;
                _Reported = _Selected;
                RaiseItemSelected();
            });
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int w = 0, h = 0;
            var c = GetChildAt(0);
            if (c != null)
            {
                MeasureChild(c, widthMeasureSpec, heightMeasureSpec);
                w = c.MeasuredWidth;
                h = c.MeasuredHeight;
            }
            SetMeasuredContent(w, h, widthMeasureSpec, heightMeasureSpec);
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            var c = GetChildAt(0);
            c?.Layout(PaddingLeft, PaddingTop, PaddingLeft + c.MeasuredWidth, PaddingTop + c.MeasuredHeight);
        }
    }

    public partial class Spinner : AbsSpinner
    {
        public Spinner(Context context) : base(context) { Focusable = true; Clickable = true; }
        public Spinner(Context context, SpinnerMode mode) : this(context) { Mode = mode; }
        protected Spinner(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        internal SpinnerMode Mode { get; } = SpinnerMode.Dropdown;

        // Pressing the spinner opens its items (their drop-down views) in a popup; a row picks the item.
        public override bool PerformClick()
        {
            bool handled = base.PerformClick();
            if (Adapter == null || Adapter.Count == 0) return handled;
            var adapter = Adapter;
            var list = new ListView(Context);
            list.Adapter = new DropDownAdapter(adapter);
            var popup = new PopupWindow(list, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, true);
            list.ItemClick += (s, e) =>
            {
                SetSelection(e.Position);
                popup.Dismiss();
            };
            popup.ShowAsDropDown(this);
            return true;
        }

        // A tap ends in a press, which opens the items.
        public override bool OnTouchEvent(MotionEvent e)
        {
            if (!Enabled) return true;
            if (e.Action == MotionEventActions.Up) PerformClick();
            return true;
        }

        // Shows the spinner adapter's drop-down views as list rows.
        private sealed class DropDownAdapter : BaseAdapter
        {
            private readonly ISpinnerAdapter _Inner;
            internal DropDownAdapter(ISpinnerAdapter inner) { _Inner = inner; }
            public override int Count => _Inner.Count;
            public override Java.Lang.Object GetItem(int position) { return _Inner.GetItem(position); }
            public override long GetItemId(int position) { return _Inner.GetItemId(position); }
            public override View GetView(int position, View convertView, ViewGroup parent) { return _Inner.GetDropDownView(position, convertView, parent); }
            public override void RegisterDataSetObserver(DataSetObserver observer) { _Inner.RegisterDataSetObserver(observer); }
            public override void UnregisterDataSetObserver(DataSetObserver observer) { _Inner.UnregisterDataSetObserver(observer); }
        }
    }

    // An edit field that offers its adapter's items in a drop-down list; picking one puts its text in the field.
    public partial class AutoCompleteTextView : EditText
    {
        private PopupWindow _DropDown;

        public AutoCompleteTextView(Context context) : base(context) { }
        protected AutoCompleteTextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int Threshold { get; set; } = 2;

        public IListAdapter Adapter { get; set; }

        public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;

        public virtual bool EnoughToFilter() { return Text.Length >= Threshold; }

        // Filters the items for the text; the items shown are the adapter's.
        protected virtual void PerformFiltering(Java.Lang.ICharSequence text, int keyCode) { }

        internal bool IsPopupShowing => _DropDown != null && _DropDown.IsShowing;

        public void ShowDropDown()
        {
            if (Adapter == null || Adapter.Count == 0 || IsPopupShowing) return;
            var list = new ListView(Context);
            list.Adapter = Adapter;
            _DropDown = new PopupWindow(list, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, false);
            list.ItemClick += (s, e) =>
            {
                Text = Adapter.GetItem(e.Position)?.ToString() ?? "";
                DismissDropDown();
                ItemClick?.Invoke(this, e);
            };
            _DropDown.ShowAsDropDown(this);
        }

        internal void DismissDropDown()
        {
            _DropDown?.Dismiss();
            _DropDown = null;
        }

        protected override void OnTextChanged(IEnumerable<char> text, int start, int lengthBefore, int lengthAfter)
        {
            base.OnTextChanged(text, start, lengthBefore, lengthAfter);
            if (IsFocused && EnoughToFilter())
            {
                // Nothing is filtered here, and the text passed is null. Android's
                // performFiltering hands the text to the adapter's filter, while this stub's
                // PerformFiltering has an empty body.
                PerformFiltering(null, 0);
                ShowDropDown();
            }
        }
    }
}
