/*
 * An activity that stacks all pages in one FrameLayout and gives each page an ActionBar tab. The
 * ActionBar tab-listener callbacks show or hide a page and call Activate or Deactivate on it.
 * _Selection holds the index of the active page, or -1 between an unselect and the next select.
 * Tabs and Pages are parallel lists, where index i of one belongs to index i of the other, and
 * RefreshTabs shows or hides tabs according to each page's VisibleTab.
 */
using Common;
using Java.Interop;
using System;
using System.Collections.Generic;
using Range = Common.Range;

namespace UI
{
    public class TabView<T> : DrabelioActivity, Android.App.ActionBar.ITabListener where T : TabPage
    {
        private int _Selection = -1;
        protected Android.Widget.FrameLayout _Content;

        #region State

        public int Selection
        {
            get => _Selection;
            set => Select(value);
        }

        public T Current
        {
            // This throws when no page is selected, because Selection is -1 then.
            get => Pages[Selection];
        }

        public bool LocationRequired { get; set; }

        #endregion

        #region Page list management

        protected List<Android.App.ActionBar.Tab> Tabs = new List<Android.App.ActionBar.Tab>();
        protected List<T> Pages = new List<T>();

        /// <summary>
        /// The pages sit one above the other in a frame that is the whole content of the
        /// activity; only the selected page is visible.
        /// </summary>
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _Content = new Android.Widget.FrameLayout(this);
            Top = _Content;
            SetContentView(Top);
        }

        public override void Cleanup()
        {
            Clear();

            base.Cleanup();
        }

        protected void AddPage(T page)
        {
            // The tab bar is switched on only when a second page is being added, so an activity
            // with a single page shows no tabs.
            if (Pages.Count == 1 && ActionBar.NavigationMode != Android.App.ActionBarNavigationMode.Tabs) ActionBar.NavigationMode = Android.App.ActionBarNavigationMode.Tabs;

            Pages.Add(page);
            // Ids start at 1, so the first page gets Id 1.
            page.Id = Pages.Count;
            page.Visibility = Android.Views.ViewStates.Gone;
            _Content.AddView(page, -1, -1);
            var tab = ActionBar.NewTab();

            var tv = new Android.Widget.TextView(this);
            var lp = new Android.Widget.RelativeLayout.LayoutParams(Android.Views.ViewGroup.LayoutParams.MatchParent, Android.Views.ViewGroup.LayoutParams.MatchParent);
            tv.LayoutParameters = lp;
            tv.Text = page.LabelName;
            tv.Gravity = Android.Views.GravityFlags.Center;
            tv.SetTextColor(Setup.Instance.NavBarForegroundColor);

            tab.SetCustomView(tv);
            tab.SetTabListener(this);

            Tabs.Add(tab);
            ActionBar.AddTab(tab);

            // The first page is selected directly. If the action bar already reported the
            // selection, the _Selection check in OnTabSelected makes this second call do nothing.
            if (Pages.Count == 1) OnTabSelected(tab, null);
        }

        protected void Clear()
        {
            ActionBar.RemoveAllTabs();
            Tabs.Clear();

            _Content.RemoveAllViews();

            foreach (var p in Pages) p.Dispose();
            Pages.Clear();
            _Selection = -1;
        }

        protected void RefreshTabs()
        {
            int p = 0;
            // p counts the positions of the tabs shown so far. A visible page's tab is inserted at
            // p if it is missing there, and a hidden page's tab is removed only if it is actually
            // at p. For pages A, B, C with B hidden, A stays at 0, B is removed from 1, and C
            // moves to 1.
            foreach (var i in new Range(0, Pages.Count - 1))
            {
                var currentTab = ActionBar.GetTabAt(p);
                if (Pages[i].VisibleTab)
                {
                    if (currentTab != Tabs[i]) ActionBar.AddTab(Tabs[i], p);
                    p++;
                }
                else
                {
                    // At least one tab is always kept in the action bar, even if every page is
                    // hidden.
                    if (currentTab == Tabs[i] && ActionBar.TabCount > 1) ActionBar.RemoveTabAt(p);
                }
            }
            // With one tab or none the bar returns to standard mode, which hides the tabs.
            if (ActionBar.TabCount <= 1)
            {
                if (ActionBar.NavigationMode != Android.App.ActionBarNavigationMode.Standard) ActionBar.NavigationMode = Android.App.ActionBarNavigationMode.Standard;
            }
            else
            {
                if (ActionBar.NavigationMode != Android.App.ActionBarNavigationMode.Tabs) ActionBar.NavigationMode = Android.App.ActionBarNavigationMode.Tabs;
            }
        }

        public void Select(int tab)
        {
            // Indexes out of range are ignored, which also covers the -1 that SelectTab gets for
            // an unknown page.
            if (tab < 0 || tab >= Tabs.Count) return;

            ActionBar.SelectTab(Tabs[tab]);
            if (Pages.Count == 1) OnTabSelected(Tabs[tab], null);
        }

        public void SelectTab(T page)
        {
            int idx = Pages.IndexOf(page);
            Select(idx);
        }


        #endregion

        #region ITabListener

        public void OnTabSelected(Android.App.ActionBar.Tab tab, Android.App.FragmentTransaction ft)
        {
            int n = Tabs.IndexOf(tab);
            if (n < 0 || n >= Tabs.Count) return;

            if (_Selection == n) return; // Reselecting same tab

            _Selection = n;
            var p = Pages[n]; p.Visibility = Android.Views.ViewStates.Visible;
            p.Activate();
        }

        public void OnTabReselected(Android.App.ActionBar.Tab tab, Android.App.FragmentTransaction ft)
        {
        }

        public void OnTabUnselected(Android.App.ActionBar.Tab tab, Android.App.FragmentTransaction ft)
        {
            // The keyboard is dropped first, while Selection still points to the outgoing page; at
            // the end of this method, _Selection is reset to -1.
            DropKeyboard();

            int n = Tabs.IndexOf(tab);
            if (n < 0 || n >= Tabs.Count) return;

            var p = Pages[n]; p.Visibility = Android.Views.ViewStates.Gone;
            p.Deactivate();
            _Selection = -1;
        }

        #endregion

        public virtual bool HasChanged()
        {
            foreach (T page in Pages)
            {
                // Hidden pages are checked too, so a change on any page counts.
                if (page.TopControl.HasChanged()) return true;
            }
            return false;
        }


        public virtual void DropKeyboard()
        {
            TabPage page = null;
            if (Pages != null && Selection >= 0 && Selection < Pages.Count)
            {
                page = Pages[Selection];
            }
            if (page != null) page.DropKeyboard();
        }
    }
}
