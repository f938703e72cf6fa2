/*
 * Describes one menu entry: a label, an optional id, an icon resource id and a callback, or else a
 * wrapped button or view. Invoke lets whoever shows the menu trigger the entry without knowing
 * which kind it is.
 */
using System;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.App;
using Android.Content;
using Android.OS;
using Controls;

namespace UI
{
    public class MenuItem
    {
        public string Label { get; set; }
        public int? Id  { get; set; }
        public int IconId  { get; private set; }
        public Controls.Button Button  { get; set; }
        public View View  { get; set; }
        public MenuCallback Action  { get; private set;  }

        public delegate void MenuCallback(object sender, MenuItem item);
        public MenuItem(string label, int icon_id, MenuCallback action, int? id = null)
        {
            Label = label;
            Id = id;
            IconId = icon_id;
            Action = action;
        }

        /// <summary>
        /// Passes 0 as the icon id for a text-only entry.
        /// </summary>
        public MenuItem(string label, MenuCallback action) : this(label, 0, action)
        {
        }

        /// <summary>
        /// Passes a null label for an icon-only entry.
        /// </summary>
        public MenuItem(int icon_id, MenuCallback action) : this(null, icon_id, action)
        {
        }

        /// <summary>
        /// Leaves Action null, so Invoke falls through to the button's click handler.
        /// </summary>
        public MenuItem(Controls.Button button)
        {
            this.Button = button;
        }

        public MenuItem(View view)
        {
            this.View = view;
        }

        /// <summary>
        /// Action takes priority over Button; an entry that only wraps a View does nothing here.
        /// </summary>
        public void Invoke(object sender)
        {
            if (Action != null) 
            {
                Action(sender, this);
            }
            else if (Button != null)
            {
                Button.ControlClicked(sender, EventArgs.Empty);
            }
        }
    }
}
