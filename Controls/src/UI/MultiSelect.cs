/*
 * Shows a dialog with a tickable list of possible items, takes the initial ticks from a
 * separator-delimited string and reports the result through a callback. The dialog also serves as
 * the ITable source for its own Controls.Table: one section, one row per ItemList entry, and one
 * CellLayout shared by every row. Tapping a row flips that entry's Selected flag and reloads the
 * table, so Cell.SetData redraws the check image. The save button calls Done, which hands the
 * callback this dialog and the list; a call to Dismiss while the callback is still set hands it
 * two nulls instead.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.App;

using Common;
using Controls;

using Lanlavo.Locale;
using Global;

namespace UI
{
    public class MultiSelect : Dialog,
                               Common.ITable<MultiSelect.CellLayout, MultiSelect.ItemNode>,
                               IControlData
    {
        /// <summary>
        /// Receives the dialog and its list on save, or null for both when Dismiss runs with the
        /// callback still set.
        /// </summary>
        public delegate void CallbackFunction(MultiSelect control, ItemList itemlist);

        /// <summary>
        /// Shared by every instance and loaded from the context of the first dialog built; both are
        /// assigned together, so the constructor checks only _BlankImage.
        /// </summary>
        static Drawable _BlankImage, _CheckedImage;

        public class ItemNode : DataTypeBase
        {
            public string Value;
            public bool Selected;

            public ItemNode(string v, bool s)
            {
                Value    = v;
                Selected = s;
            }
        }


        CellLayout                                        _Layout = new CellLayout();
        string                                            _Label;
        CallbackFunction                                  _Callback;

        Controls.GroupBox                                 _Top;
        Controls.Table<Cell, CellLayout, ItemNode>        _Table;
        Controls.Button                                   _Done;
        public ItemList                                   Items;

        /// <summary>
        /// possible_items fixes the rows and their order; itemlist, split on sep, only decides
        /// which of those rows start ticked.
        /// </summary>
        public MultiSelect(Context context, string title, string label, string[] possible_items, string itemlist, CallbackFunction callback, string sep = ",")
            : base(context)
        {
            SetTitle(title);
            _Label    = label;
            Items     = new ItemList(possible_items, itemlist, sep);
            _Callback = callback;

            if (_BlankImage == null)
            {
                _BlankImage   = context.Resources.GetDrawable(Resource.Drawable.blank);
                _CheckedImage = context.Resources.GetDrawable(Resource.Drawable.check);
            }

            SetTitle(title);

            _Top = GroupBox.Col(context);
            _Top.SetBackgroundColor(Setup.Instance.BackgroundColor);
            _Top.SetPadding(Constants.Margin, Constants.Margin, Constants.Margin, Constants.Margin);

            // The dialog passes itself as the table's ITable source, which is why the row and
            // section members below exist.
            _Table = new Controls.Table<Cell, CellLayout, ItemNode>(context, this, null, true);
            _Top.AddControl(_Table);

            _Done    = new Controls.Button(context, Res.ButtonSave, Done, false);
            _Top.AddControl(_Done);

            _Top.LabelWidth = _Top.LabelWidth;
            SetContentView(_Top);
        }

        /// <summary>
        /// Only _Top is disposed here; the table and button are just dropped as references.
        /// Clearing _Callback also stops a later Dismiss from invoking it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _Layout    = null;

                _Top?.Dispose();

                _Top       = null;
                _Table     = null;
                _Done      = null;
                _Callback  = null;
            }

            base.Dispose(disposing);
        }

        public override void Dismiss()
        {
            base.Dismiss();

            _Callback?.Invoke(null,null);
        }

        /// <summary>
        /// Done needs a callback, because it invokes _Callback without a null check. Clearing it
        /// before Dismiss keeps the saved result from being followed by a second call with nulls.
        /// </summary>
        public void Done()
        {
            _Callback.Invoke(this,Items);
            _Callback = null;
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
            return 1;
        }

        public string TitleOfSection(int section)
        {
            return "";
        }

        public int RowsInSection(int section)
        {
            return Items.Count;
        }

        /// <summary>
        /// The section is ignored because there is only one, and row indexes Items directly; the
        /// same holds for SelectRow and DeselectRow.
        /// </summary>
        public ItemNode GetData(int section, int row)
        {
            return Items[row];
        }
        public CellLayout GetCellLayout()
        {
            return _Layout;
        }
        public CellLayout GetCellLayout(int section, int row)
        {
            return _Layout;
        }

        public DisableEnum DisableState()
        {
            return DisableEnum.Enabled;
        }

        public string GetLabel()
        {
            return _Label;
        }

        /// <summary>
        /// Toggles rather than sets, so tapping a ticked row unticks it; the reload lets the cell
        /// show the new image.
        /// </summary>
        public bool SelectRow(int section, int row)
        {
            Items[row].Selected = !Items[row].Selected;
            _Table.ReloadData();
            return true;
        }

        /// <summary>
        /// showRecord has no effect; this overload behaves exactly like the two-argument one.
        /// </summary>
        public bool SelectRow(int section, int row, bool showRecord)
        {
            return SelectRow(section, row);
        }

        public void DeselectRow(int section, int row)
        {
            Items[row].Selected = false;
            _Table.ReloadData();
        }

        public void ClearSelection()
        {
            // No clear implemented
        }

        public ItemNode GetSelection()
        {
            return null;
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

        /// <summary>
        /// Holds one node per possible item, in the given order, and turns the ticked ones back
        /// into a string or an array.
        /// </summary>
        public class ItemList : List<ItemNode>
        {
            public const string DefaultSeparator = ",";
            public string       Separator;

            public ItemList(string[] possible_items, string itemlist, string sep = DefaultSeparator)
            {
                Separator = sep;

                // A set gives fast membership tests. Names in itemlist that are not among
                // possible_items are dropped, and a duplicate in possible_items becomes its own
                // row.
                HashSet<string> psl = new HashSet<string>(itemlist.QuotedSplit(Separator));

                foreach (string item in possible_items)
                {
                    bool selected = psl.Contains(item);
                    Add(new ItemNode(item, selected));
                }
            }

            /// <summary>
            /// Joins the selected values with Separator in row order rather than input order. For
            /// example, possible items {"A","B","C"} with itemlist "C,A" tick A and C, and this
            /// returns "A,C".
            /// </summary>
            public string GetItemList()
            {
                string itemlist = "";

                foreach (ItemNode item in this)
                {
                    if (item.Selected)
                    {
                        if (itemlist.Length > 0)
                            itemlist += Separator;

                        itemlist += item.Value;
                    }
                }

                return itemlist;
            }

            public string[] GetItemArray()
            {
                List<string> items= new List<string>();
                foreach (ItemNode item in this)
                {
                    if (item.Selected)
                    {
                        items.Add(item.Value);
                    }
                }

                return items.ToArray();
            }
        }

        public class CellLayout : CellLayoutBase
        {
            public CellLayout() : base()
            {
            }
        }
        /// <summary>
        /// A horizontal row with a fixed-size icon on the left and the item text beside it.
        /// </summary>
        public class Cell : Controls.TableCell<CellLayout, ItemNode>
        {
            ImageView _Image;
            TextView  _Text;

            public Cell() : base()
            {
                Orientation = Orientation.Horizontal;

                LinearLayout.LayoutParams iparams = new LinearLayout.LayoutParams(Constants.MediumIconSize, Constants.MediumIconSize);
                iparams.Gravity = GravityFlags.Top | GravityFlags.CenterHorizontal;

                _Image = new ImageView(Context);
                _Image.SetScaleType(ImageView.ScaleType.FitCenter);
                _Image.SetPadding(Constants.IconPadding, Constants.IconPadding, Constants.IconPadding, Constants.IconPadding);
                AddView(_Image, iparams);

                _Text = new TextView(Context);
                _Text.SetTextSize(Android.Util.ComplexUnitType.Sp, Setup.Instance.FieldDataFont.Size);
                _Text.SetTypeface(Setup.Instance.FieldDataFont, Setup.Instance.FieldDataFont);
                _Text.SetPadding(Constants.Margin, Constants.Margin, Constants.Margin, Constants.Margin);
                // -2 is LayoutParams.WrapContent, used here for both width and height.
                AddView(_Text, -2, -2);
            }

            public override void SetData(ItemNode item, CellLayout layout, int section, int row)
            {
                base.SetData(item, layout, section, row);

                _Text.Text = item.Value;
                // The check or blank image reflects the node's Selected flag, and it is refreshed
                // whenever the table reloads.
                _Image.SetImageDrawable(item.Selected ? _CheckedImage : _BlankImage);
            }
        }
    }
}
