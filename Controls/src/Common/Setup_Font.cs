/*
 * Describes a font by size, boldness, optional typeface name and colour, and turns it into Android
 * objects on demand. Implicit conversions give a Typeface and a TypefaceStyle, so one Font can
 * fill both arguments of TextView.SetTypeface. Typefaces are cached on the object and in a shared
 * map keyed by size, boldness and name. Line heights come from measuring a throwaway one-line
 * TextView.
 */
using System;
using System.Collections.Generic;
using XmlLib;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Global;
using UI;

namespace Common
{
	public partial class Setup
	{
		public class Font: SetupBase
		{
			public int Size { get; private set; } = 0;
			public bool Bold { get; private set; } = false;
			public string Typeface { get; private set; } = null;
			public Color Color { get; private set; } = null;
			private Typeface PlatformTypeface = null;
			private int _LineHeight = -1;

			public Font()
			{
			}

			public Font(int size, bool bold = false, string typeface = null, Color color = null)
			{
				Size = size;
				Bold = bold;
				Typeface = typeface;
				Color = color;
			}

			/// <summary>
			/// A Size of 0, an empty typeface and a missing colour fall back on old_obj when one is
			/// given. Bold is read from the element alone and never from old_obj.
			/// </summary>
			public Font(Setup parent, XmlNode xml, Font old_obj)
			{
				Size = xml.Int(Tags.AttrSize);

				if (Size == 0 && old_obj != null)
                {
					Size = old_obj.Size;
                }
				
				Bold = xml.Bool(Tags.AttrBold);
				Typeface = xml.Str(Tags.AttrTypeface, null);
				
				if (string.IsNullOrEmpty(Typeface) && old_obj != null)
				{
					Typeface = old_obj.Typeface;
				}

				Color = Color.FromStr(xml.Str(Tags.AttrColor));

				if (Color == null && old_obj != null)
                {
					Color = old_obj.Color;
                }
			}

			/// <summary>
			/// Measured once and cached, and a current activity is needed to build the TextView.
			/// Size is applied in sp, so the pixel result depends on the device's scale.
			/// </summary>
			public int LineHeight
			{
				get
				{
					if (_LineHeight < 0)
					{
						var dummy = new TextView(DrabelioActivity.CurrentActivity);
						dummy.SetLines(1);
						dummy.SetMaxLines(1);
						dummy.SetSingleLine(true);
						dummy.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
						dummy.SetTypeface(this, this);
						dummy.SetTextSize(Android.Util.ComplexUnitType.Sp, Size);
						dummy.SetPadding(0, 0, 0, 0);
						dummy.Text = "X";
						dummy.Measure(Android.Views.View.MeasureSpec.MakeMeasureSpec(0, Android.Views.MeasureSpecMode.Unspecified),
								  Android.Views.View.MeasureSpec.MakeMeasureSpec(0, Android.Views.MeasureSpecMode.Unspecified));

						_LineHeight = dummy.LineHeight;
					}

					return _LineHeight;
				}
			}

			public override string ToString()
			{
				return $"[Font: Size={Size}, Bold={Bold}, Typeface={Typeface}]";
			}

			/// <summary>
			/// Not cached. MeasuredHeight minus one line height is the overhead beyond a single
			/// line, and lines line heights are added to it. With MeasuredHeight 30 and LineHeight
			/// 24, three lines give 30 - 24 + 72 = 78. A nonzero size replaces Size for this
			/// measurement only.
			/// </summary>
			public int TextViewHeight(int lines, int size = 0)
			{
				var dummy = new TextView(DrabelioActivity.CurrentActivity);
				dummy.SetLines(1);
				dummy.SetMaxLines(1);
				dummy.SetSingleLine(true);
				dummy.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
				dummy.SetTypeface(this, this);
				dummy.SetTextSize(Android.Util.ComplexUnitType.Sp, (size != 0) ? size : Size);
				dummy.SetPadding(0, 0, 0, 0);
				dummy.Text = "X";
				dummy.Measure(Android.Views.View.MeasureSpec.MakeMeasureSpec(0, Android.Views.MeasureSpecMode.Unspecified),
							  Android.Views.View.MeasureSpec.MakeMeasureSpec(0, Android.Views.MeasureSpecMode.Unspecified));
				int lineHeight = dummy.LineHeight;
				int ret = dummy.MeasuredHeight - lineHeight + (lineHeight * lines);
				
				return ret;
			}

			/// <summary>
			/// Keyed by ToString, so fonts with the same size, boldness and typeface share one
			/// Typeface even if their colours differ.
			/// </summary>
			static private Dictionary<string, Typeface> FontMapper = new Dictionary<string, Typeface>();

			/// <summary>
			/// The result is stored on the object, so later conversions skip the map. Without a
			/// typeface name the platform default or default bold face is used.
			/// </summary>
			static public implicit operator Android.Graphics.Typeface(Font obj)
			{
				if (obj.PlatformTypeface == null)
				{
					Typeface ret = null;
					string key = obj.ToString();

					if (FontMapper.ContainsKey(key))
					{
						ret = FontMapper[key];
					}
					else
					{
						if (string.IsNullOrEmpty(obj.Typeface))
						{
							if (obj.Bold)
							{
								ret = Android.Graphics.Typeface.DefaultBold;
							}
							else
							{
								ret = Android.Graphics.Typeface.Default;
							}
						}
						else
						{

							// Search the font paths for a TTF or OTF file with the
							// name of "obj.Typeface"; if that fails, create the font
							// by its family name.

							string try_ttf = obj.Typeface;
							string try_otf = obj.Typeface;

							// The extension is added unless already present. "Name" tries Name.ttf
							// and Name.otf, while "Name.ttf" tries Name.ttf and Name.ttf.otf.
							if (!try_ttf.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
							{
								try_ttf += ".ttf";
							}

							if (!try_otf.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                            {
								try_otf += ".otf";
                            }

                            // Paths are searched in order, and within each path the .ttf comes
                            // before the .otf. The first file found wins.
                            foreach (var font_path in Constants.FontPaths)
                            {
								string ttf_path = System.IO.Path.Combine(font_path, try_ttf);

								if (System.IO.File.Exists(ttf_path))
								{
									ret = Android.Graphics.Typeface.CreateFromFile(ttf_path);
								}

								if (ret != null)
								{
									break;
								}

								string otf_path = System.IO.Path.Combine(font_path, try_otf);
								if (System.IO.File.Exists(otf_path))
								{
									ret = Android.Graphics.Typeface.CreateFromFile(otf_path);
								}

								if (ret != null)
                                {
									break;
                                }
							}

							if (ret == null)
							{
								// obj converts to its TypefaceStyle here, giving bold or normal.
								ret = Android.Graphics.Typeface.Create(obj.Typeface, obj);
							}


							// As a last resort the user is told and a default face is used. This
							// fallback is cached too, so the message appears once per key.
							if (ret == null)
							{
								MessageBox.Show("Failed to load font " + obj.Typeface + "@" + obj.Size.ToString());
								if (obj.Bold)
								{
									ret = Android.Graphics.Typeface.DefaultBold;
								}
								else
								{
									ret = Android.Graphics.Typeface.Default;
								}
							}
						}

						FontMapper.Add(key, ret);
					}

					obj.PlatformTypeface = ret;
				}

				return obj.PlatformTypeface;
			}

			static public implicit operator TypefaceStyle(Font obj)
			{
				if (obj.Bold)
				{
					return TypefaceStyle.Bold;
				}
				else
				{
					return TypefaceStyle.Normal;
				}
			}
		}
	}
}
