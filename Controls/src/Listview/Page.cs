using System;
using System.Collections.Generic;
using System.Linq;

using Android.Views;
using Android.Content;
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views.InputMethods;

using Common;
using Cache;
using UI;
using Controls;
using static Listview.LScript;
using Android.Widget;

namespace Listview
{
	// View type for tabs with no search capabilities
	public class Page : Tab
	{
		// LDEF description
		public LScript.PageDef PageDef;

		// Layout
		public PageContainerBase TopContainer = null;

		// This page can be displayed on the tab bar
		public override bool VisibleTab
		{
			get { return true; }
		}

		public override int RecordCount
		{
			get { return 0; }
		}

		// Create layout for page
		public Page(Window parent, LScript.PageDef pagedef)
			: base(parent, pagedef, false)
		{
            PageDef = pagedef;

			TopContainer = PageBase.Create<PageContainerBase>(pagedef.Top, this);

			// Create returns null for an unknown object name, and a page without a top container
			// cannot be laid out, so construction stops here.
			if (TopContainer == null || TopContainer == null)
            {
                throw new System.Exception("Failed to create top object '" + pagedef.Top.Name + "'");
            }

			LinearLayout.LayoutParams contentParam = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);

            //navigation page without this is REALLY ugly and will hide the edges of some images (like maps)
            FillViewport = true; // causes pages that don't stetch to jump around when scrolling. after the main window is 
			//  minimized and re-opened when it is stretched, changing to another tab causes scrolling to break in unstretched pages
			
            AddView(TopContainer.Control, contentParam); //just created and already sure it's not null

            TopControl = TopContainer.Control;
			TopControl.Page = this;

            // Letting the top control take focus before its descendants keeps the first field from
            // grabbing focus and scrolling the page when it opens.
            TopControl.FocusableInTouchMode = true;
            TopControl.DescendantFocusability = DescendantFocusability.BeforeDescendants;

            // Children are loaded only after TopControl.Page is set, because child controls are
            // built against this page.
            TopContainer.LoadChildren(); // needs page initialized
		}

        // Anything that might affect this page can use this method to redisplay itself, or
        // modify itself on the fly.

		// Hide/show/enable/disable buttons and image fields based on the current
		// values in the firebase db.
		public override void HandlePageEvents(Common.PageEventsEnum pageEvent)
		{
			// Go through all controls with page events
			foreach (PageBase pb in TopContainer.FlatTree.FindAll(delegate (PageBase item) { return item != null && item.ScriptObj.SubscribedPageEvents.Count > 0; }))
			{
				// FindAll returns an empty list rather than null when nothing matches, so a
				// control with no descriptor for this event still gets refreshed below.
				List<PageEventDescriptor> descriptors = pb.ScriptObj.SubscribedPageEvents.FindAll(delegate (PageEventDescriptor item) { return item.PageEvent == pageEvent; });
				
				if (descriptors != null)
				{
					foreach (PageEventDescriptor d in descriptors)
					{
						// If there are test conditions, test them to see
						// if we should execute the event action
						bool execute_action = true;
						if (d.TestConditions != null)
						{
							foreach (XmlLib.XmlNode n in d.TestConditions)
							{
								// Every test clause must pass for the action to run.
								TestClause test = new TestClause(n, this.TabDef.Recordset.Table, null, false, false, true);
								execute_action = Record.Test(_Parent.Script.Conn, test) && execute_action;
							}
						}
						switch (d.EventAction)
						{
							case PageEventActionsEnum.Enable:
								if (execute_action) pb.Control.IsEnabled = true;
								break;
							case PageEventActionsEnum.Disable:
								if (execute_action) pb.Control.IsEnabled = false;
								break;
							case PageEventActionsEnum.Show:
								if (execute_action) pb.Control.IsVisible = true;
								break;
							case PageEventActionsEnum.Hide:
								if (execute_action) pb.Control.IsVisible = false;
								break;
						}
					}
					// The refresh runs once per subscribed control after all of its matching
					// actions, even when no test condition passed.
					pb.Control.Refresh(0);
				}
			}
		}

