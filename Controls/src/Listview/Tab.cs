/*
 * Shows the records of a tab definition's recordset in a data grid or a record table, and can also
 * offer map and calendar panels that a flipper switches between. ReloadTable is the central step.
 * It picks the active records (barcode search results, only active records, or the whole
 * recordset), builds a sort clause, splits the records into TableGroups and reloads every attached
 * view. The grid and the table then read rows back through NumberOfSections, RowsInSection and
 * GetData. Activate and Deactivate manage the edit-mode menu item in the current activity, and
 * HandlePageEvents applies script page events to the tab's buttons.
 */
using System.Collections.Generic;
using System.Linq;
using System;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;

using XmlLib;

using Drabelio = UI.DrabelioActivity;
using Interfaces = Common;
using LData = Listview.LScript;
using Recordset = Cache.Recordset;
using Record = Cache.Record;
using RecordTable = Controls.RecordTable;
using UI;

namespace Listview
{
	/// <summary>
	/// Acts as the data source for its own record table or data grid, answering section and row
	/// queries from TableGroups.
	/// </summary>
	public class Tab : UI.TabPage,
		Interfaces.IRecordTable,
		Interfaces.ITable<LData.CellDef, Record>,
		Interfaces.ITableBase,
		Interfaces.IControlData,
		Recview.IRecviewParent
	{
		/// <summary>
		/// Menu item ids for the edit-mode toggle. The item's id is swapped between these two
		/// values to mark which label it shows, and LastKnownEditModeState mirrors the current one,
		/// or 0 when no item exists.
		/// </summary>
		private const int			EdModeOff = 2089367420;
		private const int			EdModeOn = 2089367421;

		/// <summary>
		/// Icon arguments for the menu items built in the constructor and in the carousel popup.
		/// </summary>
		private const int			IconUpdateAll = 2131231075;
		private const int			IconInsert = 2131231039;
		private const int			IconSort = 2131231069;
		private const int			IconGroup = 2131231011;
		private const int			IconResetAll = 2131231088;
		private const int			IconPopup = 2131231057;
		private const int			IconCarousel = 2131230960;
		private const int			IconList = 2131231032;
		private const int			IconMap = 2131231037;
		private const int			IconCalendar = 2131230959;

		/// <summary>
		/// The protected constructor stores a PageDef here, and ReloadTable checks for that subtype
		/// and then only calls Refresh.
		/// </summary>
		public LData.TabDef			TabDef;
		/// <summary>
		/// Column holding the optional barcode box above the table or grid. It is the flipper's
		/// first page when a flipper exists; otherwise it is added straight to TopControl.
		/// </summary>
		private Controls.GroupBox	TablePanel;
		public Controls.RecordTable	recordTable;
		public Controls.DataGridTable dataGrid;
		/// <summary>
		/// Cell layout from the table definition. SetSortField and SetGroupField change its sort
		/// and group settings in place, and ReloadTable reads them.
		/// </summary>
		private LData.CellDef		Cell = null;
		public  BarcodeSearch		Barcode = null;
		private PopupButtonPane		Popup = null;
		private PopupFieldSelector 	Selector;

		/// <summary>
		/// Created only when the table has a map or a calendar. It holds TablePanel first, then the
		/// map panel, then the calendar panel.
		/// </summary>
		private Controls.Flipper	Flipper;

		private Controls.GroupBox	MapPanel;
		private ListViewMap			Map;

		private Controls.GroupBox	CalendarPanel;
		private Controls.CalendarView Calendar;

		public Window				_Parent { get; private set; }
		/// <summary>
		/// Result of the last barcode filter in ReloadTable. It is null when no search text
		/// applies.
		/// </summary>
		public Recordset			SearchRecords = null;
		/// <summary>
		/// Records shown before grouping: the search results, the active records, or the whole
		/// recordset.
		/// </summary>
		private Recordset			ActiveRecords { get; set; } = null;
		/// <summary>
		/// Sections shown by the views: one recordset when there is no group field, otherwise one
		/// per group. It is null until ReloadTable runs and again after ClearTable, and a null
		/// value makes Activate reload.
		/// </summary>
		private Recordset[]			TableGroups { get; set; } = null;
		public Record				SelectedRecord { get; private set; }

		/// <summary>
		/// Bound by name through PropertyFieldData to the route fields on the map panel, and set by
		/// UpdateMapRoute.
		/// </summary>
		public string 				MapRouteTime { get; set; }
		public string 				MapRouteDistance { get; set; }
		public string 				MapRouteDirections { get; set; }

		/// <summary>
		/// Holds the table or the grid when that view reports RespondsToEditMode.
		/// </summary>
		public List<Controls.ControlBase> editModeTargets = new List<Controls.ControlBase>();
		/// <summary>
		/// Raised at the end of EditModeClickHandler. Activate subscribes the view's
		/// EditMode_Clicked, and UnsubscribeEditModeTargets strips every handler.
		/// </summary>
		public event Controls.ControlBase.EditModeHandler EditMode_Click;

		/// <summary>
		/// Every button made from the toolbar and button-row definitions. HandlePageEvents walks
		/// this list.
		/// </summary>
		private System.Collections.Generic.List<Button> Buttons = new System.Collections.Generic.List<Button>();

		/// <summary>
		/// Filled only when both a map and a calendar exist. ChoosePanel adds the entries in list
		/// order, so each menu item's Order indexes back into this list.
		/// </summary>
		private List<Controls.PopupMenuItem> popupMenuItems = new List<Controls.PopupMenuItem>();

		/// <summary>
		/// Hides the tab only when HideIfEmpty is set and the definition's recordset is empty, or
		/// when ShowActive is set and the active records are empty. For example, 5 records with
		/// ShowActive and 0 active records hide the tab. While ActiveRecords is still null, only
		/// the recordset count matters.
		/// </summary>
		public override bool VisibleTab {
			get {
				if(TabDef != null && TabDef.Table.HideIfEmpty) {
					if((TabDef.Recordset != null && TabDef.Recordset.Count == 0) ||
						(TabDef.Table.ShowActive && ActiveRecords != null && ActiveRecords.Count == 0)) {
						return false;
					}
				}
				return true;
			}
		}

		// IRecordTable implemenation
		public virtual int RecordCount {
			// Prefers the filtered ActiveRecords count, then falls back to the full recordset,
			// then to 0.
			get {
				if(ActiveRecords != null) {
					return ActiveRecords.Count;
				}
				if(TabDef != null && TabDef.Recordset != null) {
					return TabDef.Recordset.Count;
				}
				return 0;
			}
		}

		/// <summary>
		/// Builds only the base tab page for a page definition. The table, menus and panels are not
		/// built, so ReloadTable on such a tab just calls Refresh.
		/// </summary>
		protected Tab(Window parent, LData.PageDef pagedef, bool default_top = true) :
			base(parent, pagedef.Name, parent.Script.Conn.InsertValues(pagedef.TabName),
			default_top) {
				this._Parent = parent;
				TabDef = pagedef;
		}

		/// <summary>
		/// Builds the whole layout in one pass: panel indices, the view's menu, the barcode box,
		/// the grid or table, the optional map and calendar panels and the bottom button rows. It
		/// then fires PageLoaded.
		/// </summary>
		public Tab(Window context, LData.TabDef tabdef) :
			base(context, tabdef.Name, context.Script.Conn.InsertValues(tabdef.TabName)) {
			this._Parent = context;
			TabDef = tabdef;

			// Flipper page indices. The list panel is always 0, and the map and calendar take the
			// next numbers in that order. With both, ix ends at 2, the map is 1 and the calendar
			// is 2. With only a calendar, ix ends at 1 and the calendar is 1.
			int listViewIndex = 0;
			int mapViewIndex = 0;
			int calendarViewIndex = 0;
			int ix = 0;

			bool has_map = tabdef.Table.HasMap;
			bool has_calendar = tabdef.Table.HasCalendar;

			if (has_map)
			{
				ix++;
				mapViewIndex = ix;
			}
			if(has_calendar)
			{
				ix++;
				calendarViewIndex = ix;
			}

			// Menu handed to the table or grid. Each entry appears only when the table definition
			// allows it.
			List<UI.MenuItem> menu = new List<UI.MenuItem>();
			if(!tabdef.Table.NoUpdateAll) {
				menu.Add(new UI.MenuItem("Update All", IconUpdateAll, _Parent.UpdateAll));
			}
			if(!tabdef.Table.NoInsert) {
				menu.Add(new UI.MenuItem("Insert", IconInsert, AddClicked));
			}
			// Toolbar buttons are kept in Buttons so page events can enable or hide them, and
			// their controls are embedded in the menu.
			if(TabDef.Table.ToolbarButtons != null) {
				foreach(LData.Button b in TabDef.Table.ToolbarButtons) {
					Button button = new Button(context.Activity, this, b, TabDef, true);
					Buttons.Add(button);
					menu.Add(new UI.MenuItem(button.Control));
				}
			}
			if(tabdef.Table.Cell.SortFields != null) {
				menu.Add(new UI.MenuItem("Sort", IconSort, SortRows));
			}
			if(tabdef.Table.Cell.GroupFields != null) {
				menu.Add(new UI.MenuItem("Group", IconGroup, GroupRows));
			}
			if(!tabdef.Table.NoResetAll) {
				menu.Add(new UI.MenuItem("Reset All", IconResetAll, ResetAllClicked));
			}

			if(TabDef.Table.PopupButtons != null) {
				menu.Add(new UI.MenuItem("Popup", IconPopup, ShowPopup));
			}

			// With both a map and a calendar, one Carousel entry opens the chooser built from
			// popupMenuItems. With only one extra panel, the menu item flips straight to it.
			if (ix > 1)
			{
				Flipper = new Controls.Flipper(context.Activity);
				menu.Add(new UI.MenuItem("Carousel", IconCarousel, (s, e) =>
					{
						ChoosePanel(s);
					}));

				// These three adds must stay in this order, because ChoosePanel assigns Order by
				// position and OnPopupMenuClicked indexes the list by that Order.
				popupMenuItems.Add(new Controls.PopupMenuItem(global::Lanlavo.Locale.Res.MenuChoiceList, IconList, () =>
					{
						Flipper.Flip(listViewIndex);
					}));
				popupMenuItems.Add(new Controls.PopupMenuItem(global::Lanlavo.Locale.Res.MenuChoiceMap, IconMap, () =>
					{
						Flipper.Flip(mapViewIndex);
					}));
				popupMenuItems.Add(new Controls.PopupMenuItem(global::Lanlavo.Locale.Res.MenuChoiceCalendar, IconCalendar, () =>
					{
						Flipper.Flip(calendarViewIndex);
					}));
			}
			else if (has_map)
			{
				Flipper = new Controls.Flipper(context.Activity);
				menu.Add(new UI.MenuItem(IconMap, (s, e) => Flipper.Flip(mapViewIndex)));
			}
			else if (has_calendar)
			{
				Flipper = new Controls.Flipper(context.Activity);
				menu.Add(new UI.MenuItem(IconCalendar, (s, e) => Flipper.Flip(calendarViewIndex)));
			}

			TablePanel = Controls.GroupBox.Col(context.Activity);

			// The barcode box sits at the top of TablePanel. Its done key runs Search, and when
			// online search is enabled its online request runs OnlineSearch.
			if(TabDef.Table.Barcode != null && this.Barcode == null) {
				this.Barcode = new BarcodeSearch(context.Activity, TabDef.Table.Barcode, _Parent.Script);
				this.Barcode.DoSearch += Search;
				if(TabDef.Table.Barcode.OnlineSearch) {
					this.Barcode.DoOnlineSearch += OnlineSearch;
				}
				TablePanel.AddControl(Barcode);
			}

			Cell = TabDef.Table.Cell;
			// A DATAGRID cell element picks the data grid; any other element picks the record
			// table. Exactly one of recordTable and dataGrid is set afterwards, and both get the
			// same wiring: a click shows the record and a long click resets the row.
			if(Cell.Xml.Name.Equals("DATAGRID")) {
					recordTable = null;

					dataGrid = new Controls.DataGridTable(context, this, menu.ToArray(), false);
					dataGrid.OnClick += (int section, int row, Record rec) => {
						this.ShowRecord(rec);
					};
					dataGrid.OnLongClick += (int section, int row, Record rec) => {
						this.ResetRow(section, row);
					};

					TablePanel.AddControl(dataGrid);
					if(dataGrid.RespondsToEditMode)
					{
						editModeTargets.Add(dataGrid);
					}
			} else {
					dataGrid = null;

					// Create the RecordTable
					recordTable = new Controls.RecordTable(context.Activity, this, menu.ToArray(), true);
					recordTable.OnClick += (int section, int row, Record rec) => {
						this.ShowRecord(rec);
					};
					recordTable.OnLongClick += (int section, int row, Record rec) => {
						this.ResetRow(section, row);
					};


					TablePanel.AddControl(recordTable);
					if(recordTable.RespondsToEditMode)
					{
						editModeTargets.Add(recordTable);
					}
			}

			// TablePanel is added to the flipper before the map and calendar panels, so it lands
			// at index 0, which listViewIndex assumes.
			if (Flipper != null) {
				Flipper.AddControl(TablePanel);
			} else {
				TopControl.AddControl(TablePanel);
			}

			if (has_map)
			{
				MapPanel = Controls.GroupBox.Col(context.Activity);
				Flipper.AddControl(MapPanel);
				// Route widgets appear only when MapShowRoute is set and there is something to
				// show: distance and time, direction lines, or both.
				if(TabDef.Table.MapShowRoute)
				{
					if(TabDef.Table.MapRouteData || TabDef.Table.MapRouteDirLines > 0)
					{
						Controls.GroupBox routeVW = new Controls.GroupBox(context.Activity);
						MapPanel.AddControl(routeVW);

						if(TabDef.Table.MapRouteData)
						{
							Controls.GroupBox routeMiTi = Controls.GroupBox.Row(context.Activity, true);
							routeMiTi.AddControl(new Controls.StaticTextField(context.Activity, new Common.PropertyFieldData(this, "MapRouteDistance", Lanlavo.Locale.Res.LabelDist, true), true));
							routeMiTi.AddControl(new Controls.StaticTextField(context.Activity, new Common.PropertyFieldData(this, "MapRouteTime", Lanlavo.Locale.Res.LabelTime, true), true));
							routeVW.AddControl(routeMiTi);
						}

						if(TabDef.Table.MapRouteDirLines > 0)
						{
							Controls.TextField routeDir = new Controls.TextField(context.Activity, new Common.PropertyFieldData(this, "MapRouteDirections", "", false), TabDef.Table.MapRouteDirLines);
							routeDir.IsStretchable = true;
							routeVW.AddControl(routeDir);
						}

						// Fills the route properties with their zero defaults so the bound fields
						// start with values.
						UpdateMapRoute();
					}
				}

				// The menu list is reused for the map's own menu. That menu only offers a way
				// back: the carousel when there are several panels, otherwise a flip to the list.
				menu.Clear();
				if (ix > 1)
				{
					menu.Add(new UI.MenuItem("Carousel", IconCarousel, (s, e) =>
						{
							ChoosePanel(s);
						}));
				}
				else
				{
					menu.Add(new UI.MenuItem("Flip", IconList, (s, e) =>
						{
							Flipper.Flip(listViewIndex);
						}));
				}

				Map = new ListViewMap(this, menu.ToArray());
				MapPanel.AddControl(Map);
				// MapFirst makes the map the panel shown first instead of the list.
				if (TabDef.Table.MapFirst)
				{
					Flipper.Flip(MapPanel, false);
				}

			}
			if (has_calendar)
			{
				CalendarPanel = Controls.GroupBox.Col(context.Activity);
				Flipper.AddControl(CalendarPanel);

				// Same back-navigation menu for the calendar, built with icons only and no text.
				menu.Clear();
				if (ix > 1)
				{
						menu.Add(new UI.MenuItem(IconCarousel, (s, e) =>
					   {
						   ChoosePanel(s);
					   }));
				}
				else
				{
						menu.Add(new UI.MenuItem(IconList, (s, e) =>
					   {
						   Flipper.Flip(listViewIndex);
					   }));
				}

				Calendar = new Controls.CalendarView(this, GetLabel(), menu.ToArray());
				CalendarPanel.AddControl(Calendar);
				if (TabDef.Table.CalendarFirst)
				{
					Flipper.Flip(CalendarPanel, false);
				}
			}

			if (Flipper != null) {
				TopControl.AddControl(Flipper);
			}
			// Bottom button rows. A single button is added on its own, a row of several gets a
			// horizontal group sized by the row's widths, and an empty row adds nothing.
			foreach (LData.ButtonList bl in TabDef.Table.ButtonRows) {
				if (bl.Count == 1) {
					Button button = new Button(context.Activity, this, bl[0], TabDef, false);
					Buttons.Add(button);
					TopControl.AddControl(button.Control);
				} else if (bl.Count > 1) {
					Controls.GroupBox row = Controls.GroupBox.Row(context.Activity, new Common.StaticControlData(), bl.Widths);
					TopControl.AddControl(row);
					foreach (LData.Button b in bl) {
						Button button = new Button(context.Activity, this, b, TabDef, false);
						Buttons.Add(button);
						row.AddControl(button.Control);
					}
				}
			}
			// Fired after every button exists, so PageLoaded subscriptions can reach all of them.
			HandlePageEvents(Common.PageEventsEnum.PageLoaded);
		}

		/// <summary>
		/// For each button, finds the script's subscriptions to this page event, evaluates their
		/// test conditions, and enables, disables, shows or hides the button when they hold. A
		/// subscription without conditions always applies. Each button with subscriptions is
		/// refreshed after its events are applied.
		/// </summary>
		public virtual void HandlePageEvents(Common.PageEventsEnum pageEvent)
		{
			foreach (Button b in this.Buttons)
			{
				List<Common.PageEventDescriptor> matching_events = b.Script.SubscribedPageEvents.FindAll((item) => item.PageEvent == pageEvent);
				if (matching_events != null)
				{
					foreach (Common.PageEventDescriptor pe in matching_events)
					{
						bool conditions_met = true;
						if (pe.TestConditions != null)
						{
							foreach (XmlNode child in pe.TestConditions)
							{
								// Each condition node becomes a test clause on the tab recordset's
								// table, checked through the script connection.
								Cache.TestClause c = new Cache.TestClause(child, TabDef.Recordset.Table);
								conditions_met = Record.Test(_Parent.Script.Conn, c);
							}
						}

						switch (pe.EventAction)
						{
							case Common.PageEventActionsEnum.Enable:
								{
									if (conditions_met)
									{
										b.Control.IsEnabled = true;
									}
								}
								break;
							case Common.PageEventActionsEnum.Disable:
								{
									if (conditions_met)
									{
										b.Control.IsEnabled = false;
									}
								}
								break;
							case Common.PageEventActionsEnum.Show:
								{
									if (conditions_met)
									{
										b.Control.IsVisible = true;
									}
								}
								break;
							case Common.PageEventActionsEnum.Hide:
								{
									if (conditions_met)
									{
										b.Control.IsVisible = false;
									}
								}
								break;
						}
					}
					b.Control.Refresh();
				}
			}
		}

		/*------------------------------------------------------------*/
		public override (string, string) EditModeLabels()
		{
			var labels = base.EditModeLabels();
			var active = labels.Item1;
			var deactivate = labels.Item2;
			if(!string.IsNullOrEmpty(TabDef.Table.EditModeActivateLabel))
			{
				active = TabDef.Table.EditModeActivateLabel;
			}
			if (!string.IsNullOrEmpty(TabDef.Table.EditModeDeactivateLabel))
			{
				deactivate = TabDef.Table.EditModeDeactivateLabel;
			}
			return (active, deactivate);
		}

		/// <summary>
		/// Toggles the menu item by finding it under its current id. An item found as EdModeOff
		/// becomes EdModeOn, shows the deactivate label and fires EditModeActivated; an item found
		/// as EdModeOn goes back the other way. If neither is found, the state stays 0 and no page
		/// event fires, but EditMode_Click is still raised.
		/// </summary>
		public override void EditModeClickHandler()
		{
			base.EditModeClickHandler();
			this.LastKnownEditModeState = 0;

			// make sure the prompt for adding/removing the EditMode button
			// is correct based on the _EditMode setting
			UI.MenuItem button = Drabelio.CurrentActivity.GetMenuItem(EdModeOff);
			if (button != null) {
				button.Label = EditModeLabels().Item2;
				button.Id = EdModeOn;
				LastKnownEditModeState = EdModeOn;
				// Invalidating the options menu makes the activity redraw it with the new label.
				Drabelio.CurrentActivity.InvalidateOptionsMenu();
				HandlePageEvents(Common.PageEventsEnum.EditModeActivated);
			} else {
				button = Drabelio.CurrentActivity.GetMenuItem(EdModeOn);
				if(button != null) {
					button.Label = EditModeLabels().Item1;
					button.Id = EdModeOff;
					LastKnownEditModeState = EdModeOff;
					Drabelio.CurrentActivity.InvalidateOptionsMenu();
					HandlePageEvents(Common.PageEventsEnum.EditModeDeactivated);
				}
			}

			if(EditMode_Click != null) {
				EditMode_Click();
			}
		}

		// add this to the menu
		private UI.MenuItem AddEditModeButton()
		{
			// Removing first keeps at most one edit-mode item in the activity menu across repeated
			// activations.
			RemoveEditModeButton();

			// A new item always starts in the off state and shows the activate label.
			UI.MenuItem button = new UI.MenuItem(this.EditModeLabels().Item1, 0, (s,e) => EditModeClickHandler(), EdModeOff);
			Drabelio.CurrentActivity.AddMenuItem(button);

			LastKnownEditModeState = EdModeOff;
			return button;
		}

		private void RemoveEditModeButton()
		{
			// Tries the on id first and falls back to the off id only when nothing was removed.
			if (!Drabelio.CurrentActivity.RemoveMenuItem(EdModeOn))
			{
				Drabelio.CurrentActivity.RemoveMenuItem(EdModeOff);
			}
			LastKnownEditModeState = 0;
		}

		private void UnsubscribeEditModeTargets()
		{
			// Walks the invocation list so every handler is removed, including the lambda Activate
			// adds. Without this, each activation would add one more call to EditMode_Clicked.
			if(EditMode_Click != null) {
				foreach(Controls.ControlBase.EditModeHandler handler in EditMode_Click.GetInvocationList()) {
					EditMode_Click -= handler;
				}
			}

		}

		private void OnPopupMenuClicked(object sender, PopupMenu.MenuItemClickEventArgs e)
		{
			// ChoosePanel set the clicked item's Order to its index in popupMenuItems.
			popupMenuItems[e.Item.Order].performAction();
		}

		/// <summary>
		/// Builds a popup menu anchored on the clicked view that lists the list, map and calendar
		/// choices with icons. To make the icons visible, it reads the popup's private mPopup field
		/// by reflection and calls setForceShowIcon(true) on it.
		/// </summary>
		private void ChoosePanel(Object sender)
		{
			PopupMenu vw = new PopupMenu(Context, (View)sender);
			// All items share one group id. Order serves as the item id, the sort order and the
			// index into popupMenuItems.
			int GroupID = 42;
			int Order = 0;

			foreach (Controls.PopupMenuItem item in popupMenuItems)
			{
				vw.Menu.Add(GroupID, Order, Order, item.title);
				vw.Menu.GetItem(Order).SetIcon(item.icon);
				Order++;
			}

			vw.MenuItemClick += OnPopupMenuClicked;

			Java.Lang.Reflect.Field field = vw.Class.GetDeclaredField("mPopup");
			field.Accessible = true;
			Java.Lang.Object obj = field.Get(vw);
			obj.Class.GetDeclaredMethod("setForceShowIcon", new Java.Lang.Class[] { Java.Lang.Boolean.Type }).Invoke(obj, new Java.Lang.Object[] { true });

			vw.Show();
		}

		/// <summary>
		/// Drops the references to the definition, recordsets, views and helpers, and clears the
		/// button list, before the base cleanup. Most members dereference TabDef or _Parent, so
		/// they must not run after this.
		/// </summary>
		public override void Cleanup()
		{
			this._Parent = null;
			this.TabDef = null;

			this.SearchRecords = null;
			this.ActiveRecords = null;
			this.TableGroups = null;

			this.recordTable = null;
			this.dataGrid = null;

			this.MapPanel = null;
			this.Map = null;

			this.CalendarPanel = null;
			this.Calendar = null;

			this.Flipper = null;

			this.Barcode = null;
			this.Popup = null;
			this.Selector = null;

			this.Buttons.Clear();
			this.TableGroups = null;
			this.Cell = null;
			base.Cleanup();
		}

		/// <summary>
		/// Hides edit tools on whichever view exists. Then it either re-creates the edit-mode item
		/// with a fresh handler or removes it. It reloads the table when the groups were cleared,
		/// and otherwise reuses them and only fixes scroll and label. Finally it runs OnActivate
		/// and fires PageActivated.
		/// </summary>
		public override void Activate()
		{
			base.Activate();
			Controls.ControlBase ctrl = null;

			if (this.recordTable != null) {
				ctrl = this.recordTable;
				recordTable.HideEditTools();
			}
			if (this.dataGrid != null) {
				ctrl = this.dataGrid;
				dataGrid.HideEditTools();
			}

			if (TabDef.Table.EditMode)
			{
				// Unsubscribing before adding keeps a single handler even after repeated
				// activations.
				UnsubscribeEditModeTargets();
				AddEditModeButton();

				if (ctrl != null)
				{
					this.EditMode_Click += () => { ctrl.EditMode_Clicked(); };
				}
			}
			else
			{
				RemoveEditModeButton();
			}

			if(TableGroups == null) {
				ReloadTable();
			} else {
				_Parent.FixScroll(true);
				_Parent.UpdateLabel();
			}
			UI.MessageBox.Catch(() => {
				// OnActivate runs against the definition's whole recordset, inside
				// MessageBox.Catch.
				TabDef.OnActivate.Execute(TabDef.Recordset);
			});

			HandlePageEvents(Common.PageEventsEnum.PageActivated);
		}

		/// <summary>
		/// Clears TableGroups so the next Activate reloads, drops the edit-mode handlers and fires
		/// EditModeDeactivated for the buttons. The menu item is left for the next Activate to add
		/// or remove.
		/// </summary>
		public override void Deactivate()
		{
			base.Deactivate();
			ClearTable();
			UnsubscribeEditModeTargets();
			HandlePageEvents(Common.PageEventsEnum.EditModeDeactivated);
		}

		/// <summary>
		/// Only the barcode box is handled here. Its focused child loses focus, and the soft
		/// keyboard is hidden for that view's window.
		/// </summary>
		public override void DropKeyboard()
		{
			if (this.Barcode != null)
			{
				var focusedView = Barcode.FocusedChild;
				if (focusedView != null)
				{
					focusedView.ClearFocus();
					(this.Context.GetSystemService(Context.InputMethodService) as Android.Views.InputMethods.InputMethodManager).HideSoftInputFromWindow(focusedView.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.None);
				}
			}
		}

		/// <summary>
		/// Rebuilds ActiveRecords and TableGroups from the recordset after clearing the selection
		/// and the search. It then reloads the table or grid, scrolls to scroll_rec if one is
		/// given, and fixes scroll and label when the tab is visible (reset_scroll goes to
		/// FixScroll). Last, it reloads the map and the calendar.
		/// </summary>
		public void ReloadTable(bool reset_scroll, Cache.Record scroll_rec) {
			if(this.TabDef is LData.PageDef) {
				Refresh();
				return;
			}

			this.ActiveRecords = null;
			this.SelectedRecord = null;
			this.SearchRecords = null;
			LData.BarcodeDef barcodeDef = this.TabDef.Table.Barcode;
			Cache.SortClause scl = null;

			// filter the list on the barcode search if it's set
			bool searchEmpty = (Barcode != null && String.IsNullOrEmpty(Barcode.SearchText));

			// Filters only when a barcode box and its definition exist and the search text is
			// non-empty. Otherwise ShowActive chooses between the active records and the whole
			// recordset.
			if(Barcode != null && barcodeDef != null && !searchEmpty) {
				LData.BarcodeDef.BarcodeFieldDef[] fields = Barcode.ValidFields(Barcode.RawSearchText);
				Cache.TestClause cl = new Cache.TestClause(false);

				foreach(LData.BarcodeDef.BarcodeFieldDef fd in fields) {
					// Each field that is valid for the raw scan adds one test of that field, in
					// its style, against the search text.
					cl.Elements.Add(new Cache.TestField(fd.Field, fd.Style, Barcode.SearchText));
				}
				// a = b or c = d; no clauses becomes a "true" TestClause
				if(cl.Elements.Count == 0) {
					cl = null;
				}
				this.SearchRecords = this.TabDef.Recordset.Search(cl);
				this.ActiveRecords = SearchRecords;
			} else if(TabDef.Table.ShowActive) {
				ActiveRecords = this.TabDef.Recordset.GetActive();
			} else {
				ActiveRecords = this.TabDef.Recordset;
			}

			// add sort and group orders if set
			if(this.Cell.SortField != null) {
				// The primary sort field uses ReverseSort.
				scl = new Cache.SortClause(new Cache.SortField(Cell.SortField, Cell.ReverseSort));
			}
			// Secondary fields all share ReverseSecondary and skip the primary field. With primary
			// B and secondary A, B, C the clause becomes B, A, C. With no primary, the first
			// secondary field starts the clause.
			if(Cell.SecondarySort != null) {
				foreach (Cache.Field f in Cell.SecondarySort) {
					if(!f.Equals(Cell.SortField)) {
						if(scl == null) {
							scl =
								new Cache.SortClause(new Cache.SortField(f, Cell.ReverseSecondary));
						} else {
							scl.Elements.Add(new Cache.SortField(f, Cell.ReverseSecondary));
						}
					}
				}
			}

			// Without a group field, all active records form one section. With one, Group splits
			// the records by the group field in ReverseGroup order and sorts inside the groups by
			// scl.
			if(Cell.GroupField == null) {
				TableGroups = new Recordset[] {ActiveRecords};
				if(scl != null) {
					// TableGroups[0] is the same object as ActiveRecords, so the sort is applied
					// through that reference.
					TableGroups[0].Sort(scl, true, TabDef.Table.NoModified);
				}
			} else {
				// In multi-search mode the search results are sorted by the same clause before
				// grouping.
				if(_Parent.Script.BarcodeMultiSearch && SearchRecords != null) {
					SearchRecords.Sort(scl, true, TabDef.Table.NoModified);
				}
				this.TableGroups =
					ActiveRecords.Group(new Cache.SortClause(new Cache.SortField(Cell.GroupField, Cell.ReverseGroup))
								 , scl, true, "d", TabDef.Table.NoModified);
			}
			// reload the table display with the new number of items
			if(recordTable != null) {
				recordTable.ReloadData();
			}

			if(dataGrid != null) {
				dataGrid.ReloadData();
			}

			// Scrolling runs after the views reload, so row positions match the new sections.
			if(scroll_rec != null) {
				ScrollRec(scroll_rec);
			}

			// scroll to the top, but only if we've also got the tab
			if(Visibility == ViewStates.Visible) {
				// reset the title text of the page back to the parent page
				_Parent.FixScroll(reset_scroll);
				_Parent.UpdateLabel();
			}
			if (Map != null)
			{
				ReloadMap();
			}

			if (Calendar != null)
			{
				// The calendar receives the ungrouped ActiveRecords, not the sections.
				Calendar.Reload(ActiveRecords);
			}
		}

		public void ReloadTable() {
			ReloadTable(false, null);
		}

		/// <summary>
		/// Empties the sections. The views then see NumberOfSections as 1 and RowsInSection as 0.
		/// The record table reloads from this source, while the grid clears its own data.
		/// </summary>
		public void ClearTable() {
			TableGroups = null;

			if(recordTable != null) {
				recordTable.ReloadData();
			}
			if(dataGrid != null) {
				dataGrid.ClearData();
			}
		}

		/// <summary>
		/// Finds scroll_rec by reference across all sections and scrolls the existing view to its
		/// section and row.
		/// </summary>
		private void ScrollRec(Record scroll_rec) {
			for(int i = 0; i < TableGroups.Length; i++) {
				for(int j = TableGroups[i].Count, k = 0; k < j; k++) {
					if(scroll_rec == TableGroups[i][k]) {
						if(this.recordTable != null) {
							this.recordTable.ScrollToRow(i, k);
						}

						if(this.dataGrid != null) {
							this.dataGrid.ScrollToRow(i, k);
						}
					}
				}
			}
		}

		/// <summary>
		/// Does nothing when the parent manager's Check fails. Otherwise it opens a field selector
		/// on the menu's view, preset to the current sort field and direction, which calls
		/// SetSortField when a field is picked.
		/// </summary>
		private void SortRows(object sender, MenuItem item) {
			bool conflict = !this._Parent.Manager.Check();
			if(conflict) {
				return;
			}
			if(Cell.SortFields == null || Cell.SortFields.Count == 0) {
				MessageBox.Show("Sorting not enabled for this table");
				return;
			}
			Selector = new PopupFieldSelector(this.Context, global::Lanlavo.Locale.Res.DlgSelectFieldForSorting, System.Linq.Enumerable.ToArray(Cell.SortFields), Cell.SortField, Cell.ReverseSort, new PopupFieldSelector.SelectorCallback(SetSortField));
			Selector.Show((View)sender);
		}

		/// <summary>
		/// Picking a new field sorts by it with ReverseSort false, and picking the current field
		/// again flips ReverseSort; both reload the table. For example, sorted by X, choosing X
		/// reverses the order and choosing Y sorts by Y ascending. SaveGroupSort runs even when
		/// nothing changed.
		/// </summary>
		private void SetSortField(PopupFieldSelector obj) {
			if(this.Cell.SortField != obj.SelectedField) {
				Cell.SortField = obj.SelectedField;
				Cell.ReverseSort = false;
				ReloadTable();
			} else if(obj.SelectedField != null) {
				Cell.ReverseSort = !Cell.ReverseSort;
				ReloadTable();
			}
			this.Cell.SaveGroupSort();
		}

		private void GroupRows(object sender, MenuItem item) {
			bool conflict = !this._Parent.Manager.Check();
			if(conflict) {
				return;
			}
			if(Cell.GroupFields == null || Cell.GroupFields.Count == 0) {
				MessageBox.Show("Grouping not enabled for this table");
				return;
			}
			Selector = new PopupFieldSelector(this.Context, global::Lanlavo.Locale.Res.DlgSelectFieldForGrouping, System.Linq.Enumerable.ToArray(Cell.GroupFields), Cell.GroupField, Cell.ReverseGroup, new PopupFieldSelector.SelectorCallback(SetGroupField));
			Selector.Show((View)sender);
		}

		/// <summary>
		/// Same rules as SetSortField, applied to grouping. Picking null while a group field is set
		/// clears grouping, so ReloadTable falls back to one section.
		/// </summary>
		private void SetGroupField(PopupFieldSelector obj) {
			if(this.Cell.GroupField != obj.SelectedField) {
				Cell.GroupField = obj.SelectedField;
				Cell.ReverseGroup = false;
				ReloadTable();
			} else if(obj.SelectedField != null) {
				Cell.ReverseGroup = !Cell.ReverseGroup;
				ReloadTable();
			}
			this.Cell.SaveGroupSort();
		}

		/// <summary>On Android "done" keypress</summary>
		public void Search(object sender, EventArgs e) {
			// Reloads with the current search text, then judges success. In multi-search mode the
			// parent's MultiSearch result decides; otherwise found records in a non-empty
			// recordset count as success. A single match in a single section is selected and shown
			// unless NoAutoSelect is set. Non-empty text without success goes to BarcodePrompt.
			this.ReloadTable();
			
			// either say that everything is OK, or pop an alert
			bool alert = false;
			if(_Parent.Script.BarcodeMultiSearch && Barcode != null) {
				alert = _Parent.MultiSearch(this, Barcode.RawSearchText, Barcode.SearchText, Barcode.SearchField, Barcode.ValueMap);
			} else {
				alert = this.ActiveRecords.Count > 0 && this.TabDef.Recordset.Count > 0;
			}

			if(!String.IsNullOrEmpty(Barcode.SearchText) && !_Parent.Script.BarcodeMultiSearch
			  && this.TableGroups != null && this.TableGroups.Length == 1 && this.TableGroups[0].Count == 1
			  && !TabDef.Table.Barcode.NoAutoSelect) {
				this.SelectRow(0, 0);
			}

			if(!String.IsNullOrEmpty(Barcode.SearchText) && !alert) {
				_Parent.BarcodePrompt(this, Barcode.RawSearchText, Barcode.SearchText, Barcode.SearchField, Barcode.ValueMap);
			}
		}

		/// <summary>
		/// Passes the barcode box's raw text, search text, field and value map to the parent's
		/// online search.
		/// </summary>
		private void OnlineSearch(object sender, EventArgs e) {
			_Parent.OnlineSearch(this, this.Barcode.RawSearchText, this.Barcode.SearchText, this.Barcode.SearchField, this.Barcode.ValueMap, null);
		}

		/// <summary>
		/// Without an OnScan script and without a barcode box, returns false. With a box, it brings
		/// the list panel forward, parses a multi-value barcode into ValueMap, and lets the
		/// parent's SetSearch give the result.
		/// </summary>
		public bool BarcodeScan(string barcode_value, bool drop_keyboard) {
			bool found = false;

			// executes ON SCAN with the scan value
			// Currently if a table has an "On Scan" then it never filters the table, Barcode, etc.
			if (TabDef.OnScan != null && TabDef.OnScan.Count > 0)
			{
				// The scan value is exposed to the script as the %barcode variable before OnScan
				// runs.
				this._Parent.Script.Conn.SetVariable("%barcode", barcode_value);
				UI.MessageBox.Catch(() =>
				{
					TabDef.OnScan.Execute(TabDef.Recordset);
				});
				return true;
			}
			// else

			if(this.Barcode == null) {
				return false;
			}
			// switch to this tab if it's visible
			if(this.Flipper != null && this.Flipper.Active != this.TablePanel) {
				this.Flipper.Flip(this.TablePanel, true);
			}

			Barcode.ValueMap = null;

			// check for multi barcodes
			if(_Parent.Script.IsMultiBarcode(barcode_value)) {
								string[] fields = null;
				// Advanced mode parses only the field chosen in the box by SearchIndex; otherwise
				// every barcode field name is offered.
				if(this.TabDef.Table.Barcode.AdvancedMode) {
					fields = new string[] {this.TabDef.Table.Barcode.Fields[this.Barcode.SearchIndex].Field.Name};
				} else {
					fields = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(this.TabDef.Table.Barcode.Fields, n => n.Field.Name));
				}
				Barcode.ValueMap = _Parent.Script.BarcodeParse(ref barcode_value, fields);

				// BarcodeParse takes the value by ref. If the value still reads as a multi-barcode
				// after a parse that produced a map, the scan is rejected with nested exceptions,
				// the innermost carrying the value with its separators spaced out.
				if(Barcode.ValueMap != null && _Parent.Script.IsMultiBarcode(barcode_value)) {
					throw new Exception(global::Lanlavo.Locale.Res.ErrInvalidBarcode, new Exception(global::Lanlavo.Locale.Res.ErrInvalidBarcode2, new Exception(barcode_value.Replace(";", "; "))));
				}
			}

			found = _Parent.SetSearch(barcode_value);
			return found;
		}

