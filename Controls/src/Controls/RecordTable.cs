/*
 * Draws each row of a record list as a custom cell with a status flag, optional icons on the left
 * and right, and several single-line text rows between them. The table constructor decides whether
 * multi-select edit mode applies and loads the shared status and placeholder drawables. Each
 * RecordCell reads those drawables and the font metrics through its parent. Init must run before
 * CellHeight, SetData or any click, because all of them dereference the parent. SetData then fills
 * the cell and stores ContentHeight, which OnMeasure and OnLayout later use for sizing.
 * OnTouchEvent sends icon taps to the data source and shows a record's error text when its status
 * flag is tapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Common;
using static Common.Setup;
using UI;
using Cache;
using Listview;
using static Listview.LScript;
using Color = Android.Graphics.Color;

namespace Controls
{
	public class RecordTable : Table<RecordTable.RecordCell, CellDef, Record>
	{
		/// <summary>
		/// Side length of the square status icon, which OnLayout pins to the top-left corner inside
		/// the margin.
		/// </summary>
		int StatusSize = Global.Constants.SmallIconSize;
		private Drawable StatusBlank;
		private Drawable StatusGreenUp;
		private Drawable StatusRedFlag;
		private Drawable StatusYellowFlag;
		private Drawable IconMissing;
		private Drawable IconBlank;

		private Setup.Font TopFont = Setup.Instance.TableLargeFont;
		/// <summary>
		/// Pixel height of one line in the large font. It sizes only the first text line, both in
		/// height calculations and in layout.
		/// </summary>
		private int TopFontHeight = Setup.Instance.TableLargeFont.TextViewHeight(1);

		private Setup.Font DataFont = Setup.Instance.TableSmallFont;
		private int DataFontHeight = Setup.Instance.TableSmallFont.TextViewHeight(1);

		public RecordTable(Context context, IRecordTable data, MenuItem[] items, bool add_group_box = true)
			: base(context, data, items, add_group_box)
		{
			// A related list takes its multi-select flag directly from the list. Other sources
			// read it from the cell layout, and edit mode is off when there is no layout.
			if (data is Recview.RScript.RelatedList)
			{
				RespondsToEditMode = ((Recview.RScript.RelatedList)data).AllowMultiSelect;
			}
			else
			{
				var layout = data.GetCellLayout();
				if (layout != null)
				{
					RespondsToEditMode = (layout.AllowMultiSelect);
				}
				else
				{
					RespondsToEditMode = false;
				}
			}

			StatusBlank = Resources.GetDrawable(Resource.Drawable.status_white_empty);
			StatusGreenUp = Resources.GetDrawable(Resource.Drawable.status_green_up);
			StatusRedFlag = Resources.GetDrawable(Resource.Drawable.status_red_flag);
			StatusYellowFlag = Resources.GetDrawable(Resource.Drawable.status_yellow_flag);

			IconMissing = Resources.GetDrawable(Resource.Drawable.broken_picture);
			// IconBlank uses the same drawable as StatusBlank. It is what an icon shows when none
			// of its image sources yields anything.
			IconBlank = Resources.GetDrawable(Resource.Drawable.status_white_empty);
		}

		public class RecordCell : ViewGroup, ICell<CellDef, Record>
		{
			/// <summary>
			/// Set only by Init. The click handlers, CellHeight and SetData all read it, so a cell
			/// used before Init fails.
			/// </summary>
			RecordTable _Parent;
			ImageView StatusIcon;
			CellDef.ColorObj[] Colors;
			CellDef.IconObj[] Icons;
			CellDef.LineObj[] Lines;
			/// <summary>
			/// Four density-independent units, converted to pixels and rounded up. For example, a
			/// density of 2.75 gives ceil(11.0) = 11 px.
			/// </summary>
			int CellMargin = (int)Math.Ceiling(4 * DrabelioApplication.DeviceDensity);
			int IconMargin = (int)Math.Ceiling(4 * DrabelioApplication.DeviceDensity);
			/// <summary>
			/// These lists only grow: a cell keeps every child view it ever created and hides the
			/// surplus as Gone. Because views are reused by position, LineViews[0] is always the
			/// large-font line.
			/// </summary>
			List<TextView> LineViews = new List<TextView>();
			List<ImageView> IconViews = new List<ImageView>();
			/// <summary>
			/// Taller of the icon stack and the text stack, in pixels, from the last SetData.
			/// OnMeasure and OnLayout both depend on it.
			/// </summary>
			int ContentHeight;
			int Section;
			int Row;
			Record Rec;

			public RecordCell()
				: base(DrabelioActivity.CurrentActivity)
			{
				SetBackgroundColor(Android.Graphics.Color.White);
				SetPadding(CellMargin, CellMargin, CellMargin, CellMargin);

				// Section, Row and Rec are read when the click happens, so a recycled cell reports
				// the record it currently shows.
				Click += (s, e) => { _Parent.DoOnClick(Section, Row, Rec); };
				LongClick += (s, e) => { _Parent.DoOnLongClick(Section, Row, Rec); };
			}

			public void Init(Object parent, CellDef cell_layout)
			{
				_Parent = (RecordTable)parent;
			}

			public float CellHeight(Record rec, CellDef cell, int section, int row)
			{
				var icons = cell.Icons.Filter(rec, true);
				var lines = cell.Lines.Filter(rec, true);
				// Tallest filtered icon height times density, rounded up, or 0 when no icon passes
				// the filter.
				int icons_height = (int)Math.Ceiling((icons.Length == 0 ? 0 : icons.Max(n => n.Height)) * DrabelioApplication.DeviceDensity);
				// The first line uses the large font and each further line the small one. For
				// example, with 3 lines, a top height of 20 and a data height of 16, this gives 20
				// + 2 × 16 = 52.
				int lines_height = _Parent.TopFontHeight + (_Parent.DataFontHeight * (lines.Length - 1));
				int max_height = Math.Max(icons_height, lines_height);

				// Uses the same arithmetic as SetData, so the height reported here matches what
				// OnMeasure later requests.
				return CellMargin + max_height + CellMargin;
			}

			public void SetData(Record rec, CellDef cell, int section, int row)
			{
				// A null record returns before anything changes, so the cell keeps its previous
				// content.
				if (rec == null)
					return;

				Rec = rec;
				Section = section;
				Row = row;

				Colors = cell.Colors.Filter(rec, true);
				Icons = cell.Icons.Filter(rec, true);
				Lines = cell.Lines.Filter(rec, true);

				int icons_height = (int)Math.Ceiling((Icons.Length == 0 ? 0 : Icons.Max(n => n.Height)) * DrabelioApplication.DeviceDensity);
				int lines_height = _Parent.TopFontHeight + (_Parent.DataFontHeight * (Lines.Length - 1));
				ContentHeight = Math.Max(icons_height, lines_height);

				if (StatusIcon == null)
				{
					StatusIcon = new ImageView(_Parent.Context);
					StatusIcon.SetScaleType(ImageView.ScaleType.FitCenter);
					AddView(StatusIcon);
				}

				// New views are created only when this record needs more than already exist. The
				// font is chosen by position when the view is created.
				if (Icons.Length > IconViews.Count || Lines.Length > LineViews.Count)
				{
					for (int i = IconViews.Count; i < Icons.Length; ++i)
					{
						var icon = new ImageView(_Parent.Context);
						icon.SetScaleType(ImageView.ScaleType.FitCenter);
						IconViews.Add(icon);
						AddView(icon);
					}
					for (int i = LineViews.Count; i < Lines.Length; ++i)
					{
						var tv = new TextView(_Parent.Context);

						if (i == 0)
						{
							tv.SetTextSize(Android.Util.ComplexUnitType.Sp, _Parent.TopFont.Size);
							tv.SetTypeface(_Parent.TopFont, _Parent.TopFont);
						}
						else
						{
							tv.SetTextSize(Android.Util.ComplexUnitType.Sp, _Parent.DataFont.Size);
							tv.SetTypeface(_Parent.DataFont, _Parent.DataFont);
						}
						tv.SetSingleLine(true);
						tv.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
						LineViews.Add(tv);
						AddView(tv);
					}
				}

				// Transparent acts as a marker for "no row-level text color", which the line loop
				// checks before falling back to the font colors.
				Color textColor = Color.Transparent;
				Color selColor = Color.White;

				// Only the first filtered color entry is used, for both the text color and the row
				// background.
				if (Colors.Length > 0)
				{
					if (Colors[0].Color.IsDefined)
						textColor = Colors[0].Color.GetColor();

					if (Colors[0].BgColor.IsDefined)
						selColor = Colors[0].BgColor.GetColor();
				}

				// In single-choice mode, the row is highlighted when it is the data source's
				// current selection. Otherwise the highlight follows the record's own Selected
				// flag.
				if (_Parent.TableControl.GetChoiceMode() == ChoiceMode.Single)
				{
					if (rec == _Parent.Data.GetSelection())
					{
						selColor = Global.Constants.TableSelectedRowColor;
					}
				}
				else if (rec.Selected)
				{
					selColor = Global.Constants.TableSelectedRowColor;
				}

				SetBackgroundColor(selColor);
				SetPadding(CellMargin, CellMargin, CellMargin, CellMargin);

				// Walks every existing icon view. Views past the current icon count are set to
				// Gone, so OnLayout and OnTouchEvent skip them.
				int count = IconViews.Count;
				for (int i = 0; i < count; ++i)
				{
					if (i < Icons.Length)
					{
						IconViews[i].Visibility = ViewStates.Visible;
					}
					else
					{
						IconViews[i].Visibility = ViewStates.Gone;
						continue;
					}

					var ico = Icons[i];
					// Sources are tried in this order: a fixed filename, a filename built from
					// record values, an attachment on this record, then an attachment on a
					// referenced record. Failed loads and uncached attachments show IconMissing.
					Object img = null;
					if (!String.IsNullOrEmpty(ico.Filename))
					{
						img = ScriptManager.Instance.LoadImage(ico.Filename) ?? _Parent.IconMissing;
					}
					else if (!String.IsNullOrEmpty(ico.Format))
					{
						string filename = rec.InsertValues(ico.Format, false);
						if (!String.IsNullOrEmpty(filename))
						{
							img = ScriptManager.Instance.LoadImage(filename) ?? _Parent.IconMissing;
						}
					}
					else if (ico.IconField != null)
					{
						// Any exception while reading the attachment is logged, and the icon falls
						// back to IconMissing instead of aborting the bind.
						try
						{
							if (rec.HasAttachment(ico.IconField))
							{
								if (rec.IsAttachmentInCache(ico.IconField))
								{
									var data = rec.Attachment(ico.IconField);
									img = BitmapFactory.DecodeByteArray(data, 0, data.Length);
								}
								else
									img = _Parent.IconMissing;
							}
						}
						catch (Exception ex)
						{
							System.Console.WriteLine("Exception loading icon image: " + ex.GetMessage());
							img = _Parent.IconMissing;
						}
					}
					else if (ico.RefSource != null && ico.RefForm != null && !String.IsNullOrEmpty(ico.RefSet) && ico.RefField != null)
					{
						try
						{
							// get the reference key
							var key = rec.Str(ico.RefSource);
							if (!String.IsNullOrEmpty(key))
							{
								// get the reference form
								var rs = ico.RefForm.GetRecordset(ico.RefSet);

								// get the reference record
								Recordset results = null;
								Record refRec = null;
								// Without RefTarget, the key is looked up directly. With it, the
								// recordset is searched for records whose RefTarget field equals
								// the key, and the first match is used.
								if (ico.RefTarget == null)
								{
									refRec = rs.GetRecord(key);
								}
								else
								{
									results = rs.Search(new TestClause(true, new TestElement[] { new TestField(ico.RefTarget, key) }), null, true);
									if (results != null && results.Count > 0)
										refRec = results[0];
								}

								if (refRec != null)
								{
									if (refRec.HasAttachment(ico.RefField))
									{
										if (refRec.IsAttachmentInCache(ico.RefField))
										{
											var data = refRec.Attachment(ico.RefField);
											img = BitmapFactory.DecodeByteArray(data, 0, data.Length);
										}
										else
											img = _Parent.IconMissing;
									}
								}
							}
						}
						catch (Exception ex)
						{
							System.Console.WriteLine("Exception loading icon image: " + ex.GetMessage());
							img = _Parent.IconMissing;
						}
					}
					// Falls back to the blank icon so a reused view never keeps the previous
					// record's image.
					if (img == null)
						img = _Parent.IconBlank;

					// Loaders can return a Drawable or a Bitmap, and decoded attachments are
					// Bitmaps, so both types are handled.
					if (img is Drawable)
						IconViews[i].SetImageDrawable((Drawable)img);
					else if (img is Bitmap)
						IconViews[i].SetImageBitmap((Bitmap)img);
					// The tag holds the icon's position, which lets OnLayout and OnTouchEvent map
					// the view back to its Icons entry.
					IconViews[i].Tag = i;

					// Without its own background color, the icon uses the row background, so
					// selection highlighting covers it too.
					if (ico.BgColor.IsDefined)
						IconViews[i].SetBackgroundColor(ico.BgColor.GetColor());
					else
						IconViews[i].SetBackgroundColor(selColor);
				}

				count = LineViews.Count;
				for (int i = 0; i < count; ++i)
				{
					if (i < Lines.Length)
					{
						LineViews[i].Visibility = ViewStates.Visible;
					}
					else
					{
						LineViews[i].Visibility = ViewStates.Gone;
						continue;
					}

					var line = Lines[i];
					string text = "";
					// Record values are inserted first and special sequences converted afterwards.
					// Any failure shows the error text in that line instead of breaking the bind.
					try
					{
						text = rec.InsertValues(line.Format, true);
						text = rec.Table.Conn.ConvertSpecial(null, text);
					}
					catch (Exception ex)
					{
						text = "(ERROR: " + ex.GetMessage() + ")";
					}

					LineViews[i].Text = text;

					// Text color comes from the line's own color if set, then from the row color,
					// and finally from the large or small font color depending on the line's
					// index.
					var color = line.GetColor(rec);

					if (color != null && color.IsDefined)
						LineViews[i].SetTextColor(color.GetColor());
					else if (textColor != Color.Transparent)
						LineViews[i].SetTextColor(textColor);
					else
						LineViews[i].SetTextColor(i == 0 ? Setup.Instance.TableLargeFont.Color : Setup.Instance.TableSmallFont.Color);

					if (line.BgColor != null && line.BgColor.IsDefined)
						LineViews[i].SetBackgroundColor(line.BgColor.GetColor());
					else
						LineViews[i].SetBackgroundColor(selColor);
				}

				// New and modified records show a green flag, the two error states red, a warning
				// yellow, and every other status the blank drawable.
				switch (rec.Status)
				{
					case Record.StatusEnum.NEW:
					case Record.StatusEnum.MODIFIED:
						StatusIcon.SetImageDrawable(_Parent.StatusGreenUp);
						break;

					case Record.StatusEnum.NEW_ERROR:
					case Record.StatusEnum.MODIFIED_ERROR:
						StatusIcon.SetImageDrawable(_Parent.StatusRedFlag);
						break;

					case Record.StatusEnum.WARNING:
						StatusIcon.SetImageDrawable(_Parent.StatusYellowFlag);
						break;

					default:
						StatusIcon.SetImageDrawable(_Parent.StatusBlank);
						break;
				}
			}

			protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
			{
				// Decodes the MeasureSpec by hand: the low 30 bits hold the size and the top two
				// bits hold the mode. An AtMost spec has its top bit set, so it is negative.
				int widthSize = widthMeasureSpec & (1 << 30) - 1;
				var widthMode = (MeasureSpecMode)(widthMeasureSpec & -1 << 30);

				int heightSize = heightMeasureSpec & (1 << 30) - 1;
				var heightMode = (MeasureSpecMode)(heightMeasureSpec & -1 << 30);

				// Starts at 1, so an Unspecified width asks for 1 px. An Exactly spec takes the
				// given size, and AtMost replaces it only when the limit is 0.
				int width = 1;
				if (widthMode == MeasureSpecMode.Exactly || (widthMode == MeasureSpecMode.AtMost && width > widthSize))
					width = widthSize;

				// Height is the margins plus ContentHeight, clamped to the limit for AtMost and
				// replaced for Exactly.
				int height = CellMargin + ContentHeight + CellMargin;
				if (heightMode == MeasureSpecMode.Exactly || (heightMode == MeasureSpecMode.AtMost && height > heightSize))
					height = heightSize;

				SetMeasuredDimension(width, height);

				// Children are measured with no constraints, so each icon view's measured size is
				// its image's natural size. OnLayout relies on this when an icon has no fixed
				// width.
				MeasureChildren(MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified), MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
			}

			protected override void OnLayout(bool changed, int l, int t, int r, int b)
			{
				try
				{
					StatusIcon.Layout(CellMargin, CellMargin, CellMargin + _Parent.StatusSize, CellMargin + _Parent.StatusSize);

					// Left-aligned icons follow the status icon from left to right, each separated
					// by IconMargin.
					int left = CellMargin + _Parent.StatusSize + IconMargin;
					foreach (var iconView in IconViews)
					{
						if (iconView.Visibility != ViewStates.Gone)
						{
							int index = (int)iconView.Tag;
							if (index >= 0 && index < Icons.Length)
							{
								var icon = Icons[index];
								if (icon.IsLeft)
								{
									int width = (int)Math.Ceiling(icon.Width * DrabelioApplication.DeviceDensity);
									// A width of 0 means the width comes from the image. An image
									// taller than ContentHeight is scaled down proportionally: a
									// 100×50 image with ContentHeight 40 gives 0.8 × 100 = 80 px.
									// A shorter image keeps its natural width.
									if (width == 0)
									{
										int imgWidth = iconView.MeasuredWidth;
										int imgHeight = iconView.MeasuredHeight;
										float convert = (float)ContentHeight / imgHeight;
										if (convert < 1.0)
										{
											if (imgWidth == imgHeight)
											{
												width = ContentHeight;
											}
											else
											{
												width = (int)Math.Ceiling(imgWidth * convert);
											}
										}
										else
										{
											width = imgWidth;
										}
									}

									iconView.Layout(left, CellMargin, left + width, CellMargin + ContentHeight);
									left += width + IconMargin;
								}
							}
						}
					}

					int right = r - l - CellMargin;
					// Right-aligned icons are placed from the right edge inward in reverse, so
					// they keep their list order from left to right.
					foreach (var iconView in Enumerable.Reverse(IconViews))
					{
						if (iconView.Visibility != ViewStates.Gone)
						{
							int index = (int)iconView.Tag;
							if (index >= 0 && index < Icons.Length)
							{
								var icon = Icons[index];
								if (icon.IsLeft == false)
								{
									int width = (int)Math.Ceiling(icon.Width * DrabelioApplication.DeviceDensity);
									if (width == 0)
									{
										int imgWidth = iconView.MeasuredWidth;
										int imgHeight = iconView.MeasuredHeight;
										float convert = (float)ContentHeight / imgHeight;
										if (convert < 1.0)
										{
											if (imgWidth == imgHeight)
											{
												width = ContentHeight;
											}
											else
											{
												width = (int)Math.Ceiling(imgWidth * convert);
											}
										}
										else
										{
											width = imgWidth;
										}
									}

									right -= width;
									iconView.Layout(right, CellMargin, right + width, CellMargin + ContentHeight);
									right -= IconMargin;
								}
							}
						}
					}

					// When the icons leave no room, the text area shrinks to 1 px so the width
					// passed to the line measure never drops to zero or below.
					if (right <= left)
						right = left + 1;

					int lineTop = CellMargin;
					foreach (var lineView in LineViews)
					{
						if (lineView.Visibility != ViewStates.Gone)
						{
							// The first visible line, while lineTop is still at the margin, gets
							// the large-font height. Each line is measured exactly to the gap
							// between the icons, so long text is cut off with an ellipsis.
							int lineHeight = (lineTop == CellMargin ? _Parent.TopFontHeight : _Parent.DataFontHeight);
							lineView.Measure(MeasureSpec.MakeMeasureSpec(right - left, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(lineHeight, MeasureSpecMode.Exactly));
							lineView.Layout(left, lineTop, right, lineTop + lineHeight);
							lineTop += lineHeight;
						}
					}
				}
				catch (Exception ex)
				{
					// Layout errors are logged and swallowed, and children not yet placed keep
					// their previous bounds.
					System.Console.WriteLine("**** RecordCell.OnLayout: " + ex.GetMessage());
				}
			}

			public override bool OnTouchEvent(MotionEvent e)
			{
				int x = (int)e.GetX(), y = (int)e.GetY();
				foreach (var iconView in IconViews)
				{
					if (iconView.Visibility == ViewStates.Visible && iconView.GetRect().Contains(x, y))
					{
						int index = (int)iconView.Tag;
						if (Icons != null && index >= 0 && index < Icons.Length && _Parent.Data is IRecordTable)
						{
							var icon = Icons[index];
							// An icon with a click action consumes every touch event inside it but
							// runs the action only on release. This stops the row's own click from
							// also firing.
							if (icon.HasOnClick)
							{
								if (e.Action == MotionEventActions.Up)
								{
									((IRecordTable)_Parent.Data).ExecuteIconAction(icon, Section, Row);
								}
								return true;
							}
						}
					}
				}

				// A release over the status icon of an errored or warning record shows its
				// message. The record is fetched fresh by section and row.
				if (StatusIcon != null && StatusIcon.GetRect().Contains(x, y))
				{
					if (e.Action == MotionEventActions.Up)
					{
						Record rec = _Parent.Data.GetData(Section, Row);
						if (rec != null)
						{
							if (rec.Status == Record.StatusEnum.MODIFIED_ERROR || rec.Status == Record.StatusEnum.NEW_ERROR || rec.Status == Record.StatusEnum.WARNING)
							{
								if (rec.ErrorMsg.Length > 0)
								{
									MessageBox.Show(rec.ErrorMsg);
									return true;
								}
							}
						}
					}
				}
				// Everything else falls through to the base handler, which raises the row's Click
				// and LongClick.
				return base.OnTouchEvent(e);
			}
		}
	}
}