		public override void Cleanup()
		{
			if (TopContainer != null)
			{
				TopContainer.Dispose();
				TopContainer = null;
			}

			PageDef = null;

			base.Cleanup();
		}

        private void RemoveEditModeButton() {
            // The edit button is removed only when there was no basket item to remove, so at most
            // one of the two menu items goes per activation.
            if (!DrabelioActivity.CurrentActivity.RemoveMenuItem(Resource.Id.menu_basket)) {
                DrabelioActivity.CurrentActivity.RemoveMenuItem(Resource.Id.menu_edit);
            }
        }

        // Called when the tab is to be made visible
        public override void Activate() {
            RemoveEditModeButton();

            // Run the onactivate script (in a separate thread)
            UI.MessageBox.Catch(delegate() {
                this.TabDef.OnActivate.Execute(TabDef.Recordset, null);
            });

            // The activate script runs before page events are evaluated, so show/hide conditions
            // see any values it has just set.
            HandlePageEvents(PageEventsEnum.PageActivated);
        }

        // Called when the tab is no longer visible
        public override void Deactivate()
        {
        }

        // Update all the labels based on the current record
		public override void Refresh()
		{
            // Run the onrefresh script (in a separate thread)
            UI.MessageBox.Catch(delegate() {
                this.TabDef.OnRefresh.Execute(TabDef.Recordset, null);
            });

			// The refresh script runs first so the base refresh redraws labels with any values the
			// script changed.
			base.Refresh();
		}

        //**********************//
        // Dynamic type factory //
        //**********************//
		 
		// Generic page object
		public abstract class PageBase : IDisposable
		{
			#region Dynamic type factory

			/// <summary>
			/// Only these types can be built from a script object; Create picks the type by the
			/// script object's name.
			/// </summary>
			private static DynamicCreator<PageBase> ControlObjs = new DynamicCreator<PageBase>(
				typeof(Label),
				typeof(Image),
				typeof(Space),

				typeof(Button),

				typeof(Row),
				typeof(Col),
				typeof(GroupBox)
			);

			/// <summary>
			/// Returns null when the name does not match a registered type, or when the built
			/// object is not a T.
			/// </summary>
			public static T Create<T>(LScript.PageDef.PageObj script_obj, Tab tab) where T : class
			{
				return ControlObjs.Create<T>(script_obj.Name, new Object[] { script_obj, tab });
			}

			#endregion

			// LSCRIPT description
			public LScript.PageDef.PageObj ScriptObj { get; protected set; }

			// Physical control representing this page object
			public ControlBase Control { get; protected set; }

            // Parent tab
			public Tab Tab { get; protected set; }

			// Constructor
			protected PageBase(LScript.PageDef.PageObj script_obj, Tab tab)
			{
				ScriptObj = script_obj;
                Tab = tab;
            }

			// Dispose all resources associated with this object
			public virtual void Dispose()
			{
				ScriptObj = null;
                Tab = null;
                Control = null;
			}

			// Add all the children of this object to the layout (if any are added to the layout the hierarchy if looped through in a parent class)
			public virtual void LoadChildren() { }

			// Refresh the content of this object and all children (ok to not use children since children will turn all page conditions
			// back on during a refresh).
			public virtual void Refresh()
			{
				if (Control != null &&
					Control.Refresh(0) &&
                    Tab != null)
				{
					// The tab is refreshed only when the control reports that its display changed.
					Tab.Refresh(); // force display of changes
				}
			}

			// Refresh the labels of this control
			public virtual void RefreshLabel()
			{
				if (Control != null)
				{
					Control.RefreshLabel(false);
				}
			}

			// Set up all the control labels from the current record
			public virtual void Reload()
			{
				if (Control != null)
				{
					Control.Reload();
				}
			}
		}

        // Generic container (add children to the container using the 'children' field).
        public abstract class PageContainerBase : PageBase
        {
            // This is the contatiner object
            public new Controls.GroupBox Control
            {
                // The cast assumes every container was given a Controls.GroupBox as its control,
                // which Row, Col and GroupBox all do.
                get { return (Controls.GroupBox)base.Control; }
                set { base.Control = value; }
            }

