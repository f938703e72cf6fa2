/*
 * Edits a field whose value is chosen from an option list, using either a Spinner (droplist) or an
 * editable AutoCompleteTextView (dropdown), both behind IComboBox and both fed by a ComboboxInfo
 * adapter. GetFromData reads the field value into Selection and rebuilds the adapter when needed,
 * and the controls' change events call SaveToData, which writes Control.Selection back to the
 * field when its display text differs. ReloadItems rebuilds the adapter from FieldData.GetOptions
 * and maps the current Selection onto the new list. When scanning is accepted, a scanner button
 * placed next to the control opens a ScannerPopup and passes scanned values on to the current
 * activity.
 */
using System;
using System.Drawing;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

using Common;

using UI;

namespace Controls
{
    //****************************************************************
    // ComboBox
    //****************************************************************
    public class ComboBox : FieldBase, ScannerPopup.IScannerCallback
    {
        /// <summary>
        /// Item view used by the adapter, drawn with the field data font on a single line.
        /// </summary>
        public class ComboView : TextView
        {
            const int ExtraHeight = 4;

            public ComboView(Context context, string display, bool main_window) : base(context)
            {
                Set(display, main_window);
                SetTextColor((Android.Graphics.Color)Setup.Instance.FieldDataFont.Color);
                SetTextSize(ComplexUnitType.Sp, Setup.Instance.FieldDataFont.Size);
                SetTypeface(Setup.Instance.FieldDataFont, Setup.Instance.FieldDataFont);
                SetSingleLine(true);
                // The spinner's own face gets no padding, while entries in the open list get 8 by
                // 6 pixels.
                if (main_window)
                {
                    SetPadding(0, 0, 0, 0);
                }
                else
                {
                    SetPadding(8, 6, 8, 6);
                }
            }

            public void Set(string display, bool main_window)
            {
                var str = display;
                // An empty entry in the open list shows the localized clear label, while the
                // spinner's face stays blank.
                if (string.IsNullOrEmpty(str) && !main_window)
                {
                    Text = Lanlavo.Locale.Res.LabelClear;
                }
                else
                {
                    Text = str;
                }
            }
        }

        //****************************************************************
        // ComboBox.ComboboxInfo
        //****************************************************************
        public class ComboboxInfo : ArrayAdapter<string>
        {
            /// <summary>
            /// Adapter of display strings built in a fixed order: an optional blank entry, then the
            /// current selection if it is not among the items, then every item. Example: items A
            /// and B, selection X and add_clear give "", "X", "A", "B".
            /// </summary>
            public ComboboxInfo(Context context, OptionList items, OptionList.OptionValue selection, bool add_clear) : base(context, 0)
            {
                if (add_clear)
                {
                    Add("");
                }

                if (selection != null && !items.Contains(selection))
                {
                    // An empty selection is skipped when a blank entry already exists, so there is
                    // only one blank.
                    if (!string.IsNullOrEmpty(selection.Display) || !add_clear)
                    {
                        Add(selection.Display);
                    }
                }

                foreach (var item in items)
                {
                    Add(item.Display);
                }
            }

            /// <summary>
            /// Reuses old views that are ComboView instances and otherwise creates new ones;
            /// main_window is true only when the parent is the spinner itself.
            /// </summary>
            public override View GetView(int index, View oldview, ViewGroup parent)
            {
                View v = oldview;
                string text = GetItem(index);

                if (oldview is ComboView)
                {
                    ((ComboView)oldview).Set(text, parent is DroplistCtrl);
                }
                else
                {
                    v = new ComboView(Context, text, parent is DroplistCtrl);
                }
                return v;
            }

            /// <summary>
            /// List entries use the same view; their parent is the popup list rather than
            /// DroplistCtrl, so they get list padding and the clear label.
            /// </summary>
            public override View GetDropDownView(int index, View oldview, ViewGroup parent)
            {
                return GetView(index, oldview, parent);
            }
        }

        //****************************************************************
        // ComboBox.IComboBox
        //****************************************************************
        public interface IComboBox
        {
            ComboboxInfo InfoAdapter { set; }
            bool IsEnabled { get; set; }
            OptionList.OptionValue Selection { get; set; }
        }

        /// <summary>
        /// Editable variant: the text typed or picked is the selection, and any text change is
        /// saved immediately.
        /// </summary>
        public class DropdownCtrl : AutoCompleteTextView, IComboBox
        {
            private ComboBox _Parent;