		/// <summary>
		/// Returns false when there is no barcode box; otherwise the box's own SetSearch gives the
		/// result.
		/// </summary>
		public bool SetSearch(string text, string[] targetlist = null) {
			bool result = false;
			if (Barcode != null)
			{
				result = Barcode.SetSearch(text, targetlist);
			}
			return result ;
		}

		/// <summary>
		/// Inserts a new record through the script and opens it in the parent. The second action
		/// given to MessageBox.Catch deletes insertRec when one was created.
		/// </summary>
		public void AddClicked(object sender, MenuItem item) {
			bool conflict = !this._Parent.Manager.Check();
			if(conflict) {
				return;
			}
			Record insertRec = null;
			UI.MessageBox.Catch(() => {
				LData.TableDef tabledef = this.TabDef.Table;
				Recordset rset = this.TabDef.Recordset;

				insertRec = _Parent.Script.Insert(tabledef, rset);
				this._Parent.ShowRecord(this, tabledef, rset, insertRec, true);
			}, () => {
				if(insertRec != null) {
					insertRec.Delete();
				}
			});
		}

		/// <summary>
		/// Asks for confirmation first. Answer index 1 is Yes, matching the No/Yes order of the
		/// labels. On Yes it resets the whole recordset, reloads this tab and calls the parent's
		/// UpdateAll.
		/// </summary>
		private void ResetAllClicked(object sender, MenuItem item) {
			bool conflict = !this._Parent.Manager.Check();
			if(conflict) {
				return;
			}

			// That's right, partner, do what the sign says >;)
			Recordset rset = this.TabDef.Recordset;
			MessageBox.Ask(global::Lanlavo.Locale.Res.DlgResetAllRecords
							, global::Lanlavo.Locale.Res.DlgResetAllRecordsMsg
							, new string[] {global::Lanlavo.Locale.Res.DlgNo, global::Lanlavo.Locale.Res.DlgYes}
							, (button) => {
				if(button == 1) { // Yes pressed
					rset.ResetRecordset();
					this.RefreshTable(null);
					this._Parent.UpdateAll();
				}
			}, null);
		}

