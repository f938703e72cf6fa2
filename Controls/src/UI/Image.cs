/*
 * Reads and writes GPS coordinates in an image's EXIF metadata, and renders captured signature
 * strokes to a PNG. ExifInterface works on a file path, so GetGPS and SetGPS first write the
 * in-memory bytes to a file under Constants.TempPath named after the caller's filename. They then
 * work on that copy and either read it back or delete it. SetGPS formats each coordinate through
 * convert, which builds the degree/minute/second rational string that EXIF expects. SigToImage
 * fits the parsed signature to the bitmap, paints each stroke through DrawVector and reads its hex
 * colour arguments through GetColor.
 */
using System;
using System.IO;
using System.Globalization;

using Android.Media;
using Android.Graphics;
using Android.Nfc;

using Common;
using Global;
using static Recview.RScript.Signature;
using Point = Android.Graphics.Point;

namespace UI
{
    static public class Image
    {
        /// <summary>
        /// Returns true only when the file yields a latitude in -90..90 and a longitude in
        /// -180..180; otherwise both outputs are left at double.MinValue.
        /// </summary>
        static public bool GetGPS(string filename, byte[] filedata, ref double latitude, ref double longitude)
        {
            // double.MinValue marks "no location" and falls outside the range test at the end, so
            // an image without GPS tags makes the method return false.
            latitude  = double.MinValue;
            longitude = double.MinValue;

            string temp = System.IO.Path.Combine(Constants.TempPath, filename);

            try
            {
                File.WriteAllBytes(temp, filedata);

                using (ExifInterface exif = new ExifInterface(temp))
                {
                    float[] l = new float[2];
                    // GetLatLong fills l with latitude then longitude and returns false when the
                    // tags are absent, which leaves the sentinels in place.
                    if (exif.GetLatLong(l))
                    {
                        latitude  = l[0];
                        longitude = l[1];
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetMessage());
                latitude  = double.MinValue;
                longitude = double.MinValue;
            }

            // This line runs both on success and after a caught exception, so the temporary copy
            // is removed in either case.
            File.Delete(temp);

            if (latitude >= -90.0 && latitude <= 90.0 &&
                longitude >= -180.0 && longitude <= 180.0)
                return true;

            return false;
        }

        /// <summary>
        /// Writes the coordinates into the image's GPS tags and replaces filedata with the
        /// rewritten file bytes; if any step throws, it returns false and filedata keeps its old
        /// contents.
        /// </summary>
        static public bool SetGPS(string filename, ref byte[] filedata, double latitude, double longitude)
        {
            string temp = System.IO.Path.Combine(Constants.TempPath, filename);

            try
            {
                File.WriteAllBytes(temp, filedata);

                using (ExifInterface exif = new ExifInterface(temp))
                {
                    exif.SetAttribute(ExifInterface.TagGpsLatitude, convert(latitude));
                    // convert drops the sign, so the hemisphere goes in the reference tag: a
                    // negative latitude is S, and zero or positive is N (likewise W/E for
                    // longitude).
                    exif.SetAttribute(ExifInterface.TagGpsLatitudeRef, latitude  < 0.0 ? "S" : "N");
                    exif.SetAttribute(ExifInterface.TagGpsLongitude, convert(longitude));
                    exif.SetAttribute(ExifInterface.TagGpsLongitudeRef, longitude < 0.0 ? "W" : "E");

                    // SaveAttributes rewrites the temp file in place, which is why the file is
                    // read back into filedata afterwards.
                    exif.SaveAttributes();
                }

                filedata = File.ReadAllBytes(temp);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetMessage());
                return false;
            }

            File.Delete(temp);
            return true;
        }

        /// <summary>
        /// Converts the magnitude to "deg/1,min/1,sec*1000/1000". For example, 12.515625 gives 12
        /// degrees, then 0.515625*60 = 30.9375 gives 30 minutes, then 0.9375*60 = 56.25 seconds, so
        /// the result is "12/1,30/1,56250/1000".
        /// </summary>
        static public string convert(double coord)
        {
            coord     = Math.Abs(coord);

            int degrees = (int) coord;
            coord       = (coord - degrees) * 60.0;

            int minutes = (int) coord;
            coord       = (coord - minutes) * 60.0;

            // Seconds keep three decimals as a rational over 1000; anything finer is truncated,
            // not rounded.
            int seconds = (int) (coord * 1000.0);

            return degrees.ToString() + "/1," + minutes.ToString() + "/1," + seconds.ToString() + "/1000";
        }
        