            public OptionList.OptionValue Selection
            {
                get
                {
                    // The text is matched against option display strings; text with no match
                    // becomes an option whose display and value are both that text.
                    var text = Text;
                    var selection = _Parent.Items.FindDisplay(text);
                    if (selection == null)
                    {
                        selection = new OptionList.OptionValue(text, text);
                    }

                    return selection;
                }
                set
                {
                    // Assigning Text raises TextChanged, which calls SaveToData and moves the
                    // cursor, so it is only assigned when it differs.
                    if (Text != value.Display)
                    {
                        Text = value.Display;
                    }
                }
            }

            public ComboboxInfo InfoAdapter
            {
                set
                {
                    Adapter = value;
                }
            }

            public bool IsEnabled { get { return Enabled; } set { Enabled = value; } }

            public DropdownCtrl(Context context, ComboBox parent, bool auto_correct) : base(context)
            {
                _Parent = parent;
                // A threshold of 0, together with EnoughToFilter always returning true, lets the
                // list open even when the text is empty.
                Threshold = 0;
                SetTextColor((Android.Graphics.Color)Setup.Instance.FieldDataFont.Color);
                SetTextSize(ComplexUnitType.Sp, Setup.Instance.FieldDataFont.Size);
                SetTypeface(Setup.Instance.FieldDataFont, Setup.Instance.FieldDataFont);
                SetSingleLine(true);
                Enabled = _Parent.IsEnabled;
                ImeOptions = ImeAction.Done;
                SetOnEditorActionListener(parent as TextView.IOnEditorActionListener);
                if (auto_correct)
                {
                    // The two input types differ only in the auto-correct flag; suggestions are
                    // turned off in both.
                    InputType = (InputTypes.ClassText | InputTypes.TextVariationFilter | InputTypes.TextFlagAutoCorrect | InputTypes.TextFlagNoSuggestions);
                }
                else
                {
                    InputType = (InputTypes.ClassText | InputTypes.TextVariationFilter | InputTypes.TextFlagNoSuggestions);
                }
                TextChanged += (object s, Android.Text.TextChangedEventArgs e) => OnTextChanged(s, e);
                ItemClick += (object s, Android.Widget.AdapterView.ItemClickEventArgs e) => OnItemClick(s, e);
                Background = Resources.GetDrawable(Resource.Drawable.edittext);
                SetPadding(8, 2, 8, 2);
            }

            private void OnTextChanged(object s, Android.Text.TextChangedEventArgs e)
            {
                MessageBox.Catch(() =>
                {
                    _Parent.SaveToData();
                });
            }

            /// <summary>
            /// Picking an entry dismisses the keyboard and keeps focus on this view; saving happens
            /// through TextChanged.
            /// </summary>
            private void OnItemClick(object s, Android.Widget.AdapterView.ItemClickEventArgs e)
            {
                MessageBox.Catch(() =>
                {

                    _Parent.DropKeyboard();
                    RequestFocus();
                });
            }

            public override bool EnoughToFilter()
            {
                return true;
            }

            public override bool OnTouchEvent(MotionEvent e)
            {
                bool ret = base.OnTouchEvent(e);
                // On release the options are reloaded only if the option list object changed, and
                // the list is then shown.
                if (Enabled && e.Action == MotionEventActions.Up)
                {
                    RequestFocusFromTouch();
                    _Parent.ReloadItems(false);
                    ShowDropDown();
                }

                return ret;
            }

            protected override void PerformFiltering(Java.Lang.ICharSequence text, int keyCode)
            {
                _Parent.ReloadItems(true);
                // The options are force-reloaded, and filtering runs with a null constraint so
                // typed text does not narrow the list.
                base.PerformFiltering(null, keyCode);
            }
        }

        //****************************************************************
        // ComboBox.DroplistCtrl
        //****************************************************************
        public class DroplistCtrl : Android.Widget.Spinner, IComboBox
        {
            private ComboBox _Parent;

            public OptionList.OptionValue Selection
            {
                get
                {
                    // Maps the spinner position to its display string and then to an option by
                    // display; a string with no match, such as the blank entry, becomes an option
                    // whose display and value are both that string.
                    var sel = SelectedItemPosition;
                    var item = _Parent.Info.GetItem(sel);
                    var ret = _Parent.Items.FindDisplay(item);
                    if (ret == null)
                    {
                        ret = new OptionList.OptionValue(item, item);
                    }

                    return ret;
                }
                set
                {
                    // Looks up the display string in the adapter; a display that is not present
                    // selects position 0, which is the blank entry when AddClear is set.
                    var pos = _Parent.Info.GetPosition(value.Display);
                    if (pos < 0)
                    {
                        pos = 0;
                    }

                    if (pos != SelectedItemPosition)
                    {
                        SetSelection(pos);
                    }
                }
            }

