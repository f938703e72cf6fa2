// Stand-in for Mono.Android's Android.Widget PopupWindow, PopupMenu and Toast. Nothing is drawn: an open popup
// stays in PopupWindow.Open and a shown toast's text in Toast.Shown, so the host runner can show, press and
// dismiss them.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;

namespace Android.Widget
{
    public partial class PopupWindow : Java.Lang.Object
    {
        // The popups showing now, oldest first.
        public static readonly List<PopupWindow> Open = new List<PopupWindow>();

        private View _ContentView;
        private Window _Window;
        private View.IOnTouchListener _TouchInterceptor;

        public PopupWindow(int width, int height) { Width = width; Height = height; }
        public PopupWindow(View contentView, int width, int height, bool focusable)
        {
            ContentView = contentView;
            Width = width;
            Height = height;
            Focusable = focusable;
        }
        protected PopupWindow(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public View ContentView
        {
            get { return _ContentView; }
            set
            {
                if (IsShowing) return;
                _ContentView = value;
            }
        }

        public int Width { get; set; }
        public int Height { get; set; }
        public bool Focusable { get; set; }
        public bool Touchable { get; set; } = true;
        public int AnimationStyle { get; set; } = -1;
        public Drawable Background { get; private set; }
        public void SetBackgroundDrawable(Drawable background) { Background = background; }
        public void SetTouchInterceptor(View.IOnTouchListener l) { _TouchInterceptor = l; }

        public bool IsShowing { get; private set; }

        // Where the popup sits on the screen.
        public int X { get; private set; }
        public int Y { get; private set; }

        // Below the anchor (at its left edge), moved by the offsets.
        public void ShowAsDropDown(View anchor) { ShowAsDropDown(anchor, 0, 0); }

        public void ShowAsDropDown(View anchor, int xoff, int yoff)
        {
            var at = anchor.LocationOnScreen();
            Show(at[0] + xoff, at[1] + anchor.Height + yoff);
        }

        // At (x, y) of the screen for the gravity's corner.
        public void ShowAtLocation(View parent, GravityFlags gravity, int x, int y)
        {
            Show(x, y);
        }

        private void Show(int x, int y)
        {
            if (IsShowing || _ContentView == null) return;
            X = x;
            Y = y;
            _Window = new Window(_ContentView.Context);
            _Window.SetContentView(_ContentView);
            IsShowing = true;
            Open.Add(this);
            LayOut();
        }

        public void Update(int width, int height)
        {
            Width = width;
            Height = height;
            if (IsShowing) LayOut();
        }

        public void Update(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Update(width, height);
        }

        // Sizes the content: a number of pixels exactly, MatchParent the screen, WrapContent what it needs.
        private void LayOut()
        {
            var decor = _Window.DecorView;
            var m = Display.Metrics;
            decor.Measure(Spec(Width, m.WidthPixels), Spec(Height, m.HeightPixels));
            decor.Layout(X, Y, X + decor.MeasuredWidth, Y + decor.MeasuredHeight);
        }

        private static int Spec(int size, int screen)
        {
            if (size >= 0) return View.MeasureSpec.MakeMeasureSpec(size, MeasureSpecMode.Exactly);
            if (size == ViewGroup.LayoutParams.MatchParent) return View.MeasureSpec.MakeMeasureSpec(screen, MeasureSpecMode.Exactly);
            return View.MeasureSpec.MakeMeasureSpec(screen, MeasureSpecMode.AtMost);
        }

        // A touch on the popup (coordinates of its content): the interceptor sees it first; a finger
        // put down outside the popup dismisses it.
        public bool DispatchTouchEvent(MotionEvent e)
        {
            if (!IsShowing || !Touchable) return false;
            if (_TouchInterceptor != null && _TouchInterceptor.OnTouch(_ContentView, e)) return true;
            var decor = _Window.DecorView;
            if (e.Action == MotionEventActions.Down && (e.GetX() < 0 || e.GetY() < 0 || e.GetX() >= decor.Width || e.GetY() >= decor.Height))
            {
                Dismiss();
                return true;
            }
            return _ContentView.DispatchTouchEvent(e);
        }

        public virtual void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            Open.Remove(this);
            _Window.SetContentView(null);
            _Window = null;
        }
    }

    public partial class PopupMenu : Java.Lang.Object
    {
        private readonly Context _Context;
        private readonly View _Anchor;
        private readonly MenuBuilder _Menu = new MenuBuilder();
        // The list popup that shows the items (the name is the one Android gives it).
        private readonly MenuPopupHelper mPopup = new MenuPopupHelper();
        private PopupWindow _Shown;

        public PopupMenu(Context context, View anchor)
        {
            _Context = context;
            _Anchor = anchor;
        }

        public IMenu Menu => _Menu;

        public partial class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(bool handled, IMenuItem item) { Handled = handled; Item = item; }
            public bool Handled { get; set; }
            public IMenuItem Item { get; }
        }

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        // Shows the items as a column of rows under the anchor; pressing a row raises MenuItemClick.
        public void Show()
        {
            var column = new LinearLayout(_Context);
            column.Orientation = Orientation.Vertical;
            foreach (var item in _Menu.Items)
            {
                var row = new MenuRow(_Context, item, mPopup.ForceShowIcon);
                var it = item;
                row.Click += (s, e) =>
                {
                    Dismiss();
                    MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(true, it));
                };
                column.AddView(row, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            }
            _Shown = new PopupWindow(column, ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent, true);
            _Shown.ShowAsDropDown(_Anchor);
        }

        public void Dismiss()
        {
            _Shown?.Dismiss();
            _Shown = null;
        }

        private sealed class MenuPopupHelper : Java.Lang.Object
        {
            internal bool ForceShowIcon;
            public void SetForceShowIcon(bool forceShowIcon) { ForceShowIcon = forceShowIcon; }
        }

        // One item of the shown menu: its title, and its icon when icons are shown.
        private sealed class MenuRow : TextView
        {
            internal MenuRow(Context context, MenuItemImpl item, bool showIcon) : base(context)
            {
                Text = item.Title;
                Clickable = true;
                Focusable = true;
                if (showIcon) IconRes = item.IconRes;
            }
            internal int IconRes { get; }
        }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public partial class Toast : Java.Lang.Object
    {
        // The texts of the toasts shown, oldest first (the host runner reads and clears it).
        public static readonly List<string> Shown = new List<string>();

        private readonly string _Text;

        private Toast(string text) { _Text = text; }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text);
        }

        public void Show()
        {
            lock (Shown) Shown.Add(_Text);
        }
    }
}
