// Stand-in for Syncfusion's PDF library (Syncfusion.Pdf, Syncfusion.Pdf.Graphics, Syncfusion.Drawing):
// new documents, their pages, images and fonts, handed on to PDFsharp 6.2.4 (PdfSharp.*), so the
// PDFs the app makes are real. Text is measured with the fonts PDFsharp resolves here (its
// fail-safe resolver, which serves its own bundled font for every family).
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using Sharp = PdfSharp.Pdf;

namespace Syncfusion.Drawing
{
    public partial struct SizeF
    {
        public SizeF(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; set; }
        public float Height { get; set; }
    }

    /// <summary>A rectangle in points, measured from the page's top left corner downwards.</summary>
    public partial struct RectangleF
    {
        public RectangleF(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float Left { get { return X; } }
        public float Top { get { return Y; } }
        public float Right { get { return X + Width; } }
        public float Bottom { get { return Y + Height; } }
    }
}

namespace Syncfusion.Pdf
{
    /// <summary>Sets PDFsharp up once: its fonts come from its fail-safe font resolver.</summary>
    internal static class PdfSharpSetup
    {
        private static readonly object sync = new object();
        private static bool done;

        public static void Ensure()
        {
            lock (sync)
            {
                if (done)
                    return;
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
                done = true;
            }
        }
    }

    public enum PdfPageRotateAngle
    {
        RotateAngle0 = 0,
        RotateAngle90 = 1,
        RotateAngle180 = 2,
        RotateAngle270 = 3,
    }

    public static partial class PdfPageSize
    {
        public static readonly SizeF Letter = new SizeF(612, 792);
        internal static readonly SizeF A4 = new SizeF(595, 842);
    }

    public partial class PdfPageSettings
    {
        /// <summary>The size of pages added from now on (A4 at start).</summary>
        public SizeF Size { get; set; } = PdfPageSize.A4;

        /// <summary>The margin around a new page's drawing area, in points.</summary>
        internal float Margin = 40;
    }

    /// <summary>A new PDF document.</summary>
    public partial class PdfDocument
    {
        internal readonly Sharp.PdfDocument Document;

        public PdfDocument()
        {
            PdfSharpSetup.Ensure();
            Document = new Sharp.PdfDocument();
            Pages = new PdfPageCollection(this);
        }

        public PdfPageSettings PageSettings { get; } = new PdfPageSettings();

        public PdfPageCollection Pages { get; }

        public void Save(Stream stream)
        {
            Pages.CloseGraphics();
            Document.Save(stream, false);
        }

        public void Close(bool completely)
        {
            Pages.CloseGraphics();
            Document.Dispose();
        }
    }

    public partial class PdfPageCollection
    {
        private readonly PdfDocument document;
        private readonly List<PdfPage> pages = new List<PdfPage>();

        internal PdfPageCollection(PdfDocument document) { this.document = document; }

        /// <summary>Adds a page of the document's page size.</summary>
        public PdfPage Add()
        {
            var settings = document.PageSettings;
            var page = document.Document.AddPage();
            page.Width = XUnit.FromPoint(settings.Size.Width);
            page.Height = XUnit.FromPoint(settings.Size.Height);
            var added = new PdfPage(page, settings.Size, settings.Margin);
            pages.Add(added);
            return added;
        }

        internal void CloseGraphics()
        {
            foreach (var page in pages)
                page.Graphics.Close();
        }
    }

    public partial class PdfPage
    {
        internal PdfPage(Sharp.PdfPage page, SizeF size, float margin)
        {
            Size = size;
            Graphics = new PdfGraphics(() => XGraphics.FromPdfPage(page), margin, margin,
                new SizeF(Math.Max(0, size.Width - 2 * margin), Math.Max(0, size.Height - 2 * margin)));
        }

        public SizeF Size { get; }

        /// <summary>Draws on the page inside its margins.</summary>
        public PdfGraphics Graphics { get; }
    }
}

namespace Syncfusion.Pdf.Graphics
{
    /// <summary>Draws on a page: coordinates in points from the drawing area's top left corner.</summary>
    public partial class PdfGraphics
    {
        private readonly Func<XGraphics> open;
        private readonly float offsetX;
        private readonly float offsetY;
        private XGraphics graphics;

        internal PdfGraphics(Func<XGraphics> open, float offsetX, float offsetY, SizeF clientSize)
        {
            this.open = open;
            this.offsetX = offsetX;
            this.offsetY = offsetY;
            ClientSize = clientSize;
        }

        public SizeF ClientSize { get; }

        private XGraphics Graphics { get { return graphics ?? (graphics = open()); } }

        public void DrawImage(PdfImage image, float x, float y, float width, float height)
        {
            if (image == null)
                throw new ArgumentNullException(nameof(image));
            Graphics.DrawImage(image.Image, offsetX + x, offsetY + y, width, height);
        }

        public void DrawImage(PdfImage image, RectangleF rectangle)
        {
            DrawImage(image, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }

        /// <summary>Ends the drawing, so the page's content is complete.</summary>
        internal void Close()
        {
            graphics?.Dispose();
            graphics = null;
        }
    }

    public abstract partial class PdfImage
    {
        internal abstract XImage Image { get; }
    }

    /// <summary>A raster image (JPEG, PNG, BMP) read from a stream.</summary>
    public partial class PdfBitmap : PdfImage, IDisposable
    {
        private readonly XImage image;

        public PdfBitmap(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            image = XImage.FromStream(copy);
        }

        internal override XImage Image { get { return image; } }

        public void Dispose() { }
    }

    [Flags]
    public enum PdfFontStyle
    {
        Regular = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        Strikeout = 8,
    }

