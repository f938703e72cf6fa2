/*
 * Describes an image setting: a file name, one of nine anchor positions, fit and fill flags and a
 * background colour. Converting to an Android Bitmap decodes the file once from the home path,
 * falls back on a drawable resource with the same base name, and keeps the bitmap until
 * PlatformDispose frees it. FindPosition and FindGravity turn the position and flags into a target
 * rectangle or a view gravity. FindPosition works only after a conversion has decoded the bitmap.
 */
using System;
using System.Reflection;
using XmlLib;
using UI;
using Global;
using System.IO;

namespace Common
{
	public partial class Setup
	{
		public class Image: SetupBase
		{
			public enum PositionType
			{
				TopLeft,
				Top,
				TopRight,
				Left,
				Center,
				Right,
				BottomLeft,
				Bottom,
				BottomRight
			}

			public string Filename { get; private set; } = null;
			public PositionType Position { get; private set; } = PositionType.Center;
			public bool Fit { get; private set; } = false;
			public bool Fill { get; private set; } = false;
			public Color BackgroundColor { get; private set; } = null;
			private Android.Graphics.Bitmap PlatformObject = null;

			public Image(string filename, Color background_color = null, PositionType position = PositionType.Center, bool fit = true, bool fill = true)
			{
				Filename = filename;
				Position = position;
				Fit = fit;
				Fill = fill;
				BackgroundColor = background_color;
			}

