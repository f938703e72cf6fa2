/*
 * Parses, builds and converts the RGBA colours used by setup settings, and lists the XML attribute
 * names that every setting reads. A Color keeps four channels from 0 to 255 and takes them from a
 * hex string, from separate red, green, blue and alpha attributes, from integers, or from HSB or
 * HSL values between 0 and 1. IsValid records whether a colour was actually given. The implicit
 * conversion builds the Android colour once and then caches it. The static colours near the end
 * are single shared objects that Setup's defaults assign directly to several properties.
 */
using System;
using XmlLib;

namespace Common
{
	public partial class Setup
	{
		/// <summary>
		/// An RGBA colour with components 0 to 255; the Android colour is cached after the first
		/// conversion.
		/// </summary>
		public class Color : SetupBase
		{
			private Android.Graphics.Color? PlatformObject = null;
			public bool IsValid { get; private set; } = false;
			public int Red { get; private set; } = 0;
			public int Green { get; private set; } = 0;
			public int Blue { get; private set; } = 0;
			public int Alpha { get; private set; } = 0;
			public const float LanlavoBlueHue = 0.5675105f;
			public const float LanlavoBlueSat = 0.7979798f;
			public const float LanlavoBlueBri = 0.3882353f;
			public const float RedHue = 0.0f;
			public const float GreenHue = 120.0f / 360.0f;
			public const float BlueHue = 210.0f / 360.0f;

			/// <summary>
			/// Set on an empty string changes nothing, so this constructor still gives a valid
			/// colour with every channel 0, alpha included; FromStr returns null for that case
			/// before reaching here.
			/// </summary>
			public Color(string value)
			{
				IsValid = true;
				Set(value);
			}

			public Color(int red, int green, int blue, int alpha = 255)
			{
				IsValid = true;
				Red = red;
				Green = green;
				Blue = blue;
				Alpha = alpha;
			}

			/// <summary>
			/// These arguments match what MergeSetup passes: the setup, the element and the
			/// previous value. Neither constructor reads old_obj, so a colour element inherits
			/// nothing from the colour it replaces.
			/// </summary>
			public Color(Setup parent, XmlNode xml, Color old_obj)
				: this(parent, xml, old_obj, null)
			{
			}

			/// <summary>
			/// A value string wins; otherwise separate red, green, blue and alpha attributes are
			/// read, and all-zero RGB counts as not set.
			/// </summary>
			public Color(Setup parent, XmlNode xml, Color old_obj, string color_name, bool allow_rgb = true)
			{
				// With no attribute name given, the colour string is read from the "value"
				// attribute.
				if (color_name == null)
				{
					color_name = Tags.AttrValue;
				}

				string value = xml.Str(color_name);

				if (!string.IsNullOrEmpty(value))
				{
					Set(value);
				}
				else if (allow_rgb == true)
				{
					// When allow_rgb is false and no string is given, this branch is skipped, and
					// the colour keeps IsValid false with every channel 0.
					Red = xml.Int(Tags.AttrRed);
					Green = xml.Int(Tags.AttrGreen);
					Blue = xml.Int(Tags.AttrBlue);
					// When the alpha attribute is absent, the colour is fully opaque.
					Alpha = xml.Int(Tags.AttrAlpha, 255);
					IsValid = Red != 0 || Green != 0 || Blue != 0;
				}
			}

			public void Set(string value)
			{
				if (!string.IsNullOrEmpty(value))
				{
					if (value.StartsWith("#"))
					{
						value = value.Substring(1);
					}

					// Up to four characters are one hex digit per channel, longer is two: "F80"
					// gives 255,136,0; "FF8800" the same; missing alpha stays 255.
					int step = value.Length > 4 ? 2 : 1;

					Red = Component(value, 0 * step, step);
					Green = Component(value, 1 * step, step);
					Blue = Component(value, 2 * step, step);
					Alpha = Component(value, 3 * step, step, 255);
					IsValid = true;
				}
			}

