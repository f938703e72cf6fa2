/*
 * Toolbar button that holds a list of Tool objects, shows the active tool's image and offers every
 * tool in a one-section popup. Selecting a tool deactivates the previous one, then activates the
 * new one and lays it out in the parent view group. ActiveIndex is static and shared by all
 * instances, while each instance has its own Tools list. The first Draw selects the active tool if
 * none has been selected yet.
 */
using static Common.Setup.Image;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using UI;

namespace Controls
	{
	public class SelectorTool : SelectorButton
		{
		/// <summary>
		/// -1 means no choice has been made yet; Active then falls back to index 0.
		/// </summary>
		private static int ActiveIndex = -1;
		private readonly List<Tool> Tools = new List<Tool>();
		private Tool _Selected;

		public Tool Active
			{
			get
				{
				// An out-of-range index is reset to 0; if Tools is empty, UnknownTool is returned,
				// so Active never yields null.
				if ( ActiveIndex < 0 || ActiveIndex >= Tools.Count )
					{
					ActiveIndex = 0;
					}
				if ( ActiveIndex >= 0 && ActiveIndex < Tools.Count )
					{
					return Tools[ActiveIndex];
					}

				return UnknownTool;
				}
			}

		private ToolUnknown UnknownTool = new ToolUnknown();

		public SelectorTool(ViewGroup parent) : base(parent)
			{
			}

		protected override void Dispose(bool disposing)
			{
			// Empties the list without calling OnDeactivate on the selected tool.
			Tools.Clear();

			base.Dispose(disposing);
			}

		public void Add(Tool tool)
			{
			Tools.Add(tool);
			}

		public void Select(Tool tool)
			{
			// Deactivates the previous tool first so only one tool counts as active, then
			// activates the new one and lets it lay itself out in the parent.
			if ( _Selected != null )
				{
				_Selected.OnDeactivate();
				}
			_Selected = tool;
			_Selected.OnActivate();

			_Selected.OnLayout(_Parent);
			}

		public override void Draw(Canvas canvas)
			{
			// The first draw selects the Active tool, which runs its OnActivate and OnLayout from
			// inside drawing.
			if ( _Selected == null )
				{
				Select(Active);
				}

			Rect rect = this.GetBounds();
			rect.Inset((rect.Width() - ToolSize) / 2, (rect.Height() - ToolSize) / 2);

			Rect src = new Rect(0, 0, Active.Image.Width, Active.Image.Height);
			Rect dest = src.FindPosition(rect, true, false, PositionType.Center);

			canvas.DrawBitmap(Active.Image, src, dest, null);

			base.Draw(canvas);
			}

		#region PopupPanel.IPopupParent

		public override int PopupSectionCount()
			{
			return 1;
			}

		public override string PopupSectionLabel(int section)
			{
			return Lanlavo.Locale.Res.LabelTools;
			}

		public override int PopupItemCount(int section)
			{
			return Tools.Count;
			}

		public override void PopupDrawItem(int section, int item, Rect rect, Canvas canvas)
			{
			// An out-of-range item falls back to the first tool.
			Tool tool = item < Tools.Count ? Tools[item] : Tools[0];
			Rect src = new Rect(0, 0, tool.Image.Width, tool.Image.Height);
			Rect dest = src.FindPosition(rect, true, false, PositionType.Center);

			canvas.DrawBitmap(tool.Image, src, dest, null);
			}

		public override void PopupSelectItem(int section, int item)
			{
			// An out-of-range item is ignored, but the button still redraws.
			if ( item >= 0 && item < Tools.Count )
				{
				ActiveIndex = item;
				Select(Active);
				}

			Invalidate();
			}
		#endregion
		}
	}
