// Stand-in for Android.App.ActionBar: the title bar with its tabs. Selecting a tab calls the tab
// listener as the framework's action bar does: only in tabs mode, the first tab added is selected,
// and leaving tabs mode unselects the tab and keeps its position for the return.
using System;
using System.Collections.Generic;
using Android.Graphics.Drawables;
using Android.Views;

namespace Android.App
{
    public enum ActionBarNavigationMode { Standard = 0, List = 1, Tabs = 2 }

    public partial class ActionBar
    {
        private readonly Activity activity;
        private readonly List<Tab> tabs = new List<Tab>();
        private Tab selected;
        private int savedPosition = -1;
        private ActionBarNavigationMode mode = ActionBarNavigationMode.Standard;

        internal ActionBar(Activity activity) { this.activity = activity; }

        public bool IsShowing { get; private set; } = true;
        public void Hide() { IsShowing = false; }
        public void Show() { IsShowing = true; }

        // 56dp at the screen's density.
        public int Height => IsShowing ? (int)(56 * activity.Resources.DisplayMetrics.Density) : 0;

        public bool DisplayHomeAsUp { get; private set; }
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) { DisplayHomeAsUp = showHomeAsUp; }
        public Drawable Logo { get; private set; }
        public void SetLogo(Drawable logo) { Logo = logo; }
        public Drawable Background { get; private set; }
        public void SetBackgroundDrawable(Drawable d) { Background = d; }
        /// <summary>
        /// Does nothing in this stub, whereas Android's action bar uses this drawable as the
        /// background of the stacked tab row.
        /// </summary>
        public void SetStackedBackgroundDrawable(Drawable d) { }

        public IReadOnlyList<Tab> Tabs => tabs;
        public int TabCount => tabs.Count;
        public Tab SelectedTab => mode == ActionBarNavigationMode.Tabs ? selected : null;
        public Tab GetTabAt(int index) => tabs[index];
        public Tab NewTab() => new Tab(this);

        public ActionBarNavigationMode NavigationMode
        {
            get => mode;
            set
            {
                if (mode == ActionBarNavigationMode.Tabs && value != ActionBarNavigationMode.Tabs)
                {
                    savedPosition = selected?.Position ?? -1;
                    SelectTab(null);
                }
                mode = value;
                if (mode == ActionBarNavigationMode.Tabs && savedPosition != -1)
                {
                    var p = savedPosition;
                    savedPosition = -1;
                    if (p < tabs.Count) SelectTab(tabs[p]);
                }
            }
        }

        public void AddTab(Tab tab) => AddTab(tab, tabs.Count, tabs.Count == 0);
        public void AddTab(Tab tab, int position) => AddTab(tab, position, tabs.Count == 0);
        public void AddTab(Tab tab, bool setSelected) => AddTab(tab, tabs.Count, setSelected);

        public void AddTab(Tab tab, int position, bool setSelected)
        {
            // A tab without a listener throws the base Java.Lang.Exception here, whereas Android
            // throws IllegalStateException, so a catch for that type does not see it.
            if (tab.Listener == null) throw new Java.Lang.Exception("Action Bar Tab must have a Callback");
            tabs.Insert(position, tab);
            if (setSelected) SelectTab(tab);
        }

        public void RemoveTabAt(int position)
        {
            var selectedPosition = selected != null ? selected.Position : savedPosition;
            tabs.RemoveAt(position);
            if (selectedPosition == position)
                SelectTab(tabs.Count == 0 ? null : tabs[System.Math.Max(0, position - 1)]);
        }

        public void RemoveAllTabs()
        {
            if (selected != null) SelectTab(null);
            tabs.Clear();
            savedPosition = -1;
        }

        public void SelectTab(Tab tab)
        {
            if (mode != ActionBarNavigationMode.Tabs)
            {
                savedPosition = tab != null ? tab.Position : -1;
                return;
            }
            var trans = activity.FragmentManager.BeginTransaction();
            if (selected == tab)
            {
                if (selected != null) selected.Listener.OnTabReselected(selected, trans);
            }
            else
            {
                var old = selected;
                selected = tab;
                if (old != null) old.Listener.OnTabUnselected(old, trans);
                if (tab != null) tab.Listener.OnTabSelected(tab, trans);
            }
            if (!trans.IsEmpty) trans.Commit();
        }

        public partial class Tab : Java.Lang.Object
        {
            private readonly ActionBar bar;
            internal Tab(ActionBar bar) { this.bar = bar; }

            internal ITabListener Listener { get; private set; }
            public View CustomView { get; private set; }
            public int Position => bar.tabs.IndexOf(this);

            public Tab SetCustomView(View view) { CustomView = view; return this; }
            public Tab SetTabListener(ITabListener listener) { Listener = listener; return this; }
            public void Select() => bar.SelectTab(this);
        }

        public partial interface ITabListener : Android.Runtime.IJavaObject
        {
            void OnTabSelected(Tab tab, FragmentTransaction ft);
            void OnTabUnselected(Tab tab, FragmentTransaction ft);
            void OnTabReselected(Tab tab, FragmentTransaction ft);
        }
    }
}
