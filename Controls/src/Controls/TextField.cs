/*
 * Builds an editable text box over field data. The Android input type is derived from the keyboard
 * setting and the string, password and phone flags, and an optional barcode-scanner button and
 * dial button can sit beside the box. Each edit is saved through SaveToData unless DelayUpdate is
 * set: line breaks become CR LF, and decimal-keyboard input gets the current culture's decimal
 * separator. GetFromData compares the stored string with the CR LF form of the text, so an
 * unchanged value leaves the text and cursor alone. Scanning opens a ScannerPopup, which reports
 * back through the IScannerCallback methods here.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Common;
using Global;
using static Recview.RScript;
using Lanlavo.Locale;
using System;
using System.Globalization;
using UI;
using Util;
using static UI.ScannerPopup;
using Locale = Lanlavo.Locale;
using Math = System.Math;

namespace Controls
{
    public class TextField : FieldBase, IScannerCallback
    {
        public EditText Text { get; private set; }

        bool FloatingSize;
        /// <summary>
        /// When true, edits are not written to the field data as they are typed; the value is
        /// stored only when SaveToData is called some other way.
        /// </summary>
        public bool DelayUpdate { get; set; }

        int Lines;
        bool IsPhone;
        bool IsPassword;
        bool IsString;
        bool Allow2D;
        string BarcodeFormat;
        int BarcodeWidth;

        public override int LabelWidth
        {
            // Reserves label width only for an auto label placed beside the box; otherwise it
            // returns 0, and the setter ignores values in the same cases.
            get { if (!FieldData.IsAutoLabel() || FieldData.IsLabelAbove()) return 0; return base.LabelWidth; }
            set { if (FieldData.IsAutoLabel() && !FieldData.IsLabelAbove()) base.LabelWidth = value; }
        }

        LinearContainer Container;
        Button OpenScannerButton;
        Button PhoneButton;

        public TextField(Context context, IFieldData data, int lines = 1, bool password = false, bool phone = false, bool accept_scan = false, bool allow_2d = false, string barcode_format = null, bool auto_correct = true, bool isString = true, KeyboardTypes keyboardType = KeyboardTypes.NotSpecified)
            : base(context, data)
        {
            Lines = lines;
            IsPhone = phone;
            IsPassword = password;
            AcceptScan = accept_scan;
            Allow2D = allow_2d;
            BarcodeFormat = barcode_format;
            // boolean settings
            IsString = isString;

            // Wraps its content by default; with the label above, the box spans the full row
            // width.
            LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            if(data.IsLabelAbove()) lp = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
            string s = data.Str();

            Ctrl = Text = new EditText(context);
            Text.Text = s;

            Text.SetTextColor(Setup.Instance.FieldDataFont.Color);
            Text.SetTextSize(ComplexUnitType.Sp, Setup.Instance.FieldDataFont.Size);
            Text.SetTypeface(Setup.Instance.FieldDataFont, Setup.Instance.FieldDataFont);

            // A positive maximum installs a length filter; zero or a negative value leaves input
            // unlimited.
            int max_length = FieldData.MaxLength();
            if (max_length > 0)
            {
                Text.SetFilters(new IInputFilter[] { new InputFilterLengthFilter(max_length) });
            }

            // Single-line boxes get weight 1 so they take the space left beside the label.
            if (Lines <= 1)
            {
                Text.SetSingleLine();
                lp.Weight = 1;
            }
            else
            {
                Text.SetSingleLine(false);

                if (FloatingSize)
                {
                    Text.SetMinLines(Lines);
                    Text.SetMaxLines(Lines * 100);
                }
                else
                {
                    Text.SetLines(Lines);
                }

                Text.SetHorizontallyScrolling(false);
                Text.VerticalScrollBarEnabled = true;
                Text.Gravity = GravityFlags.Left | GravityFlags.Top;

                // Multi-line boxes replace the default background with a 2-pixel stroked rectangle
                // in the table border colour.
                ShapeDrawable border = new ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
                border.Paint.Color = Constants.TableBorder;
                border.Paint.SetStyle(Android.Graphics.Paint.Style.Stroke);
                border.Paint.StrokeWidth = 2f;
                Text.Background = border;

                if (!FloatingSize)
                {
                    DontInterceptTouch = true;
                }

                // Multi-line boxes always span the full row width, whatever the label placement.
                lp = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
            }

            SetEnabled(IsEnabled);

            Text.ImeOptions = ImeAction.Done;
            Text.FocusChange += HandleFocusChange;
            Text.SetOnEditorActionListener(this);
            Text.AfterTextChanged += HandleAfterTextChanged;

            // Starts as plain text; for example, the Email setting becomes the text class plus the
            // email-address variation.
            InputTypes custom_type = InputTypes.ClassText;
            switch (keyboardType)
            {
                case KeyboardTypes.Text:
                    custom_type = InputTypes.ClassText;
                    break;
                case KeyboardTypes.URL:
                    custom_type = InputTypes.ClassText | InputTypes.TextVariationUri;
                    break;
                case KeyboardTypes.Email:
                    custom_type = InputTypes.ClassText | InputTypes.TextVariationEmailAddress;
                    break;
                case KeyboardTypes.Number:
                    custom_type = InputTypes.ClassNumber | InputTypes.NumberFlagSigned;
                    break;
                case KeyboardTypes.Decimal:
                    custom_type = InputTypes.ClassNumber | InputTypes.NumberFlagSigned | InputTypes.NumberFlagDecimal;
                    break;
                default:
                    // undefined
                    if (IsString == false)
                    {
                        // With no keyboard setting, a non-string field gets a plain numeric
                        // keyboard with no sign or decimal flag.
                        custom_type = InputTypes.ClassNumber;
                    }
                    else
                    {
                        custom_type = InputTypes.ClassText;
                    }

                    break;
            }

            if (IsPassword)
            {
                // The password variation is chosen by bit test against each class, so text input
                // gets the text password variation and number input gets the number password
                // variation.
                if ((custom_type & InputTypes.ClassText) == InputTypes.ClassText)
                {
                    custom_type |= InputTypes.TextVariationPassword;
                }
                if ((custom_type & InputTypes.ClassNumber) == InputTypes.ClassNumber)
                {
                    custom_type |= InputTypes.NumberVariationPassword;
                }
            }
            else if (IsPhone)
            {
                // Phone replaces the whole input type and ignores the keyboard setting; it is
                // reached only when the field is not a password.
                custom_type = InputTypes.ClassPhone;
            }

            // Need to modify as it's either string or number.
            if ((custom_type & InputTypes.ClassText) == InputTypes.ClassText)
            {
                // Number-class input skips these flags. Text input gets multi-line for more than
                // one line, and either autocorrect or no suggestions.
                if (Lines > 1) custom_type |= InputTypes.TextFlagMultiLine;

                if (auto_correct) custom_type |= InputTypes.TextFlagAutoCorrect;
                else custom_type |= InputTypes.TextFlagNoSuggestions;
            }

            Text.InputType = custom_type;

            // The scanner and dial buttons need a horizontal row beside the box, so the box goes
            // into its own container; otherwise it is added directly with the layout computed
            // above.
            if (AcceptScan == true || IsPhone)
            {
                // need another container for this stuff
                Container = new LinearContainer(context, 0);
                Container.Orientation = Orientation.Horizontal;
                Container.AddView(Text, lp);
                AddView(Container, LayoutParams.MatchParent, LayoutParams.WrapContent);
            }
            else
            {
                // just us a textview
                AddView(Text, lp);
            }

            // The container was created above whenever AcceptScan is true, so the button always
            // has a row to join.
            if (AcceptScan)
            {
                // add a button for triggering the camera
                BarcodeWidth = 0;

                // Only Textbox script fields carry a barcode width; for any other field the
                // scanner popup gets 0.
                if (data is Recview.RScript.Textbox)
                {
                    BarcodeWidth = ((Recview.RScript.Textbox)data).Script.BarcodeWidth;
                }

                OpenScannerButton = new Button(context, new IconAction("target", OpenScanner));
                lp = new LinearLayout.LayoutParams(Constants.SmallIconSize, Constants.SmallIconSize);
                Container.AddView(OpenScannerButton, lp);
            }

            if (IsPhone)
            {
                // add a button for dialling the phone number
                PhoneButton = new Button(context, new IconAction("phone", DialPhone));
                lp = new LinearLayout.LayoutParams(Constants.SmallIconSize, Constants.SmallIconSize);
                Container.AddView(PhoneButton, lp);
            }

            Text.SetPadding(8, 2, 8, 2);
            Text.SetOnLongClickListener(this);
        }

        /// <summary>
        /// Android raises this after every text change, including the assignment in GetFromData, so
        /// programmatic updates are also written back.
        /// </summary>
        void HandleAfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            if (!DelayUpdate)
            {
                MessageBox.Catch(SaveToData);
            }
        }

        public override void Cleanup()
        {
            if (Text != null)
            {
                Text.Dispose();
            }

            Text = null;

            base.Cleanup();
        }

        public override void GetFromData()
        {
            string native = FieldData.Str();
            string display = Text.Text;
            // For example, "a\nb" becomes "a\r\nb"; a "\r\n" already present turns into "\r\r\n"
            // and is folded back by the next line.
            display = display.Replace("\n", "\r\n");  // do not like
            display = display.Replace("\r\r\n", "\r\n");  // fix boo boos
            // A null stored value never matches, so the text is reset to empty.
            if (native != null && native.Equals(display)) return; // no change
            Text.Text = native ?? "";
            // After a replacement the cursor is placed at the end of the new text.
            Text.SetSelection(Text.Text.Length);
        }

        public override string DisplayValue()
        {
            // Password fields refuse to give a display value by throwing a localised message, so
            // their content cannot be copied out this way.
            if (IsPassword)
            {
                throw new Exception(Locale.Res.MsgCantCopyPasswordValues);
            }

            return base.DisplayValue();
        }

        public override void SaveToData()
        {
            string s = Text.Text;
            s = s.Replace("\n", "\r\n");  // do not like
            s = s.Replace("\r\r\n", "\r\n");  // fix boo boos
            // Only decimal keyboards are normalised. In a culture using ",", "6754.74" is stored
            // as "6754,74"; in a culture using ".", "6754,74" is stored as "6754.74".
            if ((Text.InputType & InputTypes.NumberFlagDecimal) == InputTypes.NumberFlagDecimal)
            {
                // Check for the wrong decimal separator, as a value like 6754.74 breaks
                // when the device shows 6754,74, unless it defaults to 6754.74
                if (s.Contains(".") && CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ".")
                {
                    s = s.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                }
                else if (s.Contains(",") && CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ",")
                {
                    s = s.Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                }
            }

            FieldData.Set(s);
        }

        public override void SetEnabled(bool enabled)
        {
            // Disabling only removes focusability, which blocks typing; the box and its buttons
            // stay visible.
            Text.Focusable = Text.FocusableInTouchMode = enabled;
        }

        public void OpenScanner()
        {
            // Focusable mirrors SetEnabled, so a disabled field does not open the scanner.
            if (Text.Focusable)   // don't scan into non-data fields!
            {
                DropKeyboard();
                GainFocusHandler();
                // The popup is given this field as its callback; ScannerClosed disposes it and
                // restores the title highlight.
                Scanner = new ScannerPopup(Context, OpenScannerButton, this, Allow2D, BarcodeFormat, BarcodeWidth);
            }
        }

        public void ScannerClosed()
        {
            Scanner?.Dispose();
            Scanner = null;
            LoseFocusHandler();  // restore any title highlight
        }

        public void ScannedValue(string value)
        {
            // The scanned value goes to the current activity's barcode handler with true, not
            // straight into this box.
            DrabelioActivity.CurrentActivity.BarcodeScan(value, true);
        }

        public override void ShowScanTarget(bool show_indicator)
        {
            if (OpenScannerButton != null)
            {
                // Fields without a scanner button show no highlight; otherwise the button turns
                // yellow while ScanTarget is set and transparent when it is not.
                OpenScannerButton.SetBackgroundColor(ScanTarget ? Color.Yellow : new Color(0, 0, 0, 0));
            }
        }

        public void DialPhone()
        {
            DropKeyboard();
            // Refreshes the box from the stored value first, so the number dialled is the saved
            // one.
            GetFromData();
            string num = Text.Text;
            if (string.IsNullOrEmpty(num))
            {
                MessageBox.Show(Locale.Res.MsgNoPhoneNumberToDial);
                return;
            }

            // Dialling needs the call-phone permission; without it a message is shown and nothing
            // is dialled.
            if (DrabelioActivity.CurrentActivity.HasPermissionFor(Android.Manifest.Permission.CallPhone))
            {
                // Unable to dial properly if the phone number contains formatted strings like, '(', ')', '-' and whitespace...
                string phoneString = num.Replace("(", "");
                // For example, "(01) 234-56 78" becomes "012345678".
                phoneString = phoneString.Replace(")", "");
                phoneString = phoneString.Replace("-", "");
                phoneString = phoneString.Replace(" ", "");

                try
                {
                    Intent intent = new Intent(Intent.ActionCall, Android.Net.Uri.Parse("tel:" + phoneString));
                    DrabelioActivity.CurrentActivity.StartActivity(intent);
                }
                catch (Exception x)
                {
                    // Rethrows with a localised message that shows the unformatted number, keeping
                    // the dial error as the inner exception.
                    throw new Exception(Locale.Res.ErrFailedToDialPhone0.Fmt(num), x);
                }
            }
            else
            {
                MessageBox.Show(string.Format("{0}\n{1}", Locale.Res.ErrCantDialPhone, Locale.Res.PermissionNeeded));
            }
        }
    }
}
