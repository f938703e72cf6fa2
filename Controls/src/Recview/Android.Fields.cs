/*
 * Builds the Android control behind each kind of form field described by an RScript object. Each
 * wrapper constructor passes the script object and its Tab to the base class, then picks and
 * configures a control from the Controls namespace and assigns it to Control. Most constructors
 * then hand the wrapper back through ScriptObj.SetControl. RelatedList builds a menu of row
 * actions, each run inside MessageBox.Catch, and shows its rows in a data grid or a record table
 * depending on the cell's XML element. Sorting and grouping, in both RelatedList and the
 * SearchWindow dialog, open a PopupFieldSelector whose callback updates the cell's sort or group
 * field and its reverse flag, then refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using UI;
using Controls;
using Common;
using Global;
using Lanlavo.Locale;
using static Recview.RScript.RecviewField;
using Functions;

namespace Recview
{
    /* ************************************************************
     * Top-level wrapper classes for field controls.
     * ************************************************************/
    public class TextBox : FieldBase
    {
        // Special variables for diaries
        Controls.GroupBox DiaryBlock;

        /// <summary>
        /// Builds one of three layouts. Lines of 1 or less (zero and negatives included) gives a
        /// single TextField with password, phone, scan and keyboard options. Otherwise DiaryLines
        /// of zero gives a plain multi-line field, and any other value gives a column of two
        /// fields. Scanning is on only when the parent does not force it off and either the field
        /// accepts scans or the parent forces it on; ScannerAlwaysOff wins over both.
        /// </summary>
        public TextBox(RScript.Textbox script_obj, Tab tab) : base(script_obj, tab)
        {
            // If single line, just add text box.
            if (script_obj.Lines <= 1)
            {
                // Determine if barcode scanning should be disabled for this field
                bool accept_scan = !tab._Parent.ScannerAlwaysOff && (script_obj.AcceptScan || tab._Parent.ScannerAlwaysOn);

                // Create text box
                TextField tf = new TextField(tab.Context, script_obj, script_obj.Lines, script_obj.Password, script_obj.Phone, accept_scan, script_obj.Script.Allow2d, script_obj.Script.BarcodeFormat, !script_obj.NoAutoCorrect, script_obj.Field.IsString, script_obj.KeyboardType);
                // Align's enum name is parsed as a GravityFlags value, so the two enums' member
                // names must match for ParseEnum to succeed.
                string val_align = script_obj.Align.ToString();
                if (!string.IsNullOrEmpty(val_align))
                {
                    tf.Text.Gravity = val_align.ParseEnum<GravityFlags>();
                }

                // Only single-line boxes receive DelayUpdate; the multi-line branches never set
                // it.
                tf.DelayUpdate = script_obj.DelayUpdate;

                Control = tf;
             }
            else
            {
                // If form is a diary
                if (script_obj.DiaryLines == 0)
                {
                    // Create normal text box
                    TextField tf = new TextField(
                        tab.Context, script_obj, script_obj.Lines, false, false, false, false, null, !script_obj.NoAutoCorrect, true, RScript.KeyboardTypes.NotSpecified);
                    // Multi-line fields turn password, phone and scanning off, pass no barcode
                    // format, and use no particular keyboard type, whatever the script object asks
                    // for.
                    Control = tf;
                }
                else
                {
                    // Create databox for diaries
                    DiaryBlock = Controls.GroupBox.Col(tab.Context);
                    // Control is the group box itself, so the wrapper's control holds both text
                    // fields. DiaryBlock is kept so Cleanup can release it.
                    Control = DiaryBlock;

                    // The first child edits the field itself and is sized by Lines.
                    DiaryBlock.AddControl(new TextField(
                        tab.Context, script_obj, script_obj.Lines, false, false, false, false, null, !script_obj.NoAutoCorrect, true, RScript.KeyboardTypes.NotSpecified));

                    // The second child is bound to a DiaryField built from the same script object
                    // and is sized by DiaryLines. Its autocorrect argument is fixed to true, so
                    // NoAutoCorrect does not affect it.
                    DiaryField diary_field = new DiaryField(script_obj);
                    DiaryBlock.AddControl(new TextField(
                        tab.Context, diary_field, script_obj.DiaryLines, false, false, false, false, null, true, true, RScript.KeyboardTypes.NotSpecified));
                }
            }
            // Runs after every branch has assigned Control, so the script object is always linked
            // to a wrapper whose control already exists.
            ScriptObj.SetControl(this);
        }

        public override void Cleanup()
        {
            DiaryBlock = null;
            // The field is cleared before the base cleanup runs.
            base.Cleanup();
        }
    }

    public class ComboBox : FieldBase
    {
        public ComboBox(RScript.ComboBox script_obj, Tab tab) : base(script_obj, tab)
        {
            // Determine if barcode scanning should be disabled for this field
            bool accept_scan = !tab._Parent.ScannerAlwaysOff && (script_obj.AcceptScan || tab._Parent.ScannerAlwaysOn);

            // Uses the same scan rule as TextBox; DropList and AddClear pass straight through to
            // the combo box.
            Control = new Controls.ComboBox(tab.Context, script_obj, script_obj.DropList, script_obj.AddClear, accept_scan, script_obj.Script.Allow2d, script_obj.Script.BarcodeFormat, !script_obj.NoAutoCorrect);

            ScriptObj.SetControl(this);
        }
    }

    public class MultiSelect : FieldBase
    {
        public MultiSelect(RScript.MultiSelect script_obj, Tab tab) : base(script_obj, tab)
        {
            Control = new Controls.MultiSelect(tab.Context, script_obj);
            ScriptObj.SetControl(this);
        }
    }

    public class Integer : FieldBase
    {
        public Integer(RScript.Integer script_obj, Tab tab) : base(script_obj, tab)
        {
            // Whole numbers use the same slider as Float, with zero decimal places.
            Control = new Controls.SliderField(tab.Context, script_obj, script_obj.Min, script_obj.Max, 0);
            ScriptObj.SetControl(this);
        }
    }

    public class Float : FieldBase
    {
        public Float(RScript.Float script_obj, Tab tab) : base(script_obj, tab)
        {
            // Decimal sets how many places the slider shows, between Min and Max.
            Control = new Controls.SliderField(tab.Context, script_obj, script_obj.Min, script_obj.Max, script_obj.Decimal);
            ScriptObj.SetControl(this);
        }
    }

    public class Date : FieldBase
    {
        public Date(RScript.Date script_obj, Tab tab) : base(script_obj, tab)
        {
            bool show_date = script_obj.ShowDate;
            bool show_time = script_obj.ShowTime;

            // A Julian-date datatype overrides ShowDate and ShowTime and always gives a date-only
            // view. For example, ShowDate false with ShowTime true still becomes date shown and
            // time hidden.
            bool view_julian = script_obj.Field.Datatype == Cache.Field.DatatypeEnum.DATATYPE_JULIANDATE;
            if (view_julian)
            {
                show_date = true;
                show_time = false;
            }

            Control = new DateField(tab.Context, script_obj, show_date, show_time, view_julian);
            ScriptObj.SetControl(this);
        }
    }

    public class Checkbox : FieldBase
    {
        public Checkbox(RScript.Checkbox script_obj, Tab tab) : base(script_obj, tab)
        {
            // Record values are inserted into the label first and ConvertSpecial runs afterwards,
            // so the conversion also sees text taken from the record.
            string checked_label = script_obj.Script.Rec.InsertValues(script_obj.CheckedLabel);
            checked_label = script_obj.Script.Conn.ConvertSpecial(null, checked_label);

            string unchecked_label = script_obj.Script.Rec.InsertValues(script_obj.UncheckedLabel);
            unchecked_label = script_obj.Script.Conn.ConvertSpecial(null, unchecked_label);

            // Checked and Unchecked are the stored values for the two states; the two labels are
            // only the text shown for them.
            Control = new CheckboxField(tab.Context, script_obj, script_obj.Checked, script_obj.Unchecked, checked_label, unchecked_label);
            ScriptObj.SetControl(this);
        }
    }

    public class Button : ControlBase
    {
        public Button(RScript.Button script_obj, Tab tab) : base(script_obj, tab)
        {
            // Background precedence is an explicit Color, then a transparent background for
            // NoBackground, then the highlight color, else the setup's normal color.
            Android.Graphics.Color button_color = (Android.Graphics.Color)Setup.Instance.ButtonNormalColor;
            if (script_obj.Color != null)
                button_color = (Android.Graphics.Color)script_obj.Color;
            else if (script_obj.NoBackground)
                button_color = Android.Graphics.Color.Transparent;
            else if (script_obj.Highlight)
                button_color = (Android.Graphics.Color)Setup.Instance.ButtonHighlightColor;

            // Text color precedence is an explicit TextColor, then the setup button font's color,
            // then dark text on a transparent or light background, else light text. For example, a
            // highlighted button with a light highlight color and no font color gets
            // ButtonDarkTextColor because IsDark is false.
            Android.Graphics.Color text_color = (Android.Graphics.Color)Setup.Instance.ButtonLightTextColor;
            if (script_obj.TextColor != null)
                text_color = (Android.Graphics.Color)script_obj.TextColor;
            else if (Setup.Instance.ButtonFont.Color != null)
                text_color = (Android.Graphics.Color)Setup.Instance.ButtonFont.Color;
            else if (button_color == Android.Graphics.Color.Transparent)
                text_color = (Android.Graphics.Color)Setup.Instance.ButtonDarkTextColor;
            else if (!button_color.IsDark())
                text_color = (Android.Graphics.Color)Setup.Instance.ButtonDarkTextColor;

            // Unlike the field wrappers, this constructor does not call ScriptObj.SetControl.
            Control = new Controls.Button(tab.Context, script_obj, button_color, text_color, Setup.Instance.ButtonFont,
                script_obj.LabelPos, script_obj.ImageWidth, script_obj.ImageHeight, script_obj.ExtraMargin, 0);
        }
    }

    public class Map : ControlBase
    {
        public Map(RScript.Map script_obj, Tab tab) : base(script_obj, tab)
        {
            Control = new Controls.MapField(tab, script_obj);
            ScriptObj.SetControl(this);
        }
    }

    public class Signature : ControlBase
    {
        public Signature(RScript.Signature script_obj, Tab tab) : base(script_obj, tab)
        {
            Control = new Controls.SignatureField(tab.Context, script_obj);
            ScriptObj.SetControl(this);
        }
    }

    public class File : ControlBase
    {
        public File(RScript.File script_obj, Tab tab) : base(script_obj, tab)
        {
            // A File control needs an attachment field. Any other field throws, with the field
            // name in the message, before a control is built.
            if (!script_obj.Field.IsAttachment)
                throw new InvalidOperationException(Res.ErrFieldNotAttachment.Fmt(script_obj.Field.Name));

            Control = new Controls.FileField(tab, script_obj);
            ScriptObj.SetControl(this);
        }
    }

    public class Html : ControlBase
    {
        public Html(RScript.Html script_obj, Tab tab) : base(script_obj, tab)
        {
            Control = new Controls.Html(tab, script_obj);
            ScriptObj.SetControl(this);
        }

        public static string GetPlatformHeader()
        {
            return "";
        }
    }

    public class RelatedList : ControlBase
    {
        /// <summary>
        /// Holds the sort or group popup most recently opened from this list.
        /// </summary>
        PopupFieldSelector Selector;

        /// <summary>
        /// Hides the base property with a typed getter. The constructor always passes an
        /// RScript.RelatedList, so the cast holds.
        /// </summary>
        new public RScript.RelatedList ScriptObj
        {
            get { return (RScript.RelatedList)base.ScriptObj; }
        }

        /// <summary>
        /// Menu items are added only when their script flags allow them, and each handler drops the
        /// keyboard before acting. The element name then decides between a DataGridTable and a
        /// RecordTable; both receive the same menu array and the AddGroupBox flag. Init runs last,
        /// after Control is set.
        /// </summary>
        public RelatedList(RScript.RelatedList script_obj, Tab tab) : base(script_obj, tab)
        {
            // Add menu options
            List<MenuItem> menu_options = new List<MenuItem>();

            if (!ScriptObj.NoUpdateButton)
                menu_options.Add(new MenuItem("Update", Resource.Drawable.Update, delegate {
                    MessageBox.Catch(delegate {
                        Tab.DropKeyboard();
                        script_obj.Update();
                    });
                }));

            // Search is offered only when an offline recordset exists and the button is not
            // suppressed.
            if ((ScriptObj.OfflineRecordset != null) && (!ScriptObj.NoSearchButton))
                menu_options.Add(new MenuItem("Search", Resource.Drawable.Search, delegate {
                    MessageBox.Catch(delegate {
                        Tab.DropKeyboard();
                        script_obj.Search();
                    });
                }));

            if (ScriptObj.InsertButton)
                menu_options.Add(new MenuItem("Insert", Resource.Drawable.Insert, delegate {
                    MessageBox.Catch(delegate {
                        Tab.DropKeyboard();
                        // IsEnabled is checked at click time, not when the menu is built. A
                        // disabled list still shows Insert, Details and Delete, but tapping them
                        // does nothing.
                        if (IsEnabled)
                            script_obj.Insert(false);
                    });
                }));

            if (ScriptObj.DetailsButton)
                menu_options.Add(new MenuItem("Details", Resource.Drawable.Details, delegate {
                    MessageBox.Catch(delegate {
                        Tab.DropKeyboard();
                        if (IsEnabled)
                            script_obj.Details();
                    });
                }));

            // The sender delegate form is used because SortRows needs the tapped view to anchor
            // its popup.
            if (ScriptObj.Cell.SortFields != null && ScriptObj.Cell.SortFields.Count > 0)
                menu_options.Add(new MenuItem("Sort", Resource.Drawable.Sort, delegate(object s, MenuItem item) {
                    MessageBox.Catch(delegate {
                        SortRows(s, item);
                    });
                }));

            if (ScriptObj.Cell.GroupFields != null && ScriptObj.Cell.GroupFields.Count > 0)
                menu_options.Add(new MenuItem("Group", Resource.Drawable.Group, delegate(object s, MenuItem item) {
                    MessageBox.Catch(delegate {
                        GroupRows(s, item);
                    });
                }));

            if (ScriptObj.DeleteButton)
                menu_options.Add(new MenuItem("Delete", Resource.Drawable.Delete, delegate {
                    MessageBox.Catch(delegate {
                        Tab.DropKeyboard();
                        if (IsEnabled)
                            script_obj.DeleteRow();
                    });
                }));

            // Reset All is shown unless suppressed. Its checks and confirmation live in ResetAll
            // below.
            if (!ScriptObj.NoResetAll)
                menu_options.Add(new MenuItem("Reset All", Resource.Drawable.ResetAll, delegate {
                    MessageBox.Catch(delegate {
                        ResetAll();
                    });
                }));

            if (script_obj.Cell.Xml.Name.Equals("DATAGRID"))
            {
                // The grid takes the parent window rather than a Context, unlike RecordTable.
                DataGridTable dg = new DataGridTable(tab._Parent, script_obj, menu_options.ToArray(), script_obj.AddGroupBox);
                // A long press resets the pressed row by section and row index; the record
                // argument goes unused.
                dg.OnLongClick += (section, row, rec) => { ScriptObj.ResetRow(section, row); };
                Control = dg;
            }
            else
            {
                RecordTable rt = new RecordTable(tab.Context, script_obj, menu_options.ToArray(), script_obj.AddGroupBox);
                rt.OnLongClick += (section, row, rec) => { ScriptObj.ResetRow(section, row); };
                Control = rt;
            }

            // Search for rows or initialize the browse by loading the 
            // first batch of rows
            script_obj.Init();
        }

        /// <summary>
        /// Returns silently when the tab's manager check fails. The sort-field test repeats the
        /// menu condition, so a direct call on a table without sort fields gets a message instead
        /// of a popup.
        /// </summary>
        void SortRows(object sender, MenuItem item)
        {
            // Bail if data is dirty (will not be called unless sorting is enabled)
            if (!Tab.Manager.Check())
                return;

            // Cannot sort unless sort fields exist
            if (ScriptObj.Cell.SortFields == null || ScriptObj.Cell.SortFields.Count == 0)
            {
                MessageBox.Show("Sorting not enabled for this table");
                return;
            }

            // Display field selector popup
            Selector = new PopupFieldSelector(
                Tab.Context, Res.DlgSelectFieldForSorting, ScriptObj.Cell.SortFields.ToArray(), ScriptObj.Cell.SortField,
                ScriptObj.Cell.ReverseSort, SetSortField);
            // The sender must be a View, because the popup is shown anchored to it.
            Selector.Show((View)sender);
        }

        /// <summary>
        /// Picking a new field sets it with ReverseSort cleared and refreshes. Picking the current
        /// field again flips ReverseSort and refreshes. Picking null while a field is set clears
        /// it, and null with none set refreshes nothing. For example, Name, then Name gives
        /// reversed; Name, Date, Name ends not reversed. The selection is saved through
        /// SaveGroupSort in every case.
        /// </summary>
        void SetSortField(PopupFieldSelector obj)
        {
            if (ScriptObj.Cell.SortField != obj.SelectedField)
            {
                ScriptObj.Cell.SortField = obj.SelectedField;
                ScriptObj.Cell.ReverseSort = false;
                ScriptObj.Refresh();
            }
            else if (obj.SelectedField != null)
            {
                ScriptObj.Cell.ReverseSort = !ScriptObj.Cell.ReverseSort;
                ScriptObj.Refresh();
            }

            // Save group and sort selections
            ScriptObj.Cell.SaveGroupSort();
        }

        /// <summary>
        /// Mirrors SortRows, with the group fields, the current group field and ReverseGroup.
        /// </summary>
        void GroupRows(object sender, MenuItem item)
        {
            // Bail if data is dirty (will not be called unless grouping is enabled)
            if (!Tab.Manager.Check())
                return;

            // Cannot group unless group fields exist
            if (ScriptObj.Cell.GroupFields == null || ScriptObj.Cell.GroupFields.Count == 0)
            {
                MessageBox.Show("Grouping not enabled for this table");
                return;
            }

            // Display field selector popup
            Selector = new PopupFieldSelector(
                Tab.Context, Res.DlgSelectFieldForGrouping, ScriptObj.Cell.GroupFields.ToArray(), ScriptObj.Cell.GroupField,
                ScriptObj.Cell.ReverseGroup, SetGroupField);
            Selector.Show((View)sender);
        }

        /// <summary>
        /// Follows the same three cases as SetSortField, using GroupField and ReverseGroup, and
        /// likewise always saves.
        /// </summary>
        void SetGroupField(PopupFieldSelector obj)
        {
            if (ScriptObj.Cell.GroupField != obj.SelectedField)
            {
                ScriptObj.Cell.GroupField = obj.SelectedField;
                ScriptObj.Cell.ReverseGroup = false;
                ScriptObj.Refresh();
            }
            else if (obj.SelectedField != null)
            {
                ScriptObj.Cell.ReverseGroup = !ScriptObj.Cell.ReverseGroup;
                ScriptObj.Refresh();
            }
            
            // Save group and sort selections
            ScriptObj.Cell.SaveGroupSort();
        }

        /// <summary>
        /// The keyboard is dropped before the dirty check. A null or empty base recordset throws,
        /// and when called from the menu that exception goes to the surrounding MessageBox.Catch.
        /// </summary>
        public void ResetAll()
        {
            // Check if the layout script is dirty before allowing ResetAll to proceed
            Tab.DropKeyboard();

            if (!Tab.Manager.Check())
                return;

            if (ScriptObj.BaseRecordset == null)
                throw new Exception("No recordset exists for reset");

            if (ScriptObj.BaseRecordset.Count == 0)
                throw new Exception("No records to reset");

            // The button array puts No at index 0 and Yes at index 1, so only index 1 runs the
            // reset.
            MessageBox.Ask(Res.DlgResetAllRecords, Res.DlgResetAllRecordsMsg, new string[2] { Res.DlgNo, Res.DlgYes }, delegate(int button) {
                if (button == 1) ScriptObj.ResetAll();
            });
        }
    }

    public class SearchWindow : Dialog
    {
        /// <summary>
        /// This window's Current tab supplies the manager check and the Context for the sort and
        /// group popups.
        /// </summary>
        Window Recview;
        /// <summary>
        /// Cleaned up when the dialog is dismissed.
        /// </summary>
        Search Search;
        Controls.GroupBox Top;
        RecordTable Table;

        PopupFieldSelector Selector;

        /// <summary>
        /// The dialog is built on the recview's Activity: a padded column holding the record table
        /// and, unless NoNetwork, a Server button.
        /// </summary>
        public SearchWindow(Listview.Window listview, Window recview, Search search) : base(recview.Activity)
        {
            Recview = recview;
            Search = search;

            // Set window title
            SetTitleText(Search.Title);
        
            // Create top block
            Top = Controls.GroupBox.Col(recview.Activity);
            Top.SetPadding(Global.Constants.Margin, Global.Constants.Margin, Global.Constants.Margin, Global.Constants.Margin);

            // Menu options
            List<MenuItem> menu_options = new List<MenuItem>();
            // Sort and Group items appear only when the search cell defines such fields. Insert,
            // delete and the other row actions are not offered here.
            if (Search.Cell.SortFields != null && Search.Cell.SortFields.Count > 0)
                menu_options.Add(new MenuItem("Sort", Resource.Drawable.Sort, delegate(object s, MenuItem item) {
                    MessageBox.Catch(delegate {
                        SortRows(s, item);
                    });
                }));
            if (Search.Cell.GroupFields != null && Search.Cell.GroupFields.Count > 0)
                menu_options.Add(new MenuItem("Group", Resource.Drawable.Group, delegate(object s, MenuItem item) {
                    MessageBox.Catch(delegate {
                        GroupRows(s, item);
                    });
                }));

            // Table
            Table = new RecordTable(recview.Activity, search, menu_options.ToArray(), true);
            // Tapping a row hands its section and row index to Search.SelectRow.
            Table.OnClick += delegate(int section, int row, Cache.Record rec) { Search.SelectRow(section, row); };
            Top.AddControl(Table);

            // Network button
            if (!Search.NoNetwork)
            {
                // The button calls Network, which moves the search online.
                Controls.Button network_button = new Controls.Button(recview.Activity, "Server", Network, (Android.Graphics.Color)Setup.Instance.ButtonNormalColor);
                Top.AddControl(network_button);
            }

            SetContentView(Top);
        }

        /// <summary>
        /// Goes through the Dismiss override, so the search is cleaned up as well.
        /// </summary>
        public void Close()
        {
            this.Dismiss();
        }

        public override void Dismiss()
        {
            // The base dialog is dismissed first, then the search is cleaned up if one is set.
            base.Dismiss();

            if (Search != null)
                Search.Cleanup();
        }

        public void SetTitleText(string title)
        {
            // Replaces the two-character sequence backslash followed by n, not a newline
            // character, so a title written as Parts\nBin shows as Parts - Bin.
            string real_title = title.Replace("\\n", " - ");
            SetTitle(real_title);
        }

        public void Network()
        {
            Search.Online();
        }

        /// <summary>
        /// Checks the window's current tab manager, since the dialog belongs to no tab of its own.
        /// </summary>
        void SortRows(object sender, MenuItem item)
        {
            // Bail if data is dirty (will not be called unless sorting is enabled)
            if (!Recview.Current.Manager.Check())
                return;

            // Cannot sort unless sort fields exist
            if (Search.Cell.SortFields == null || Search.Cell.SortFields.Count == 0)
            {
                MessageBox.Show("Sorting not enabled for this table");
                return;
            }

            // Display field selector popup
            Selector = new PopupFieldSelector(
                Recview.Current.Context, Res.DlgSelectFieldForSorting, Search.Cell.SortFields.ToArray(), Search.Cell.SortField,
                Search.Cell.ReverseSort, SetSortField);
            Selector.Show((View)sender);
        }

        /// <summary>
        /// Uses the same cases as RelatedList.SetSortField but does not call SaveGroupSort.
        /// </summary>
        void SetSortField(PopupFieldSelector obj)
        {
            if (Search.Cell.SortField != obj.SelectedField)
            {
                Search.Cell.SortField = obj.SelectedField;
                Search.Cell.ReverseSort = false;
                Search.Refresh();
            }
            else if (obj.SelectedField != null)
            {
                Search.Cell.ReverseSort = !Search.Cell.ReverseSort;
                Search.Refresh();
            }
        }

        void GroupRows(object sender, MenuItem item)
        {
            // Bail if data is dirty (will not be called unless grouping is enabled)
            if (!Recview.Current.Manager.Check())
                return;

            // Cannot group unless group fields exist
            if (Search.Cell.GroupFields == null || Search.Cell.GroupFields.Count == 0)
            {
                MessageBox.Show("Grouping not enabled for this table");
                return;
            }

            // Display field selector popup
            Selector = new PopupFieldSelector(
                Recview.Current.Context, Res.DlgSelectFieldForGrouping, Search.Cell.GroupFields.ToArray(), Search.Cell.GroupField,
                Search.Cell.ReverseGroup, SetGroupField);
            Selector.Show((View)sender);
        }

        /// <summary>
        /// Uses the same cases as SetSortField for GroupField and ReverseGroup, again without
        /// saving.
        /// </summary>
        void SetGroupField(PopupFieldSelector obj)
        {
            if (Search.Cell.GroupField != obj.SelectedField)
            {
                Search.Cell.GroupField = obj.SelectedField;
                Search.Cell.ReverseGroup = false;
                Search.Refresh();
            }
            else if (obj.SelectedField != null)
            {
                Search.Cell.ReverseGroup = !Search.Cell.ReverseGroup;
                Search.Refresh();
            }
        }

        /// <summary>
        /// Reloads the table with argument 0 and rereads the title from the search.
        /// </summary>
        public void Refresh()
        {
            Table.Refresh(0);
            SetTitleText(Search.Title);
        }
    }
}