		public bool SelectRow(int section, int row) {
			return SelectRow(section, row, true);
		}

		/// <summary>
		/// An out-of-range position, which ClearSelection produces with -1, -1, clears
		/// SelectedRecord and the selection flags of every group and returns false. A valid
		/// position is either shown through ShowRecord or only flagged Selected.
		/// </summary>
		public bool SelectRow(int section, int row, bool showRecord) {
			SelectedRecord = null;

			if(TableGroups != null && section >= 0 && section < TableGroups.Length && row >= 0 &&
				row < TableGroups[section].Count) {
				SelectedRecord = TableGroups[section][row];
			}

			if(SelectedRecord == null) {
				if(TableGroups != null) {
					foreach(Recordset g in TableGroups) {
						g.ClearSelections();
					}
				}
				return false;
			}
			if(showRecord) {
				ShowRecord(SelectedRecord);
			} else {
				SelectedRecord.Selected = true;
			}
			return true;
		}

		/// <summary>
		/// Out-of-range positions are ignored.
		/// </summary>
		public void DeselectRow(int section, int row) {
			Record rec = null;

			if(TableGroups != null && section >= 0 && section < TableGroups.Length && row >= 0 &&
				row < TableGroups[section].Count) {
				rec = TableGroups[section][row];
			}

			if(rec != null) {
				rec.Selected = false;
			}
		}

