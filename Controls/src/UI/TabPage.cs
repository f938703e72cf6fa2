/*
 * Scrollable tab page that holds a vertical GroupBox as its single child, together with a name, an
 * optional display label and a list of listeners told when the tab is activated or deactivated.
 * Refresh requests are merged into one posted refresh of that group box. Touch interception lets
 * flagged controls take their own gestures, and ShowView scrolls a given view, usually the active
 * field, into sight with a margin. Cleanup disposes the group box and clears the active field, and
 * Dispose calls it.
 */
namespace UI
{
    using System;
    using System.Collections.Generic;

    using Android.Content;
    using Android.Graphics;
    using Android.OS;
    using Android.Views;
    using Android.Widget;
    using Common;
    using Controls;

    public abstract class TabPage : ScrollView
    {
        public DrabelioActivity _Activity { get; protected set; }
        public DrabelioFragment _Fragment { get; protected set; }
        public String _Name { get; protected set; }
        public String _Label { get; protected set; }
        /// <summary>
        /// Falls back to the name when the label is null or empty.
        /// </summary>
        public String LabelName
        {
            get
            {
                if (String.IsNullOrEmpty(_Label))
                    return _Name;
                return _Label;
            }
        }

        /// <summary>
        /// Edit button was pressed on this tab, so edit or finish edits depending on our current state
        /// </summary>
        public virtual void EditModeClickHandler() { }

        /// <summary>
        /// Default names to put on the edit button/
        /// </summary>
        public virtual (String Edit, String Done) EditModeLabels()
        {
            return (Lanlavo.Locale.Res.ButtonEdit, Lanlavo.Locale.Res.ButtonDone);
        }

        /// <summary>
        /// Extra pixels kept visible above and below a view that ShowView scrolls to; ShowView
        /// reduces it when there is less room.
        /// </summary>
        const int scroll_margin = 40;

        public int LastKnownEditModeState = 0;

        FieldBase _ActiveField = null;
        public virtual FieldBase ActiveField
        {
            get { return _ActiveField; }
            set { _ActiveField = value; }
        }

        public virtual bool VisibleTab { get { return true; } }

        public GroupBox TopControl { get; protected set; }
        protected float TopMargin = 0.0f;
        protected bool DelayLayout = true;

        /// <summary>
        /// Cached state from the last OnSaveInstanceState, which OnRestoreInstanceState uses in
        /// place of the state it is passed.
        /// </summary>
        IParcelable savedInstanceState = null;

        /// <summary>
        /// Set when a refresh has been posted and not yet run, so repeated Refresh calls make only
        /// one post.
        /// </summary>
        private bool PendingRefresh = false;

        public override string ToString()
        {
            return base.ToString() + ": " + _Name + " -> " + _Label;
        }

        List<ITabNotify> Notifiers = new List<ITabNotify>();

        /// <summary>
        /// With default_top false, TopControl stays null, so AddControl fails and refresh and
        /// layout hooks skip their work until a subclass sets it.
        /// </summary>
        public TabPage(DrabelioActivity activity, DrabelioFragment fragment, String name, String label, bool default_top) : base(activity)
        {
            _Activity = activity;
            _Fragment = fragment;
            _Name = name;
            _Label = label;
            SetBackgroundColor(Color.Transparent);
            if (default_top)
            {
                TopControl = GroupBox.Col(_Activity);
                var layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                FillViewport = true;
                AddView(TopControl, layoutParams);
                TopControl.Page = this;
                // Letting the group box take focus ahead of its children gives DropKeyboard
                // somewhere to move focus away from an edit field.
                TopControl.FocusableInTouchMode = true;
                TopControl.DescendantFocusability = DescendantFocusability.BeforeDescendants;
            }
        }