        /// <summary>
        /// Renders sigdata as a width-by-height PNG and returns its bytes. Colours are RRGGBBAA hex
        /// strings, so the defaults are an opaque white background and an opaque black pen.
        /// </summary>
        static public byte[] SigToImage(string sigdata, int width, int height, string background_color = "FFFFFFFF",  string pen_color = "000000FF", int pen_size = 4)
        {
            SignatureData signature = new SignatureData(sigdata);

            Color background_paint_color = GetColor(background_color);
            Paint background_paint = new Paint();
            background_paint.Color = background_paint_color;
            background_paint.SetStyle(Paint.Style.Fill);

            Color pen_paint_color = GetColor(pen_color);
            Paint pen_paint = new Paint(PaintFlags.AntiAlias);
            pen_paint.Color = pen_paint_color;
            pen_paint.StrokeWidth = pen_size;
            pen_paint.StrokeCap = Paint.Cap.Round;
            pen_paint.SetStyle(Paint.Style.Stroke);

            byte[] data = null;

            Android.Graphics.Rect rect = new Android.Graphics.Rect(0, 0, width, height);
            using (Bitmap bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888))
            {
                using (Canvas sigcanvas = new Canvas(bitmap))
                {
                    sigcanvas.DrawRect(rect, background_paint);

                    // The signature is fitted to the bitmap size before DrawVector maps any of its
                    // points to device coordinates.
                    signature.scaleToFit(width, height);
                    foreach (SignatureData.PointVector pointVec in signature)
                    {
                        DrawVector(sigcanvas, pen_paint, signature, pointVec);
                    }
                }

                using (MemoryStream dataStream = new MemoryStream())
                {
                    // PNG is lossless, so the quality value 95 does not change the output.
                    bitmap.Compress(Bitmap.CompressFormat.Png, 95, dataStream);
                    data = dataStream.ToArray();
                }
            }
            return data;
        }

        private static void DrawVector(Canvas canvas, Paint pen, SignatureData sig, SignatureData.PointVector vector)
        {
            if (vector.Count == 2)
            {
                // Start and end are the same point, so draw a dot
                SignatureData.Point pt1 = vector[0];
                if (pt1.IsEqual(vector[1]))
                {
                    SignatureData.Point devPt = sig.ScalePtToDev(vector[0]);
                    canvas.DrawPoint((float) devPt.x, (float) devPt.y, pen);
                    return;
                }
            }

            // The first point starts the path and each later point adds a straight segment to it;
            // an empty vector leaves path null, so nothing is drawn.
            Android.Graphics.Path path = null;
            foreach (SignatureData.Point scrPt in vector)
            {
                SignatureData.Point devPt = sig.ScalePtToDev(scrPt);
                if (path == null)
                {
                    path = new Android.Graphics.Path();
                    path.MoveTo((float) devPt.x, (float) devPt.y);
                }
                else
                {
                    path.LineTo((float) devPt.x, (float) devPt.y);
                }
            }
            if (path != null)
            {
                canvas.DrawPath(path, pen);
            }
        }

        /// <summary>
        /// Parses an RRGGBBAA hex string and reorders it into Android's ARGB; text that fails to
        /// parse gives black. For example, "FF000080" gives r=255, g=0, b=0, a=128, which is
        /// half-transparent red.
        /// </summary>
        private static Color GetColor(string color)
        {
            Color scolor = Color.Black;

            int hex = 0;
            // Eight hex digits parse into a signed int, so a value whose red byte is above 7F
            // comes out negative; masking after each shift still extracts the right byte.
            if (Int32.TryParse(color, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out hex))
            {
                int r = (hex >> 24) & 0xff;
                int g = (hex >> 16) & 0xff;
                int b = (hex >>  8) & 0xff;
                int a = hex & 0xff;

                scolor = Color.Argb(a, r, g, b);
            }

            return scolor;
        }
    }
}