		/// <summary>
		/// Stores the record before reloading the record table, so the table can draw the
		/// highlight; the grid is not reloaded here. Opening the record in the parent runs inside
		/// MessageBox.Catch.
		/// </summary>
		public void ShowRecord(Record rec) {
			SelectedRecord = rec;

			// Update the highlight
			if(recordTable != null) {
				recordTable.ReloadData();
			}
			// Point to the selected record
			UI.MessageBox.Catch(() => {
				_Parent.ShowRecord(this, this.TabDef.Table, this.TabDef.Recordset, rec, false);
			});
		}

		public void ClearSelection() {
			SelectRow(-1, -1);
		}

		public Record GetSelection() {
			return SelectedRecord;
		}

		/// <summary>
		/// Returns true for any position. Out-of-range positions do nothing; valid ones ask for a
		/// reset and then refresh whichever view exists.
		/// </summary>
		public bool ResetRow(int section, int row) {
			if(TableGroups != null && section >= 0 && section < TableGroups.Length && row >= 0 &&
				row < TableGroups[section].Count) {
				Record rec = TableGroups[section][row];
				MessageBox.Catch(() => {
					ResetRecord(TabDef.Table, rec, TableGroups[section]);
				});
				if(recordTable != null) {
					recordTable.Refresh();
				}
				if(dataGrid != null) {
					dataGrid.Refresh();
				}
			}
			return true;
		}