            // LSCRIPT description for this container (will have a children field)
            public new LScript.PageDef.PageObjContainer ScriptObj 
            {
                get { return (LScript.PageDef.PageObjContainer)base.ScriptObj; }
            }

            // All children of this container
            protected List<PageBase> Children = new List<PageBase>();
        
            // Constructor
            public PageContainerBase(LScript.PageDef.PageObj script_obj, Tab tab)
                : base(script_obj, tab)
            {
            }

            // Remove all references
            public override void Dispose()
            {
                // Children is null once disposed, so a second Dispose skips straight to the base
                // cleanup.
                if (Children != null)
                {
                    foreach (PageBase c in Children)
                    {
                        c.Dispose();
                    }
                    Children.Clear();
                    Children = null;
                }

                base.Dispose();
            }

            // Make all children fields into real controls
            public override void LoadChildren()
            {
                if (ScriptObj != null)
                {
                    foreach (PageDef.PageObj child in ScriptObj.Children)
                    {
                        // Each child is wrapped on its own, so one bad child is skipped and its
                        // siblings still load.
                        MessageBox.Catch(delegate() { // This hides exceptions so that we don't stop loading the first column
                            PageBase pb = Create<PageBase>(child, Tab);

                            // Unknown control names come back as null from Create and are left out
                            // of the tree.
                            if (pb != null) //protect against building a page with unknown controls
                            {
                                Children.Add(pb);

                                // A child without a control is still kept in Children so it can
                                // load its own children and take part in page events.
                                if (pb.Control != null)
                                {
                                    this.Control.AddControl(pb.Control);
                                }

                                pb.LoadChildren();
                            }
                        });
                   }
                }
            }

            // The flattened out tree of all controls in this container
            private List<PageBase> _FlatTree = null;
            public List<PageBase> FlatTree
            {
                get
                {
                    // The flat list is built once and cached, so children added after the first
                    // read are not included.
                    if (_FlatTree == null)
                    {
                        _FlatTree = new List<PageBase>();
                        // The container comes first, then its descendants in depth-first order;
                        // nested containers add their own cached lists.
                        _FlatTree.Add(this);
                        foreach (PageBase pb in Children)
                        {
                            if (pb is PageContainerBase)
                            {
                                _FlatTree.AddRange(((PageContainerBase)pb).FlatTree);
                            }
                            else
                            {
                                _FlatTree.Add(pb);
                            }
                        }
                    }
                    return _FlatTree;
                }
            }
        }

        //*************************//
        //  Container page items   //
        //*************************//

        // Layout in a horizontal orientation (use weights to determin how much width each 
        // child gets, and need to pass those weights here).
        public class Row : PageContainerBase
        {
            public Row(LScript.PageDef.Row script_obj, Tab tab)
                : base(script_obj, tab)
            {
                // Row passes the script widths so each child gets its share of the horizontal
                // space.
                Controls.GroupBox control = Controls.GroupBox.Row(tab.Context, script_obj, script_obj.Widths);
                control.NoStretch = script_obj.NoStretch;
                Control = control;
            }
        }

        // Layout in a vertical orientation
        public class Col : PageContainerBase
        {
            public Col(LScript.PageDef.Col script_obj, Tab tab)
                : base(script_obj, tab)
            {
                Controls.GroupBox control = Controls.GroupBox.Col(tab.Context, script_obj);
                control.NoStretch = script_obj.NoStretch;
				Control = control;
            }
        }

        // Visual only container (but label can be expanded)
        public class GroupBox : PageContainerBase
        {
            public GroupBox(LScript.PageDef.GroupBox script_obj, Tab tab)
                : base(script_obj, tab)
            {
                Controls.GroupBox control = new Controls.GroupBox(tab.Context, script_obj);
                control.NoStretch = script_obj.NoStretch;
				Control = control;
            }
        }

        //*************************//
        // Non-container page objs //
        //*************************//

