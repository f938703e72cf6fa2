using System;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Text;
using Common;
using Recview;

namespace Controls
{
	/// <summary>
	/// Slider with a numeric text box; both edit the same field, and flags stop each from feeding
	/// back into the other.
	/// </summary>
	public class SliderField : FieldBase
	{
		const int DataPrecision = 6; // MAXPRECISION defined in dbase.h

		LinearContainer Container;
		SeekBar Slider;
		EditText Text;

		bool IsChangingSlider;
		bool IsChangingText;

		double Min;
		double Max;
		int DecimalDigits = 2;
		bool IsInteger;
		double DecimalScale;

		string FixedFormat = "0.00";

		public SliderField (Context context, IFieldData data, double min, double max, int decimal_digits)
			: base (context, data)
		{
			Min = min;
			Max = max;
			DecimalDigits = decimal_digits;
			IsInteger = (DecimalDigits == 0);

			// Number of integer digits in Max, e.g. Max 100 gives log 2, which becomes 3 digits;
			// Max 150 gives 2.18, rounded up to 3.
			double log10max = (double)Math.Log10(Max); // number of digits for the integer value
			int intDigits = (int)Math.Ceiling(log10max); // ^ bumped up to whole number
			if(intDigits == log10max)intDigits++; // bump up again if the While value had zero decimal

			if (!IsInteger)
			{
				DecimalScale = (double)Math.Pow(10, DecimalDigits);

				// A fixed decimal format is used only when the integer part leaves room within the
				// precision, e.g. 2 decimal digits give "0.00".
				if (intDigits < DataPrecision)
				{
					FixedFormat = "0.";
					for (int c = 0; c < DecimalDigits; c++)
					{
						FixedFormat += "0";
					}
				}
			}

			Container = new LinearContainer(context);
			LinearLayout.LayoutParams lp;

			lp = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
			AddView(Container, lp);

			// now the slider
			Ctrl = Slider = new SeekBar(context);
			// The slider runs from 0 in steps of one display unit, e.g. Min 0, Max 10, 2 decimals
			// gives a slider maximum of 1000.
			Slider.Max = ConvertToSlider(max);
			Slider.ProgressChanged += HandleProgressChanged;

			// then the text box
			Text = new EditText(context);
			Text.SetTextColor(Setup.Instance.FieldDataFont.Color);
			Text.SetTextSize(ComplexUnitType.Sp, Setup.Instance.FieldDataFont.Size);
			Text.SetTypeface(Setup.Instance.FieldDataFont, Setup.Instance.FieldDataFont);

			Text.Gravity = GravityFlags.Right;
			Text.SetSingleLine();
			Text.ImeOptions = ImeAction.Done;
			Text.FocusChange += HandleFocusChange;
			Text.SetOnEditorActionListener(this);

			if (IsInteger)
			{
				Text.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagSigned;
			}
			else
			{
				Text.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagSigned | InputTypes.NumberFlagDecimal;
			}

			Text.TextChanged += HandleTextChanged;
			Text.SetPadding(8, 2, 8, 2);
			Text.SetOnLongClickListener(this);

			lp = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
			lp.Weight = 1;
			lp.Gravity = GravityFlags.Bottom;
			Container.AddView(Slider, lp);

			lp = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
			Container.AddView(Text, lp);

			// fill in the data and go

			double val;
			if (IsInteger)
			{
				val = data.Int();
			}
			else
			{
				val = data.Real();
			}

			SetValue(val);
			SetEnabled(IsEnabled);
		}

		public SliderField(Context context, IFieldData data)
			: this (context, data, 0, 100, 0)
		{
		}

		public override bool OnEditorAction(TextView tv, ImeAction actionId, KeyEvent e)
		{
			// enter key was pressed
			// do this before we trigger any save
			if (actionId == ImeAction.Done)
			{
				// update the field data
				double val = GetTextValue();

				// Typed values are clamped and rounded when stored, then read back so both views
				// show the stored result.
				SetData(val);

				// suck up any conversions
				val = GetData();

				SetValue(val);
				ValueChanged();
			}

			return base.OnEditorAction(tv, actionId, e);
		}