			/// <summary>
			/// Returns def when the string is too short for this channel: with "FF880" the step is
			/// 2, blue needs characters 4 and 5, only 5 exist, so blue is 0.
			/// </summary>
			private int Component(string value, int offset, int len, int def = 0)
			{
				int ret = def;

				if (value.Length >= offset + len)
				{
					ret = XmlNode.HexToInt(value.Substring(offset, len));

					if (len == 1)
					{
						// Multiplying by 17 widens one hex digit to the full range: F becomes 255,
						// 8 becomes 136.
						ret *= 17;
					}
				}

				return ret;
			}

			/// <summary>
			/// Returns null for an invalid colour; alpha may come first or last as required by the
			/// caller.
			/// </summary>
			public string Get(bool with_alpha = false, bool alpha_first = false)
			{
				// For Color(255,136,0) this gives "#FF8800" without alpha, "#FF8800FF" with alpha
				// last and "#FFFF8800" with alpha first.
				if (IsValid)
				{
					if (with_alpha)
					{
						if (alpha_first)
						{
							return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", Alpha, Red, Green, Blue);
						}
						else
						{
							return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", Red, Green, Blue, Alpha);
						}
					}
					else
					{
						return string.Format("#{0:X2}{1:X2}{2:X2}", Red, Green, Blue);
					}
				}

				return null;
			}

			/// <summary>
			/// A null colour converts to black, so unset settings draw black instead of throwing.
			/// </summary>
			static public implicit operator Android.Graphics.Color(Color obj)
			{
				if (obj == null)
				{
					return Android.Graphics.Color.Black;
				}

				// The Android colour is built only on the first conversion; every later conversion
				// returns that cached value.
				if (obj.PlatformObject == null)
				{
					obj.PlatformObject = Android.Graphics.Color.Argb(obj.Alpha, obj.Red, obj.Green, obj.Blue);
				}

				return (Android.Graphics.Color)obj.PlatformObject;
			}

			static public int ToInt32(int red, int green, int blue, int alpha)
			{
				// Packs the channels as 0xAARRGGBB. Any alpha above 127 sets the sign bit, so
				// opaque colours come out negative.
				int value = (alpha << 24) | (red << 16) | (green << 8) | (blue);
				return value;
			}

            static public Color FromRGB(int red, int green, int blue, int alpha = 255)
            {
                return new Color(red, green, blue, alpha);
            }

            static public Color FromStr(string value)
            {
                // Null or empty input gives null rather than an all-zero colour, so font and image
                // settings can tell that no colour was given.
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }

                return new Color(value);
            }

			/// <summary>
			/// Iteration #1: https://www.rapidtables.com/convert/color/hsv-to-rgb.html
			/// https://www.w3schools.com/colors/colors_hsl.asp
			/// </summary>
			/// <param name="h">hue</param>
			/// <param name="s">saturaiton</param>
			/// <param name="b">brightness</param>
			/// <param name="a">alpha (opacity)</param>
			static public Color FromHSBA(float h, float s, float b, float a)
            {
				// Every input is clamped to 0..1. Hue is then scaled to degrees, so 0.5 becomes
				// 180.
				a = Math.Max(0, Math.Min(1, a));
				h = Math.Max(0, Math.Min(1, h)) * 360;
				s = Math.Max(0, Math.Min(1, s));
				b = Math.Max(0, Math.Min(1, b));

				float r = 0, g = 0, bl = 0;

				// With no saturation every channel equals the brightness, which gives a grey.
				if (s == 0)
				{
					bl = g = r = b;
				}
				else
				{
					// Hue 1 gives sector 6, the same as sector 0 (red).
					float H = h / 60;
					int I = (int)Math.Floor(H);
					float F = H - I;

					// P is the lowest channel, Q falls across the sector and T rises across it.
					float P = b * (1 - s);
					float Q = b * (1 - (s * F));
					float T = b * (1 - (s * (1 - F)));

					// ButtonHighlightColor's HSB 0, 0.8, 0.7 lands in sector 0 with F 0, so r is
					// 0.7 and g and bl are both 0.14. That becomes 178, 35, 35.
					switch (I)
					{
						case 0:
						case 6:
							r = b;
							g = T;
							bl = P;
							break;

						case 1:
							r = Q;
							g = b;
							bl = P;
							break;

						case 2:
							r = P;
							g = b;
							bl = T;
							break;

						case 3:
							r = P;
							g = Q;
							bl = b;
							break;

						case 4:
							r = T;
							g = P;
							bl = b;
							break;

						case 5:
							r = b;
							g = P;
							bl = Q;
							break;
					}

				}

				// Channels are truncated, not rounded: 0.95 becomes 242.
				return new Color((int)(r * 255), (int)(g * 255), (int)(bl * 255), (int)(a * 255));
			}

