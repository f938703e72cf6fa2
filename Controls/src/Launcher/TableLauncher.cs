/*
 * Shows the same scripts as the grid launcher, as a table with one row per script: an icon beside
 * the script's name badge and its status. Sections follow ScriptManager groups, or a single
 * section holding the lite script in lite mode. Every row shares one CellLayout. Cells answer taps
 * by calling the launcher directly, while SelectRow and ResetRow serve the table's own requests.
 * No selection is kept: deselecting and clearing do nothing, and GetSelection returns null. The
 * clear-cache action is offered unless the HideClearCacheIcon preference is set.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Util;

using Common;
using Controls;
using Global;
using UI;

namespace Launcher
{
	public class TableLauncher : BaseLauncher, ITable<TableLauncher.ScriptTable.CellLayout, Script>
	{
		private ScriptTable _table;
		private ScriptTable.CellLayout _Layout;

		/// <summary>
		/// Every row shares one cell layout, which must exist before the table asks for it.
		/// </summary>
		public TableLauncher(Launcher launcher, UI.MenuItem[] items)
			: base(launcher)
		{
			// Created before the table, so GetCellLayout already has an instance when the table
			// asks for one.
			_Layout = new ScriptTable.CellLayout();
			_table = new ScriptTable(launcher, this, items);
			AddView(_table, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
		}

		public override void Reload()
		{
			_table.ReloadData();
		}

		public int GetTableHeight()
		{
			return 1;
		}

		public bool CanStretch()
		{
			return true;
		}

		public class ScriptTable : Controls.Table<ScriptTable.Cell, ScriptTable.CellLayout, Common.Script>
		{
			/// <summary>
			/// Kept so that cells can reach the launcher from their click handlers.
			/// </summary>
			Launcher _launcher;
			public ScriptTable(Launcher launcher, TableLauncher window, UI.MenuItem[] tool_items)
				: base(launcher, window, tool_items, true)
			{
				_launcher = launcher;
			}

			/// <summary>
			/// Adds no members. A single instance serves every row.
			/// </summary>
			public class CellLayout : CellLayoutBase
			{
			}

			public class Cell : LinearLayout, ICell<CellLayout, Script>
			{
				private ScriptTable _parent;

				private Script _script;

				private ImageView _icon;
				private TextView _name;
				private TextView _status;

				public Cell()
					: base(UI.DrabelioActivity.CurrentActivity)
				{
					Orientation = Android.Widget.Orientation.Horizontal;
					SetBackgroundColor(Color.White);
					SetPadding(2, 2, 2, 2);

					// Both handlers read _parent and _script when they fire, so Init and SetData
					// must run before the first tap.
					Click += delegate { _parent._launcher.SelectScript(_script); };
					LongClick += delegate { _parent._launcher.AskScriptClearCache(_script); };
				}

				/// <summary>
				/// Uses the current height once the cell has been laid out. Before that, Measure(0,
				/// 0) passes unspecified specs, so the cell reports its natural content height.
				/// </summary>
				public float CellHeight(Script script, CellLayout cell_layout, int section, int row)
				{
					int h = Height;
					if (h == 0)
					{
						Measure(0, 0);
						h = MeasuredHeight;
					}
					return h;
				}

				/// <summary>
				/// Rebuilds the children from scratch. RemoveAllViews keeps a repeated Init from
				/// stacking a second set of views.
				/// </summary>
				public void Init(object parent, CellLayout cell_layout)
				{
					_parent = (ScriptTable)parent;
					RemoveAllViews();
					LinearLayout.LayoutParams lp;

					// The icon is a fixed square, centred vertically, and followed by a vertical
					// column with the name above the status.
					lp = new LinearLayout.LayoutParams(Constants.IconSize, Constants.IconSize);
					lp.Gravity = GravityFlags.Center;
					_icon = new ImageView(_parent.Context);
					_icon.SetScaleType(ImageView.ScaleType.FitCenter);
					_icon.SetPadding(Constants.IconPadding, Constants.IconPadding, Constants.IconPadding, Constants.IconPadding);
					AddView(_icon, lp);

					var line1 = new LinearLayout(_parent.Context);
					line1.Orientation = Android.Widget.Orientation.Vertical;
					lp = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
					line1.SetPadding(4, 0, 4, 0);
					AddView(line1, lp);

					_name = new TextView(_parent.Context);
					_name.SetTextColor((Color)Setup.Instance.TableLargeFont.Color);
					_name.SetTextSize(Android.Util.ComplexUnitType.Sp, Setup.Instance.TableLargeFont.Size);
					_name.SetTypeface(Setup.Instance.TableLargeFont, Setup.Instance.TableLargeFont);
					_name.SetSingleLine(true);
					_name.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
					line1.AddView(_name, LayoutParams.WrapContent, LayoutParams.WrapContent);
					
					_status = new TextView(_parent.Context);
					// When the small table font has no colour, the status text falls back to the
					// subtitle text constant.
					_status.SetTextColor(Setup.Instance.TableSmallFont.Color == null ? Constants.SubtitleText : (Color)Setup.Instance.TableSmallFont.Color);
					_status.SetTextSize(Android.Util.ComplexUnitType.Sp, Setup.Instance.TableSmallFont.Size);
					_status.SetTypeface(Setup.Instance.TableSmallFont, Setup.Instance.TableSmallFont);
					_status.SetSingleLine(true);
					_status.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
					line1.AddView(_status, LayoutParams.WrapContent, LayoutParams.WrapContent);
				}

				/// <summary>
				/// Shows the name with its badge, unlike the grid, which keeps the badge in a
				/// separate view.
				/// </summary>
				public void SetData(Script script, CellLayout cell_layout, int section, int row)
				{
					_script = script;

					string name = script.NameBadge;
					_name.Text = name;

					_icon.SetImageDrawable(script.GetIcon());

					// The same lock rule as the grid: while locked, a secure script shows the
					// login-required message.
					bool locked = Common.Preferences.Bool("SystemInternal", "Locked", false);
					string status = script.Status;
					if (locked && script.Secure)
						status = Lanlavo.Locale.Res.MsgLoginRequired;
					_status.Text = status;
				}
			}
		}

		/// <summary>
		/// Lite mode always shows one section with one row.
		/// </summary>
		public int NumberOfSections()
		{
			if (ScriptManager.Instance.LiteMode)
				return 1;
			else
				return ScriptManager.Instance.GroupCount();
		}

		/// <summary>
		/// Takes the group of the section's first script, so every section is expected to be
		/// non-empty.
		/// </summary>
		public string TitleOfSection(int section)
		{
			if (ScriptManager.Instance.LiteMode)
				return ScriptManager.Instance.LiteScript.Group;
			else
				return ScriptManager.Instance.Get(section, 0).Group;
		}

		public int RowsInSection(int section)
		{
			if (ScriptManager.Instance.LiteMode)
				return 1;
			else
				return ScriptManager.Instance.Get(section).Count;
		}

		public Script GetData(int section, int row)
		{
			Script script;
			if (ScriptManager.Instance.LiteMode)
				script = ScriptManager.Instance.LiteScript;
			else
				script = ScriptManager.Instance.Get(section, row);

			return script;
		}

		public ScriptTable.CellLayout GetCellLayout()
		{
			return _Layout;
		}

		/// <summary>
		/// Every row gets the same shared layout, whatever its position.
		/// </summary>
		public ScriptTable.CellLayout GetCellLayout(int section, int row)
		{
			return _Layout;
		}

		public DisableEnum DisableState()
		{
			return DisableEnum.Enabled;
		}

		public string GetLabel()
		{
			return "";
		}

		public bool SelectRow(int section, int row)
		{
			return SelectRow(section, row, true);
		}

		/// <summary>
		/// Returns true even when no script was found at the position.
		/// </summary>
		public bool SelectRow(int section, int row, bool showRecord)
		{
			Script script = GetData(section, row);
			if (script != null)
				_Launcher.SelectScript(script);
			return true;
		}
		public void DeselectRow(int section, int row)
		{
		}
		public void ClearSelection()
		{
		}
		/// <summary>
		/// Selection is not tracked, so there is never a current selection to return.
		/// </summary>
		public Common.Script GetSelection()
		{
			return null;
		}

		/// <summary>
		/// The reset action is labelled with the clear-cache dialog text.
		/// </summary>
		public string ResetTitle(int section, int row)
		{
			return Lanlavo.Locale.Res.DlgClearCache;
		}
		/// <summary>
		/// Asks the launcher about clearing the cache, and always reports the row as handled.
		/// </summary>
		public bool ResetRow(int section, int row)
		{
			Script script;
			if (ScriptManager.Instance.LiteMode)
				script = ScriptManager.Instance.LiteScript;
			else
				script = ScriptManager.Instance.Get(section, row);

			_Launcher.AskScriptClearCache(script);
			return true;
		}
		/// <summary>
		/// This applies the same way to every row, and is controlled by one general preference.
		/// </summary>
		public bool CanReset(int section, int row)
		{
			return (!Common.Preferences.Bool("General", "HideClearCacheIcon", false));
		}
	}
}
