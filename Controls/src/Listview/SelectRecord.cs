/*
 * A modal picker lists records from one or more recordsets, one section per TableNode, and passes
 * the chosen section node and row index to a callback. The constructor only stores its arguments.
 * SetFunction and SetSelector take effect only if called before Show, which builds the header, the
 * optional button and selector, and the RecordTable. The table pulls sections, rows and cell
 * definitions back through the IRecordTable methods, and taps go to SelectRow. Closing goes
 * through Dismiss, which runs the optional cleanup action first.
 */
using System;
using System.Collections.Generic;

using Android.Views;
using Android.Widget;
using Android.Util;

namespace Listview
	{
		//========================================================================
		public class SelectRecord : Android.App.Dialog, Common.IRecordTable
			{
			/// <summary>
			/// Each node is one section: a heading, the cell definition that draws its rows, the
			/// records shown as rows, and a tab.
			/// </summary>
			public class TableNode
				{
				public string Label { get; set; }
				public LScript.CellDef Cell { get; set; }
				public Cache.Recordset Records { get; set; }
				public Tab Page { get; set; }

				public TableNode(string label, LScript.CellDef cell, Cache.Recordset records, Tab page)
					{
					Label = label;
					Cell = cell;
					Records = records;
					Page = page;
					}
				}
			//-------------------------------------------------------------------------------
			public class TableList : List<TableNode>
				{
				}
			//-------------------------------------------------------------------------------
			public delegate void SelectRecordCallback(SelectRecord obj);

			private Window _Window;
			private string Title;
			private Controls.StaticTextField Subtitle;
			private TableList Items;
			private Controls.GroupBox Top;
			private Controls.RecordTable Table;
			private CallbackFunc Callback;
			private Action CleanupFunc;

			private string FunctionTitle = null;
			private SelectRecordCallback FunctionAction = null;
			private Controls.Button FunctionButton = null;

			private string[] SelectorList = null;
			private SelectRecordCallback SelectorAction = null;
			private Controls.ComboBox SelectorControl = null;
			private Controls.GroupBox SelectorGroup;
			private Common.SimpleField<string> SelectorData;
			/// <summary>
			/// Returns the selector's current value, or an empty string when SetSelector was never
			/// called.
			/// </summary>
			public string SelectorValue
				{
				get { return (SelectorData != null) ? SelectorData.Value : ""; }
				}
			//-------------------------------------------------------------------------------
			public delegate void CallbackFunc(TableNode node, int index);
			//-------------------------------------------------------------------------------
			public SelectRecord(Window window, string title, TableList items, CallbackFunc callback, Action cleanup_func = null) : base(window.Activity)
				{
				_Window = window;
				Title = title;
				Items = items;
				Callback = callback;
				CleanupFunc = cleanup_func;
				}
			//-------------------------------------------------------------------------------
			public void SetFunction(string title, SelectRecordCallback action)
				{
				FunctionTitle = title;
				FunctionAction = action;
				}
			//-------------------------------------------------------------------------------
			public void SetSelector(string[] selector_list, string current_selection, SelectRecordCallback action)
				{
				SelectorList = selector_list;
				SelectorData = new Common.SimpleField<string>();
				SelectorData.Options = SelectorList;
				SelectorData.Value = current_selection;
				SelectorAction = action;
				}
			//-------------------------------------------------------------------------------
			public void UpdateTable(TableList items)
				{
				if (items != Items)
					{
					if (Items != null)
						Items.Clear();
					Items = items;
					Table.ReloadData();
					}
				}
			//-------------------------------------------------------------------------------
			public override void Show()
				{
				string subtitle = null;

				Top = Controls.GroupBox.Col(_Window.Activity);
				Top.SetPadding(Global.Constants.Margin, Global.Constants.Margin, Global.Constants.Margin, Global.Constants.Margin);

				if (string.IsNullOrEmpty(Title))
					Title = Lanlavo.Locale.Res.DlgSelectARecord;

				// The search is for a literal backslash followed by n, not a newline. Example:
				// "Orders\nToday" typed with a backslash gives index 6, so the title becomes
				// "Orders" and the subtitle, taken from index 8, is "Today".
				int index = Title.IndexOf("\\n");
				if (index != -1)
					{
					subtitle = Title.Substring(index + 2);
					Title = Title.Substring(0, index);
					}
				SetTitle(Title);

				if (string.IsNullOrEmpty(subtitle) == false)
					{
					Subtitle = new Controls.StaticTextField(_Window.Activity, new Common.StaticFieldData(subtitle), false, false);
					Top.AddControl(Subtitle);
					}

				// The button appears only when both a title and an action were given. A tap closes
				// the dialog, which runs cleanup, before the action receives this dialog.
				if (string.IsNullOrEmpty(FunctionTitle) == false && FunctionAction != null)
					{
					FunctionButton = new Controls.Button(_Window.Activity, FunctionTitle, () =>
						{
						Dismiss();
						FunctionAction(this);
						}, false);
					Top.AddControl(FunctionButton);
					}

				if (SelectorList != null && SelectorList.Length > 0)
					{
					// Hooked on the field's OnSelect event, so the action gets this dialog and can
					// read SelectorValue.
					if (SelectorAction != null)
						SelectorData.OnSelect += (sender, e) =>
							{
							SelectorAction(this);
							};

					SelectorControl = new Controls.ComboBox(_Window.Activity, SelectorData, true, false, false, false, null, true);
					SelectorGroup = Controls.GroupBox.Box(_Window.Activity, null);

					SelectorGroup.AddControl(SelectorControl);
					Top.AddControl(SelectorGroup);
					}

				Table = new Controls.RecordTable(_Window.Activity, this, null, true);
				// The table's record argument is unused because SelectRow looks the record up
				// again by index.
				Table.OnClick += (section, row, rec) =>
					{
					SelectRow(section, row);
					};
				Top.AddControl(Table);

				SetContentView(Top);
				base.Show();
				}
			//-------------------------------------------------------------------------------
			public override void Dismiss()
				{
				if (CleanupFunc != null)
					CleanupFunc();
				base.Dismiss();
				}
			//-------------------------------------------------------------------------------
			public bool SelectRow(int section, int row, bool showRecord)
				{
				if (section >= 0 && section < Items.Count &&
					row >= 0 && row < Items[section].Records.Count)
					{
					Dismiss();
					if (Callback != null)
						Callback(Items[section], row);
					if (CleanupFunc != null)
						CleanupFunc();
					return true;
					}
				return false;
				}
			//-------------------------------------------------------------------------------
			public bool SelectRow(int section, int row)
				{
				return SelectRow(section, row, true);
				}
			//-------------------------------------------------------------------------------
			public void DeselectRow(int section, int row)
				{
				}
			//-------------------------------------------------------------------------------
			public void ClearSelection()
				{
				SelectRow(-1, -1);
				}
			//-------------------------------------------------------------------------------
			public Cache.Record GetSelection()
				{
				return null;
				}
			//-------------------------------------------------------------------------------
			public bool ResetRow(int section, int row)
				{
				return false;
				}
			//-------------------------------------------------------------------------------
			public bool CanReset(int section, int row)
				{
				return false;
				}
			//-------------------------------------------------------------------------------
			public string ResetTitle(int section, int row)
				{
				return "Reset";
				}
			//-------------------------------------------------------------------------------
			public int GetTableHeight()
				{
				return 10;
				}
			//-------------------------------------------------------------------------------
			public bool CanStretch()
				{
				return true;
				}
			//-------------------------------------------------------------------------------
			public int NumberOfSections()
				{
				return Items.Count;
				}
			//-------------------------------------------------------------------------------
			public string TitleOfSection(int section)
				{
				return Items[section].Label;
				}
			//-------------------------------------------------------------------------------
			public int RowsInSection(int section)
				{
				return Items[section].Records.Count;
				}
			//-------------------------------------------------------------------------------
			public Cache.Record GetData(int section, int row)
				{
				return Items[section].Records[row];
				}
			//-------------------------------------------------------------------------------
			public LScript.CellDef GetCellLayout()
				{
				if (Items == null || Items.Count == 0)
					return null;
				return Items[0].Cell;
				}
			//-------------------------------------------------------------------------------
			public LScript.CellDef GetCellLayout(int section, int row)
				{
				if (Items == null || Items.Count <= section)
					return GetCellLayout();
				return Items[section].Cell;
				}
			//-------------------------------------------------------------------------------
			public Common.DisableEnum DisableState()
				{
				return Common.DisableEnum.Enabled;
				}
			//-------------------------------------------------------------------------------
			public string GetLabel()
				{
				return "";
				}
			//-------------------------------------------------------------------------------
			public void ExecuteIconAction(LScript.CellDef.IconObj icon, int section, int row)
				{
				icon.Execute(null, null, Items[section].Records, Items[section].Records[row], null, null, null);
				}
			//-------------------------------------------------------------------------------
			}
		}
