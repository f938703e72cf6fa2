/*
 * Lays out menu items in a horizontal bar with a gradient background, giving each item an equally
 * weighted slot with the same margins. Items that bring their own view or button are added as they
 * are. Other items become an icon button when they have an icon id, or otherwise a text button,
 * which is also stored on the item.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Android.Views;
using Android.Text;
using Global;
using UI;

namespace Controls
{
	public class Toolbar : LinearLayout
	{
		int ToolbarHeight = Constants.MediumIconSize;
		int ToolbarItemSize = Constants.MediumIconSize;
		int Margin = Constants.IconPadding;

		public override int MinimumHeight
		{
			get { return ToolbarHeight; }
		}

		public Toolbar(Context context, MenuItem[] items, int icon_size = 0)
			: base (context)
		{
			// Zero selects the medium icon size. Items get that height minus a margin on each
			// side, so a size of 48 with a margin of 4 leaves 40 for each item.
			if (icon_size == 0)
				icon_size = Constants.MediumIconSize;

			ToolbarHeight = icon_size;
			ToolbarItemSize = icon_size - Margin * 2;

			Orientation = Orientation.Horizontal;

			GradientDrawable dr = ControlBase.CreateGradient(Constants.TableBarColor, 0.6f, false, false, false);

			Background = dr;

			// The weight sum equals the item count and each slot has weight 1, so the width is
			// split evenly.
			WeightSum = (float)items.Length;
			foreach (MenuItem item in items)
			{
				if(item.View != null)
				{
					LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(LayoutParams.WrapContent, ToolbarItemSize);
					lp.Gravity = GravityFlags.Center;
					lp.Weight = 1;
					lp.SetMargins(Margin, Margin, Margin, Margin);

					AddView(item.View, lp);
				}
				else if (item.Button != null)
				{
					LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(LayoutParams.WrapContent, ToolbarItemSize);
					lp.Gravity = GravityFlags.Center;
					lp.Weight = 1;
					lp.SetMargins(Margin, Margin, Margin, Margin);

					AddView(item.Button, lp);
				}
				else
				{
					int size = ToolbarItemSize;
					LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(size, size);
					lp.Gravity = GravityFlags.Center;
					lp.SetMargins(Margin, Margin, Margin, Margin);
					lp.Weight = 1;

					if (item.IconId != 0)
					{
						ToolbarButton tb = new ToolbarButton(context, item);
						
						AddView(tb, lp);
					}
					else
					{
						ToolbarTextButton tb = new ToolbarTextButton(context, item);
						// The text button is kept on the item, so a later toolbar built from the
						// same item adds it through the Button branch above.
						item.Button = tb;
						
						// Text buttons widen to fit their label, while icon buttons stay square.
						lp.Width = LinearLayout.LayoutParams.WrapContent;

						AddView(tb, lp);
					}
				}
			}
		}
	}
}
