/*
 * A dialog shows a scanned value above a list of fields grouped by form, and returns the field the
 * user taps to the caller. The caller fills it with Add, may order it with Sort, and then shows
 * it. The table reads Forms through the ITable methods: each FormNode is one section and each of
 * its FieldNode entries is one row. A tap stores the field in SelectedField, closes the dialog and
 * runs the callback, which reads the choice from the dialog passed to it.
 */
using System;
using System.Collections.Generic;

using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Content;

namespace Listview
	{
	internal class SelectFormField : Android.App.Dialog,
		Common.ITable<SelectFormField.CellLayout, SelectFormField.FieldNode>
		{
		public class FieldNode : Common.DataTypeBase
			{
			public string FieldName;
			public object FieldTag;
			public FormNode Parent;

			public FieldNode(FormNode parent, string name, object tag)
				{
				Parent = parent;
				FieldName = name;
				FieldTag = tag;
				}
			}

		public class FormNode
			{
			public string FormName;
			public object FormTag;
			public List<FieldNode> Fields;

			public FormNode(string name, object tag)
				{
				FormName = name;
				FormTag = tag;
				Fields = new List<FieldNode>();
				}

			/// <summary>
			/// Creates the field with this form as its parent and appends it. Fields keep insertion
			/// order until Sort runs, and duplicate names stay as separate rows.
			/// </summary>
			public FieldNode Add(string name, object tag)
				{
				FieldNode f = new FieldNode(this, name, tag);
				Fields.Add(f);
				return f;
				}
			}

		public class CellLayout : Common.CellLayoutBase
			{
			}

		/// <summary>
		/// The row view is one text label showing the field name, sized and padded from the shared
		/// setup font and margin.
		/// </summary>
		public class Cell : Controls.TableCell<CellLayout, FieldNode>
			{
			//Controls that will appear on the screen
			private Android.Widget.TextView _Text;

			public Cell() : base()
				{
				_Text = new Android.Widget.TextView(Context);
				_Text.SetTextSize(ComplexUnitType.Sp, Common.Setup.Instance.FieldLabelBoldFont.Size);
				_Text.SetTypeface(Common.Setup.Instance.FieldLabelBoldFont, Common.Setup.Instance.FieldLabelBoldFont);
				_Text.SetPadding(Global.Constants.Margin, Global.Constants.Margin, Global.Constants.Margin, Global.Constants.Margin);
				AddView(_Text, ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
				}

			public override void SetData(FieldNode field, CellLayout layout, int section, int row)
				{
				base.SetData(field, layout, section, row);
				_Text.Text = field.FieldName;
				}
			}

		/// <summary>
		/// Both GetCellLayout overloads return this one object for every row.
		/// </summary>
		private CellLayout Layout = new CellLayout();
		public List<FormNode> Forms = new List<FormNode>();
		public string BarcodeValue { get; private set; }
		private string Label;
		public Common.StringMap InsertValues;
		public FieldNode SelectedField { get; set; }
		public delegate void CallbackFunction(SelectFormField obj);
		private CallbackFunction Callback;

		Controls.GroupBox Top = null;
		Controls.StaticTextField Barcode = null;
		Controls.Table<Cell, CellLayout, FieldNode> Table = null;

		/// <summary>
		/// The whole view is built here: a padded column holding the read-only barcode value and
		/// then the field table.
		/// </summary>
		public SelectFormField(Window window, string title, string label, string barcode_value, CallbackFunction callback, Common.StringMap insert_values) : base(window.Activity)
			{
			Label = label;
			BarcodeValue = barcode_value;
			Callback = callback;
			InsertValues = insert_values;

			SetTitle(title);

			Top = Controls.GroupBox.Col(window.Activity);
			Top.SetPadding(Global.Constants.Margin, Global.Constants.Margin, Global.Constants.Margin, Global.Constants.Margin);

			Barcode = new Controls.StaticTextField(window.Activity, new Common.StaticFieldData(barcode_value, Lanlavo.Locale.Res.LabelScannedValue), true, false);
			Top.AddControl(Barcode);

			Table = new Controls.Table<Cell, CellLayout, FieldNode>(window.Activity, this, null, true);
			Top.AddControl(Table);
			Top.LabelWidth = Top.LabelWidth;
			SetContentView(Top);
			}

		/// <summary>
		/// Disposes the contained views through Top and empties the form list and the insert-value
		/// map before dropping the references.
		/// </summary>
		protected override void Dispose(bool disposing)
			{
			if (disposing)
				{
				Layout = null;

				if (Forms != null)
					Forms.Clear();
				Forms = null;

				if (InsertValues != null)
					InsertValues.Clear();
				InsertValues = null;

				if (Top != null)
					Top.Dispose();
				Top = null;

				Barcode = null;
				Table = null;

				Callback = null;
				SelectedField = null;
				}
			base.Dispose(disposing);
			}

		/// <summary>
		/// Forms are matched by name. The first call for a name creates the FormNode with that
		/// call's formtag, and later calls reuse it and ignore their formtag. Example: Add("A", 1,
		/// "x", ...) then Add("A", 2, "y", ...) gives one section "A" with tag 1 and rows x and y.
		/// If several calls pass selected as true, the last one wins.
		/// </summary>
		public void Add(string formname, object formtag, string fieldname, object fieldtag, bool selected)
			{
			FormNode i = Forms.Find((FormNode n) => { return formname == n.FormName; });

			if (i == null)
				{
				i = new FormNode(formname, formtag);
				Forms.Add(i);
				}
			FieldNode o = i.Add(fieldname, fieldtag);

			if (selected)
				SelectedField = o;
			}

		/// <summary>
		/// Orders sections by form name, then rows within each section by field name, using the
		/// culture-sensitive string.CompareTo. Names must be non-null because CompareTo is called
		/// on them.
		/// </summary>
		public void Sort()
			{
			Forms.Sort((a, b) => { return a.FormName.CompareTo(b.FormName); });
			foreach (var i in Forms)
				i.Fields.Sort((a, b) => { return a.FieldName.CompareTo(b.FieldName); });
			}

		private void OnCancel()
			{
			Dismiss();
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
			return Forms.Count;
			}

		public string TitleOfSection(int section)
			{
			return Forms[section].FormName;
			}

		public int RowsInSection(int section)
			{
			return Forms[section].Fields.Count;
			}

		public FieldNode GetData(int section, int row)
			{
			return Forms[section].Fields[row];
			}

		public CellLayout GetCellLayout()
			{
			return Layout;
			}

		public CellLayout GetCellLayout(int section, int row)
			{
			return Layout;
			}

		public Common.DisableEnum DisableState()
			{
			return Common.DisableEnum.Enabled;
			}

		public string GetLabel()
			{
			return Label;
			}

		/// <summary>
		/// The showRecord flag is ignored. The dialog is dismissed before the callback runs, and
		/// Callback is called without a null check.
		/// </summary>
		public bool SelectRow(int section, int row, bool showRecord)
			{
			SelectedField = Forms[section].Fields[row];
			Dismiss();
			Callback(this);
			return true;
			}

		public bool SelectRow(int section, int row)
			{
			return SelectRow(section, row, true);
			}

		public void DeselectRow(int section, int row)
			{
			}

		public void ClearSelection()
			{
			SelectedField = null;
			}

		public FieldNode GetSelection()
			{
			return SelectedField;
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
		}
	}
