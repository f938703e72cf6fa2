/*
 * Adds data binding and focus handling to ControlBase for editable fields backed by IFieldData.
 * Gaining focus makes the field the page's ActiveField and first tells any previous active field
 * to lose focus. Losing focus saves the value to the data, raises Changed, then refreshes. Refresh
 * reloads the display through the abstract GetFromData. A long press copies the displayed value to
 * the clipboard, and the IME Done action moves focus away so the same save path runs.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Runtime;
using Common;
using Android.Views.InputMethods;
using Android.Content.Res;
using Lanlavo.Locale;
using UI;

namespace Controls
{
    public abstract class FieldBase : ControlBase, TextView.IOnEditorActionListener, View.IOnLongClickListener
    {
        protected Boolean AcceptScan;
        public IFieldData FieldData { get { return (IFieldData)ControlData; } }
        private event EventHandler _Changed;
        /// <summary>
        /// Write-only. Assigning a handler replaces any earlier one, so at most one handler is
        /// attached at a time.
        /// </summary>
        public EventHandler Changed
        {
            set {
                if( _Changed != null )
                    _Changed = null;
                _Changed += value; 
            }
        }
        public override Boolean IsEnabled {
            get{
                Boolean enabled = base.IsEnabled;
                if( FieldData != null ){
                    enabled &= !FieldData.IsReadonly();
                }
                return enabled;
            }
        }

        /// <summary>
        /// Only auto-sized labels placed beside the field take part in label alignment. Labels
        /// above the field, or labels that are not auto-sized, report 0 and ignore assigned widths.
        /// FieldData must be set.
        /// </summary>
        public override int LabelWidth
        {
            get
            {
                if (!FieldData.IsAutoLabel() || FieldData.IsLabelAbove())
                    return 0;
                return base.LabelWidth;
            }
            set
            {
                if (FieldData.IsAutoLabel() && !FieldData.IsLabelAbove())
                    base.LabelWidth = value;
            }
        }
        public abstract void GetFromData();

        public FieldBase(Context context, IFieldData fielddata)
            : base(context, (IControlData)fielddata)
        {
            string label = FieldData.GetLabel();
            if (!string.IsNullOrEmpty(label))
            {
                AddLabel(context, label, fielddata.IsBoldLabel(), FieldData.IsLabelAbove());
                // A label above the field needs vertical orientation, so the label stacks over the
                // control instead of sitting beside it.
                if (FieldData.IsLabelAbove())
                {
                    Orientation = Orientation.Vertical;
                }
            }
            this.SetBackgroundColor(IsEnabled ? Global.Constants.NormalFieldBackground : Common.Setup.Instance.ReadonlyBackgroundColor);
            SetOnLongClickListener(this);
        }

        public override void Cleanup()
        {
            Ctrl = null;
            _Changed = null;
            base.Cleanup();
        }

        /// <summary>
        /// The previous active field loses focus before this one replaces it, so its value is saved
        /// first. When the field is disabled, dropping the keyboard is posted so it happens after
        /// the focus change finishes.
        /// </summary>
        public virtual void GainFocusHandler()
        {
            TabPage Form = Page;
            if (Form != null) {
                if (Form.ActiveField != null && Form.ActiveField != this)
                    Form.ActiveField.LoseFocusHandler();
                Form.ActiveField = this;
                Form.ShowActiveField();
            }
            if (!IsEnabled)
            {
                Post(DropKeyboard);
            }
        }

        bool LosingFocus;
        public virtual void LoseFocusHandler()
        {
            // LosingFocus prevents re-entry, since clearing focus on the child can raise focus
            // events that call back into this method.
            if (!LosingFocus)
            {
                LosingFocus = true;
                TabPage Form = Page;
                if (Form != null)
                {
                    if (Form.ActiveField == this)
                        Form.ActiveField = null;
                }
                View focus = FocusedChild;
                focus?.ClearFocus();
                UI.MessageBox.Catch(() =>
                {
                    // The value is saved before Changed is raised, so handlers see the new data.
                    // Refresh then reloads the display from that data.
                    SaveToData();
                    ValueChanged();
                    Refresh();
                });
                LosingFocus = false;
            }
        }
        
        protected override void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Android.Graphics.Rect previouslyFocusedRect)
        {
            base.OnFocusChanged(gainFocus, direction, previouslyFocusedRect);
            if (gainFocus)
            {
                GainFocusHandler();
            }
            else
            {
                LoseFocusHandler();
            }
        }

        public virtual void HandleFocusChange(object sender, View.FocusChangeEventArgs e) {
           if (e.HasFocus)
           {
                GainFocusHandler();
            }
            else
            {
                LoseFocusHandler();
            }
        }
        public bool OnLongClick(View v)
        {
            // On an enabled field, a long press on any view other than a FieldBase returns false,
            // so the normal long-click behaviour goes ahead. When v is the field itself, the value
            // is copied even if the field is enabled.
            if (IsEnabled && !(v is FieldBase))
                return false;
            try
            {
                string value = DisplayValue();
                Android.Content.ClipboardManager clipboard = Context.GetSystemService(Context.ClipboardService) as Android.Content.ClipboardManager;
                if (clipboard != null)
                {
                    ClipData clip = Android.Content.ClipData.NewPlainText("field data", value);
                    clipboard.PrimaryClip = clip;
                    ME.Drakeet.Support.Toast.ToastCompat.MakeText(Context, Res.MsgCopied0ToClipboard.Fmt(value), ToastLength.Short).Show();
                }
            }
            catch (Exception ex)
            {
                UI.MessageBox.Show(new Exception(Res.MsgErrorCopyingValue, ex));
            }
            // Returning true consumes the long press, including when copying failed and an error
            // was shown.
            return true;
        }

        public virtual string DisplayValue()
        {
            return FieldData.Str();
        }

        public virtual bool OnEditorAction(TextView v, [GeneratedEnum] ImeAction actionId, KeyEvent e)
        {
            // Clearing focus is posted so it runs after the editor action finishes. Moving focus
            // to the top control triggers LoseFocusHandler, which saves the value. Returning false
            // leaves the default IME handling in place.
            if (actionId == ImeAction.Done && Ctrl != null && Ctrl.HasFocus)
            {
                Post(() =>
                {
                    Ctrl.ClearFocus();
                    if (Page.TopControl != null)
                        Page.TopControl.RequestFocus();
                });
            }
            return false;
        }

        protected virtual void ValueChanged()
        {
            _Changed?.Invoke(this, EventArgs.Empty);
        }

        public virtual void SaveToData() { }

        public override bool Refresh(int level = 0)
        {
            Boolean changed = base.Refresh(level);
            Boolean enabled = IsEnabled;
            // The background is recomputed on each refresh, because the readonly state of the data
            // can change.
            this.SetBackgroundColor(enabled ? Global.Constants.NormalFieldBackground : Common.Setup.Instance.ReadonlyBackgroundColor);
            GetFromData();
            return changed;
        }

        public override bool HasChanged()
        {
            return FieldData.HasChanged();
        }
    }
}
