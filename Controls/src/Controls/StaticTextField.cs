/*
 * Shows a field's value as read-only text in a single TextView, which is also Ctrl, so enable
 * handling applies to it. Unless show_label is set, the label is hidden and the background is kept
 * transparent. Refresh reapplies the transparency because FieldBase.Refresh repaints the
 * background each time.
 */
using System;
using Android.Views;
using Android.Widget;
using Android.Content.Res;
using Android.Util;
using Common;

namespace Controls
{
    public class StaticTextField : FieldBase
    {
        bool ShowLabel;

        public TextView Text {get; private set;}

        public StaticTextField(Android.Content.Context context, IFieldData data, Boolean show_label = false, Boolean center = true)
        : base(context, data) 
        {
            ShowLabel = show_label;
            Ctrl = Text = new TextView(context);
            Text.Text = data.Str();
            Text.Gravity = center ? GravityFlags.Center : GravityFlags.Left;
            Text.SetTextColor(Common.Setup.Instance.FieldDataFont.Color);
            Text.SetTextSize(ComplexUnitType.Sp, Common.Setup.Instance.FieldDataFont.Size);
            Text.SetTypeface(Common.Setup.Instance.FieldDataFont, Common.Setup.Instance.FieldDataFont);
            Text.SetPadding(HPadding, VPadding, HPadding, VPadding);
            // This overrides the background FieldBase's constructor set from the enabled state.
            if(!show_label)
                this.SetBackgroundColor(Android.Graphics.Color.Transparent);
            LinearLayout.LayoutParams layout = new LinearLayout.LayoutParams(
                    ViewGroup.LayoutParams.MatchParent,
                    ViewGroup.LayoutParams.WrapContent);
            AddView(Text, layout);
            if (!show_label && Label != null)
                Label.Visibility = ViewStates.Gone;
        }

        public override void GetFromData()
        {
            // The display text is rebuilt from the data on each refresh.
            Text.Text = FieldData.Str();
        }

        public override bool Refresh(int level=0)
        {
            bool changed = base.Refresh(level);
            if (!ShowLabel)
                this.SetBackgroundColor(Android.Graphics.Color.Transparent);
            return changed;
        }
    }

}