			static public Color FromHSB(float h, float s, float b)
			{
				return FromHSBA(h, s, b, 1);
			}

			/// <summary>
			/// Iteration #2: https://en.wikipedia.org/wiki/HSL_and_HSV
			/// </summary>
			static public Color FromHSLA(float h, float s, float b, float a)
			{
				a = Math.Max(0, Math.Min(1, a));
				h = Math.Max(0, Math.Min(1, h)) * 360;
				s = Math.Max(0, Math.Min(1, s));
				b = Math.Max(0, Math.Min(1, b));

				if (s == 0)
				{
					return new Color((int)(b * 255), (int)(b * 255), (int)(b * 255), (int)(a * 255));
				}

				float chroma;

				float b1, b2;

				// Above half lightness chroma is l+s-l·s, otherwise l·(1+s); b2 is the lowest
				// channel, 2l minus chroma.
				if (b > 0.5)
				{
					// b2 is the lowest channel and the value named chroma is the highest. Both
					// branches equal l plus or minus the same spread, so b2 plus chroma is always
					// 2l.
					chroma = (b - (b * s)) + s;
					b2 = (b + (b * s)) - s;
				}
				else
				{
					chroma = b + (b * s);
					b2 = b - (b * s);
				}

				// The sector is taken before any shift of h, so it stays between 0 and 6. A
				// clamped hue of 1 gives 360 degrees, which is shifted to 0 and handled by the
				// default case as red.
				int sector = (int)Math.Floor(h / 60);

				// Hues from 300 degrees are moved below zero so sector 5 interpolates toward red.
				if (h >= 300)
				{
					h = h - 360;
				}

				h /= 60.0f;

				// Measures h from the primary that owns its pair of sectors: degree 0 for sectors
				// 0 and 5, 120 for sectors 1 and 2, 240 for sectors 3 and 4. For 180 degrees,
				// sector 3 gives h 3 - 4 = -1.
				h -= (2.0f * (float)Math.Floor(((sector + 1) % 6) / 2.0f));

				// Even sectors rise from the lowest channel toward the highest, and odd sectors
				// fall. Hue 0.5 with s 1 and l 0.5 gives chroma 1, b2 0 and b1 1, so case 3
				// returns 0, 255, 255.
				if (sector % 2 == 0)
				{
					b1 = (h * (chroma - b2)) + b2;
				}
				else
				{
					b1 = b2 - (h * (chroma - b2));
				}

				int i_a = (int)(a * 255);
				int i_b = (int)(chroma * 255);
				int i_b1 = (int)(b1 * 255);
				int i_b2 = (int)(b2 * 255);

				// Every branch ends in a return. Sector 0, and sector 6 from a hue of 1, both use
				// the default red-to-yellow ordering.
				switch (sector)
				{
					case 1:
						return new Color(i_b1, i_b, i_b2, i_a);

					case 2:
						return new Color(i_b2, i_b, i_b1, i_a);

					case 3:
						return new Color(i_b2, i_b1, i_b, i_a);

					case 4:
						return new Color(i_b1, i_b2, i_b, i_a);

					case 5:
						return new Color(i_b, i_b2, i_b1, i_a);

					default:
						return new Color(i_b, i_b1, i_b2, i_a);
				}
			}