		public override void SetEnabled(bool enabled)
		{
			Slider.Enabled = enabled;
			Text.Enabled = enabled;
		}

		public int ConvertToSlider(double val)
		{
			// Offset by Min and scaled to whole steps; any fraction beyond the decimal places is
			// truncated by the int cast.
			double res = val - Min;
			if (DecimalScale != 0)
				res = res * DecimalScale;
			return (int)res;
		}

		public double ConvertFromSlider(int val)
		{
			double res = val;
			if (DecimalScale != 0)
			{
				res = (double)Math.Round(res);
				res = res / DecimalScale;
			}

			res = res + Min;

			return res;
		}

		public override void GetFromData()
		{
			// check to make sure that we are not causing a value change loop
			if (IsChangingText == true)
				return;
			if (IsChangingSlider == true)
				return;

			double val = GetData();
			SetValue(val);
		}

		private void SetData(object val)
		{
			if (IsInteger)
			{
				// Values are clamped to Min and Max before storing; reals are first rounded to
				// DecimalDigits, e.g. 3.14159 with 2 digits gives 3.14.
				int db = Data.ChangeType<int>(val);

				// check boundaries
				if (db < Min) db = (int)Min;
				if (db > Max) db = (int)Max;

				FieldData.Set(db);
			}
			else
			{
				double db = Data.ChangeType<double>(val);
				if (DecimalScale != 0)
				{
					db = (double)Math.Round(db * DecimalScale) / DecimalScale;
				}
				// check boundaries
				if (db < Min) db = (double)Min;
				if (db > Max) db = (double)Max;

				FieldData.Set(Data.ChangeType<double>(db));
			}
		}

		private double GetData()
		{
			// get data
			double val;
			if (IsInteger)
			{
				val = FieldData.Int();
			}
			else
			{
				val = FieldData.Real();
			}

			return val;
		}

		private void SetValue(double val)
		{
			// Both flags are set while writing so the resulting change events are ignored.
			IsChangingText = true;
			IsChangingSlider = true;

			SetTextValue(val);
			SetSliderValue(val);

			IsChangingText = false;
			IsChangingSlider = false;
		}
		
		private void SetTextValue(double val)
		{
			// user friendly data
			string display;

			if (IsInteger)
			{
				display = ((int)val).ToString();
			}
			else if (DecimalScale != 0)
			{
				display = val.ToString(FixedFormat);
			}
			else
			{
				display = val.ToString("G");
			}

			// Setting identical text is skipped so the cursor and change events are not disturbed.
			if (display != Text.Text)
			{
				Text.Text = display;
			}
		}

		private void SetSliderValue(double val)
		{
			int sv = ConvertToSlider(val);

			if (Slider.Progress != sv)
			{
				Slider.Progress = sv;
			}
		}

		private double GetTextValue()
		{
			if (IsInteger)
			{
				return Data.ChangeType<int>(Text.Text);
			}
			else
			{
				return Data.ChangeType<double>(Text.Text);
			}
		}

		private double GetSliderValue()
		{
			if (IsInteger)
			{
				return (int)ConvertFromSlider(Slider.Progress);
			}
			else
			{
				return ConvertFromSlider(Slider.Progress);
			}
		}

		private void HandleProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
		{
			// check to make sure that we are not causing a value change loop
			if (IsChangingSlider == true)
				return;

			// this is a safety because the disabled slider doesn't actually get enabled,
			// it's just usable for scrolling a window perhaps, so sometimes we get a gotdata
			// message to update the field even though we dont' want it to be updated. Just 
			// bounce it out here.
			if (!_WasEnabled)
			{
				GetFromData();
				return;
			}
			IsChangingText = true;

			double val = GetSliderValue();

			SetData(val);

			// suck up any conversions
			val = GetData();

			// update text box
			SetTextValue(val);

			ValueChanged();

			IsChangingText = false;
		}

		private void HandleTextChanged(object sender, TextChangedEventArgs e)
		{
			// check to make sure that we are not causing a value change loop
			if (IsChangingText == true)
				return;

			IsChangingSlider = true;
			double val = GetTextValue();

			SetData(val);

			// everything else gets updated here...
			SetSliderValue(val);

			ValueChanged();

			IsChangingSlider = false;
		}
	}

}