            public ComboboxInfo InfoAdapter
            {
                set
                {
                    Adapter = value;
                    // Replacing the adapter changes the selected position, so the parent's cached
                    // Selection is restored right away.
                    Selection = _Parent.Selection;
                }
            }

            public bool IsEnabled
            {
                get
                {
                    return Enabled;
                }
                set
                {
                    Enabled = value;
                }
            }


            public DroplistCtrl(Context context, ComboBox parent) : base(context, Android.Widget.SpinnerMode.Dropdown)
            {
                _Parent = parent;
                Enabled = _Parent.IsEnabled;
                Focusable = true;
                SetPadding(8, 2, 8, 2);
                // Every selection event, including the spinner's initial one, calls SaveToData,
                // which writes nothing when the display text has not changed.
                ItemSelected += (object s, Android.Widget.AdapterView.ItemSelectedEventArgs e) =>
                {
                    MessageBox.Catch(() =>
                    {

                        _Parent.SaveToData();
                    });
                };
            }

            public override bool OnTouchEvent(MotionEvent e)
            {
                if (Enabled)
                {
                    // On touch down the field takes focus and the options are force-reloaded
                    // before the spinner opens its list.
                    if (e.Action == MotionEventActions.Down)
                    {
                        _Parent.GainFocusHandler();
                        _Parent.ReloadItems(true);
                    }
                }

                return base.OnTouchEvent(e);
            }

        }

        /// <summary>
        /// Current option list; ReloadItems compares it by reference with what FieldData.GetOptions
        /// returns.
        /// </summary>
        private OptionList Items;
        private ComboboxInfo Info;
        /// <summary>
        /// Whichever of Dropdown or Droplist was created; both are also exposed through Ctrl.
        /// </summary>
        private IComboBox Control;

        /// <summary>
        /// Cached selected option, kept in step with both the field data and the control.
        /// </summary>
        private OptionList.OptionValue Selection;

        private bool AddClear;

        private DropdownCtrl Dropdown;
        private DroplistCtrl Droplist;
        /// <summary>
        /// Last field string seen or saved; GetFromData reloads the options only when the field
        /// value differs from it.
        /// </summary>
        private string LastItemsText = "";
        private bool Allow2D;
        private string BarcodeFormat;
        private int BarcodeWidth;

        private LinearContainer Container;
        private Button OpenScannerButton;

        public ComboBox(Context context, IFieldData data, bool droplist = true, bool add_clear = false, bool accept_scan = false, bool allow_2d = false, string barcode_format = null, bool auto_correct = true) : base(context, data)
        {
            AddClear = add_clear;
            AcceptScan = accept_scan;
            Allow2D = allow_2d;
            BarcodeFormat = barcode_format;
            Items = FieldData.GetOptions();
            LastItemsText = FieldData.Str();
            // Runs before Control exists, so GetFromData and ReloadItems skip the control updates
            // here and the adapter is set up below.
            GetFromData();

            if (droplist)
            {
                Control = Droplist = new DroplistCtrl(context, this);
                Ctrl = Droplist;
            }
            else
            {
                Control = Dropdown = new DropdownCtrl(context, this, auto_correct);
                Ctrl = Dropdown;
            }

            Info = new ComboboxInfo(Context, Items, Selection, AddClear);
            Control.InfoAdapter = Info;
            Control.Selection = Selection;
            Ctrl.FocusChange += HandleFocusChange;

            // With scanning, the control and the scanner button share a horizontal container in
            // which the control takes the spare width.
            if (AcceptScan)
            {
                Container = new LinearContainer(context);
                Container.Orientation = Android.Widget.Orientation.Horizontal;
                Container.AddView(Ctrl, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) { Weight = 1.0f });
                AddView(Container, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            }
            else
            {
                AddView(Ctrl, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            }

            if (AcceptScan)
            {
                BarcodeWidth = 0;
                // The scan width comes from the script only for script combo boxes; otherwise it
                // stays 0.
                if (data is Recview.RScript.ComboBox)
                {
                    BarcodeWidth = ((Recview.RScript.ComboBox)data).Script.BarcodeWidth;
                }
                // Transparent background and no font, so the icon button has no rounded shape or
                // margins.
                OpenScannerButton = new Button(context, new IconAction("target", OpenScanner), Android.Graphics.Color.Transparent, null);
                Container.AddView(OpenScannerButton, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent));
            }

            SetEnabled(IsEnabled);
        }

        public override void GainFocusHandler()
        {
            base.GainFocusHandler();

            // The spinner takes no typed input, so the keyboard is dismissed when it gains focus.
            if (Droplist != null)
            {
                DropKeyboard();
            }
        }