        public class Label : PageBase
        {
            public Label(LScript.PageDef.Label script_obj, Tab tab)
                : base(script_obj, tab)
            {
                // Centering is applied only when there is no label, since a label takes the left
                // side of the field.
                bool label = !String.IsNullOrEmpty(script_obj.GetLabel());
                StaticTextField control = new StaticTextField(tab.Context, script_obj, label, (!label && script_obj.Center));
                Control = control;
            }
        }

        public class Image : PageBase
        {
            public Image(LScript.PageDef.Image script_obj, Tab tab)
                : base(script_obj, tab)
            {
                StaticImageField control = new StaticImageField(tab.Context, new StaticControlData(), script_obj.ImageData, script_obj.Height, script_obj.NoStretch);
                Control = control;
            }
        }

        public class Space : PageBase
        {
            public Space(LScript.PageDef.Space script_obj, Tab tab)
                : base(script_obj, tab)
            {
                StaticSpace control = new StaticSpace(tab.Context, script_obj.Height, script_obj.NoStretch);
                Control = control;
            }
        }

        //*************************//
        //   Scriptable page items //
        //*************************//

        public class Button : PageBase
        {
            public Button(LScript.PageDef.Button script_obj, Tab tab)
                : base(script_obj, tab)
            {
                // Background priority: explicit color, then transparent for no-background, then
                // highlight, else the normal button color.
                Color backcol = Setup.Instance.ButtonNormalColor;
                if (script_obj.Color != null)
                {
                    backcol = (Color)script_obj.Color;
                }
                else if (script_obj.NoBackground)
                {
                    backcol = Color.Transparent;
                }
                else if (script_obj.Highlight)
                {
                    backcol = Setup.Instance.ButtonHighlightColor;
                }
                // Text color priority: explicit color, then the font color, then dark text on a
                // transparent or light background, else light text.
                Color textcol = Setup.Instance.ButtonLightTextColor;
                if (script_obj.TextColor != null)
                {
                    textcol = (Color)script_obj.TextColor;
                }
                else if (Setup.Instance.ButtonFont.Color != null)
                {
                    textcol = (Color)Setup.Instance.ButtonFont.Color;
                }
                else if (backcol == Color.Transparent)
                {
                    textcol = Setup.Instance.ButtonDarkTextColor;
                }
                else if (!backcol.IsDark())
                {
                    textcol = Setup.Instance.ButtonDarkTextColor;
                }
					
                Controls.Button control = new Controls.Button(tab.Context, script_obj, backcol, textcol, Setup.Instance.ButtonFont, script_obj.LabelPos, script_obj.ImageWidth, script_obj.ImageHeight, script_obj.ExtraMargin);
                Control = control;
            }
        }
	}

	//******************************************************//
    // Button pane for the overflow menu in the action bar  //
	//******************************************************//
    public class PopupButtonPane : UI.PopupPane
    {
        private Tab Parent;
        private GroupBox TopControl;
        private List<PopupButton> Buttons = new List<PopupButton>();

        public PopupButtonPane(Context context, Tab parent, List<LScript.ButtonList> buttonlists)
            : base(context)
        {
            Parent = parent;
            ArrowGravity = GravityFlags.Right;

            TopControl = GroupBox.Col(context);
            TopControl.SetBackgroundColor(Setup.Instance.BackgroundColor);
            // Half the margin on each side gives a full margin between the pane edge and the
            // buttons.
            TopControl.SetPadding(Margin / 2, Margin / 2, Margin / 2, Margin / 2);

            foreach (LScript.ButtonList buttonlist in buttonlists)
            {
                // A list with one button goes straight into the column; longer lists share one
                // row; empty lists add nothing.
                if (buttonlist.Count == 1)
                {
                    PopupButton childcontrol = new PopupButton(context, this, buttonlist[0], Parent.TabDef);
                    Buttons.Add(childcontrol);
                    TopControl.AddControl(childcontrol.Control);
                }
                else if (buttonlist.Count > 1)
                {
                    GroupBox buttonrow = GroupBox.Row(context, true);
                    foreach (LScript.Button buttonscript in buttonlist)
                    {
                        PopupButton childcontrol2 = new PopupButton(context, this, buttonscript, Parent.TabDef);
                        Buttons.Add(childcontrol2);
                        buttonrow.AddControl(childcontrol2.Control);
                    }
                    TopControl.AddControl(buttonrow);
                }
            }
            Wrapper.AddView(TopControl, ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
        }

        // Buttons that appear in the popup do a little extra when executing.
        public class PopupButton : Button
        {
            private PopupButtonPane Parent;
            public PopupButton(Context context, PopupButtonPane parent, LScript.Button buttonscript, LScript.TabDef tabdef)
                : base(context, parent.Parent, buttonscript, tabdef, false)
            {
                Parent = parent;
            }

            public override void Execute()
            {
                // The popup is hidden before the action runs so the action's own UI is not covered
                // by it.
                Parent.Hide();
                base.Execute();
            }
        }
    }
	
	// Search field next to camera/search buttons
	public class BarcodeSearch : ControlBase, TextView.IOnEditorActionListener, UI.ScannerPopup.IScannerCallback
	{
        private LScript.BarcodeDef Barcode;
        private bool AdvancedMode;
        private List<string> ScopeFields;

		// Current scope
		private int LastField;

        public Common.StringMap ValueMap;
		
		private Spinner Scope;
		private EditText Search;
        /// <summary>
        /// Kept so SearchText still has a value when there is no search box.
        /// </summary>
        private string LastSearch = "";
		private Controls.Button SearchButton;
        private Controls.Button OnlineSearchButton;
        private Controls.Button ClearButton;
        private Controls.Button ScannerButton;

        private bool Allow2D;
        private string BarcodeFormat;
		private int BarcodeWidth;
		
        public string SearchText
        {
			get { return Search == null ? LastSearch : Search.Text; }
		}
        public string RawSearchText { get; private set; }
		public string SearchField
		{
			get
			{
				// With no scope spinner the first field is always used; an out-of-range selection
				// gives an empty string.
				string s = "";
                if (Scope != null)
                {
                    int sel = Scope.SelectedItemPosition;
                    if (sel >= 0 && sel < ScopeFields.Count)
                    {
                        s = ScopeFields[sel];
                    }
                }
                else
                {
                    // Throws when the barcode definition has no fields.
                    s = ScopeFields[0];
                }
				return s;
			}
		}
		public int SearchIndex
		{
            get {
                // Without a spinner the search index is always the first field.
                if (Scope == null)
                    return 0;

                return Scope.SelectedItemPosition;
            }
		}

        public event EventHandler DoSearch;
        public event EventHandler DoOnlineSearch;

		// Constructor
        public BarcodeSearch(Context context, LScript.BarcodeDef barcode, LScript script)
            : base(context, null)
        {
            Barcode = barcode;
            AdvancedMode = barcode.AdvancedMode;
            // Scope labels are expanded once here, so later value changes do not update them.
            ScopeFields = barcode.Fields.Select(n => script.Conn.InsertValues(n.Label)).ToList();

			ShapeDrawable back = new ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
			back.Paint.Color = Android.Graphics.Color.White;
			back.Paint.SetStyle(Paint.Style.Fill);
			ShapeDrawable border = new ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
			border.Paint.Color = Global.Constants.TableBorder;
			border.Paint.SetStyle(Paint.Style.Stroke);
			border.Paint.StrokeWidth = 2;

			// The border layer is drawn over the white fill.
			Background = new LayerDrawable(new Drawable[] { back, border });
            SetPadding(4, 4, 4, 4);

			Orientation = Orientation.Horizontal;
			BaselineAligned = false;

			// Construct the scope control
            if (AdvancedMode)
            {
			    Scope = new Spinner(context);
			    Scope.Adapter = new ScopeAdapter(context, this);
			    Scope.ItemSelected += ScopeChanged;
			    LinearLayout.LayoutParams sparam = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.MatchParent);
			    AddView(Scope, sparam);
            }

			// Construct the search box
            string placeholder = !String.IsNullOrEmpty(barcode.Label) ? barcode.Label : Lanlavo.Locale.Res.LabelBarcode;
            placeholder = script.Conn.InsertValues(placeholder);
            placeholder = script.Conn.ConvertSpecial(null, placeholder, false);
            Search = new EditText(context);
            Search.Hint = placeholder;
			Search.SetTextColor(Color.Black);
            Search.SetTextSize(Android.Util.ComplexUnitType.Sp, Common.Setup.Instance.FieldDataFont.Size);
            Search.SetTypeface(Common.Setup.Instance.FieldDataFont, Common.Setup.Instance.FieldDataFont);
            Search.SetSingleLine(true);
            Search.ImeOptions = Android.Views.InputMethods.ImeAction.Done;
            Search.SetOnEditorActionListener(this);
            LinearLayout.LayoutParams searchparam = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            searchparam.Gravity = GravityFlags.Bottom;
            searchparam.Weight = 1.0f;
            AddView(Search, searchparam);
            RawSearchText = LastSearch;

			// Layout the buttons
			LinearLayout.LayoutParams bparam = new LinearLayout.LayoutParams(Global.Constants.SmallIconSize, LayoutParams.MatchParent);
            bparam.Gravity = GravityFlags.Fill;
            ((ViewGroup.MarginLayoutParams)bparam).SetMargins(0, 0, 0, 0);

            // "Always Available" shows the scanner even when the barcode does not ask for it;
            // "Never Available" hides it regardless.
            bool use_scanner = (Common.Preferences.Instance["Camera", "Mode"] == "Always Available");
            if ((Common.Preferences.Instance["Camera", "Mode"] != "Never Available") &&
                !script.DisableCameraScanner &&
                (barcode.CameraScanner || use_scanner))
            {
                Allow2D = (barcode.Allow2d);
                BarcodeFormat = (barcode.BarcodeFormat);
				BarcodeWidth = (barcode.BarcodeWidth);
                ScannerButton = new Controls.Button(context, new IconAction("target", OpenScanner), Color.Transparent, null);
	            AddView(ScannerButton, bparam);
            }

            SearchButton = new Controls.Button(context, new IconAction("ic_menu_search", "", OnOK), Color.Transparent, null);
            AddView(SearchButton, bparam);

			if (barcode.OnlineSearch) 
			{
                OnlineSearchButton = new Controls.Button(context, new IconAction("ic_menu_refresh", "", OnlineSearch), Color.Transparent, null);
                AddView(OnlineSearchButton, bparam);
			}

            ClearButton = new Controls.Button(context, new IconAction("ic_menu_close_clear_cancel", "", OnClear), Color.Transparent, null);
            AddView(ClearButton, bparam);
        }

        public bool OnEditorAction(TextView v, ImeAction actionId, KeyEvent e)
        {
            if (actionId == ImeAction.Done &&
                Search != null &&
                Search.HasFocus)
            {
                // Posting lets the editor action finish before focus is cleared and the search
                // runs.
                Post(() => {
                    Search.ClearFocus();
                    OnOK();
                });
            }
            // Returning false lets the system still handle the Done action as usual.
            return false;
        }

        // Set mode of search bar to execute either tab search or online search
        public bool SetSearch(string text, string[] targetlist)
        {
            int set_field = -1;
            string newtext = text;

            // Re-use the last field if not specified
            if (String.IsNullOrEmpty(text))
            {
                // An empty text keeps the current field, which makes clearing re-run the search in
                // the same scope.
                set_field = LastField;
            }

            // Test the old field, then the others in order, to see if the value indicates a specific source
            if (set_field == -1 &&
                Barcode.Fields[LastField].HasPatterns &&
                Barcode.Fields[LastField].TestPatterns(text, ref newtext))
            {
                set_field = LastField;
            }
            if (set_field == -1)
            {
                // The range is inclusive, so with 3 fields it visits 0, 1 and 2.
                foreach (int idx in new Common.Range(0, Barcode.Fields.Count - 1))
                {
                    if (idx != LastField &&
                        Barcode.Fields[idx].HasPatterns &&
                        Barcode.Fields[idx].TestPatterns(text, ref newtext))
                    {
                        set_field = idx;
                        break;
                    }
                }
            }

            // Use this field if it is valid
            if (set_field == -1)
            {
                foreach (int idx in new Common.Range(0, Barcode.Fields.Count - 1))
                {
                    BarcodeDef.BarcodeFieldDef rec = Barcode.Fields[idx];
                    // In advanced mode a pattern-free field is taken only if it is the current
                    // one, unless a target list names fields.
                    if (!rec.HasPatterns &&
                        (targetlist == null || targetlist.Length == 0 || targetlist.Contains(rec.Label)) &&
                        (!AdvancedMode || idx == LastField || targetlist != null && targetlist.Length > 0))
                    {
                        set_field = idx;
                        break;
                    }
                }
            }

            // If we failed to find a source, use the first one (if text length is zero we'll reset to current state)
            if (set_field == -1 && String.IsNullOrEmpty(text))
            {
                set_field = 0;
            }

            if (set_field == -1)
            {
                return false;
            }
            else
            {
                // The raw text keeps the scanned value, while the box shows the text as rewritten
                // by the matching pattern.
                RawSearchText = text;
                LastSearch = newtext;
                if (Search != null)
                    Search.Text = newtext;
                LastField = set_field;
                if (Scope != null)
                    Scope.SetSelection(set_field);
                MessageBox.Catch(delegate() {
                    // Throws if nothing subscribes to DoSearch; the exception is caught and
                    // reported by MessageBox.Catch.
                    DoSearch(this, EventArgs.Empty);
                });
                return true;
            }
        }

		public bool HasField(string field)
		{
            return ScopeFields.Contains(field);
		}

        // Get a list of fields in which we should perform the search. This goes in both directions,
        // to SearchField to be used in a tab, or a fieldlist so that it can be searched against
        public string[] SearchFields(string[] fieldlist)
        {
            // Returns null when no field applies, so callers must check for it.
            string[] fld = null;
            if (AdvancedMode)
            {
                string searchfld = SearchField;
                if (!String.IsNullOrEmpty(searchfld) &&
                    fieldlist.Contains(searchfld))
                {
                    fld = new string[] { searchfld };
                }
            }
            else
            {
                // In simple mode every scope field that is also in the field list is searched.
                string[] flds = ScopeFields.Intersect(fieldlist).ToArray();
                if (flds != null && flds.Length > 0)
                {
                    fld = flds;
                }
            }

            return fld;
        }

        // Get a list of fields this value could belong to, based on string validation patterns or labels
        public BarcodeDef.BarcodeFieldDef[] ValidFields(string value, string[] filter_list = null)
        {
            List<BarcodeDef.BarcodeFieldDef> valid = new List<BarcodeDef.BarcodeFieldDef>();
            // In advanced mode with no filter, pattern-free fields are limited to the selected
            // scope.
            if (filter_list == null && AdvancedMode)
            {
                filter_list = new string[] { Barcode.Fields[SearchIndex].Label };
            }

            foreach (var rec in Barcode.Fields)
            {
                // A field with patterns is chosen only by pattern match, whatever the filter says.
                if (rec.HasPatterns)
                {
                    string newtext = null;
                    if (rec.TestPatterns(value, ref newtext))
                    {
                        valid.Add(rec);
                    }
                }
                else if (filter_list == null || filter_list.Contains(rec.Label))
                {
                    valid.Add(rec);
                }
            }

            return valid.ToArray();
        }

        // User hit enter
		public void OnOK()
		{
            DropKeyboard();

            // The box's own text is used, so a pattern rewrite from the previous search does not
            // carry over.
            if (!SetSearch(Search.Text, null))
            {
                if (Barcode != null && !String.IsNullOrEmpty(Barcode.ScanErrmsg))
                {
                    StringMap map = new StringMap();
                    map.Add("barcode", Search.Text);
                    // The message may refer to the entered text through the "barcode" value.
                    string msg = Cache.Record.InsertValues(Barcode.ScanErrmsg, map.FindMapping);
                    MessageBox.Show(Lanlavo.Locale.Res.ErrScanError, msg);
                }
                else
                {
                    MessageBox.Show(Lanlavo.Locale.Res.ErrScanError, Lanlavo.Locale.Res.ErrScanErrorMsg);
                }
            }
		}

        // User hit clear button
		public void OnClear()
		{
            DropKeyboard();

            // An empty search keeps the current scope and clears the results.
            SetSearch("", null);
		}

        // User hit online search button
        private void OnlineSearch()
        {
            DropKeyboard();

            if (DoOnlineSearch != null)
            {
                MessageBox.Catch(delegate() {
                    DoOnlineSearch(this, EventArgs.Empty);
                });
            }
        }

        // User hit barcode button
        public void OpenScanner() {
            DropKeyboard();

            // The scanner is shared across all controls, so only one can be open at a time.
            if (Scanner == null) {
                Controls.ControlBase.Scanner = new UI.ScannerPopup(Context, ScannerButton, this, Allow2D, BarcodeFormat, BarcodeWidth);
            }
            else
            {
                Console.WriteLine("**** Scanner active, ignoring event");
            }
        }

        public void ScannerClosed() {
            if (Scanner != null) {
                Scanner.Dispose();
            }
            // Cleared even when already null so the next scanner request can open a new one.
            Scanner = null;
        }

        public void ScannedValue(string value) {
            DrabelioActivity.CurrentActivity.BarcodeScan(value, true);
        }

        // User changed scope, execute the current search (if any)
		private void ScopeChanged(object sender, AdapterView.ItemSelectedEventArgs e)
		{
            // A scope change re-runs the search only when there is text and the scope actually
            // changed.
            if (!String.IsNullOrEmpty(Search.Text) &&
                Scope.SelectedItemPosition != LastField)
            {
                MessageBox.Catch(delegate() {
                    DoSearch(this, EventArgs.Empty);
                });
            }
            // Set after the check so the comparison above sees the previous scope.
            LastField = Scope.SelectedItemPosition;
        }

        // Adapter for creating views for the spinner
        public class ScopeAdapter : ArrayAdapter<string>
        {
            private BarcodeSearch _parent;
            public ScopeAdapter(Context context, BarcodeSearch parent)
                : base(context, 0)
            {
                _parent = parent;

                foreach (string a in _parent.ScopeFields)
                {
                    this.Add(a);
                }
            }

            public override View GetView(int index, View oldview, ViewGroup parent)
            {
                View view = oldview;
                {
					var v = this.GetItem(index);

                    // Views are reused only if they are ScopeViews; anything else is replaced.
                    if (oldview is ScopeView)
                    {
                        ((ScopeView)oldview).Set(v);
                    }
                    else
                    {
                        // The closed spinner gets tighter padding than dropdown rows, to match the
                        // search bar's height.
                        view = new ScopeView(Context, v, (parent is Spinner));
                    }
                }

                return view;
            }

            public override View GetDropDownView(int index, View oldview, ViewGroup parent)
            {
                return GetView(index, oldview, parent);
            }
        }

        // Item view for the scope spinner
        public class ScopeView : global::Android.Widget.TextView
        {
            public ScopeView(Context context, string display, bool main_window)
                : base(context)
            {
                Set(display);
                SetTextColor(Color.Black);
                SetTextSize(Android.Util.ComplexUnitType.Sp, Common.Setup.Instance.FieldDataFont.Size);
                SetTypeface(Common.Setup.Instance.FieldDataFont, Common.Setup.Instance.FieldDataFont);
                SetSingleLine(true);
                if (main_window)
                {
                    SetPadding(8, 0, 8, 0);
                }
                else
                {
                    SetPadding(8, 8, 8, 8);
                }
            }

            public void Set(string display)
            {
                Text = display;
            }
        }
    }
}