		public bool CanReset(int section, int row) {
			return true;
		}

		public string ResetTitle(int section, int row) {
			return global::Lanlavo.Locale.Res.ButtonReset;
		}

		/// <summary>
		/// Does nothing when the manager's Check fails, and only reports when the record cannot be
		/// reset. After confirmation, a modified record is restored with UndoSave, its ONRESET
		/// actions run, and the table reloads around it. An unmodified record is treated as new: it
		/// is deleted from its table, its ONDELETE actions run, and the table refreshes.
		/// </summary>
		private void ResetRecord(LData.TableDef table, Record rec, Recordset rset) {
			bool conflict = !this._Parent.Manager.Check();
			if(conflict) {
				return;
			}
			if(!rec.CanReset) {
				MessageBox.Show(global::Lanlavo.Locale.Res.DlgNoChangesToReset);
				return;
			}
			string prompt = rec.IsModified ? global::Lanlavo.Locale.Res.DlgDiscardRecordChanges :
					global::Lanlavo.Locale.Res.DlgDiscardNewRecord;
			MessageBox.Ask(global::Lanlavo.Locale.Res.DlgResetRecord, prompt, new string[] {global::Lanlavo.Locale.Res.DlgNo, global::Lanlavo.Locale.Res.DlgYes}, (button) => {
				if(button == 1) { // YES
					// Restore data if it's not a new record
					if(rec.IsModified) {
						rec.UndoSave();
						ExecuteOnResetAction(rec, rset, () => {
							RecordChanged(rec);
						});
					} else {
						rec.Table.DeleteRecord(rec.Key);
						ExecuteOnDeleteAction(rec, rset, () => {
							RefreshTable(null);
						});
					}
				}
			}, null);
		}

