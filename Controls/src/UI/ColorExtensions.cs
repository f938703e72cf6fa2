/*
 * Turns hue, saturation, brightness or lightness, and alpha, all on a 0..1 scale, into an Android
 * Color. Every input is clamped to 0..1 first, hue is scaled to degrees, and each of the six
 * 60-degree hue sectors picks which of the computed channel values goes to red, green and blue.
 * The results are scaled to 0..255 by truncation.
 */
using System;

using Android.Graphics;

using Math = Java.Lang.Math;

namespace UI
{
    public static class ColorExtensions
    {
        /// <summary>
        /// HSV conversion; with zero saturation all three channels equal the brightness. Example:
        /// h=0.5, s=1, b=1 gives 180 degrees, sector 3, f=0, so p=0, q=1 and the colour is (0,1,1).
        /// </summary>
        public static Color FromHSBA(float h, float s, float b, float a)
        {
            a = Math.Max(0, Math.Min(1, a));
            h = Math.Max(0, Math.Min(1, h)) * 360;
            s = Math.Max(0, Math.Min(1, s));
            b = Math.Max(0, Math.Min(1, b));
            float rr = 0, rg = 0, rb = 0;
            if (s == 0)
                rr = rg = rb = b;
            else
            {
                // rh is the position in sixths of the circle; ig is the sector and f the fraction
                // through it, which drive the rising value t and the falling value q.
                float rh = h / 60;
                int ig = (int)Math.Floor(rh);
                float f = rh - ig;
                float p = b * (1 - s);
                float q = b * (1 - s * f);
                float t = b * (1 - s * (1 - f));
                switch (ig)
                {
                    case 0:
                    // Sector 6 occurs only when the clamped hue is exactly 1, giving 360 degrees;
                    // f is then 0, so it is handled like sector 0 and comes out red.
                    case 6:
                        rr = b;
                        rg = t;
                        rb = p;
                        break;
                    case 1:
                        rr = q;
                        rg = b;
                        rb = p;
                        break;
                    case 2:
                        rr = p;
                        rg = b;
                        rb = t;
                        break;
                    case 3:
                        rr = p;
                        rg = q;
                        rb = b;
                        break;
                    case 4:
                        rr = t;
                        rg = p;
                        rb = b;
                        break;
                    case 5:
                        rr = b;
                        rg = p;
                        rb = q;
                        break;
                }
            }
            return Color.Argb((int)(a * 255), (int)(rr * 255), (int)(rg * 255), (int)(rb * 255));
        }

        public static Color FromHSB(float h, float s, float b)
        {
            return FromHSBA(h, s, b, 1);
        }


        /// <summary>
        /// HSL conversion; the third argument is lightness even though it is named b. C is the
        /// strongest channel, NC the weakest and NCd the one in between, and the switch places them
        /// by sector. Example: h=0.9 with s=1, l=0.5 gives C=1 and NC=0, sector 5; h is shifted to
        /// -0.6, so NCd = 0.6 and the colour is (1,0,0.6).
        /// </summary>
        public static Color FromHSLA(float h, float s, float b, float a)
        {
            a = Math.Max(0, Math.Min(1, a));
            h = Math.Max(0, Math.Min(1, h)) * 360;
            s = Math.Max(0, Math.Min(1, s));
            b = Math.Max(0, Math.Min(1, b));
            if (s == 0)
                return Color.Argb((int)(a * 255), (int)(b * 255), (int)(b * 255), (int)(b * 255));
            else
            {
                float C;
                float NC;
                float NCd;
                float rr, rg, rb;

                // Calculate C based on L
                if (b > 0.5)
                {
                    C = b - (b * s) + s;
                    NC = b + (b * s) - s;
                }
                else
                {
                    C = b + (b * s);
                    NC = b - (b * s);
                }

                // Calculate temporary values.
                int HTemp = (int)Math.Floor(h / 60);
                // Hues from 300 degrees up are shifted negative so the last sector blends down
                // from red.
                if (h >= 300)
                    h = h - 360;
                h = h / 60;
                // Subtracts 0 for sectors 0, 1 and 5, 2 for sectors 2 and 3, and 4 for sector 4,
                // so h becomes an offset from the nearest primary hue. Example: 150 degrees gives
                // 2.5 - 2 = 0.5 and, in sector 2, a blue channel halfway between NC and C.
                h = h - (2 * (float)Math.Floor((((HTemp + 1) % 6) / (float)2)));
                // In even sectors the middle channel rises with h; in odd sectors it falls, so it
                // meets the next sector's value at each boundary.
                if ((HTemp % 2 == 0))
                    NCd = ((h * (C - NC)) + NC);
                else
                    NCd = (NC - h * (C - NC));
                // Convert to RGB values
                switch (HTemp)
                {
                    case 1:
                        rr = NCd; rg = C; rb = NC;
                        break;
                    case 2:
                        rr = NC; rg = C; rb = NCd;
                        break;
                    case 3:
                        rr = NC; rg = NCd; rb = C;
                        break;
                    case 4:
                        rr = NCd; rg = NC; rb = C;
                        break;
                    case 5:
                        rr = C; rg = NC; rb = NCd;
                        break;
                    default:
                        rr = C; rg = NCd; rb = NC;
                        break;
                }
                return Color.Argb((int)(a * 255), (int)(rr * 255), (int)(rg * 255), (int)(rb * 255));
            }
        }

        public static Color FromHSL(float h, float s, float b)
        {
            return FromHSLA(h, s, b, 1);
        }
    }
}
