/*
 * Shows a field's delimited multi-value string in a clickable single-line TextView styled as a
 * dropdown. Tapping the text opens a UI.MultiSelect dialog that lists the display texts of the
 * field's options and is given the current stored string. When the dialog reports a result,
 * MultiSelectCallback stores the joined string in the field data and shows it. The Selector field
 * is non-null only while a dialog is open.
 */
using System;
using System.Linq;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Text;
using Global;
using static Recview.RScript;
using Recview;
using Util;
using Common;
using UI;
using Locale = Lanlavo.Locale;

namespace Controls
{
	public class MultiSelect : FieldBase
	{
		string Delimiter;
		OptionList Items;
		UI.MultiSelect Selector;
		TextView Text;

		public MultiSelect(Context context, Recview.RScript.MultiSelect data)
			: base(context, data)
		{
			Delimiter = data.Delimiter;
			Items = FieldData.GetOptions();

			LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
			// With the label above, the text spans the full row width instead of wrapping its
			// content.
			if(data.IsLabelAbove()) lp = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
			string s = data.Str();

			Ctrl = Text = new TextView(context);
			Text.Text = s;

			Text.SetTextColor(Setup.Instance.FieldDataFont.Color);
			Text.SetTextSize(ComplexUnitType.Sp, Setup.Instance.FieldDataFont.Size);
			Text.SetTypeface(Setup.Instance.FieldDataFont, Setup.Instance.FieldDataFont);

			Text.SetSingleLine();
			Text.Clickable = true;
			Text.Click += HandleClick;
			lp.Weight = 1;

			SetEnabled(IsEnabled);

			Text.ImeOptions = ImeAction.Done;
			Text.FocusChange += HandleFocusChange;
			Text.SetOnEditorActionListener(this);

			Text.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagNoSuggestions;

			AddView(Text, lp);

			Text.Background = Resources.GetDrawable(Resource.Drawable.dropdown);

			Text.SetPadding(8, 2, 8, 2);
		}

		public override void Cleanup()
		{
			if (Text != null)
			{
				Text.Dispose();
			}

			Text = null;

			Items = null;
			Selector = null;
			base.Cleanup();
		}

		public override void GetFromData()
		{
			string s = FieldData.Str();
			Text.Text = s;
		}

		/// <summary>
		/// Left empty because MultiSelectCallback writes the chosen value to the field data
		/// directly; nothing is read back from the TextView.
		/// </summary>
		public override void SaveToData()
		{
		}

		void HandleClick(object sender, EventArgs e)
		{
			// A dialog is already open while Selector is set, so repeated taps are ignored until
			// MultiSelectCallback clears it.
			if (Selector == null)
			{
				// Options are re-read on each open, so the dialog lists the field's current
				// options rather than those read in the constructor.
				Items = FieldData.GetOptions();
				string[] avail = Items.Select(n => n.Display).ToArray();
				string inval = FieldData.Str();
				Selector = new UI.MultiSelect(Context, Locale.Res.DlgSelectValues, Locale.Res.DlgSelectValues, avail, inval, MultiSelectCallback, Delimiter);
				Selector.Show();
			}
		}

		public void MultiSelectCallback(UI.MultiSelect selector, UI.MultiSelect.ItemList val)
		{
			// A null result means nothing was chosen, and the stored value and text stay as they
			// were.
			if (val != null)
			{
				string s = val.GetItemList();
				FieldData.Set(s);
				Text.Text = s;
			}

			// Cleared in both cases so the next tap can open a new dialog.
			Selector = null;
		}
	}

}
