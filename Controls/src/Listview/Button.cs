/*
 * Turns a script-defined button into a native button control. The constructor works out the
 * background and text colours from the script and the global setup, then creates the control and
 * passes this object to it. The label, image and enabled-state methods supply the control's data.
 * Execute runs the button's script with its tab definition and then reloads the parent tab's
 * table.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using static Android.Provider.ContactsContract.CommonDataKinds;

namespace Listview
{
    public class Button : Common.IAction, Common.IControlData
    {
        private Tab _Parent;
        public LScript.Button Script { get; private set; }
        public LScript.TabDef TabDef { get; private set; }
        public Controls.Button Control { get; private set; }

        public Button(Android.Content.Context context, Tab parent, LScript.Button buttonscript, LScript.TabDef tabdef, bool transparent)
        {
            _Parent = parent;
            Script = buttonscript;
            TabDef = tabdef;

            // Background precedence is an explicit script colour first, then transparent for
            // NoBackground, then the highlight colour, and otherwise the normal button colour.
            Android.Graphics.Color back = (Android.Graphics.Color)Common.Setup.Instance.ButtonNormalColor;
            if (buttonscript.Color != null)
            {
                back = (Android.Graphics.Color)buttonscript.Color;
            }
            else if (buttonscript.NoBackground)
            {
                back = Android.Graphics.Color.Transparent;
            }
            else if (buttonscript.Highlight)
            {
                back = (Android.Graphics.Color)Common.Setup.Instance.ButtonHighlightColor;
            }

            // Text colour precedence is the script's TextColor, then the setup font colour, then
            // dark text on a transparent or light background, so the light default survives only
            // on dark backgrounds; for example, NoBackground with no colours set gives a
            // transparent background with dark text.
            Android.Graphics.Color fore = (Android.Graphics.Color)Common.Setup.Instance.ButtonLightTextColor;
            if (buttonscript.TextColor != null)
            {
                fore = (Android.Graphics.Color)buttonscript.TextColor;
            }
            else if (Common.Setup.Instance.ButtonFont.Color != null)
            {
                fore = (Android.Graphics.Color)Common.Setup.Instance.ButtonFont.Color;
            }
            else if (back == Android.Graphics.Color.Transparent)
            {
                fore = (Android.Graphics.Color)Common.Setup.Instance.ButtonDarkTextColor;
            }
            else if (!Common.SetupColorExtensions.IsDark(back))
            {
                fore = (Android.Graphics.Color)Common.Setup.Instance.ButtonDarkTextColor;
            }

            Control = new Controls.Button(context, this, back, fore, Common.Setup.Instance.ButtonFont, buttonscript.LabelPos, buttonscript.ImageWidth, buttonscript.ImageHeight, buttonscript.ExtraMargin, 0, false);
        }

        public Common.DisableEnum DisableState()
        {
            // This button reports Enabled in every case.
            return Common.DisableEnum.Enabled;
        }

        public string GetImage()
        {
            return Script.Image;
        }

        public string GetLabel()
        {
            var label = Script.Label;
            // Without a parent tab the raw label is returned. Otherwise the grandparent's
            // connection first inserts values into the label and then converts special sequences
            // in the result.
            if (_Parent != null)
            {
                label = _Parent._Parent.Script.Conn.InsertValues(label, true, false, false);
                label = _Parent._Parent.Script.Conn.ConvertSpecial(null, label, false);
            }
            return label;
        }

        public virtual void Execute()
        {
            UI.MessageBox.Catch(() =>
            {
                // The first callback runs the script with this button's TabDef, and the second
                // reloads the parent tab's table.
                UI.DrabelioActivity.CurrentActivity.Manager.StartProc((t) => {
                        Script.Execute(TabDef);
                }, (t) => {
                        _Parent.ReloadTable();
                }, true);
            });
        }
    }
}