			/// <summary>
			/// A missing position becomes Center, and an unknown one is logged and also becomes
			/// Center. Fit, Fill and BackgroundColor are read from the element only.
			/// </summary>
			public Image(Setup parent, XmlNode xml, Image old_obj = null)
			{
				Filename = xml.Str(Tags.AttrFilename);

				string position = xml.Str(Tags.AttrPosition);

				try
				{
					if (string.IsNullOrEmpty(position))
					{
						Position = PositionType.Center;
					}
					else
					{
						Position = (PositionType)Enum.Parse(typeof(PositionType), position);
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("Unknown position type '" + position + "'");
					Position = PositionType.Center;
				}

				Fit = xml.Bool(Tags.AttrFit);
				Fill = xml.Bool(Tags.AttrFill);

				BackgroundColor = Color.FromStr(xml.Str(Tags.AttrBackgroundColor));
			}

			/// <summary>
			/// Clears the cached bitmap so the next conversion decodes the file again.
			/// </summary>
			public override void PlatformDispose()
			{
				if (PlatformObject != null)
				{
					PlatformObject.Dispose();
					PlatformObject = null;
				}

				base.PlatformDispose();
			}

			static public implicit operator Android.Graphics.Bitmap(Image obj)
			{
				if (obj.PlatformObject == null)
				{
					// Density scaling treats the file as 160 dpi art, so on a 320 dpi device a
					// file 100 pixels wide decodes 200 pixels wide.
					string full_path = System.IO.Path.Combine(Constants.HomePath, obj.Filename);
					var options = new Android.Graphics.BitmapFactory.Options();
					options.InScaled = true;
					options.InDensity = 160;
					options.InTargetDensity = DrabelioApplication.DeviceDpi;
					obj.PlatformObject = Android.Graphics.BitmapFactory.DecodeFile(full_path, options);

					// When decoding fails, a drawable resource whose name matches the file name
					// without extension, ignoring case, is loaded instead. For example, Title.png
					// looks for a resource named title.
					if (obj.PlatformObject == null)
					{
						string default_name = System.IO.Path.GetFileNameWithoutExtension(obj.Filename);
						var fields = typeof(global::Lanlavo.Resource.Drawable).GetFields();

						foreach (var field in fields)
						{
							if (field.Name.Equals(default_name, StringComparison.OrdinalIgnoreCase))
							{
								int xml_id = (int)field.GetRawConstantValue();
								obj.PlatformObject = Android.Graphics.BitmapFactory.DecodeResource(DrabelioActivity.CurrentActivity.Resources, xml_id);
								break;
							}
						}
					}
				}

				return obj.PlatformObject;
			}

			/// <summary>
			/// The height in pixels of the decoded bitmap, as the lock and licence pages size their
			/// bottom spacer by it.
			/// </summary>
			public int Height => ((Android.Graphics.Bitmap)this).Height;

			/// <summary>
			/// Returns null until a conversion has decoded the bitmap. Fit scales to the largest
			/// size inside bounds that keeps the aspect ratio, and it takes precedence over Fill,
			/// which stretches to bounds. With neither, the bitmap keeps its own size.
			/// </summary>
			public Android.Graphics.Rect FindPosition(Android.Graphics.Rect bounds)
			{
				if (PlatformObject == null)
				{
					return null;
				}

				int width = PlatformObject.Width;
				int height = PlatformObject.Height;
				int left;
				int top;

				if (Fit)
				{
					float widthRatio = (float)bounds.Width() / (float)width;
					float heightRatio = (float)bounds.Height() / (float)height;
					float ratio = (float)Math.Min(widthRatio, heightRatio);
					// Example: a 200×100 bitmap in 300×300 bounds gives ratios 1.5 and 3, so it
					// scales by 1.5 to 300×150. Centred, it sits at left + 0 and top + 75.
					width = (int)Math.Ceiling(width * ratio);
					height = (int)Math.Ceiling(height * ratio);
				}
				else if (Fill)
				{
					width = bounds.Width();
					height = bounds.Height();
				}

				left = 0;
				top = 0;

				// Horizontally the image aligns to the left edge, the centre or the right edge,
				// and vertically to the top, the middle or the bottom. An image larger than bounds
				// gets offsets before bounds.Left or bounds.Top when centred or aligned to the far
				// edge.
				switch (Position)
				{
					case PositionType.TopLeft:
						left = bounds.Left;
						top = bounds.Top;
						break;

					case PositionType.Left:
						left = bounds.Left;
						top = bounds.Top + (bounds.Height() - height) / 2;
						break;

					case PositionType.BottomLeft:
						left = bounds.Left;
						top = bounds.Top + (bounds.Height() - height);
						break;

					case PositionType.Top:
						left = bounds.Left + (bounds.Width() - width) / 2;
						top = bounds.Top;
						break;

					case PositionType.Center:
						left = bounds.Left + (bounds.Width() - width) / 2;
						top = bounds.Top + (bounds.Height() - height) / 2;
						break;

					case PositionType.Bottom:
						left = bounds.Left + (bounds.Width() - width) / 2;
						top = bounds.Top + (bounds.Height() - height);
						break;

					case PositionType.TopRight:
						left = bounds.Left + (bounds.Width() - width);
						top = bounds.Top;
						break;

					case PositionType.Right:
						left = bounds.Left + (bounds.Width() - width);
						top = bounds.Top + (bounds.Height() - height) / 2;
						break;

					case PositionType.BottomRight:
						left = bounds.Left + (bounds.Width() - width);
						top = bounds.Top + (bounds.Height() - height);
						break;
				}

				return new Android.Graphics.Rect(left, top, left + width, top + height);
			}

			/// <summary>
			/// Maps each position to matching gravity flags. Fill replaces them all with Fill,
			/// while Fit has no effect on gravity.
			/// </summary>
			public Android.Views.GravityFlags FindGravity()
			{
				var gravity = Android.Views.GravityFlags.Left;

				switch (Position)
				{
					case PositionType.TopLeft:
						gravity = Android.Views.GravityFlags.Top | Android.Views.GravityFlags.Left;
						break;

					case PositionType.Left:
						gravity = Android.Views.GravityFlags.Left;
						break;

					case PositionType.BottomLeft:
						gravity = Android.Views.GravityFlags.Bottom | Android.Views.GravityFlags.Left;
						break;

					case PositionType.Top:
						gravity = Android.Views.GravityFlags.Top;
						break;

					case PositionType.Center:
						gravity = Android.Views.GravityFlags.Center;
						break;

					case PositionType.Bottom:
						gravity = Android.Views.GravityFlags.Bottom;
						break;

					case PositionType.TopRight:
						gravity = Android.Views.GravityFlags.Top | Android.Views.GravityFlags.Right;
						break;

					case PositionType.Right:
						gravity = Android.Views.GravityFlags.Right;
						break;

					case PositionType.BottomRight:
						gravity = Android.Views.GravityFlags.Bottom | Android.Views.GravityFlags.Right;
						break;
				}

				if (Fill)
				{
					gravity = Android.Views.GravityFlags.Fill;
				}

				return gravity;
			}
		}
	}
}
