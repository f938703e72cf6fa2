/*
 * Holds a title, an icon resource id and an optional callback for one popup menu entry.
 */
using Android.App;
using Android.Widget;
using Android.Content;
using System;

namespace Controls
{
    public class PopupMenuItem
    {
        public String title { get; }
        public int icon { get; }
        public Action action { get; }

        public PopupMenuItem(String title, int icon, Action action)
        {
            this.title = title;
            this.icon = icon;
            this.action = action;
        }

        /// <summary>
        /// A null action makes selecting the item do nothing.
        /// </summary>
        public void performAction(){
            if(action != null){
                action();
            }
        }

    }
}
