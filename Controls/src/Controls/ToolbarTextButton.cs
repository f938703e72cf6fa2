/*
 * Text-only toolbar button showing a menu item's label; each click passes the button to the item's
 * Invoke.
 */
using System;
using Android.Content;
using Android.Widget;
using Android.Views;
using Android.Graphics;
using Common;
using UI;

namespace Controls
{
	public class ToolbarTextButton : Button
	{
		MenuItem _item;

		public ToolbarTextButton(Context context, MenuItem item) : base (context, new SimpleAction(item.Label, null), Color.Transparent)
		{
			_item = item;
			// OnClick cannot be referenced in the base constructor call, so the placeholder action
			// is replaced here.
			Action = new SimpleAction(item.Label, OnClick);
		}

		public void OnClick()
		{
			_item.Invoke(this);
		}
	}
}
