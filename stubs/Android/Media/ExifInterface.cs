// Stand-in for Mono.Android's Android.Media.ExifInterface and Orientation: reads and writes the EXIF tags of JPEG files for real (a small TIFF-structure reader and writer; thumbnails are not kept).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Android.Media
{
    /// <summary>The values of the EXIF Orientation tag.</summary>
    public enum Orientation
    {
        Undefined = 0,
        Normal = 1,
        FlipHorizontal = 2,
        Rotate180 = 3,
        FlipVertical = 4,
        Transpose = 5,
        Rotate90 = 6,
        Transverse = 7,
        Rotate270 = 8,
    }

    public partial class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";
        public const string TagGpsLatitudeRef = "GPSLatitudeRef";
        public const string TagGpsLatitude = "GPSLatitude";
        public const string TagGpsLongitudeRef = "GPSLongitudeRef";
        public const string TagGpsLongitude = "GPSLongitude";
        public const string TagGpsAltitudeRef = "GPSAltitudeRef";
        public const string TagGpsAltitude = "GPSAltitude";
        public const string TagGpsTimestamp = "GPSTimeStamp";
        public const string TagGpsProcessingMethod = "GPSProcessingMethod";
        public const string TagGpsDatestamp = "GPSDateStamp";

        private const int IfdMain = 0, IfdExif = 1, IfdGps = 2;
        private const ushort ExifPointer = 0x8769, GpsPointer = 0x8825, InteropPointer = 0xA005;
        private const ushort TypeByte = 1, TypeAscii = 2, TypeShort = 3, TypeLong = 4, TypeRational = 5, TypeUndefined = 7, TypeSLong = 9, TypeSRational = 10;
        private static readonly int[] TypeSizes = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };
        private static readonly byte[] AsciiPrefix = { 0x41, 0x53, 0x43, 0x49, 0x49, 0, 0, 0 };

        /// <summary>The tags known by name: which directory they live in, their number and their type.</summary>
        private static readonly Dictionary<string, (int Ifd, ushort Tag, ushort Type)> Known = new Dictionary<string, (int, ushort, ushort)>
        {
            // Tags outside this table are never read or written here: GetAttribute gives null and
            // SetAttribute does nothing for them, even when the file holds them, unlike Android's
            // ExifInterface, which handles its whole EXIF tag set.
            [TagOrientation] = (IfdMain, 0x0112, TypeShort),
            [TagGpsLatitudeRef] = (IfdGps, 1, TypeAscii),
            [TagGpsLatitude] = (IfdGps, 2, TypeRational),
            [TagGpsLongitudeRef] = (IfdGps, 3, TypeAscii),
            [TagGpsLongitude] = (IfdGps, 4, TypeRational),
            [TagGpsAltitudeRef] = (IfdGps, 5, TypeByte),
            [TagGpsAltitude] = (IfdGps, 6, TypeRational),
            [TagGpsTimestamp] = (IfdGps, 7, TypeRational),
            [TagGpsProcessingMethod] = (IfdGps, 27, TypeUndefined),
            [TagGpsDatestamp] = (IfdGps, 29, TypeAscii),
        };

        /// <summary>One tag's value: its type, element count and data (multi-byte numbers little-endian).</summary>
        private sealed class Entry
        {
            public ushort Type;
            public int Count;
            public byte[] Data;
        }

        private readonly string filename;
        private readonly List<SortedDictionary<ushort, Entry>> ifds = new List<SortedDictionary<ushort, Entry>>
        {
            new SortedDictionary<ushort, Entry>(), new SortedDictionary<ushort, Entry>(), new SortedDictionary<ushort, Entry>(),
        };

        public ExifInterface(string filename)
        {
            // A null filename throws ArgumentNullException in this stub, where Android throws
            // NullPointerException.
            this.filename = filename ?? throw new ArgumentNullException(nameof(filename));
            byte[] file = File.ReadAllBytes(filename);
            // EXIF is only looked for in a JPEG APP1 segment, so any other file gives no tags
            // here, while Android also reads PNG, WebP, HEIF and several raw formats.
            int app1 = FindExifSegment(file, out int length);
            if (app1 >= 0)
            {
                try { ReadTiff(file, app1 + 10, length - 8); }
                catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException) { /* a damaged block: keep what was read */ }
            }
        }

        // ---- Reading values ----

        public string GetAttribute(string tag)
        {
            if (tag == null || !Known.TryGetValue(tag, out var k) || !ifds[k.Ifd].TryGetValue(k.Tag, out var e)) return null;
            switch (e.Type)
            {
                case TypeAscii:
                    return Encoding.ASCII.GetString(e.Data).TrimEnd('\0');
                case TypeUndefined:
                    int start = e.Data.Length >= 8 && e.Data.Take(8).SequenceEqual(AsciiPrefix) ? 8 : 0;
                    int end = Array.IndexOf(e.Data, (byte)0, start);
                    return Encoding.ASCII.GetString(e.Data, start, (end < 0 ? e.Data.Length : end) - start);
                case TypeRational:
                case TypeSRational:
                    return string.Join(",", Enumerable.Range(0, e.Count).Select(i => Number(e, 2 * i) + "/" + Number(e, 2 * i + 1)));
                default:
                    return string.Join(",", Enumerable.Range(0, e.Count).Select(i => Number(e, i)));
            }
        }

        public int GetAttributeInt(string tag, int defaultValue)
        {
            if (tag == null || !Known.TryGetValue(tag, out var k) || !ifds[k.Ifd].TryGetValue(k.Tag, out var e) || e.Count == 0) return defaultValue;
            if (e.Type == TypeByte || e.Type == TypeShort || e.Type == TypeLong || e.Type == TypeSLong) return (int)Number(e, 0);
            return defaultValue;
        }

        /// <summary>Fills output with latitude and longitude in degrees (south and west negative); false when the file has no GPS position.</summary>
        public bool GetLatLong(float[] output)
        {
            double? lat = Degrees(TagGpsLatitude, TagGpsLatitudeRef, "S"), lon = Degrees(TagGpsLongitude, TagGpsLongitudeRef, "W");
            if (lat == null || lon == null) return false;
            output[0] = (float)lat.Value;
            output[1] = (float)lon.Value;
            return true;
        }

        private double? Degrees(string tag, string refTag, string negative)
        {
            var k = Known[tag];
            string hemisphere = GetAttribute(refTag);
            if (!ifds[k.Ifd].TryGetValue(k.Tag, out var e) || e.Count != 3 || string.IsNullOrEmpty(hemisphere)) return null;
            double value = 0;
            for (int i = 0; i < 3; i++)
            {
                long den = Number(e, 2 * i + 1);
                if (den == 0) return null;
                value += (double)Number(e, 2 * i) / den / Math.Pow(60, i);
            }
            return hemisphere.Trim().Equals(negative, StringComparison.OrdinalIgnoreCase) ? -value : value;
        }

        private static long Number(Entry e, int i)
        {
            switch (e.Type)
            {
                case TypeByte: case TypeUndefined: return e.Data[i];
                case TypeShort: return BitConverter.ToUInt16(e.Data, 2 * i);
                case TypeLong: case TypeRational: return BitConverter.ToUInt32(e.Data, 4 * i);
                case TypeSLong: case TypeSRational: return BitConverter.ToInt32(e.Data, 4 * i);
                default: return 0;
            }
        }

        // ---- Writing values ----

        /// <summary>Sets a tag from its text form ("33/1,52/1,2999/1000", "N", "1"); null removes it. Kept until SaveAttributes.</summary>
        public void SetAttribute(string tag, string value)
        {
            if (tag == null || !Known.TryGetValue(tag, out var k)) return;
            if (value == null)
            {
                ifds[k.Ifd].Remove(k.Tag);
                return;
            }
            var e = new Entry { Type = k.Type };
            switch (k.Type)
            {
                case TypeAscii:
                    e.Data = Encoding.ASCII.GetBytes(value + "\0");
                    e.Count = e.Data.Length;
                    break;
                case TypeUndefined:
                    e.Data = AsciiPrefix.Concat(Encoding.ASCII.GetBytes(value)).ToArray();
                    e.Count = e.Data.Length;
                    break;
                case TypeRational:
                    var parts = value.Split(',');
                    e.Count = parts.Length;
                    e.Data = new byte[8 * parts.Length];
                    for (int i = 0; i < parts.Length; i++)
                    {
                        ParseRational(parts[i], out uint num, out uint den);
                        BitConverter.GetBytes(num).CopyTo(e.Data, 8 * i);
                        BitConverter.GetBytes(den).CopyTo(e.Data, 8 * i + 4);
                    }
                    break;
                default:
                    var numbers = value.Split(',').Select(s => int.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
                    e.Count = numbers.Length;
                    e.Data = k.Type == TypeShort ? numbers.SelectMany(n => BitConverter.GetBytes((ushort)n)).ToArray() : numbers.Select(n => (byte)n).ToArray();
                    break;
            }
            ifds[k.Ifd][k.Tag] = e;
        }

        private static void ParseRational(string text, out uint num, out uint den)
        {
            text = text.Trim();
            int slash = text.IndexOf('/');
            if (slash >= 0)
            {
                num = uint.Parse(text.Substring(0, slash).Trim(), CultureInfo.InvariantCulture);
                den = uint.Parse(text.Substring(slash + 1).Trim(), CultureInfo.InvariantCulture);
            }
            else
            {
                num = (uint)Math.Round(double.Parse(text, CultureInfo.InvariantCulture) * 10000);
                den = 10000;
            }
        }

        /// <summary>Writes the tags back into the JPEG file, in place of its EXIF block.</summary>
        public void SaveAttributes()
        {
            byte[] file = File.ReadAllBytes(filename);
            if (file.Length < 4 || file[0] != 0xFF || file[1] != 0xD8)
                throw new Java.IO.IOException("ExifInterface only supports saving attributes on JPEG formats.");
            byte[] tiff = WriteTiff();
            using (var output = new MemoryStream())
            {
                output.Write(file, 0, 2);
                if (tiff.Length + 8 > 0xFFFF) throw new Java.IO.IOException("EXIF data too large");
                int len = tiff.Length + 8;
                output.Write(new byte[] { 0xFF, 0xE1, (byte)(len >> 8), (byte)len }, 0, 4);
                output.Write(Encoding.ASCII.GetBytes("Exif\0\0"), 0, 6);
                output.Write(tiff, 0, tiff.Length);
                // The other segments as they were, without the old EXIF block.
                int pos = 2;
                while (pos + 4 <= file.Length && file[pos] == 0xFF)
                {
                    byte marker = file[pos + 1];
                    if (marker == 0xDA || marker == 0xD9) break;
                    int segLen = (file[pos + 2] << 8) | file[pos + 3];
                    if (!(marker == 0xE1 && IsExif(file, pos))) output.Write(file, pos, 2 + segLen);
                    pos += 2 + segLen;
                }
                output.Write(file, pos, file.Length - pos);
                File.WriteAllBytes(filename, output.ToArray());
            }
        }

        // ---- The TIFF structure inside the JPEG APP1 block ----

        private static bool IsExif(byte[] f, int pos)
        {
            return pos + 10 <= f.Length && f[pos + 4] == 'E' && f[pos + 5] == 'x' && f[pos + 6] == 'i' && f[pos + 7] == 'f' && f[pos + 8] == 0 && f[pos + 9] == 0;
        }

        /// <summary>The offset of the APP1 segment holding EXIF, or -1; length is its length field.</summary>
        private static int FindExifSegment(byte[] f, out int length)
        {
            length = 0;
            if (f.Length < 4 || f[0] != 0xFF || f[1] != 0xD8) return -1;
            int pos = 2;
            while (pos + 4 <= f.Length && f[pos] == 0xFF)
            {
                byte marker = f[pos + 1];
                if (marker == 0xDA || marker == 0xD9) break;
                int segLen = (f[pos + 2] << 8) | f[pos + 3];
                if (marker == 0xE1 && IsExif(f, pos))
                {
                    length = segLen;
                    return pos;
                }
                pos += 2 + segLen;
            }
            return -1;
        }

        private void ReadTiff(byte[] f, int start, int size)
        {
            var tiff = new ArraySegment<byte>(f, start, Math.Min(size, f.Length - start)).ToArray();
            bool big = tiff[0] == 'M';
            Func<int, ushort> u16 = o => big ? (ushort)((tiff[o] << 8) | tiff[o + 1]) : BitConverter.ToUInt16(tiff, o);
            Func<int, uint> u32 = o => big ? (uint)((tiff[o] << 24) | (tiff[o + 1] << 16) | (tiff[o + 2] << 8) | tiff[o + 3]) : BitConverter.ToUInt32(tiff, o);

            void ReadIfd(int ifd, uint offset)
            {
                int n = u16((int)offset);
                for (int i = 0; i < n; i++)
                {
                    int at = (int)offset + 2 + 12 * i;
                    ushort tag = u16(at), type = u16(at + 2);
                    int count = (int)u32(at + 4);
                    if (type == 0 || type >= TypeSizes.Length) continue;
                    if (ifd == IfdMain && (tag == ExifPointer || tag == GpsPointer))
                    {
                        ReadIfd(tag == ExifPointer ? IfdExif : IfdGps, u32(at + 8));
                        continue;
                    }
                    // The interoperability directory is skipped on reading, so SaveAttributes
                    // drops it from the file, whereas Android keeps it.
                    if (tag == InteropPointer) continue;
                    int unit = TypeSizes[type], bytes = unit * count;
                    int from = bytes <= 4 ? at + 8 : (int)u32(at + 8);
                    var data = new byte[bytes];
                    Array.Copy(tiff, from, data, 0, bytes);
                    int part = type == TypeRational || type == TypeSRational ? 4 : type == 12 ? 8 : unit;
                    if (big && part > 1)
                        for (int p = 0; p + part <= bytes; p += part) Array.Reverse(data, p, part);
                    ifds[ifd][tag] = new Entry { Type = type, Count = count, Data = data };
                }
            }

            ReadIfd(IfdMain, u32(4));
        }

        /// <summary>A little-endian TIFF block: the main directory, then the Exif and GPS directories it points to.</summary>
        private byte[] WriteTiff()
        {
            var main = new SortedDictionary<ushort, Entry>(ifds[IfdMain]);
            if (ifds[IfdExif].Count > 0) main[ExifPointer] = new Entry { Type = TypeLong, Count = 1, Data = new byte[4] };
            if (ifds[IfdGps].Count > 0) main[GpsPointer] = new Entry { Type = TypeLong, Count = 1, Data = new byte[4] };

            int Size(SortedDictionary<ushort, Entry> d) => 2 + 12 * d.Count + 4 + d.Values.Sum(e => e.Data.Length > 4 ? (e.Data.Length + 1) & ~1 : 0);
            int mainAt = 8, exifAt = mainAt + Size(main), gpsAt = exifAt + (ifds[IfdExif].Count > 0 ? Size(ifds[IfdExif]) : 0);
            if (main.ContainsKey(ExifPointer)) main[ExifPointer].Data = BitConverter.GetBytes((uint)exifAt);
            if (main.ContainsKey(GpsPointer)) main[GpsPointer].Data = BitConverter.GetBytes((uint)gpsAt);

            var output = new MemoryStream();
            output.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 }, 0, 8);
            void WriteIfd(SortedDictionary<ushort, Entry> d, int at)
            {
                int extra = at + 2 + 12 * d.Count + 4;
                var values = new MemoryStream();
                output.Write(BitConverter.GetBytes((ushort)d.Count), 0, 2);
                foreach (var kv in d)
                {
                    output.Write(BitConverter.GetBytes(kv.Key), 0, 2);
                    output.Write(BitConverter.GetBytes(kv.Value.Type), 0, 2);
                    output.Write(BitConverter.GetBytes((uint)kv.Value.Count), 0, 4);
                    if (kv.Value.Data.Length <= 4)
                    {
                        var inline = new byte[4];
                        kv.Value.Data.CopyTo(inline, 0);
                        output.Write(inline, 0, 4);
                    }
                    else
                    {
                        output.Write(BitConverter.GetBytes((uint)(extra + values.Length)), 0, 4);
                        values.Write(kv.Value.Data, 0, kv.Value.Data.Length);
                        if ((kv.Value.Data.Length & 1) != 0) values.WriteByte(0);
                    }
                }
                output.Write(new byte[4], 0, 4);
                values.WriteTo(output);
            }
            WriteIfd(main, mainAt);
            if (ifds[IfdExif].Count > 0) WriteIfd(ifds[IfdExif], exifAt);
            if (ifds[IfdGps].Count > 0) WriteIfd(ifds[IfdGps], gpsAt);
            return output.ToArray();
        }
    }
}