        public TabPage(DrabelioActivity activity, String name, String label, bool default_top) : this(activity, null, name, label, default_top) { }
        public TabPage(DrabelioActivity activity, String name, String label) : this(activity, null, name, label, true) { }
        /// <summary>
        /// The activity is taken from the fragment, so the fragment must already be attached.
        /// </summary>
        public TabPage(DrabelioFragment fragment, String name, String label, bool default_top) : this(fragment.Activity, fragment, name, label, default_top) { }
        public TabPage(DrabelioFragment fragment, String name, String label) : this(fragment.Activity, fragment, name, label, true) { }

        protected override void Dispose(bool disposing)
        {
            // Cleanup runs only on an explicit dispose, not during finalisation.
            if (disposing)
                Cleanup();
            base.Dispose(disposing);
        }

        protected override IParcelable OnSaveInstanceState()
        {
            try
            {
                // Any failure is logged and an empty Bundle is returned instead, so saving never
                // throws out of this method.
                savedInstanceState = base.OnSaveInstanceState();
                return savedInstanceState;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
            }
            return new Bundle();
        }

        protected override void OnRestoreInstanceState(IParcelable state)
        {
            try
            {
                // The state argument is ignored; the cached state, or an empty Bundle, is
                // restored, and on failure a freshly saved state is restored.
                var state2 = (savedInstanceState ?? new Bundle());
                base.OnRestoreInstanceState(state2);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.GetMessage());
                base.OnRestoreInstanceState(this.OnSaveInstanceState());
            }
        }

        public virtual void Cleanup()
        {
            if (TopControl != null)
                TopControl.Dispose();
            TopControl = null;
            _ActiveField = null;
        }

        public virtual void Activate()
        {
            foreach (var notify in Notifiers)
                notify.Activate();
        }

        public virtual void Deactivate()
        {
            foreach (var notify in Notifiers)
                notify.Deactivate();
        }

        public void AddNotify(ITabNotify notify)
        {
            Notifiers.Add(notify);
        }

        public void RemoveNotify(ITabNotify notify)
        {
            Notifiers.Remove(notify);
        }

        /// <summary>
        /// The refresh runs later on TopControl's message queue, not during this call.
        /// </summary>
        public virtual void Refresh()
        {
            if (TopControl != null && !PendingRefresh)
            {
                PendingRefresh = true;
                TopControl.Post(BackgroundRefresh);
            }
        }

        /// <summary>
        /// Does nothing unless a refresh is pending. Errors from the refresh action are swallowed
        /// and the flag is cleared in every case, so a failed refresh does not block later ones.
        /// </summary>
        public virtual void BackgroundRefresh()
        {
            if (PendingRefresh)
            {
                try
                {
                    BackgroundRefreshAction();
                }
                catch (Exception)
                {
                }
                PendingRefresh = false;
            }
        }

        public virtual void BackgroundRefreshAction()
        {
            if (TopControl != null)
            {
                TopControl.Refresh(0);
                TopControl.RequestLayout();
            }
        }