        public void OpenScanner()
        {
            // Opens at most one ScannerPopup; while one is open, further requests are only logged.
            if (Ctrl.Focusable)
            {
                DropKeyboard();
                GainFocusHandler();
                if (Scanner == null)
                {
                    Scanner = new ScannerPopup(Context, OpenScannerButton, this, Allow2D, BarcodeFormat, BarcodeWidth);
                }
                else
                {
                    System.Console.WriteLine("**** Scanner active, ignoring event");
                }
            }
        }

        /// <summary>
        /// Disposes the popup and clears the reference so the next request can open a new one.
        /// </summary>
        public void ScannerClosed()
        {
            if (Scanner != null)
            {
                Scanner.Dispose();
            }
            Scanner = null;
            LoseFocusHandler();
        }

        public void ScannedValue(string value)
        {
            // The scanned text is not written to this field here; it is passed to the current
            // activity's BarcodeScan.
            DrabelioActivity.CurrentActivity.BarcodeScan(value, true);
        }

        /// <summary>
        /// Reads the field into Selection. An empty value or a value with no matching option marks
        /// the selection as new, which forces an adapter rebuild so the selection is in the list;
        /// otherwise only the control's selection is updated.
        /// </summary>
        public override void GetFromData()
        {
            bool isnew = false;

            var obj = FieldData.GetObj();
            var val = FieldData.Str(true);
            if (string.IsNullOrEmpty(val))
            {
                Selection = new OptionList.OptionValue("", "");
                isnew = true;
            }
            else
            {
                // A changed value first triggers a reload that only takes effect if the option
                // list object itself changed.
                if (!val.Equals(LastItemsText))
                {
                    ReloadItems(false);
                    LastItemsText = val;
                }

                Selection = Items.FindValue(val);
                if (Selection == null)
                {
                    // A value with no option is shown as both display and value, unless the field
                    // object is null, in which case the selection is blank.
                    if (obj == null)
                    {
                        Selection = new OptionList.OptionValue("", "");
                    }
                    else
                    {
                        Selection = new OptionList.OptionValue(val, val);
                    }
                    isnew = true;
                }
            }

            if (isnew)
            {
                ReloadItems(true);
            }
            else if (Control != null)
            {
                Control.Selection = Selection;
            }
        }

        /// <summary>
        /// Shows the option's display text for the stored value, falling back to the raw value when
        /// no option matches.
        /// </summary>
        public override string DisplayValue()
        {
            var val = FieldData.Str();
            if (!string.IsNullOrEmpty(val))
            {
                var sel = Items.FindValue(val);
                if (sel != null)
                {
                    val = sel.Display;
                }
            }

            return val;
        }

        /// <summary>
        /// Writes the control's selection to the field only when its display text differs from the
        /// cached Selection.
        /// </summary>
        public override void SaveToData()
        {
            var selection = Control.Selection;

            if (Selection == null)
            {
                Selection = new OptionList.OptionValue("", "");
            }

            if (selection.Display != Selection.Display)
            {
                Selection = selection;
                LastItemsText = Selection.Value; // Avoids reloading the list, because that will lose the cursor position
                // ValueChanged is called only when Set returns false.
                if (!FieldData.Set(Selection.Value))
                {
                    ValueChanged();
                }
            }
        }

        /// <summary>
        /// Rebuilds the adapter when the option list object changed or when forced. The current
        /// Selection is replaced by the matching option from the new list, matched by display first
        /// and then by value, and is kept as is when nothing matches.
        /// </summary>
        public void ReloadItems(bool force_reload)
        {
            var changed_options = FieldData.GetOptions();
            if (!ReferenceEquals(changed_options, Items) || force_reload)
            {
                Items = changed_options;
                if (Selection != null)
                {
                    var sel = Items.FindDisplay(Selection.Display);
                    if (sel == null)
                    {
                        sel = Items.FindValue(Selection.Value);
                    }

                    if (sel != null)
                    {
                        Selection = sel;
                    }
                }

                // A fresh adapter is built each time, so an unmatched selection is added to the
                // list again as an extra entry.
                Info = new ComboboxInfo(Context, Items, Selection, AddClear);
                if (Control != null)
                {
                    Control.InfoAdapter = Info;
                    Control.Selection = Selection;
                }
            }
        }

        public override bool Refresh(int level = 0)
        {
            var ret = base.Refresh(level);

            // The control's enabled state is brought in line with the field after the base
            // refresh.
            Control.IsEnabled = IsEnabled;

            return ret;
        }
    }
}