    internal enum PdfFontFamily
    {
        Helvetica,
        Courier,
        TimesRoman,
        Symbol,
        ZapfDingbats,
    }

    public enum PdfTextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Justify = 3,
    }

    public abstract partial class PdfFont
    {
        private XFont font;

        internal PdfFont(float size, PdfFontStyle style)
        {
            Size = size;
            Style = style;
        }

        public float Size { get; }
        public PdfFontStyle Style { get; }

        internal abstract string FamilyName { get; }

        /// <summary>The PDFsharp font of this family, size and style (null at size 0).</summary>
        internal XFont XFont
        {
            get
            {
                if (font == null && Size > 0)
                {
                    PdfSharpSetup.Ensure();
                    var style = XFontStyleEx.Regular;
                    if ((Style & PdfFontStyle.Bold) != 0) style |= XFontStyleEx.Bold;
                    if ((Style & PdfFontStyle.Italic) != 0) style |= XFontStyleEx.Italic;
                    if ((Style & PdfFontStyle.Underline) != 0) style |= XFontStyleEx.Underline;
                    if ((Style & PdfFontStyle.Strikeout) != 0) style |= XFontStyleEx.Strikeout;
                    font = new XFont(FamilyName, Size, style);
                }
                return font;
            }
        }

        internal double LineHeight { get { return XFont == null ? 0 : XFont.GetHeight(); } }

        /// <summary>The size the text takes when wrapped to the width (no wrapping at width 0).</summary>
        public SizeF MeasureString(string text, float width)
        {
            if (XFont == null || string.IsNullOrEmpty(text))
                return new SizeF(0, 0);
            var lines = Wrap(text, width);
            double widest = 0;
            foreach (var line in lines)
                widest = Math.Max(widest, TextWidth(line));
            return new SizeF((float)widest, (float)(lines.Count * LineHeight));
        }

        internal double TextWidth(string text)
        {
            if (XFont == null || string.IsNullOrEmpty(text))
                return 0;
            using (var g = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards))
                return g.MeasureString(text, XFont).Width;
        }

        /// <summary>The text broken into lines no wider than the width: at spaces, else inside a word.</summary>
        internal List<string> Wrap(string text, double width)
        {
            var lines = new List<string>();
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (width <= 0)
                {
                    lines.Add(paragraph);
                    continue;
                }
                string line = "";
                foreach (string part in paragraph.Split(' '))
                {
                    string word = part;
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (TextWidth(candidate) <= width)
                    {
                        line = candidate;
                        continue;
                    }
                    if (line.Length > 0)
                        lines.Add(line);
                    while (word.Length > 1 && TextWidth(word) > width)
                    {
                        int n = word.Length - 1;
                        while (n > 1 && TextWidth(word.Substring(0, n)) > width)
                            n--;
                        lines.Add(word.Substring(0, n));
                        word = word.Substring(n);
                    }
                    line = word;
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    /// <summary>One of the fonts every PDF reader has (Helvetica, Courier, Times).</summary>
    public partial class PdfStandardFont : PdfFont
    {
        internal readonly PdfFontFamily Family;

        internal PdfStandardFont(PdfFontFamily family, float size, PdfFontStyle style) : base(size, style) { Family = family; }

        public PdfStandardFont(PdfStandardFont prototype, float size, PdfFontStyle style) : base(size, style) { Family = prototype.Family; }

        internal override string FamilyName
        {
            get
            {
                switch (Family)
                {
                    case PdfFontFamily.Courier: return "Courier New";
                    case PdfFontFamily.TimesRoman: return "Times New Roman";
                    case PdfFontFamily.Symbol: return "Symbol";
                    case PdfFontFamily.ZapfDingbats: return "ZapfDingbats";
                    default: return "Arial";
                }
            }
        }
    }

    /// <summary>One of the standard Chinese, Japanese and Korean fonts.</summary>
    public partial class PdfCjkStandardFont : PdfFont
    {
        private readonly string family;

        public PdfCjkStandardFont(PdfCjkStandardFont prototype, float size, PdfFontStyle style) : base(size, style) { family = prototype.family; }

        internal override string FamilyName { get { return family; } }
    }

    /// <summary>A TrueType font.</summary>
    public partial class PdfTrueTypeFont : PdfFont
    {
        private readonly string family;

        public PdfTrueTypeFont(PdfTrueTypeFont prototype, float size) : base(size, prototype.Style) { family = prototype.family; }

        internal override string FamilyName { get { return family; } }
    }

    public partial class PdfStringFormat
    {
        /// <summary>The alignment does not change where the lines break, so the layouter needs none of it.</summary>
        public PdfStringFormat(PdfTextAlignment alignment) { }
    }

    public partial class PdfStringLayoutResult
    {
        internal PdfStringLayoutResult(string remainder) { Remainder = remainder; }

        /// <summary>The text that did not fit (null when all of it did).</summary>
        public string Remainder { get; }
    }

    /// <summary>Lays text out in a box: wrapped to its width, as many lines as its height holds.</summary>
    public partial class PdfStringLayouter
    {
        public PdfStringLayoutResult Layout(string text, PdfFont font, PdfStringFormat format, SizeF size)
        {
            if (font == null)
                throw new ArgumentNullException(nameof(font));
            if (string.IsNullOrEmpty(text) || font.LineHeight <= 0)
                return new PdfStringLayoutResult(null);
            var lines = font.Wrap(text, size.Width);
            int fits = size.Height > 0 ? (int)Math.Floor(size.Height / font.LineHeight + 1e-6) : lines.Count;
            if (fits >= lines.Count)
                return new PdfStringLayoutResult(null);
            return new PdfStringLayoutResult(string.Join(" ", lines.GetRange(fits, lines.Count - fits)));
        }
    }
}
