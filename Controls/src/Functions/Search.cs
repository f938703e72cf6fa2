/*
 * Runs a record search for the record view and shows the results in a search window, where a pick
 * is handed to the ONSELECT functions. Execute loads the table in a task, then Execute2 builds the
 * clause, colours and cell layout from the XML. It then takes either the offline path, which
 * filters a cached recordset, or the online path, which builds a server query and updates a
 * recordset through the connection. Both paths end in Refresh, which auto-selects a single hit,
 * handles zero hits, or sorts and groups the results. The object is also the window's data source,
 * answering section and row queries from ActiveRecordsets, and Cleanup drops all of this state.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using XmlLib;
using Cache;
using Common;
using static Listview.LScript;
using Locale = Lanlavo.Locale;
using static Recview.RScript;
using MessageBox = UI.MessageBox;
using Preferences = Common.Preferences;
using System.Linq;

namespace Functions
{
	public class Search : FunctionBase, IRecordTable, ITable<CellDef, Record>, ITableBase, IControlData
	{
		/// <summary>
		/// Holds the row last selected or deselected. It is cleared by Cleanup, by ClearSelection,
		/// and by any out-of-range index.
		/// </summary>
		private Record SelectedRecord;

		#region "Elements"

			public string Formname { get; private set; }
			public string Preload { get; private set; }
			public string OnlineOption { get; private set; }
			public string OfflineRecordsetName { get; private set; }
			public bool AutoSelect { get; private set; }
			public bool SuppressMessage { get; private set; }
			public bool NoNetwork { get; private set; }
			public bool SuccessTone { get; private set; }
			public FunctionList OnSelect { get; private set; }
			public FunctionList NotFound { get; private set; }

			public Table Table { get; private set; }
			public Recordset OfflineRecordset { get; private set; }
			public TestClause SearchClause { get; private set; }
			public ColorList Colors { get; private set; }
			public CellDef Cell { get; private set; }
			public Recordset BaseRecordset { get; private set; }
			/// <summary>
			/// These are the sections shown in the window: the base set alone, or the recordsets
			/// returned by Group when the cell layout has a group field.
			/// </summary>
			public Recordset[] ActiveRecordsets { get; private set; }
			public Recview.SearchWindow SearchWindow { get; private set; }
    
			/// <summary>
			/// Feeds the $SRC$ placeholder and the default title. Offline sets it to Cache and
			/// Online sets it to Server before their tasks start.
			/// </summary>
			private String _Source = "Cache";
			public string Title
			{
				get
				{
					string result = null;
					// For example, with TitleFormat "$SRC$: $COUNT$" and 12 server results, the
					// text becomes "Server: 12" before ConvertSpecial runs. An empty format, or
					// one that converts to nothing, falls back to "Server results".
					int SetCount = BaseRecordset != null ? BaseRecordset.Count : 0;
					if (!string.IsNullOrEmpty(TitleFormat))
					{
						result = TitleFormat;
						result = result.Replace("$SRC$", _Source);
						result = result.Replace("$COUNT$", SetCount.ToString());
						result = Table.Conn.ConvertSpecial(null, result);
					}
					if (string.IsNullOrEmpty(result))
					{
						result = _Source + " results";
					}
					if (!string.IsNullOrEmpty(SubtitleFormat))
					{
						string subtitle = SubtitleFormat;
						subtitle = subtitle.Replace("$SRC$", _Source);
						subtitle = subtitle.Replace("$COUNT$", SetCount.ToString());
						subtitle = Table.Conn.ConvertSpecial(null, subtitle);
            
						if (!string.IsNullOrEmpty(subtitle))
						{
							// The join uses the two characters backslash and n, not a newline
							// character, and it is added only when the converted subtitle is
							// non-empty.
							result = result + "\\n" + subtitle;
						}
					}
					return result;
				}
			}
			public string TitleFormat { get; private set; }
			public string SubtitleFormat { get; private set; }

		#endregion
    
		#region "Constructor/Destructor"
    
			public Search(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
				: base(xml, control, recview, listview_obj, listview)
			{
				AutoSelect = xml.Bool("auto");
				SuppressMessage = xml.Bool("nomsg");
				NoNetwork = xml.Bool("nonetwork");
				SuccessTone = xml.Bool("successtone");
				Formname = xml["form"];
				// Preload defaults to "*" when it is missing or empty, and it is handed to
				// GetTable when Execute loads the table.
				Preload = Xml["preload"];
				if (string.IsNullOrEmpty(Preload))
				{
					Preload = "*";
				}
				OnlineOption = xml["option"];
				OfflineRecordsetName = xml["set"];
				OnSelect = new FunctionList(xml, "ONSELECT", control, recview, listview_obj, listview);
				NotFound = new FunctionList(xml, "NOTFOUND", control, recview, listview_obj, listview);
				TitleFormat = xml["title"];
				SubtitleFormat = xml["subtitle"];
			}
    
			/// <summary>
			/// Drops all search state, so the next Execute builds a fresh recordset. It runs after
			/// a failed initialisation and whenever Refresh decides not to keep the result set.
			/// </summary>
			public void Cleanup()
			{
				Table = null;
				OfflineRecordset = null;
				SearchClause = null;
				Colors = null;
				Cell = null;
				BaseRecordset = null;
				ActiveRecordsets = null;
				SearchWindow = null;
				SelectedRecord = null;
			}
    
		#endregion

		#region "Actions"
    
			public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
			{
				// Table loading runs as a task on the record view's manager. Execute2 is called
				// from the second delegate, so it reads the Table set by the first one.
				Recview.Manager.Start(delegate (TaskInstance t) {
					Table = Recview.Conn.GetTable(Formname, Preload);
					return null;
				}, delegate (TaskInstance t) {
					Execute2(rset, rec, other_set, other_rec);
				},
					true);
			}

			public void Execute2(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
			{
				try
				{
					if (Table == null)
					{
						throw new Exception("Table '" + Formname + "' undefined");
					}
					if (!string.IsNullOrEmpty(OfflineRecordsetName))
					{
						// The set attribute may list several comma-separated names, and the first
						// one the table defines is used. For example, "a,b" with only b defined
						// picks b; if none is defined, the search throws.
						foreach (string NAME in (OfflineRecordsetName ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
						{
							if (Table.HasRecordset(NAME))
							{
								OfflineRecordset = Table.GetRecordset(NAME);
								break;
							}
						}
						if (OfflineRecordset == null)
						{
							throw new Exception("Offline recordset '" + OfflineRecordsetName + "' not defined for table " + Formname);
						}
					}
					XmlNode x = Xml.Child("SEARCH");
					if (x != null)
					{
						// Without a SEARCH child, Offline returns the whole offline recordset and
						// Online builds no query from a clause.
						bool blank_allowed = !x.Bool("no_blank_match");
						SearchClause = new TestClause(x, Table, null, blank_allowed, false);
					}
					Colors = new ColorList(Xml.Child("COLORLIST"));
					XmlNode x2 = Xml.Child("CELL");
					if (x2 == null)
					{
						// CELL is preferred and COLUMNSET is the fallback. Having neither aborts
						// the search.
						x2 = Xml.Child("COLUMNSET");
					}
					if (x2 != null)
					{
						Cell = new CellDef(x2, Table, Colors);
					}
					else
					{
						throw new Exception("Can't find CELL or COLUMNSET in Search function");
					}
					// A resolved offline recordset selects the cached path; otherwise the search
					// goes to the server.
					if (OfflineRecordset != null)
					{
						Offline();
					}
					else
					{
						Online();
					}
				}
				catch (Exception ex)
				{
					// Any failure up to this point clears partial state and is rethrown wrapped,
					// with the original exception as the inner one.
					Cleanup();
					throw new Exception("Failed to initialize for Search", ex);
				}
			}
    
		#endregion
    
		#region "Active Table"
    
			public void ReloadTable()
			{
				ActiveRecordsets = null;
				if (BaseRecordset == null)
				{
					return;
				}
				// The primary sort comes from the cell's SortField. Each SecondarySort field other
				// than the primary is appended in order, and the first secondary starts the clause
				// when there is no primary. For example, SortField A with secondaries A and B
				// sorts by A, then B.
				SortClause sort_clause = null;
				if (Cell.SortField != null)
				{
					sort_clause = new SortClause(new SortField(Cell.SortField, Cell.ReverseSort));
				}
				if (Cell.SecondarySort != null)
				{
					foreach (Field f in Cell.SecondarySort)
					{
						if (!f.Equals(Cell.SortField))
						{
							if (sort_clause == null)
							{
								sort_clause = new SortClause(new SortField(f, Cell.ReverseSecondary));
							}
							else
							{
								sort_clause.Elements.Add(new SortField(f, Cell.ReverseSecondary));
							}
						}
					}
				}
				if (Cell.GroupField == null)
				{
					ActiveRecordsets = new Recordset[] { BaseRecordset };
					if (sort_clause != null)
					{
						ActiveRecordsets[0].Sort(sort_clause);
					}
				}
				else
				{
					// With a group field, Group receives the group field's sort and the row sort
					// and returns the sections. Without one, the base set is the single section
					// and is sorted directly.
					ActiveRecordsets = BaseRecordset.Group(
						new SortClause(new SortField(Cell.GroupField, Cell.ReverseGroup)),
						sort_clause);
				}
			}
    
		#endregion
    
		#region "Offline"
    
			public void Offline()
			{
				// If the manager's Check fails, nothing runs and no window appears.
				if (!Recview.Manager.Check())
				{
					return;
				}
				_Source = "Cache";
				MessageBox.Catch(delegate () {
					// The Offline(TaskInstance) overload does the work as a task. The
					// Refresh(TaskInstance) overload runs afterwards and refreshes only if the
					// task succeeded.
					Recview.Manager.Start(Offline, Refresh, true);
				});
			}
    
			private object Offline(TaskInstance task)
			{
				task.Init(Locale.Res.DlgOfflineSearch, 1);
				// Clearing first means a task that throws leaves no earlier result set behind.
				BaseRecordset = null;
				if (OfflineRecordset == null)
				{
					throw new Exception("Offline recordset not defined");
				}
				if (SearchClause == null)
				{
					BaseRecordset = OfflineRecordset;
				}
				else
				{
					// The search clause is tested with the record view's current record as its
					// context.
					BaseRecordset = OfflineRecordset.Search(SearchClause, Recview.Rec);
				}
				return null;
			}
    
		#endregion
    
		#region "Online"
    
			public void Online()
			{
				if (!Recview.Manager.Check())
				{
					return;
				}
				_Source = "Server";
				MessageBox.Catch(delegate () {
					Recview.Manager.Start(Online, Refresh, true);
				});
			}
    
			private object Online(TaskInstance task)
			{
				// An option attribute wins and is filled with the current record's values.
				// Otherwise the clause builds the server query, after connecting within this task.
				String query = null;
				if (!string.IsNullOrEmpty(OnlineOption))
				{
					query = Recview.Rec.InsertValues(OnlineOption, false, false, false);
				}
				else if (SearchClause != null)
				{
					Table.Conn.Connect(task);
					query = SearchClause.BuildServerQuery(Recview.Rec);
				}
                // When no query was built on a Remedy server, "1=1" is used, so the recordset gets
                // an explicit always-true condition instead of an empty one.
                if (String.IsNullOrEmpty(query) && Table.Conn.ServerType == Conn.ServerEnum.Remedy)
                {
                    query = "1=1";

                }
				// The first online search creates a recordset named Search_ plus the table name.
				// Later searches on the same object change its query until Cleanup clears it.
				if (BaseRecordset == null)
				{
					BaseRecordset = new Recordset(Table, "Search_" + Table.TableName, query);
				}
				else
				{
					BaseRecordset.ChangeQuery(query);
				}
				// The recordset is updated through the connection inside the same task, so Refresh
				// sees the new rows.
				Table.Conn.BackgroundUpdate(task, new Recordset[] { BaseRecordset }, null, null);
				return null;
			}
    
			private void Refresh(TaskInstance task)
			{
				if (task.Success)
				{
					Refresh();
				}
			}
    
		#endregion
    
		#region "Window"
    
			public void Refresh()
			{
				// keep_set decides the outcome. No result set closes the window; a single hit with
				// AutoSelect is selected at once; zero hits run NOTFOUND or show a message. Only a
				// kept set is reloaded and shown, and every other case ends in Cleanup.
				bool keep_set = true;
				if (BaseRecordset == null)
				{
					keep_set = false;
					if (SearchWindow != null)
					{
						SearchWindow.Close();
					}
				}
				else if (BaseRecordset.Count == 1 && AutoSelect)
				{
					ActiveRecordsets = new Recordset[] { BaseRecordset };
					SelectRow(0, 0);
					keep_set = false;
					if (SuccessTone)
					{
						MessageBox.PlayTone();
					}
				}
				else if (BaseRecordset.Count == 0)
				{
					// With zero hits, the set is still kept and the window shows it empty, unless
					// NoNetwork is set.
					if (NotFound != null && NotFound.Count > 0)
					{
						NotFound.Execute(Recview.Rset, Recview);
					}
					else if (!SuppressMessage)
					{
						MessageBox.Show("No matches found");
					}
					if (NoNetwork)
					{
						keep_set = false;
						if (SearchWindow != null)
						{
							SearchWindow.Close();
						}
					}
				}
				if (keep_set)
				{
					ReloadTable();
					if (SearchWindow == null)
					{
						// The first refresh opens the window with this object as its data source;
						// later ones refresh the open window.
						SearchWindow = Window.ShowSearch(this);
					}
					else
					{
						SearchWindow.Refresh();
					}
				}
				else
				{
					Cleanup();
				}
			}
    
			public bool SelectRow(int section, int row, bool showRecord)
			{
				// Out-of-range indexes clear the selection. The method returns true when ONSELECT
				// is empty or no record is chosen, and false after ONSELECT runs and the window
				// closes.
				if (ActiveRecordsets != null && section >= 0 && section < ActiveRecordsets.Length && row >= 0 && row < ActiveRecordsets[section].Count)
				{
					SelectedRecord = ActiveRecordsets[section][row];
				}
				else
				{
					SelectedRecord = null;
				}
				if (OnSelect.Count == 0 || SelectedRecord == null)
				{
					return true;
				}
				MessageBox.Catch(delegate () {
					OnSelect.Execute(Recview.Rset, Recview, BaseRecordset, SelectedRecord);
				});
				if (SearchWindow != null)
				{
					SearchWindow.Close();
				}
				return false;
			}
    
			public bool SelectRow(int section, int row)
			{
				return SelectRow(section, row, true);
			}
    
			public void DeselectRow(int section, int row)
			{
				// A valid row is stored in SelectedRecord and its Selected flag is cleared;
				// out-of-range indexes only clear SelectedRecord.
				if (ActiveRecordsets != null && section >= 0 && section < ActiveRecordsets.Length && row >= 0 && row < ActiveRecordsets[section].Count)
				{
					SelectedRecord = ActiveRecordsets[section][row];
				}
				else
				{
					SelectedRecord = null;
				}
				if (SelectedRecord != null)
				{
					SelectedRecord.Selected = false;
				}
			}
    
		#endregion

		#region "IControlData"
    
			public DisableEnum DisableState()
			{
				return DisableEnum.Enabled;
			}
    
			public string GetLabel()
			{
				return Locale.Res.DlgSelectARecord;
			}
    
			public void ClearSelection()
			{
				SelectedRecord = null;
			}

			public Record GetSelection()
			{
				return SelectedRecord;
			}

			public List<Record> GetSelections()
			{
				return null;
			}
    
			public bool CanReset(int section, int row)
			{
				return false;
			}
    
			public string ResetTitle(int section, int row)
			{
				return Locale.Res.ButtonReset;
			}
    
			public bool ResetRow(int section, int row)
			{
				return true;
			}
    
			public int GetTableHeight()
			{
				// Integer division of 20 by the number of cell lines, so 3 lines give 6. A Cell
				// with at least one line must exist.
				return 20 / Cell.Lines.Count;
			}
    
			public bool CanStretch()
			{
				return true;
			}
    
			public int NumberOfSections()
			{
				if (ActiveRecordsets != null)
				{
					return ActiveRecordsets.Length;
				}
				// Before any results exist, the window is told there is one section, which
				// RowsInSection reports as empty.
				return 1;
			}
    
			public string TitleOfSection(int section)
			{
				// Section titles appear only when grouping is on, and they are the group names of
				// the returned recordsets.
				if (ActiveRecordsets != null && section >= 0 && section < ActiveRecordsets.Length && Cell.GroupField != null)
				{
					return ActiveRecordsets[section].GroupName;
				}
				return null;
			}
    
			public int RowsInSection(int section)
			{
				if (ActiveRecordsets == null || section < 0 || section >= ActiveRecordsets.Length)
				{
					return 0;
				}
				return ActiveRecordsets[section].Count;
			}
    
			public Record GetData(int section, int row)
			{
				if (ActiveRecordsets != null && section >= 0 && section < ActiveRecordsets.Length && row >= 0 && row < ActiveRecordsets[section].Count)
				{
					return ActiveRecordsets[section][row];
				}
				return null;
			}
    
			public CellDef GetCellLayout()
			{
				return Cell;
			}
    
			public CellDef GetCellLayout(int section, int row)
			{
				return Cell;
			}
    
			public void ExecuteIconAction(CellDef.IconObj icon, int section, int row)
			{
				Record REC = GetData(section, row);
				if (REC != null)
				{
					// The icon acts on the section's recordset and the row's record, and refreshes
					// the search when its completion delegate is called.
					icon.Execute(Listview, Recview, ActiveRecordsets[section], REC, null, null, delegate () {
						Refresh();
					});
				}
			}

		#endregion
	}
}
