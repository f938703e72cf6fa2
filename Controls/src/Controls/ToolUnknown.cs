/*
 * Placeholder tool with only the tool_unknown image, loaded once from the current activity's
 * resources; it sets no DrawingType, so Start creates nothing.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Path = System.IO.Path;

namespace Controls
	{
	public class ToolUnknown : Tool
		{
		private static readonly Bitmap ToolImage = BitmapFactory.DecodeResource(UI.DrabelioActivity.CurrentActivity.Resources, Lanlavo.Resource.Drawable.tool_unknown);

		public ToolUnknown() : base(ToolImage)
			{
			}
		}
	}