		private void ShowPopup(object sender, MenuItem item) {
			// The button pane is built on the first click and reused afterwards.
			if(Popup == null) {
				Popup = new PopupButtonPane(Context, this, TabDef.Table.PopupButtons);
			}
			Popup.Show((View)sender);
		}

		/// <summary>
		/// Requires Map to exist; ReloadTable checks for it before calling.
		/// </summary>
		public void ReloadMap()
		{
			Map.Reload();
			Map.CenterMap();
		}

		/// <summary>
		/// time is in seconds: new TimeSpan(0, 0, 125) formatted with "g" gives 0:02:05. Distance
		/// text comes from Global.Constants.Distance. The map panel is refreshed so the bound
		/// fields show the new values.
		/// </summary>
		public void UpdateMapRoute(int distance = 0, int time = 0, string? directions = null) {            
			this.MapRouteDistance = Global.Constants.Distance(distance);
			this.MapRouteTime = (new TimeSpan(0, 0, time)).ToString("g");
			this.MapRouteDirections = directions;

			if (MapPanel != null) {
				MapPanel.Refresh();
			}
		}

		// *Required by Interfaces.IRecordTable
		public Record GetRecord() {
			return null;
		}

		/// <summary>
		/// Reloads and scrolls to the changed record, then calls the parent's ReloadHidden with
		/// this tab.
		/// </summary>
		public void RecordChanged(Record rec) {
			ReloadTable(false, rec);
			_Parent.ReloadHidden(this);
		}