        /// <summary>
        /// Screen coordinates are turned into content coordinates by subtracting this page's screen
        /// position and adding the scroll offset; for example, a page at screen y 100, scrolled by
        /// 300, touched at raw y 150 gives y 350. A control flagged DontInterceptTouch keeps the
        /// gesture, unless the touch lands on its label, in which case the page may still scroll.
        /// </summary>
        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            int[] l = new int[2];
            this.GetLocationOnScreen(l);
            Point offs = new Point((int)ev.RawX - l[0] + ScrollX, (int)ev.RawY - l[1] + ScrollY);
            View hit = FindControl(TopControl, offs);
            if (hit is ControlBase && (hit as ControlBase).DontInterceptTouch)
            {
                var ctrl = (hit as ControlBase);
                if (ctrl.Label != null)
                {
                    ctrl.Label.GetLocationOnScreen(l);
                    Rect lr = new Rect(l[0], l[1], l[0] + ctrl.Label.Width, l[1] + ctrl.Label.Height);
                    if (!lr.Contains((int)ev.RawX, (int)ev.RawY))
                        return false;
                }
                else
                    return false;
            }
            return base.OnInterceptTouchEvent(ev);
        }

        /** Return the control at the given location, looking inside group boxes */
        public View FindControl(ViewGroup parent, Point loc)
        {
            // A point outside the parent returns null at once, with no children checked.
            if (loc.X < 0 || loc.Y < 0 || loc.X > parent.Width || loc.Y > parent.Height)
                return null;
            View res = null;
            int cnt = parent.ChildCount;
            // Children are tested in order and the first one that contains the point wins; the
            // point is shifted into each child's own coordinates using GetX and GetY.
            for (int i = 0; i < cnt && res == null; i++)
            {
                var v = parent.GetChildAt(i);
                var l = new Point(loc.X - (int)v.GetX(), loc.Y - (int)v.GetY());
                if (l.X >= 0 && l.Y >= 0 && l.X < v.Width && l.Y < v.Height)
                {
                    // A GroupBox is searched further, while any other ControlBase is returned
                    // whole, so fields are never split into their inner views.
                    if (v is ControlBase && !(v is GroupBox))
                        res = v;
                    else if (v is ViewGroup)
                        res = FindControl(v as ViewGroup, l);
                    else
                        res = v;
                }
            }

            return res;
        }

        public void AddControl(ControlBase ctrl)
        {
            // Requires TopControl, so it fails on a page built with default_top false.
            TopControl.AddControl(ctrl);
        }

        public virtual void ShowActiveField()
        {
            if (ActiveField != null)
                ShowView(ActiveField);
        }

        public virtual void ShowView(View view)
        {
            // Make sure we are running on the UI thread
            if (DrabelioApplication.InvokeRequired)
            {
                // Posts itself and returns, so the scroll happens on a later pass of the UI
                // thread.
                this.Post(() => ShowView(view));
                return;
            }

            var rect = view.GetBounds();
            rect = view.ConvertToView(rect, this);
            // Adding the scroll offset turns on-screen coordinates into the scroll content
            // coordinates that ComputeScrollDeltaToGetChildRectOnScreen expects.
            rect.Offset(ScrollX, ScrollY);
            // The margin is capped at half the free height; for example, page height 800 and view
            // height 100 give min(40, 350) = 40. A view taller than the page makes it negative,
            // which shrinks the rect.
            var margin = Math.Min(scroll_margin, (Height - rect.Height()) / 2);
            rect.Top -= margin;
            rect.Bottom += margin;
            int delta = ComputeScrollDeltaToGetChildRectOnScreen(rect);
            ScrollBy(0, delta);
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            base.OnLayout(changed, left, top, right, bottom);
            // Runs only when the size or position has changed, so ordinary relayouts do not
            // scroll.
            if (changed && TopControl != null)
            {
                TopControl.SetLabelWidth();
                TopControl.Post(() =>
                {
                    // Checked again inside the post because Cleanup may clear TopControl before it
                    // runs.
                    if (TopControl != null)
                        TopControl.RequestLayout();
                });
                ShowActiveField();
            }
        }

        /// <summary>
        /// Focus is moved to TopControl first so the field loses it, then the soft keyboard is
        /// hidden using the field's window token; when the input method service is missing, only
        /// the focused child of the field is cleared.
        /// </summary>
        public virtual void DropKeyboard()
        {
            if (ActiveField != null)
            {
                var field = ActiveField;
                if (TopControl != null)
                    TopControl.RequestFocus();
                var imm = this.Context.GetSystemService(Context.InputMethodService);
                if (imm != null && imm is Android.Views.InputMethods.InputMethodManager)
                    (imm as Android.Views.InputMethods.InputMethodManager).HideSoftInputFromWindow(field.WindowToken, 0);
                else
                {
                    var foc = (ActiveField as ViewGroup).FocusedChild;
                    if (foc != null)
                        foc.ClearFocus();
                }
            }
        }
    }
}