			static public Color FromHSL(float h, float s, float b)
			{
				return FromHSLA(h, s, b, 1);
			}

			/// <summary>
			/// These objects are shared: SetDefaults and SetAppDefaults assign White, LanlavoBlue
			/// and the greys to several properties without copying them.
			/// </summary>
			static public Color Clear = new Color(0, 0, 0, 0);
			static public Color White = new Color(255, 255, 255, 255);
			static public Color Black = new Color(0, 0, 0, 255);
			static public Color Gray = new Color(128, 128, 128, 255);
			static public Color LightGray = new Color(192, 192, 192, 255);
			static public Color VeryLightGray = new Color(224, 224, 224, 255);
			static public Color DarkGray = new Color(96, 96, 96, 255);
			static public Color ReallyDarkGray = new Color(64, 64, 64, 255);
			static public Color LightBlue = new Color(173, 216, 230, 255);
			/// <summary>
			/// Built from HSB with brightness about 0.39, so it comes out as a dark blue.
			/// </summary>
			static public Color LanlavoBlue = FromHSB(LanlavoBlueHue, LanlavoBlueSat, LanlavoBlueBri);
			/// <summary>
			/// Uses the same hue and saturation as LanlavoBlue with a higher brightness.
			/// </summary>
			static public Color LanlavoBlueBright = FromHSB(LanlavoBlueHue, LanlavoBlueSat, 0.5921569f);
		}

		/// <summary>
		/// Constant Strings for XML tags and attributes.
		/// </summary>
		public class Tags
		{
			/// <summary>
			/// The constructors of the setting classes read these names through XmlNode lookups.
			/// They are all lower case.
			/// </summary>
			public const string AttrName = "name";
			public const string AttrRed = "red";
			public const string AttrGreen = "green";
			public const string AttrBlue = "blue";
			public const string AttrAlpha = "alpha";
			public const string AttrTypeface = "typeface";
			public const string AttrSize = "size";
			public const string AttrBold = "bold";
			public const string AttrFilename = "filename";
			public const string AttrPosition = "position";
			public const string AttrFit = "fit";
			public const string AttrFill = "fill";
			public const string AttrValue = "value";
			public const string AttrColor = "color";
			public const string AttrBackgroundColor = "backgroundcolor";
			public const string AttrStart = "start";
			public const string AttrEnd = "end";
			public const string AttrDirection = "direction";
			public const string AttrTitleLines = "titlelines";
			public const string AttrHideTitle = "hidetitle";
			public const string AttrTitleAbove = "titleabove";
			public const string AttrTitleAlign = "titlealign";
			public const string AttrSubtitleLines = "subtitlelines";
			public const string AttrHideSubtitle = "hidesubtitle";
			public const string AttrSubtitleAbove = "subtitleabove";
			public const string AttrSubtitleAlign = "subtitlealign";
			public const string AttrIconHeight = "iconheight";
			public const string AttrIconWidth = "iconwidth";
			public const string AttrTabletScale = "tabletscale";
			public const string AttrTableBackgroundColor = "tablebackgroundcolor";
			public const string AttrCellBackgroundColor = "cellbackgroundcolor";
			public const string AttrCellForegroundColor = "cellforegroundcolor";
			public const string AttrHeaderBackgroundColor = "headerbackgroundcolor";
			public const string AttrHeaderForegroundColor = "headerforegroundcolor";
			public const string AttrShowGridLines = "showgridlines";
			public const string AttrAlternatingRowBackgroundColor = "alternatingrowbackgroundcolor";

			public const string AttrGroupHeaderBackgroundColor = "groupheaderbackgroundcolor";
			public const string AttrGroupHeaderForegroundColor = "groupheaderforegroundcolor";
		}
	}
}
