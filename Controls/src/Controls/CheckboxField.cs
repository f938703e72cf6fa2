/*
 * Binds a field's stored string to an Android Switch. The switch starts checked only when the
 * stored string equals the on-value. Each toggle writes the on-value or off-value back and signals
 * a change, and GetFromData re-reads the stored string after outside changes.
 */
using System;
using Android.Content;
using Android.Widget;
using Android.Graphics;
using Common;
using UI;
using Util;

namespace Controls
{
	public class CheckboxField : FieldBase
	{
		public Switch Switch { get; private set; }
		string OnValue;
		string OffValue;
		string OnLabel;
		string OffLabel;

		public CheckboxField(Context context, IFieldData data, string on_value, string off_value, string on_label = null, string off_label = null)
			: base (context, data)
		{
			OnValue = on_value;
			OffValue = off_value;

			OnLabel = on_label; OffLabel = off_label;

			Ctrl = Switch = new Switch(context);
			// Custom captions are used only when both labels are non-empty; otherwise the switch
			// keeps its default captions.
			if (!string.IsNullOrEmpty(OnLabel) && !string.IsNullOrEmpty(OffLabel))
			{
				Switch.TextOn = on_label;
				Switch.TextOff = off_label;
			}

			// Any stored value other than the exact on-value reads as unchecked, including null or
			// an unexpected string.
			Switch.Checked = (OnValue.Equals(data.Str()));
			Switch.CheckedChange += HandleCheckedChange;

			AddView(Switch, -2, -2);

			SetEnabled(IsEnabled);
		}

		/// <summary>
		/// Stores "1" for on and "0" for off, with no custom captions.
		/// </summary>
		public CheckboxField(Context context, IFieldData data)
			: this(context, data, "1", "0")
		{
		}

		public void SetState(bool state)
		{
			Switch.Checked = state;
		}

		public override void GetFromData()
		{
			Switch.Checked = (OnValue.Equals(FieldData.Str()));
		}

		private void HandleCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			DropKeyboard();
			MessageBox.Catch(() => FieldData.Set(Switch.Checked ? OnValue : OffValue));
			ValueChanged();
		}
	}
}