		public void RemoveRecord(Record rec) {
			rec.Delete();
		}

		// *Required by Interfaces.ITable
		public void RefreshTable(Record rec) {
			ReloadTable(false, null);
			_Parent.ReloadHidden(this);
		}

		public int GetTableHeight() {
			return 1;
		}

		// *Required by Interfaces.ITableBase
		public bool CanStretch() {
			return true;
		}

		public int NumberOfSections() {
			return TableGroups?.Length ?? 1;  // returns either TableGroups.Length if it's not null, or 1 if it's null
		}

		/// <summary>
		/// Section titles exist only while a group field is set; an ungrouped section has none.
		/// </summary>
		public string TitleOfSection(int section) {
			if(TableGroups != null && section >= 0 && section < TableGroups.Length && Cell.GroupField != null) {
				return TableGroups[section].GroupName;
			}
			return null;
		}

		public int RowsInSection(int section) {
			if(TableGroups == null || section < 0 || section >= TableGroups.Length) {
				return 0;
			}
			return TableGroups[section].Count;
		}

		/// <summary>
		/// Bounds-checked lookup, also used by ExecuteIconAction; invalid positions return null.
		/// </summary>
		public Record GetData(int section, int row) {
			if(TableGroups != null && section >= 0 && section < TableGroups.Length && row >= 0 &&
				row < TableGroups[section].Count) {
				return TableGroups[section][row];
			}
			return null;
		}

