/*
 * Hosts a set of pages inside one fragment and switches between them with action bar tabs, opening
 * a sidebar popup of other windows and scripts when the user flings in from the left edge. Pages
 * and Tabs are parallel lists, one tab per page in page order, while the action bar holds only the
 * tabs of pages whose VisibleTab is set. ReloadTabs rebuilds every tab, RefreshTabs syncs the
 * action bar with VisibleTab in place, and both funnel into OnTabSelected, which shows one page,
 * hides the previous one and records the index in _Selection. OnCreate must run before AddPage or
 * LoadHeaderFooter, since both add views to the frame it builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using Global;
using Common;
using Cache;
using Range = Common.Range;

namespace UI
{
    /// <summary>
    /// Generic over the page type so subclasses can keep typed pages; the fragment itself is the
    /// tab listener for every tab and the gesture listener for its content area.
    /// </summary>
    public class TabFrag<T> : DrabelioFragment, ActionBar.ITabListener, GestureDetector.IOnGestureListener
        where  T : TabPage
    {
        /// <summary>
        /// Casts the host activity, so hosting this fragment in any other activity type throws
        /// InvalidCastException on first use.
        /// </summary>
        public TabActivity Activity { get { return (TabActivity)base.Activity; }}

        private const int SidebarMinX = 8;

        private Sidebar _Sidebar = null;

        /// <summary>
        /// Setting this goes through Select, so an out-of-range value is ignored and _Selection
        /// only changes once OnTabSelected runs; -1 means no page is shown.
        /// </summary>
        public int Selection
        {
            get { return _Selection; }
            set { Select(value); }
        }
        private int _Selection = -1;

        /// <summary>
        /// Index into Pages kept across OnStop so that the next ReloadTabs can restore it; -1 means
        /// nothing is saved.
        /// </summary>
        private int _SaveSelection = -1;

        /// <summary>
        /// Returns null rather than throwing when nothing is selected or the selection is past the
        /// end, for example after Clear.
        /// </summary>
        public T Current
        {
            get
            {
                return ((Selection >= 0 && Selection < Pages.Count) ? Pages[Selection] : null);
            }
        }

        /// <summary>
        /// Holds a tab for every page, hidden or not, so an index into Tabs is also an index into
        /// Pages.
        /// </summary>
        protected List<ActionBar.Tab> Tabs = new List<ActionBar.Tab>();
        protected List<T> Pages = new List<T>();
        protected bool UseSidebar = true;

        /// <summary>
        /// When set, the action bar stays in standard mode, so tabs are never shown and pages are
        /// switched by code through Select or SelectTab.
        /// </summary>
        public bool HideTabs { get; set; }

        /// <summary>
        /// The page currently made visible and activated; OnTabSelected deactivates and hides it
        /// before showing the next one.
        /// </summary>
        private T ActivePage;

        protected LinearLayout _Frame;
        protected View _Header = null;
        protected View _Footer = null;
        protected FrameLayout _Content;
        private GestureDetector Gestures;

        /// <summary>
        /// Width in pixels of the left-edge strip where a touch can start a sidebar fling; with a
        /// device density of 2.0 this is 8 × 2 = 16 pixels.
        /// </summary>
        private int SidebarMinXScaled = (int)(SidebarMinX * DrabelioApplication.DeviceDensity);  // Scale the value.

        /// <summary>
        /// Guards against re-entry, since RefreshTabs can call OnTabSelected or SelectTab, and
        /// OnTabSelected calls RefreshTabs again.
        /// </summary>
        private bool InRefreshTabs = false;

        /// <summary>
        /// Each call adds new image views, so it is meant to run once after OnCreate has created
        /// _Frame; an image is only used when it has a non-empty file name.
        /// </summary>
        public virtual void LoadHeaderFooter()
        {
            if ((Setup.Instance.HeaderImage != null) && (!string.IsNullOrEmpty(Setup.Instance.HeaderImage.Filename)))
            {
                _Header = new Controls.ScalingImageView(Activity, Setup.Instance.HeaderImage);
                LinearLayout.LayoutParams layout = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                // Inserted at index 0 so the header sits above the content view already in the
                // frame.
                _Frame.AddView(_Header, 0, layout);
            }
            if ((Setup.Instance.FooterImage != null) && (!string.IsNullOrEmpty(Setup.Instance.FooterImage.Filename)))
            {
                _Footer = new Controls.ScalingImageView(Activity, Setup.Instance.FooterImage);
                LinearLayout.LayoutParams layout = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                // Appended last, so the footer ends up below the content.
                _Frame.AddView(_Footer, layout);
            }
        }

        override public void Cleanup()
        {
            // Pages are disposed before the base cleanup runs.
            Clear();
            base.Cleanup();
        }

        /// <summary>
        /// Content area holding every page as a child; touches go to the parent's gesture detector
        /// first and only fall back to normal handling when the detector does not take them.
        /// </summary>
        public class Content : FrameLayout
        {
            private TabFrag<T> _Parent;

            public Content(TabFrag<T> parent)
                : base(parent.Activity)
            {
                _Parent = parent;
            }

            public override bool OnTouchEvent(MotionEvent e)
            {
                bool consumed = false;
                if (_Parent.Gestures != null) consumed = _Parent.Gestures.OnTouchEvent(e);
                if (!consumed) consumed = base.OnTouchEvent(e);
                return (consumed);
            }

            protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
            {
                base.OnLayout(changed, left, top, right, bottom);
                // The sidebar is only resized when the bounds really changed, such as after a
                // rotation, and only while it is showing.
                if (!changed) return;
                if (_Parent._Sidebar != null && _Parent._Sidebar.Visible)
                {
                    _Parent._Sidebar.Resize();
                }
            }
        }

        /// <summary>
        /// Builds the fragment's view: a vertical frame holding the page content, between the
        /// header and footer images that LoadHeaderFooter adds, with the gesture detector that
        /// opens the sidebar watching the content.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _Frame = new LinearLayout(Activity);
            _Frame.Orientation = Orientation.Vertical;
            _Content = new Content(this);
            // A height of 0 with weight 1 gives the content all the vertical space left after the
            // header and footer.
            _Frame.AddView(_Content, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0) { Weight = 1.0f });
            Gestures = new GestureDetector(Activity, this);
            // The frame becomes Top, which the sidebar also uses as the anchor view for its popup.
            Top = _Frame;
        }

        public virtual void CheckLicense(Conn conn, Action success)
        {
            Activity.CheckLicense(conn, success);
        }

        public override void OnStart()
        {
            base.OnStart();
            // With no pages any tabs left on the shared action bar are removed instead of rebuilt.
            if (Pages.Count > 0) ReloadTabs();
            else ActionBar.RemoveAllTabs();
        }

        public override void OnStop()
        {
            // Remembered here because OnStart calls ReloadTabs, which clears all tabs and would
            // otherwise lose the selection.
            _SaveSelection = _Selection;
            base.OnStop();
        }

        /// <summary>
        /// Throws away the action bar tabs and makes a new tab for every page, adding only visible
        /// ones to the action bar, then restores a selection and picks the navigation mode from how
        /// many tabs are showing.
        /// </summary>
        public void ReloadTabs()
        {
            if (ActionBar.NavigationMode != ActionBarNavigationMode.Standard)
            {
                ActionBar.NavigationMode = ActionBarNavigationMode.Standard;
            }

            ActionBar.RemoveAllTabs();
            Tabs.Clear();

            // Read before the rebuild so that, if the current page is still visible, its index
            // replaces any saved selection.
            T page_current = Current;

            foreach (T page in Pages)
            {
                ActionBar.Tab tab = ActionBar.NewTab();

                var titleView = new TextView(Android.App.Application.Context);
                titleView.LayoutParameters = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                titleView.Text = page.LabelName;
                titleView.Gravity = GravityFlags.CenterVertical | GravityFlags.Center;
                titleView.SetTextColor(Setup.Instance.NavBarForegroundColor);
                tab.SetCustomView(titleView);
                tab.SetTabListener(this);
                Tabs.Add(tab);
                if (page.VisibleTab)
                {
                    ActionBar.AddTab(tab);
                    if (page == page_current)
                    {
                        // Tabs.Count - 1 is the index of the tab just added to Tabs, which is also
                        // that page's index in Pages.
                        _SaveSelection = Tabs.Count - 1;
                    }
                }
            }
            // With a single tab, or with tabs hidden and nothing to restore, the first action bar
            // tab is chosen directly; otherwise the saved index is restored and then forgotten.
            if ((ActionBar.TabCount == 1) || (HideTabs && (_SaveSelection == -1)))
            {
                OnTabSelected(ActionBar.GetTabAt(0), null);
            }
            else if (_SaveSelection >= 0 && _SaveSelection < Tabs.Count)
            {
                Select(_SaveSelection);
                _SaveSelection = -1;
            }

            if ((ActionBar.TabCount <= 1) || HideTabs)
            {
                if (ActionBar.NavigationMode != ActionBarNavigationMode.Standard)
                {
                    ActionBar.NavigationMode = ActionBarNavigationMode.Standard;
                }
            }
            else
            {
                if (ActionBar.NavigationMode != ActionBarNavigationMode.Tabs)
                {
                    ActionBar.NavigationMode = ActionBarNavigationMode.Tabs;
                }
            }
        }

        /// <summary>
        /// Brings the action bar in line with each page's VisibleTab without rebuilding tabs, and
        /// only for the fragment currently in front; pos walks action bar positions while index
        /// walks pages.
        /// </summary>
        public void RefreshTabs()
        {
            if (this != DrabelioFragment.CurrentFragment) return;
            if (InRefreshTabs) return;
            InRefreshTabs = true;

            T page_current = Current;

            int pos = 0;
            // Example: pages A, B, C with B hidden give bar A, C; once B is visible, A matches
            // position 0, B is inserted at position 1 before C, and C then matches position 2.
            for (int index = 0; index < Pages.Count; index++)
            {
                ActionBar.Tab tab = null;
                if (pos < ActionBar.TabCount)
                    tab = ActionBar.GetTabAt(pos);
                if (Pages[index].VisibleTab == true)
                {
                    if (tab != Tabs[index])
                    {
                        ActionBar.AddTab(Tabs[index], pos);
                    }
                    pos++;
                }
                else if (tab == Tabs[index] && ActionBar.TabCount > 1)
                {
                    ActionBar.RemoveTabAt(pos);
                }
            }
            if ((ActionBar.TabCount <= 1) || HideTabs)
            {
                if (ActionBar.NavigationMode != ActionBarNavigationMode.Standard)
                {
                    ActionBar.NavigationMode = ActionBarNavigationMode.Standard;
                }
                // Once tabs are not shown, the page must be chosen in code: the only remaining
                // tab, or else the page that was current before the sync.
                if (ActionBar.TabCount == 1)
                {
                    OnTabSelected(ActionBar.GetTabAt(0), null);
                }
                else if (page_current != null)
                {
                    SelectTab(page_current);
                }
            }
            else
            {
                if (ActionBar.NavigationMode != ActionBarNavigationMode.Tabs)
                {
                    ActionBar.NavigationMode = ActionBarNavigationMode.Tabs;
                }
            }
            InRefreshTabs = false;
        }

        /// <summary>
        /// New pages start hidden at full size inside the content area; only OnTabSelected makes
        /// one visible.
        /// </summary>
        protected void AddPage(T page)
        {
            Pages.Add(page);
            page.Id = Pages.Count;  // Count = Index in array + 1
            page.Visibility = ViewStates.Gone;
            _Content.AddView(page, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
        }

        protected void Clear()
        {
            // The action bar is only touched while this fragment is in front; the page and tab
            // lists are cleared either way.
            if (this == DrabelioFragment.CurrentFragment)
            {
                ActionBar.RemoveAllTabs();
            }
            Tabs.Clear();
            _Content.RemoveAllViews();
            foreach(T page in Pages) page.Dispose();
            Pages.Clear();
            ActivePage = null;
            _Selection = -1;
        }

        /// <summary>
        /// Selects the page at the given index, first putting its tab back on the action bar at the
        /// position FindTabPos computes if it is missing, which also switches the bar to tab mode.
        /// </summary>
        public void Select(int tab)
        {
            if (tab < 0 || tab >= Tabs.Count)
                return;
            var pos = FindTabPos(Tabs[tab]);
            if (pos >= ActionBar.TabCount || ActionBar.GetTabAt(pos) != Tabs[tab])
            {
                ActionBar.AddTab(Tabs[tab], pos);
                if (ActionBar.NavigationMode != ActionBarNavigationMode.Tabs)
                {
                    ActionBar.NavigationMode = ActionBarNavigationMode.Tabs;
                }
            }
            ActionBar.SelectTab(Tabs[tab]);
            // When there is a single tab or tabs are hidden, the page switch is made here
            // directly; the equality check in OnTabSelected turns a second call for the same tab
            // into a no-op.
            if ((ActionBar.TabCount == 1) || HideTabs)
            {
                OnTabSelected(Tabs[tab], null);
            }
        }

        public void SelectTab(T page)
        {
            // A page not in the list gives -1, which Select ignores.
            int index = Pages.IndexOf(page);
            Select(index);
        }

        /// <summary>
        /// Finds the first page whose name or label matches, ignoring case under the current
        /// culture, selects it and, if jumpAction is not empty, clicks the button with that label
        /// on the newly selected page.
        /// </summary>
        public bool SelectTab(string name, string jumpAction="")
        {
            int index = Pages.FindIndex(n => n._Name.Equals(name, StringComparison.CurrentCultureIgnoreCase) || n._Label.Equals(name, StringComparison.CurrentCultureIgnoreCase));
            if (index < 0) return (false);
            Select(index);
            if (jumpAction.Length > 0)
            {
                System.Console.WriteLine("**** Jumping to tab with action (" + jumpAction + ")");
                ExecutionTabAction(jumpAction);
            }
            return (true);
        }

        /// <summary>
        /// Returns the action bar position where the given tab belongs: the number of tabs that
        /// come before it in page order and are already on the bar.
        /// </summary>
        private int FindTabPos(ActionBar.Tab tab)
        {
            int pos = 0;
            // Example: tabs A, B, C with A and C on the bar; for B, A matches bar position 0 so
            // pos becomes 1, then B is found and 1 is returned, placing B between A and C.
            foreach (int index in new Range(0, Pages.Count - 1))
            {
                if (pos >= ActionBar.TabCount)
                    break;
                if (Tabs[index] == tab)
                    break;
                if (Tabs[index] == ActionBar.GetTabAt(pos))
                    ++pos;
            }
            return (pos);
        }

        /// <summary>
        /// Acts on the page at Selection, so a page must be selected first; a label with no
        /// matching button throws instead of returning quietly.
        /// </summary>
        public void ExecutionTabAction(string tabAction)
        {
            var curPage = Pages[Selection];

            if (curPage != null)
            {
                Controls.Button button = curPage.TopControl.FindButtonlWithLabel(tabAction);
                if (button != null)
                {
                    button.ControlClicked(this, new EventArgs());
                    return;
                }
                else
                {
                    throw new Exception(Lanlavo.Locale.ResStringExtensions.Fmt("Can't find tab action '{0}'", tabAction));
                }
            }
        }

        /// <summary>
        /// Called by the action bar and also directly by this class; it maps the tab back to its
        /// page index and does nothing for unknown tabs or a tab that is already selected.
        /// </summary>
        public void OnTabSelected(ActionBar.Tab tab, FragmentTransaction ft)
        {
            int pos = Tabs.IndexOf(tab);
            if (pos < 0 || pos >= Tabs.Count)
                return;
            if (_Selection == pos) return;

            _Selection = pos;

            T page = Pages[pos];
            if (page != ActivePage)
            {
                page.Visibility = ViewStates.Visible;
                // Layout is requested after a post, once the view is attached again; the handle
                // check skips a page whose native view has been released by then.
                page.Post(() =>
                {
                    if (page.Handle != IntPtr.Zero)
                        page.RequestLayout();
                });
                page.PostInvalidate();
                if (ActivePage != null)
                {
                    // The previous page is deactivated and hidden before the new one is activated,
                    // so only one page is active at a time.
                    ActivePage.Deactivate();
                    ActivePage.Visibility = ViewStates.Gone;
                }
                ActivePage = page;
                ActivePage.Activate();
                ActivePage.Refresh();
                // Re-syncing the tabs here lets a page's Activate or Refresh change which tabs are
                // visible.
                RefreshTabs();
                // Posted so the keyboard is dropped after the page switch has been laid out.
                page.Post(DropKeyboard);
            }
        }

        public void OnTabReselected(ActionBar.Tab tab, FragmentTransaction ft)
        {
        }

        public void OnTabUnselected(ActionBar.Tab tab, FragmentTransaction ft)
        {
            DropKeyboard();
        }

        /// <summary>
        /// True as soon as any page's top control reports a change; pages after the first changed
        /// one are not checked.
        /// </summary>
        public virtual bool HasChanged()
        {
            foreach (T page in Pages)
            {
                if (page.TopControl.HasChanged())
                    return (true);
            }
            return (false);
        }

        public override void DropKeyboard()
        {
            TabPage page = null;
            // Checks the range so that it is safe to call with no page selected, such as during
            // tab removal.
            if (Pages != null && Selection >= 0 && Selection < Pages.Count)
                page = Pages[Selection];
            if (page != null)
                page.DropKeyboard();
        }

        /// <summary>
        /// Returning true only for a down inside the left-edge strip makes Content report the touch
        /// as consumed, so the rest of that gesture keeps reaching the detector and a fling can be
        /// recognized.
        /// </summary>
        public bool OnDown(MotionEvent e)
        {
            float x = e.GetX();
            if (x < SidebarMinXScaled)
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Opens the sidebar when the fling moves right further than it moves up or down; the
        /// sidebar is created on first use and reused after that.
        /// </summary>
        public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            float diffX = e2.GetX() - e1.GetX();
            // X is kept signed, so a leftward fling gives a negative value and never beats the
            // vertical distance.
            int diffAbsX = (int)diffX;
            int diffAbsY = System.Math.Abs((int)(e2.GetY() - e1.GetY()));
            bool consumed = false;
            if (diffAbsX > diffAbsY)
            {
                if (_Sidebar == null) _Sidebar = new Sidebar(this);
                _Sidebar.Show();
                consumed = true;
            }
            return (consumed);
        }

        public void OnLongPress(MotionEvent e)
        {
        }

        public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
        {
            return (false);
        }

        public void OnShowPress(MotionEvent e)
        {
        }

        public bool OnSingleTapUp(MotionEvent e)
        {
            return (false);
        }

        /// <summary>
        /// Stores the transition request and has the fragment currently in front, which need not be
        /// this one, act on it.
        /// </summary>
        public void RunScript(string script, string record, string tabname, StringMap values)
        {
            DrabelioApplication.SetTransition(script, record, tabname, values);
            DrabelioFragment.CurrentFragment.CheckTransition();
        }

        /// <summary>
        /// Popup data source for the side menu: its first section lists other open windows plus the
        /// launcher, each later section lists one script group, and picking a row hides the popup
        /// and starts a transition.
        /// </summary>
        public class Sidebar : PopupWindow, ITable<Sidebar.Table.CellLayout, Sidebar.Node>
        {
            private TabFrag<T> _Parent;

            private static int IconHeight = Constants.MediumIconSize;

            private static Setup.Font CellFont = Setup.Instance.TableSmallFont;
            private static Setup.Color TextColor = Setup.Color.White;
            private static Setup.Color TableBackgroundColor = Setup.Color.FromHSB(0.0f, 0.0f, 0.2f);
            private static Setup.Color HeaderTextColor = Setup.Color.White;
            private static Setup.Color HeaderBackgroundColor = Setup.Color.FromHSB(0.0f, 0.0f, 0.4f);

            private const int StrokeWidth = 3;

            public bool Visible { get; private set; }

            private LinearLayout Wrapper;
            private Table _Table;

            /// <summary>
            /// One row of the sidebar; Section is the header text shown for the section the node
            /// sits in, and Select performs the node's action.
            /// </summary>
            public abstract class Node : DataTypeBase
            {
                public string Section { get; set; }
                public string Name { get; set; }
                public string IconName { get; set; }
                public Android.Graphics.Drawables.Drawable Icon { get; protected set; }

                public Node(string section, string name, string iconname)
                {
                    Section = section;
                    Name = name;
                    IconName = iconname;
                }
                public abstract void Select();
            }

            public class ScriptNode : Node
            {
                private Script Script;
                public ScriptNode(Script script)
                    : base
                    (
                    (string.IsNullOrEmpty(script.Group) ? Lanlavo.Locale.Res.LabelScripts : script.Group),
                    script.Name,
                    script.IconName
                    )
                {
                    Script = script;
                    Icon = script.GetIcon();
                }
                public override void Select()
                {
                    DrabelioApplication.SetTransition(Script.Name, null, null, null);
                    DrabelioFragment.CurrentFragment.CheckTransition();
                }
            }

            public class WindowNode : Node
            {
                private string WindowName;
                private string WindowSubname;
                public WindowNode(string title, string name, string subname)
                    : base
                    (
                    Lanlavo.Locale.Res.LabelWindows,
                    title,
                    ""
                    )
                {
                    WindowName = name;
                    WindowSubname = subname;
                    // The verbatim strings match the literal two-character text backslash-r and
                    // backslash-n, not control characters; \r\n is replaced first so that pair
                    // gives one separator instead of two.
                    Name = Name.Replace(@"\r\n", " - ");
                    Name = Name.Replace(@"\r", " - ");
                    Name = Name.Replace(@"\n", " - ");
                }
                public override void Select()
                {
                    DrabelioApplication.SetTransition(WindowName, WindowSubname, null, null);
                    DrabelioFragment.CurrentFragment.CheckTransition();
                }
            }

            public class NodeList : List<Node>
            {
                public NodeList()
                    : base()
                {
                }
            }

            /// <summary>
            /// Clears every inner list before clearing itself.
            /// </summary>
            public class GroupList : List<NodeList>
            {
                public new void Clear()
                {
                    foreach (var sect in this)
                    {
                        sect.Clear();
                    }
                    base.Clear();
                }
            }

            private GroupList Data = new GroupList();

            public Sidebar(TabFrag<T> parent)
                : base(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
            {
                _Parent = parent;

                AnimationStyle = Resource.Style.Animation_Sidebar;
                Wrapper = new LinearLayout(_Parent.Activity);
                Wrapper.Orientation = Orientation.Vertical;
                ContentView = Wrapper;

                // Data has to exist before the table is created, because the table reads this
                // object as its data source.
                Reload();
                // Create the table...
                _Table = new Table(_Parent.Activity, this, null);
                Wrapper.AddView(_Table, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

                Focusable = true;
                Touchable = true;
            }

            /// <summary>
            /// Builds Data only while it is empty, so once filled the same windows and scripts are
            /// reused by every later Show on this sidebar.
            /// </summary>
            public void Reload()
            {
                if (Data.Count == 0)
                {
                    NodeList list = new NodeList();
                    list.Add(new WindowNode(Lanlavo.Locale.Res.TitleLauncher, "Launcher", null));
                    foreach (DrabelioFragment lWindow in _Parent.Activity.FragmentStack)
                    {
                        if (lWindow != _Parent)
                        {
                            // Each other window is inserted at the front, so windows appear in
                            // reverse of the stack's enumeration order and the launcher entry
                            // stays last.
                            list.Insert(0, new WindowNode(lWindow.Title, lWindow.WindowName, lWindow.WindowSubname));
                        }
                    }
                    Data.Add(list);

                    // Adds one section per script group in the manager's enumeration order.
                    foreach (KeyValuePair<string, ScriptManager.ScriptList> groups in ScriptManager.Instance)
                    {
                        list = new NodeList();
                        foreach (KeyValuePair<string, Script> pair in groups.Value)
                        {
                            list.Add(new ScriptNode(pair.Value));
                        }
                        Data.Add(list);
                    }
                }
            }

            /// <summary>
            /// The popup is shown at the top-left of the fragment's frame and then sized, since
            /// Resize calls Update on a popup that is already showing.
            /// </summary>
            public virtual void Show()
            {
                Reload();
                _Table.ReloadData();
                SetBackgroundDrawable(new Android.Graphics.Drawables.ColorDrawable(HeaderBackgroundColor));
                ShowAtLocation(_Parent.Top, GravityFlags.Left | GravityFlags.Top, 0, 0);
                Resize();
                Visible = true;
            }

            /// <summary>
            /// Takes the activity's content bounds plus the action bar height, clamps both to the
            /// screen, then uses a third of the width in landscape or half in portrait; a 1920 ×
            /// 1080 landscape area gives a 640 × 1080 popup.
            /// </summary>
            public void Resize()
            {
                var r = _Parent.Activity.Top.GetBounds();
                int w = r.Width();
                int h = r.Height();
                if (_Parent.Activity.ActionBar != null)
                    h += _Parent.Activity.ActionBar.Height;
                var dm = Wrapper.Resources.DisplayMetrics;
                w = Math.Min(w, dm.WidthPixels);
                h = Math.Min(h, dm.HeightPixels);
                if (w > h)
                {
                    Update(w / 3, h);
                }
                else
                {
                    Update(w / 2, h);
                }
            }

            public void Hide()
            {
                Dismiss();
            }

            /// <summary>
            /// Clearing Visible here also covers dismissals that do not go through Hide, such as a
            /// touch outside the focusable popup.
            /// </summary>
            public override void Dismiss()
            {
                base.Dismiss();
                Visible = false;
            }

            public int GetTableHeight()
            {
                return 1;
            }

            public bool CanStretch()
            {
                return true;
            }

            public int NumberOfSections()
            {
                return (Data.Count);
            }

            /// <summary>
            /// Uses the first node of the section, so every section must hold at least one node.
            /// </summary>
            public string TitleOfSection(int section)
            {
                return (Data[section][0].Section);
            }

            public int RowsInSection(int section)
            {
                return (Data[section].Count);
            }

            public Node GetData(int section, int row)
            {
                return (Data[section][row]);
            }

            public Table.CellLayout GetCellLayout()
            {
                return (Table._Layout);
            }

            public Table.CellLayout GetCellLayout(int section, int row)
            {
                return (Table._Layout);
            }

            public DisableEnum DisableState()
            {
                return (DisableEnum.Enabled);
            }

            public string GetLabel()
            {
                return "";
            }

            /// <summary>
            /// The sidebar keeps no selection and offers no row reset; choosing a row acts on it at
            /// once.
            /// </summary>
            public void ClearSelection()
            {
            }

            public Node GetSelection()
            {
                return null;
            }

            public bool ResetRow(int section, int row)
            {
                return true;
            }

            public bool CanReset(int section, int row)
            {
                return false;
            }

            public string ResetTitle(int section, int row)
            {
                return "Reset";
            }

            /// <summary>
            /// Out-of-range indexes return false; the popup is dismissed before the node runs its
            /// transition.
            /// </summary>
            public bool SelectRow(int section, int row, bool showRecord)
            {
                Node node = null;
                if (Data != null && section >= 0 && section < Data.Count && row >= 0 && row < Data[section].Count)
                {
                    node = Data[section][row];
                }
                if (node == null) return (false);
                Hide();
                node.Select();
                return (true);
            }

            /// <summary>
            /// Plain row taps take the same path with showRecord set to true.
            /// </summary>
            public bool SelectRow(int section, int row)
            {
                return SelectRow(section, row, true);
            }

            public void DeselectRow(int section, int row)
            {
            }

            /// <summary>
            /// Table view for the sidebar, colored to match the popup and using one shared cell
            /// layout for every row.
            /// </summary>
            public class Table : Controls.Table<Table.Cell, Table.CellLayout, Node>
            {
                public Table(Android.Content.Context context, Sidebar data, MenuItem[] items)
                    : base(context, data, items, true)
                {
                    TableControl.SetBackgroundColor(TableBackgroundColor);
                    HeaderBackground = new Android.Graphics.Drawables.ColorDrawable(HeaderBackgroundColor);
                    HeaderTextColor = Sidebar.HeaderTextColor;

                    // Create the line separator...
                    TableControl.SetDivider(new Android.Graphics.Drawables.ColorDrawable(HeaderBackgroundColor), 1);
                }

                public static CellLayout _Layout = new CellLayout();
                public class CellLayout : CellLayoutBase
                {
                }

                /// <summary>
                /// A row with an icon and one line of text; Init must run before SetData because
                /// Init creates the icon and text views that SetData fills.
                /// </summary>
                public class Cell : LinearLayout, Common.ICell<CellLayout, Node>
                {
                    private Table _parent;
                    private int _section;
                    private int _row;
                    private Node _node;

                    ImageView _icon;
                    TextView _line;

                    public Cell()
                        : base(DrabelioActivity.CurrentActivity)
                    {
                        Orientation = Orientation.Horizontal;
                        SetBackgroundColor(TableBackgroundColor);
                        SetPadding(2, 2, 2, 2);

                        // The handlers read the section, row and node from the latest SetData, so
                        // a reused cell reports the row it currently shows.
                        Click += delegate
                        {
                            _parent.DoOnClick(_section, _row, _node);
                        };
                        LongClick += delegate
                        {
                            _parent.DoOnLongClick(_section, _row, _node);
                        };
                    }

                    public float CellHeight(Node node, CellLayout cell_layout, int section, int row)
                    {
                        // Before the first layout Height is 0, so the cell measures itself with
                        // zero specs, which Android treats as unspecified, and returns the
                        // measured height.
                        int h = Height;
                        if (h == 0)
                        {
                            Measure(0, 0);
                            h = MeasuredHeight;
                        }
                        return (h);
                    }

                    public void Init(Object parent, CellLayout cell_layout)
                    {
                        _parent = (Table)parent;
                        // Clears earlier children so calling Init again does not stack extra
                        // views.
                        RemoveAllViews();

                        LinearLayout.LayoutParams iparam;

                        iparam = new LinearLayout.LayoutParams(IconHeight, IconHeight);
                        iparam.Gravity = GravityFlags.Top | GravityFlags.CenterHorizontal;
                        _icon = new ImageView(_parent.Context);
                        _icon.SetScaleType(ImageView.ScaleType.FitCenter);
                        _icon.SetPadding(Constants.IconPadding, Constants.IconPadding, Constants.IconPadding, Constants.IconPadding);
                        AddView(_icon, iparam);

                        _line = new TextView(_parent.Context);
                        _line.SetTextColor(TextColor);
                        _line.SetTextSize(Android.Util.ComplexUnitType.Sp, CellFont.Size);
                        _line.SetTypeface(CellFont, CellFont);
                        _line.SetSingleLine(true);

                        var lp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                        lp.Gravity = GravityFlags.CenterVertical;
                        AddView(_line, lp);
                    }

                    public void SetData(Node node, CellLayout cell_layout, int section, int row)
                    {
                        _node = node;
                        _section = section;
                        _row = row;

                        _line.Text = node.Name;
                        _icon.SetImageDrawable(node.Icon);
                    }
                }
            }
        }
    }
}
