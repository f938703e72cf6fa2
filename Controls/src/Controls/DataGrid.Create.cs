using Android.Util;
using Android.Widget;
using Global;
using Syncfusion.SfDataGrid;
using UI;

namespace Controls
{
	/// <summary>
	/// Construction of the data grid: the container that builds the Syncfusion grid on layout, the
	/// drawables its cells use and the state kept over rebuilds.
	/// </summary>
	public partial class DataGrid<Cell, CellLayout, DataType>
	{
		// Grid ids count up from 200000, above the map controls' ids, so no two grids share one.
		private static int NextGridId = 200000;

		public DataGrid(DrabelioFragment fragment, Common.ITable<CellLayout, DataType> data, MenuItem[] items, bool add_group_box = true)
			: base(fragment.Activity, data)
		{
			Data = data;
			CellDef = Data.GetCellLayout();
			context = fragment.Activity;
			toolbar_items = items;
			DontInterceptTouch = true;
			IsStretchable = data.CanStretch();
			NoAutoLabelWidth = true;
			Orientation = Orientation.Vertical;

			dataGridPseudoIdentifier = NextGridId++;
			GridState = new GridState { GridId = dataGridPseudoIdentifier, FirstVisibleRowIndex = -1, SelectedIndex = -1, SelectionMode = SelectionMode.Single };

			HeaderBackground = ControlBase.CreateGradient(Constants.TableBarColor, 0.6f, false, false, false);
			HeaderTextColor = Common.Setup.Color.ReallyDarkGray;
			HeaderTextFont = Common.Setup.Instance.FieldLabelFont;
			string label = Data.GetLabel();
			if (!string.IsNullOrEmpty(label))
			{
				// As in Table: the group-box font when wrapped in a group box, the field-label font
				// otherwise.
				Common.Setup.Font label_font = add_group_box ? Common.Setup.Instance.GroupboxFont : Common.Setup.Instance.FieldLabelFont;
				Label = new TextView(context);
				Label.Text = label;
				Label.SetTextColor((Android.Graphics.Color)Common.Setup.Instance.FieldLabelFont.Color);
				Label.SetTextSize(ComplexUnitType.Sip, (float)label_font.Size);
				Label.SetTypeface(label_font, label_font);
				AddView(Label, -2, -2);
			}

			StatusBlank = Resources.GetDrawable(Resource.Drawable.status_white_empty);
			StatusGreenUp = Resources.GetDrawable(Resource.Drawable.status_green_up);
			StatusRed = Resources.GetDrawable(Resource.Drawable.status_red_flag);
			StatusYellow = Resources.GetDrawable(Resource.Drawable.status_yellow_flag);

			// The grid itself is built by the container on its first layout and on resume.
			DataGridContainer = new PlaceHolderCtrl(context, this);
			AddView(DataGridContainer, -1, -1);
			SetBackgroundColor(IsEnabled ? Constants.NormalFieldBackground : (Android.Graphics.Color)Common.Setup.Instance.ReadonlyBackgroundColor);

			fragment.AddNotify(this);
		}
	}
}