		public LData.CellDef GetCellLayout() {
			return Cell;
		}

		public LData.CellDef GetCellLayout(int section, int row) {
			return Cell;
		}

		public Common.DisableEnum DisableState() {
			return Common.DisableEnum.Enabled;
		}

		public string GetLabel() {
			return "";
		}

		/// <summary>Execute a CellDef.IconObj's actions</summary>
		/// <remarks>Handles updating the tab.</remarks>
		/// <param name="icon">The icon to execute.</param>
		/// <param name="section">The cell's section.</param>
		/// <param name="row">The cell's row.</param>
		public void ExecuteIconAction(LData.CellDef.IconObj icon, int section, int row) {
			// Positions without a record are skipped. The completion callback passes the record to
			// RecordChanged, which reloads and scrolls to it.
			Record rec = GetData(section, row);
			if(rec != null) {
				icon.Execute(_Parent.Script, null, this.TabDef.Recordset, rec, null, null, () => {
					RecordChanged(rec);
				});
			}
		}

				/// <summary>
				/// Runs the cell definition's child elements named by the tag (ONRESET or ONDELETE)
				/// as a function list against the record and recordset, and only when at least one
				/// such element exists. The callback runs in both cases.
				/// </summary>
				private void ExecuteResetAction(string xmlActionTag, Record rec, Recordset rset, System.Action? callback = null) {
			if (TabDef.Table.Cell.Xml.GetChildren(xmlActionTag).ToArray().Length > 0) {
				UI.MessageBox.Catch(() =>
				{
					Functions.FunctionList program = new Functions.FunctionList(TabDef.Table.Cell.Xml, xmlActionTag, null, null, null, _Parent.Script);
					program.Execute(rset, rec);
				});
			}

			callback?.Invoke();
		}

		public void ExecuteOnResetAction(Record rec, Recordset rset, System.Action? callback = null) {
			ExecuteResetAction("ONRESET", rec, rset, callback);
		}

		public void ExecuteOnDeleteAction(Record rec, Recordset rset, System.Action? callback = null) {
			ExecuteResetAction("ONDELETE", rec, rset, callback);
		}
	}
}
