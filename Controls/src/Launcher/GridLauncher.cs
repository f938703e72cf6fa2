/*
 * Shows the scripts held by ScriptManager as a grid of icon cells grouped into sections, or as one
 * section with the single lite script in lite mode. The constructor turns the setup's grid
 * settings into pixel sizes, fonts and colours, and keeps them in private fields. Nested cells
 * read those fields directly while building and laying out their views. ScriptGrid asks this class
 * through IGrid for section counts, item data and item size. SelectItem and ResetItem hand the
 * chosen script back to the owning launcher, either to select it or to ask about clearing its
 * cache.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;

using Common;
using UI;

namespace Launcher
{
	/// <summary>
	/// Item sizes come from the layout fields fixed in the constructor, and item data comes from
	/// ScriptManager on every call.
	/// </summary>
	public class GridLauncher : BaseLauncher, IGrid<Script>
	{
		private ScriptGrid _Grid;

		public override void Reload()
		{
			_Grid.ReloadData();
		}

		public DisableEnum DisableState()
		{
			return DisableEnum.Enabled;
		}

		public string GetLabel()
		{
			return "";
		}

		/// <summary>
		/// Adds nothing to the base grid, and is only given the launcher, this window, the tool
		/// items, the tablet scale and the two colours.
		/// </summary>
		public class ScriptGrid : Controls.Grid<ScriptGrid.Cell, Script>
		{
			public ScriptGrid(Launcher launcher, GridLauncher window, UI.MenuItem[] tool_items, float tablet_scale, Color background_color, Color header_background)
				: base(launcher, window, tool_items, tablet_scale, background_color, header_background)
			{
			}

			/// <summary>
			/// A cell is created with no arguments and becomes usable only after its first SetData,
			/// which wires it to its launcher and grid.
			/// </summary>
			public class Cell : ViewGroup, IGridCell<Script>
			{
				/// <summary>
				/// Stays null until InitCell runs, so SetData uses a null Launcher to mean the
				/// cell's views are not yet built.
				/// </summary>
				private GridLauncher Launcher;
				private ScriptGrid Grid;

				/// <summary>
				/// The position and script from the last SetData, which the tap handlers report
				/// back to the grid.
				/// </summary>
				private int _Section;
				private int _Row;
				private Script _Script;

				private ImageView Icon;
				private TextView Title;
				private TextView Subtitle;
				private TextView Badge;

				public Cell()
					: base(DrabelioActivity.CurrentActivity)
				{
					// Both handlers use Grid and the stored position, so they rely on SetData
					// having run first.
					Click += HandleClick;
					LongClick += HandleLongClick;
				}

				#region ItemSelect

				protected virtual void HandleClick(object sender, EventArgs e)
				{
					Grid.DoOnClick(_Section, _Row, _Script);
				}

				protected virtual void HandleLongClick(object sender, View.LongClickEventArgs e)
				{
					Grid.DoOnLongClick(_Section, _Row, _Script);
				}

				#endregion ItemSelect

				/// <summary>
				/// Builds the child views once. Title and Subtitle are created only when their line
				/// count is above zero, so they can stay null and every later use checks them.
				/// </summary>
				public void InitCell(object parent, object grid)
				{
					Launcher = (GridLauncher)parent;
					Grid = (ScriptGrid)grid;

					SetBackgroundColor(Launcher.CellBackgroundColor);

					Icon = new ImageView(Context);
					Icon.SetScaleType(ImageView.ScaleType.FitCenter);
					AddView(Icon, Launcher.IconWidth, Launcher.IconHeight);

					if (Launcher.TitleLines > 0)
					{
						Title = new TextView(Context);
						Title.SetLines(Launcher.TitleLines);
						Title.SetMaxLines(Launcher.TitleLines);
						// One line switches to single-line mode, and more lines allow wrapping up
						// to the fixed line count.
						Title.SetSingleLine(Launcher.TitleLines == 1);
						Title.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
						Title.SetTextColor(Launcher.TitleColor);
						Title.SetTypeface(Launcher.TitleFont, Launcher.TitleFont);
						Title.SetTextSize(ComplexUnitType.Sp, Launcher.TitleFontSize);
						Title.Gravity = Launcher.TitleAlign;
						AddView(Title);
					}

					if (Launcher.SubtitleLines > 0)
					{
						Subtitle = new TextView(Context);
						Subtitle.SetLines(Launcher.SubtitleLines);
						Subtitle.SetSingleLine(Launcher.SubtitleLines == 1);
						Subtitle.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
						Subtitle.SetTextColor(Launcher.SubtitleColor);
						Subtitle.SetTypeface(Launcher.SubtitleFont, Launcher.SubtitleFont);
						Subtitle.SetTextSize(ComplexUnitType.Sp, Launcher.SubtitleFontSize);
						Subtitle.Gravity = Launcher.SubtitleAlign;
						AddView(Subtitle);
					}

					Badge = new TextView(Context);
					Badge.SetLines(1);
					Badge.SetSingleLine();
					Badge.SetTextColor(Launcher.BadgeColor);
					Badge.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
					Badge.SetTypeface(Launcher.BadgeFont, Launcher.BadgeFont);
					Badge.SetTextSize(ComplexUnitType.Sp, Launcher.BadgeFontSize);
					Badge.Gravity = GravityFlags.Center;
					// The badge stays hidden until OnLayout finds text for it.
					Badge.Visibility = ViewStates.Gone;
					Badge.SetBackgroundResource(Resource.Drawable.square_notify_white);
					AddView(Badge);
				}

				/// <summary>
				/// Fills the cell for one script, and this runs again for each script when a cell
				/// is reused.
				/// </summary>
				public void SetData(object parent, object grid, Script script, int section, int row)
				{
					// Only the first call builds the views. On later calls the parent and grid
					// arguments are ignored and the existing views are refilled.
					if (Launcher == null)
						InitCell(parent, grid);

					_Section = section;
					_Row = row;
					_Script = script;

					Icon.SetImageDrawable(script.GetIcon());

					if (Title != null)
						Title.Text = script.Name;

					if (Subtitle != null)
					{
						// While the app is locked, a secure script shows the login-required
						// message in place of its status.
						bool locked = Common.Preferences.Bool("SystemInternal", "Locked", false);
						string status = script.Status;
						if (locked && script.Secure)
							status = Lanlavo.Locale.Res.MsgLoginRequired;
						Subtitle.Text = status;
					}

					Badge.Text = script.AutoBadge;

					// The badge position depends on both the new drawable and the new badge text,
					// so the layout must be redone.
					RequestLayout();
				}

				/// <summary>
				/// Every cell takes the grid's fixed item size and ignores the parent's specs.
				/// Title, Subtitle and Badge are measured later, in OnLayout.
				/// </summary>
				protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
				{
					SetMeasuredDimension(Grid.ItemWidth, Grid.ItemHeight);
				}

				/// <summary>
				/// Stacks the views top to bottom: the title and subtitle when they sit above, then
				/// the icon, then the title and subtitle when they sit below. Each text view gets
				/// the full inner width and its precomputed height.
				/// </summary>
				protected override void OnLayout(bool changed, int l, int t, int r, int b)
				{
					int x = Launcher.Margin;
					int y = Launcher.Margin;
					// The inner width leaves Margin on both sides, so a 132-pixel cell with an
					// 8-pixel margin gives w = 116.
					int w = r - l - (x * 2);
					int h;

					if (Launcher.TitleAbove && Title != null)
					{
						h = Launcher.TitleHeight;
						Title.Measure(MeasureSpec.MakeMeasureSpec(w, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(h, MeasureSpecMode.Exactly));
						Title.Layout(x, y, x + w, y + h);
						y += h;
					}


					if (Launcher.SubtitleAbove && Subtitle != null)
					{
						h = Launcher.SubtitleHeight;
						Subtitle.Measure(MeasureSpec.MakeMeasureSpec(w, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(h, MeasureSpecMode.Exactly));
						Subtitle.Layout(x, y, x + w, y + h);
						y += h;
					}

					// The icon is pushed right and down by BadgeOffset, which leaves room for the
					// badge to hang over its top right corner.
					Icon.Layout(x + Launcher.BadgeOffset, y + Launcher.BadgeOffset, x + Launcher.BadgeOffset + Launcher.IconWidth, y + Launcher.BadgeOffset + Launcher.IconHeight);
					y += Launcher.BadgeOffset + Launcher.IconHeight;

					if (!Launcher.TitleAbove && Title != null)
					{
						h = Launcher.TitleHeight;
						Title.Measure(MeasureSpec.MakeMeasureSpec(w, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(h, MeasureSpecMode.Exactly));
						Title.Layout(x, y, x + w, y + h);
						y += h;
					}

					if (!Launcher.SubtitleAbove && Subtitle != null)
					{
						h = Launcher.SubtitleHeight;
						Subtitle.Measure(MeasureSpec.MakeMeasureSpec(w, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(h, MeasureSpecMode.Exactly));
						Subtitle.Layout(x, y, x + w, y + h);
						y += h;
					}

					if (! string.IsNullOrEmpty(Badge.Text))
					{
						// Icon.Layout has just run, so Icon.Width and Icon.Height already hold the
						// new size. This block has to come after it.
						Rect badgeBounds = Icon.Drawable.Bounds;
						float sx = (float)Icon.Width / (float)badgeBounds.Width();
						float sy = (float)Icon.Height / (float)badgeBounds.Height();
						float scale = Math.Min(sx, sy);
						// This matches FitCenter: a 48x24 drawable in a 96x96 icon gives sx = 2,
						// sy = 4 and scale 2, so it is drawn at 96x48.
						Rect iconBounds = new Rect(0, 0, (int)Math.Floor(badgeBounds.Width() * scale), (int)Math.Floor(badgeBounds.Height() * scale));
						// This starts from the icon's corner moved up and left by BadgeOffset. The
						// centring step below then moves it down by (96 - 48) / 2 = 24 in the
						// example above.
						iconBounds.Offset(Icon.Left - Launcher.BadgeOffset, Icon.Top - Launcher.BadgeOffset);
						// Now, see if we need to move it for alignment
						if (sx > sy)
							iconBounds.Offset((Icon.Width - iconBounds.Width()) / 2, 0);
						else
							iconBounds.Offset(0, (Icon.Height - iconBounds.Height()) / 2);

						// The right edge now ends BadgeOffset past the drawn image's right edge.
						iconBounds.Right += Launcher.BadgeOffset * 2;

						// The badge may not be wider than that span or taller than BadgeHeight. It
						// is then placed right-aligned from the top of the span.
						Badge.Measure(MeasureSpec.MakeMeasureSpec(iconBounds.Width(), MeasureSpecMode.AtMost), MeasureSpec.MakeMeasureSpec(Launcher.BadgeHeight, MeasureSpecMode.AtMost));
						int cellW = Math.Min(Badge.MeasuredWidth, iconBounds.Width());
						iconBounds.Left = iconBounds.Right - cellW;
						iconBounds.Bottom = iconBounds.Top + Badge.MeasuredHeight;
						Badge.Layout(iconBounds.Left, iconBounds.Top, iconBounds.Right, iconBounds.Bottom);
						Badge.Visibility = ViewStates.Visible;
					}
					else
						Badge.Visibility = ViewStates.Gone;
				}
			}
		}

		/// <summary>
		/// A floor in dp, applied before scaling. A setting of 20 becomes 26, which at tablet scale
		/// 1.5 and density 2 gives 78 pixels.
		/// </summary>
		private const int MinIconSize = 26;

		/// <summary>
		/// Sizes are in pixels. Cells read these fields through nested-class access, so they must
		/// all be set before any cell is filled.
		/// </summary>
		private int IconHeight;
		private int IconWidth;
		private float TabletScale;

		/// <summary>
		/// A count of zero means the view is hidden: its TextView is never created, and its height
		/// is left out of the item height.
		/// </summary>
		private int TitleLines;
		private bool TitleAbove;
		private GravityFlags TitleAlign;

		private int SubtitleLines;
		private bool SubtitleAbove;
		private GravityFlags SubtitleAlign;

		/// <summary>
		/// Font sizes are in sp. Heights come from each font's TextViewHeight for the given line
		/// count.
		/// </summary>
		private int TitleFontSize;
		private int TitleHeight;

		private int SubtitleFontSize;
		private int SubtitleHeight;

		private int HeaderFontSize;

		private int BadgeFontSize;
		private int BadgeHeight;

		/// <summary>
		/// BadgeOffset pads the icon on the left and top, and the badge overhangs by the same
		/// amount on the right.
		/// </summary>
		private int Margin;
		private int BadgeOffset;

		private Color TitleColor;
		private Setup.Font TitleFont;

		private Color SubtitleColor;
		private Setup.Font SubtitleFont;

		private Color HeaderColor;
		private Setup.Font HeaderFont;

		private Color BadgeColor;
		private Setup.Font BadgeFont;

		private Color TableBackgroundColor;
		private Color CellBackgroundColor;
		private Color HeaderBackgroundColor;

		/// <summary>
		/// Reads the layout from the setup's launcher grid and grid fonts: icon sizes are in dp and
		/// font sizes in sp, and both grow by the grid's tablet scale on a tablet. A hidden title
		/// or subtitle counts as zero lines.
		/// </summary>
		public GridLauncher(Launcher launcher, UI.MenuItem[] items)
			: base(launcher)
		{
			Setup.Grid grid = Setup.Instance.LauncherGrid;
			TabletScale = grid.TabletScale;
			// Phones use a scale of 1, so only tablets are enlarged.
			float scale = DrabelioApplication.IsTablet ? TabletScale : 1.0f;

			// Multiplying by device density turns the scaled dp value into pixels.
			IconHeight = (int)(Math.Max(MinIconSize, grid.IconHeight) * scale * DrabelioApplication.DeviceDensity);
			IconWidth = (int)(Math.Max(MinIconSize, grid.IconWidth) * scale * DrabelioApplication.DeviceDensity);

			TitleLines = grid.HideTitle ? 0 : grid.TitleLines;
			TitleAbove = grid.TitleAbove;
			TitleAlign = grid.TitleAlign.ParseEnum<GravityFlags>(GravityFlags.Center);

			SubtitleLines = grid.HideSubtitle ? 0 : grid.SubtitleLines;
			SubtitleAbove = grid.SubtitleAbove;
			SubtitleAlign = grid.SubtitleAlign.ParseEnum<GravityFlags>(GravityFlags.Center);

			TitleFont = Setup.Instance.GridTitleFont;
			SubtitleFont = Setup.Instance.GridSubtitleFont;
			HeaderFont = Setup.Instance.GridHeaderFont;
			BadgeFont = Setup.Instance.GridBadgeFont;

			// Font sizes are not multiplied by density, because the cells apply them in Sp units.
			TitleFontSize = (int)(TitleFont.Size * scale);
			SubtitleFontSize = (int)(SubtitleFont.Size * scale);
			HeaderFontSize = (int)(HeaderFont.Size * scale);
			BadgeFontSize = (int)(BadgeFont.Size * scale);

			TitleHeight = TitleFont.TextViewHeight(TitleLines, TitleFontSize);
			SubtitleHeight = SubtitleFont.TextViewHeight(SubtitleLines, SubtitleFontSize);
			BadgeHeight = BadgeFont.TextViewHeight(1, BadgeFontSize);

			// The badge overhangs the icon's top right corner by half its height.
			Margin = Global.Constants.Margin;
			BadgeOffset = BadgeHeight / 2;

			TitleColor = TitleFont.Color ?? Setup.Color.Black;
			SubtitleColor = SubtitleFont.Color ?? Setup.Color.Black;
			HeaderColor = HeaderFont.Color ?? Setup.Color.Black;
			BadgeColor = BadgeFont.Color ?? Setup.Color.White;

			// A colour the setup leaves unset falls back to the app constants, or to white for
			// cells.
			TableBackgroundColor = grid.TableBackgroundColor != null ? (Color)grid.TableBackgroundColor : Global.Constants.TableBackground;
			CellBackgroundColor = grid.CellBackgroundColor ?? Setup.Color.White;
			HeaderBackgroundColor = grid.HeaderBackgroundColor != null ? (Color)grid.HeaderBackgroundColor : Global.Constants.TableBarColor;

			// Created last, once every field that the cells and item-size methods read has been
			// set.
			_Grid = new ScriptGrid(launcher, this, items, TabletScale, TableBackgroundColor, HeaderBackgroundColor);
			AddView(_Grid, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
		}

		/// <summary>
		/// Example: icon 96, a 40-pixel title, no subtitle, margin 8 and BadgeOffset 10 give 96 +
		/// 40 + 16 + 10 = 162.
		/// </summary>
		public int GetItemHeight()
		{
			int height = IconHeight;
			if (TitleLines > 0)
				height += TitleHeight;
			if (SubtitleLines > 0)
				height += SubtitleHeight;
			height += (Margin * 2) + BadgeOffset;

			return height;
		}
		/// <summary>
		/// The same numbers give 96 + 16 + 20 = 132. Only a single BadgeOffset is added to the
		/// height, since the badge overhangs upward only once.
		/// </summary>
		public int GetItemWidth()
		{
			return IconWidth + ((Margin * 2) + (BadgeOffset * 2));
		}

		/// <summary>
		/// Lite mode always shows exactly one section holding one item.
		/// </summary>
		public int NumberOfSections()
		{
			if (ScriptManager.Instance.LiteMode)
				return 1;
			else
				return ScriptManager.Instance.GroupCount();
		}
		/// <summary>
		/// The section title is the group of the section's first script, so each section is
		/// expected to hold at least one script.
		/// </summary>
		public string TitleOfSection(int section)
		{
			if (ScriptManager.Instance.LiteMode)
				return ScriptManager.Instance.LiteScript.Group;
			else
				return ScriptManager.Instance.Get(section, 0).Group;
		}
		public int ItemsInSection(int section)
		{
			if (ScriptManager.Instance.LiteMode)
				return 1;
			else
				return ScriptManager.Instance.Get(section).Count;
		}
		/// <summary>
		/// In lite mode, every position maps to the same lite script.
		/// </summary>
		public Script GetData(int section, int item)
		{
			Script script;
			if (ScriptManager.Instance.LiteMode)
				script = ScriptManager.Instance.LiteScript;
			else
				script = ScriptManager.Instance.Get(section, item);

			return script;
		}

		/// <summary>
		/// Returns true whether or not a script was found at that position.
		/// </summary>
		public bool SelectItem(int section, int item)
		{
			Script script = GetData(section, item);
			if (script != null)
				_Launcher.SelectScript(script);
			return true;
		}

		/// <summary>
		/// Asks the launcher about clearing the script's cache, and always reports the item as
		/// handled.
		/// </summary>
		public bool ResetItem(int section, int item)
		{
			Script script;
			if (ScriptManager.Instance.LiteMode)
				script = ScriptManager.Instance.LiteScript;
			else
				script = ScriptManager.Instance.Get(section, item);

			_Launcher.AskScriptClearCache(script);
			return true;
		}

	}
}
