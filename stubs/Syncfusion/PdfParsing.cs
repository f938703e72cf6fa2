// Stand-in for Syncfusion's PDF library, loaded documents (Syncfusion.Pdf.Parsing,
// Syncfusion.Pdf.Interactive): an existing PDF, its pages and annotations, and its form's fields,
// read, filled and saved through PDFsharp 6.2.4. Filled fields get appearance streams drawn with
// PDFsharp; a flattened form has each field's appearance drawn into its page and the form removed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using PdfReference = PdfSharp.Pdf.Advanced.PdfReference;
using PdfSharp.Pdf.IO;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Interactive;
using Syncfusion.Pdf.Parsing;
using Sharp = PdfSharp.Pdf;

namespace Syncfusion.Pdf.Interactive
{
    public partial class PdfLoadedStyledAnnotation
    {
        internal readonly Sharp.PdfDictionary Dictionary;

        internal PdfLoadedStyledAnnotation(Sharp.PdfDictionary dictionary) { Dictionary = dictionary; }

        /// <summary>The annotation's name (its /NM entry), or null.</summary>
        public string Name
        {
            get { return Dictionary.Elements.ContainsKey("/NM") ? Dictionary.Elements.GetString("/NM") : null; }
        }
    }

    public partial class PdfLoadedAnnotationCollection : IEnumerable
    {
        private readonly Sharp.PdfPage page;
        private readonly List<PdfLoadedStyledAnnotation> annotations = new List<PdfLoadedStyledAnnotation>();

        internal PdfLoadedAnnotationCollection(Sharp.PdfPage page)
        {
            this.page = page;
            var annots = page.Elements.GetArray("/Annots");
            if (annots != null)
            {
                foreach (var item in annots.Elements)
                {
                    if (PdfObjects.Resolve(item) is Sharp.PdfDictionary dict)
                        annotations.Add(new PdfLoadedStyledAnnotation(dict));
                }
            }
        }

        public void Remove(PdfLoadedStyledAnnotation annotation)
        {
            if (annotation == null || !annotations.Remove(annotation))
                return;
            PdfObjects.RemoveFrom(page.Elements.GetArray("/Annots"), annotation.Dictionary);
        }

        public IEnumerator GetEnumerator() { return annotations.ToArray().GetEnumerator(); }
    }
}

namespace Syncfusion.Pdf.Parsing
{
    /// <summary>Helpers over PDFsharp's objects.</summary>
    internal static class PdfObjects
    {
        public static Sharp.PdfItem Resolve(Sharp.PdfItem item)
        {
            return item is PdfReference reference ? reference.Value : item;
        }

        public static Sharp.PdfDictionary Dict(Sharp.PdfDictionary owner, string key)
        {
            return owner != null && owner.Elements.ContainsKey(key) ? Resolve(owner.Elements[key]) as Sharp.PdfDictionary : null;
        }

        public static Sharp.PdfArray Array(Sharp.PdfDictionary owner, string key)
        {
            return owner != null && owner.Elements.ContainsKey(key) ? Resolve(owner.Elements[key]) as Sharp.PdfArray : null;
        }

        /// <summary>An entry of the field or of the first of its parents that has it.</summary>
        public static Sharp.PdfItem Inherited(Sharp.PdfDictionary dict, string key)
        {
            for (int depth = 0; dict != null && depth < 32; depth++)
            {
                if (dict.Elements.ContainsKey(key))
                    return Resolve(dict.Elements[key]);
                dict = Dict(dict, "/Parent");
            }
            return null;
        }

        public static string Text(Sharp.PdfItem item)
        {
            if (item is Sharp.PdfString s) return s.Value;
            if (item is Sharp.PdfName n) return n.Value.TrimStart('/');
            return item?.ToString();
        }

        public static double Number(Sharp.PdfItem item)
        {
            item = Resolve(item);
            if (item is Sharp.PdfInteger i) return i.Value;
            if (item is Sharp.PdfReal r) return r.Value;
            if (item is Sharp.PdfLongInteger l) return l.Value;
            return 0;
        }

        public static int Flags(Sharp.PdfDictionary field)
        {
            return (int)Number(Inherited(field, "/Ff"));
        }

        public static Sharp.PdfString String(string value)
        {
            return value.Any(c => c > 126) ? new Sharp.PdfString(value, Sharp.PdfStringEncoding.Unicode) : new Sharp.PdfString(value);
        }

        public static void RemoveFrom(Sharp.PdfArray array, Sharp.PdfDictionary dict)
        {
            if (array == null)
                return;
            for (int i = array.Elements.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(Resolve(array.Elements[i]), dict))
                    array.Elements.RemoveAt(i);
            }
        }

        /// <summary>The rectangle [x1 y1 x2 y2] normalised so that x1 &lt;= x2 and y1 &lt;= y2.</summary>
        public static double[] Rect(Sharp.PdfDictionary dict, string key)
        {
            var array = Array(dict, key);
            if (array == null || array.Elements.Count < 4)
                return null;
            double x1 = Number(array.Elements[0]), y1 = Number(array.Elements[1]);
            double x2 = Number(array.Elements[2]), y2 = Number(array.Elements[3]);
            return new[] { Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2) };
        }
    }

    /// <summary>An existing PDF, read from a stream and saved to another.</summary>
    public partial class PdfLoadedDocument
    {
        private readonly Stream input;
        internal readonly Sharp.PdfDocument Document;

        public PdfLoadedDocument(Stream file)
        {
            PdfSharpSetup.Ensure();
            input = file ?? throw new ArgumentNullException(nameof(file));
            Document = PdfReader.Open(file, Sharp.IO.PdfDocumentOpenMode.Modify);
            Pages = new PdfLoadedPageCollection(this);
            var acroForm = PdfObjects.Dict(Document.Internals.Catalog, "/AcroForm");
            if (acroForm != null)
                Form = new PdfLoadedForm(this, acroForm);
        }

        /// <summary>The document's form, or null when it has none.</summary>
        public PdfLoadedForm Form { get; }

        public PdfLoadedPageCollection Pages { get; }

        public void Save(Stream stream)
        {
            Pages.CloseGraphics();
            Form?.PrepareForSave();
            Document.Save(stream, false);
        }

        /// <summary>Ends the document; completely also closes the stream it was read from.</summary>
        public void Close(bool completely)
        {
            Pages.CloseGraphics();
            Document.Dispose();
            if (completely)
                input.Dispose();
        }
    }

    public partial class PdfLoadedPageCollection : IEnumerable
    {
        private readonly List<PdfLoadedPage> pages = new List<PdfLoadedPage>();

        internal PdfLoadedPageCollection(PdfLoadedDocument document)
        {
            foreach (var page in document.Document.Pages)
                pages.Add(new PdfLoadedPage(page));
        }

        /// <summary>The page whose annotations hold the widget, or null.</summary>
        internal PdfLoadedPage Holding(Sharp.PdfDictionary widget)
        {
            var owner = PdfObjects.Dict(widget, "/P");
            foreach (var page in pages)
            {
                if (ReferenceEquals(page.Page, owner))
                    return page;
            }
            foreach (var page in pages)
            {
                var annots = page.Page.Elements.GetArray("/Annots");
                if (annots != null && annots.Elements.Any(a => ReferenceEquals(PdfObjects.Resolve(a), widget)))
                    return page;
            }
            return null;
        }

        internal void CloseGraphics()
        {
            foreach (var page in pages)
                page.CloseGraphics();
        }

        public IEnumerator GetEnumerator() { return pages.GetEnumerator(); }
    }

    public partial class PdfLoadedPage
    {
        internal readonly Sharp.PdfPage Page;
        private PdfGraphics graphics;
        private PdfLoadedAnnotationCollection annotations;

        internal PdfLoadedPage(Sharp.PdfPage page) { Page = page; }

        public PdfLoadedAnnotationCollection Annotations
        {
            get { return annotations ?? (annotations = new PdfLoadedAnnotationCollection(Page)); }
        }

        /// <summary>Draws over the page's content, in the page's own (unrotated) coordinates.</summary>
        public PdfGraphics Graphics
        {
            get
            {
                return graphics ?? (graphics = new PdfGraphics(() => XGraphics.FromPdfPage(Page, XGraphicsPdfPageOptions.Append), 0, 0,
                    new SizeF((float)Page.Width.Point, (float)Page.Height.Point)));
            }
        }

        public PdfPageRotateAngle Rotation
        {
            get
            {
                switch (((Page.Rotate % 360) + 360) % 360)
                {
                    case 90: return PdfPageRotateAngle.RotateAngle90;
                    case 180: return PdfPageRotateAngle.RotateAngle180;
                    case 270: return PdfPageRotateAngle.RotateAngle270;
                    default: return PdfPageRotateAngle.RotateAngle0;
                }
            }
        }

        internal void CloseGraphics()
        {
            graphics?.Close();
            graphics = null;
        }

        /// <summary>A rectangle of PDF user space as seen from the page's top left corner.</summary>
        internal RectangleF ToTopDown(double[] rect)
        {
            var media = Page.MediaBox;
            return new RectangleF((float)(rect[0] - media.X1), (float)(media.Y2 - rect[3]), (float)(rect[2] - rect[0]), (float)(rect[3] - rect[1]));
        }
    }

    /// <summary>The form of a loaded document and its fields (each field that holds a value).</summary>
    public partial class PdfLoadedForm
    {
        internal readonly PdfLoadedDocument Document;
        internal readonly Sharp.PdfDictionary Dictionary;

        internal PdfLoadedForm(PdfLoadedDocument document, Sharp.PdfDictionary acroForm)
        {
            Document = document;
            Dictionary = acroForm;
            Fields = new PdfLoadedFormFieldCollection();
            Collect(PdfObjects.Array(acroForm, "/Fields"), null);
        }

        public PdfLoadedFormFieldCollection Fields { get; }

        /// <summary>On save, each field's appearance is drawn into its page and the form removed.</summary>
        public bool Flatten { get; set; }

        /// <summary>On save, every field is made read-only.</summary>
        public bool ReadOnly { get; set; }

        /// <summary>True lets readers draw the fields themselves; false keeps the appearances made here.</summary>
        public void SetDefaultAppearance(bool value)
        {
            Dictionary.Elements["/NeedAppearances"] = new Sharp.PdfBoolean(value);
        }

        private void Collect(Sharp.PdfArray kids, string parentName)
        {
            if (kids == null)
                return;
            foreach (var item in kids.Elements)
            {
                if (!(PdfObjects.Resolve(item) is Sharp.PdfDictionary dict) || !dict.Elements.ContainsKey("/T"))
                    continue;
                string name = dict.Elements.GetString("/T");
                string fullName = parentName == null ? name : parentName + "." + name;
                var children = PdfObjects.Array(dict, "/Kids");
                bool hasSubFields = children != null && children.Elements.Any(k => PdfObjects.Resolve(k) is Sharp.PdfDictionary d && d.Elements.ContainsKey("/T"));
                if (hasSubFields)
                    Collect(children, fullName);
                else
                    Fields.Add(PdfLoadedField.Create(this, dict, fullName));
            }
        }

        internal void PrepareForSave()
        {
            if (ReadOnly)
            {
                foreach (PdfLoadedField field in Fields)
                    field.Dictionary.Elements["/Ff"] = new Sharp.PdfInteger(PdfObjects.Flags(field.Dictionary) | 1);
            }
            if (Flatten)
            {
                var wrapped = new HashSet<Sharp.PdfPage>();
                int next = 0;
                foreach (PdfLoadedField field in Fields)
                {
                    foreach (var widget in field.Widgets)
                    {
                        var page = Document.Pages.Holding(widget);
                        if (page == null)
                            continue;
                        var appearance = Appearance(widget);
                        int flags = (int)PdfObjects.Number(widget.Elements.ContainsKey("/F") ? widget.Elements["/F"] : null);
                        if (appearance != null && (flags & 2) == 0)
                            DrawInto(page.Page, widget, appearance, "/Flat" + (next++), wrapped);
                        PdfObjects.RemoveFrom(page.Page.Elements.GetArray("/Annots"), widget);
                    }
                }
                Document.Document.Internals.Catalog.Elements.Remove("/AcroForm");
            }
        }

        /// <summary>The widget's normal appearance stream, in its current state for buttons.</summary>
        private static Sharp.PdfDictionary Appearance(Sharp.PdfDictionary widget)
        {
            var ap = PdfObjects.Dict(widget, "/AP");
            if (ap == null || !ap.Elements.ContainsKey("/N"))
                return null;
            var normal = PdfObjects.Resolve(ap.Elements["/N"]) as Sharp.PdfDictionary;
            if (normal == null)
                return null;
            if (normal.Stream != null)
                return normal;
            string state = widget.Elements.ContainsKey("/AS") ? widget.Elements.GetName("/AS") : null;
            if (state != null && normal.Elements.ContainsKey(state))
                return PdfObjects.Resolve(normal.Elements[state]) as Sharp.PdfDictionary;
            return null;
        }

        /// <summary>Draws the appearance stream into the page at the widget's rectangle.</summary>
        private void DrawInto(Sharp.PdfPage page, Sharp.PdfDictionary widget, Sharp.PdfDictionary appearance, string name, HashSet<Sharp.PdfPage> wrapped)
        {
            var rect = PdfObjects.Rect(widget, "/Rect");
            var bbox = PdfObjects.Rect(appearance, "/BBox") ?? (rect == null ? null : new double[] { 0, 0, rect[2] - rect[0], rect[3] - rect[1] });
            if (rect == null || bbox == null || bbox[2] - bbox[0] <= 0 || bbox[3] - bbox[1] <= 0)
                return;
            // The box the form's own matrix makes of its bounding box.
            double[] m = { 1, 0, 0, 1, 0, 0 };
            var matrix = PdfObjects.Array(appearance, "/Matrix");
            if (matrix != null && matrix.Elements.Count == 6)
                m = matrix.Elements.Select(PdfObjects.Number).ToArray();
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var corner in new[] { new[] { bbox[0], bbox[1] }, new[] { bbox[2], bbox[1] }, new[] { bbox[0], bbox[3] }, new[] { bbox[2], bbox[3] } })
            {
                double x = m[0] * corner[0] + m[2] * corner[1] + m[4];
                double y = m[1] * corner[0] + m[3] * corner[1] + m[5];
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            double sx = (rect[2] - rect[0]) / Math.Max(1e-6, maxX - minX);
            double sy = (rect[3] - rect[1]) / Math.Max(1e-6, maxY - minY);
            double tx = rect[0] - sx * minX;
            double ty = rect[1] - sy * minY;

            if (!appearance.Elements.ContainsKey("/Type"))
                appearance.Elements["/Type"] = new Sharp.PdfName("/XObject");
            if (!appearance.Elements.ContainsKey("/Subtype"))
                appearance.Elements["/Subtype"] = new Sharp.PdfName("/Form");
            if (appearance.Reference == null)
                Document.Document.Internals.AddObject(appearance);

            var resources = page.Elements.ContainsKey("/Resources") ? PdfObjects.Resolve(page.Elements["/Resources"]) as Sharp.PdfDictionary : null;
            if (resources == null)
            {
                resources = new Sharp.PdfDictionary(Document.Document);
                page.Elements["/Resources"] = resources;
            }
            var xobjects = PdfObjects.Dict(resources, "/XObject");
            if (xobjects == null)
            {
                xobjects = new Sharp.PdfDictionary(Document.Document);
                resources.Elements["/XObject"] = xobjects;
            }
            while (xobjects.Elements.ContainsKey(name))
                name += "x";
            xobjects.Elements[name] = appearance.Reference;

            // The page's own content is wrapped in q/Q the first time, so its graphics state
            // can't leak into the drawn fields.
            string prefix = "";
            if (wrapped.Add(page))
            {
                page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
                prefix = "Q\n";
            }
            string draw = string.Format(CultureInfo.InvariantCulture, "{0}q {1:0.####} 0 0 {2:0.####} {3:0.####} {4:0.####} cm {5} Do Q\n",
                prefix, sx, sy, tx, ty, name);
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(draw));
        }
    }

    public partial class PdfLoadedFormFieldCollection : IEnumerable
    {
        private readonly List<PdfLoadedField> fields = new List<PdfLoadedField>();

        internal PdfLoadedFormFieldCollection() { }

        internal void Add(PdfLoadedField field) { fields.Add(field); }

        public int Count { get { return fields.Count; } }

        /// <summary>
        /// This stub only looks fields up by position, while Syncfusion's
        /// PdfLoadedFormFieldCollection can also be indexed by a field's name.
        /// </summary>
        public PdfLoadedField this[int index] { get { return fields[index]; } }

        public IEnumerator GetEnumerator() { return fields.GetEnumerator(); }
    }

    /// <summary>A field of a loaded form.</summary>
    public partial class PdfLoadedField
    {
        internal readonly PdfLoadedForm Form;
        internal readonly Sharp.PdfDictionary Dictionary;
        internal readonly List<Sharp.PdfDictionary> Widgets = new List<Sharp.PdfDictionary>();

        internal PdfLoadedField(PdfLoadedForm form, Sharp.PdfDictionary dictionary, string name)
        {
            Form = form;
            Dictionary = dictionary;
            Name = name;
            if (dictionary.Elements.ContainsKey("/Rect"))
                Widgets.Add(dictionary);
            var kids = PdfObjects.Array(dictionary, "/Kids");
            if (kids != null)
            {
                foreach (var kid in kids.Elements)
                {
                    if (PdfObjects.Resolve(kid) is Sharp.PdfDictionary widget && !widget.Elements.ContainsKey("/T"))
                        Widgets.Add(widget);
                }
            }
        }

        internal static PdfLoadedField Create(PdfLoadedForm form, Sharp.PdfDictionary dict, string name)
        {
            string type = PdfObjects.Text(PdfObjects.Inherited(dict, "/FT"));
            int flags = PdfObjects.Flags(dict);
            switch (type)
            {
                case "Tx":
                    return new PdfLoadedTextBoxField(form, dict, name);
                case "Btn":
                    if ((flags & (1 << 16)) != 0)
                        return new PdfLoadedField(form, dict, name);
                    if ((flags & (1 << 15)) != 0)
                        return new PdfLoadedRadioButtonListField(form, dict, name);
                    return new PdfLoadedCheckBoxField(form, dict, name);
                case "Ch":
                    if ((flags & (1 << 17)) != 0)
                        return new PdfLoadedComboBoxField(form, dict, name);
                    return new PdfLoadedListBoxField(form, dict, name);
                case "Sig":
                    return new PdfLoadedSignatureField(form, dict, name);
                default:
                    return new PdfLoadedField(form, dict, name);
            }
        }

        /// <summary>The field's full name (its parents' names first, joined by dots).</summary>
        public string Name { get; }

        /// <summary>The page that shows the field (its first widget), or null.</summary>
        public PdfLoadedPage Page
        {
            get { return Widgets.Count == 0 ? null : Form.Document.Pages.Holding(Widgets[0]); }
        }

        /// <summary>The field's box on its page, from the page's top left corner (unrotated).</summary>
        public RectangleF Bounds
        {
            get
            {
                var rect = Widgets.Count == 0 ? null : PdfObjects.Rect(Widgets[0], "/Rect");
                var page = Page;
                if (rect == null || page == null)
                    return new RectangleF();
                return page.ToTopDown(rect);
            }
        }

        /// <summary>The names of the appearance states the widgets have (for buttons).</summary>
        internal IEnumerable<string> States(Sharp.PdfDictionary widget)
        {
            var normal = PdfObjects.Dict(PdfObjects.Dict(widget, "/AP"), "/N");
            if (normal == null || normal.Stream != null)
                return Enumerable.Empty<string>();
            return normal.Elements.Keys.ToList();
        }
    }

    /// <summary>A field that shows text in a font: its appearance is drawn here when its value changes.</summary>
    public partial class PdfLoadedStyledField : PdfLoadedField
    {
        private PdfFont font;

        internal PdfLoadedStyledField(PdfLoadedForm form, Sharp.PdfDictionary dictionary, string name) : base(form, dictionary, name) { }

        private string DefaultAppearance
        {
            get
            {
                var da = PdfObjects.Inherited(Dictionary, "/DA") ?? PdfObjects.Resolve(Form.Dictionary.Elements.ContainsKey("/DA") ? Form.Dictionary.Elements["/DA"] : null);
                return PdfObjects.Text(da) ?? "";
            }
        }

        /// <summary>The font name and size of the field's default appearance ("/Helv 12 Tf").</summary>
        private void ParseFont(out string resource, out float size)
        {
            resource = "/Helv";
            size = 0;
            var tokens = DefaultAppearance.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 2; i < tokens.Length; i++)
            {
                if (tokens[i] == "Tf")
                {
                    resource = tokens[i - 2];
                    float.TryParse(tokens[i - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out size);
                }
            }
        }

        /// <summary>The field's text colour from its default appearance (black when it names none).</summary>
        private XColor TextColor
        {
            get
            {
                var t = DefaultAppearance.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                double V(int i) => double.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? Math.Max(0, Math.Min(1, v)) : 0;
                for (int i = t.Length - 1; i >= 0; i--)
                {
                    if (t[i] == "g" && i >= 1) return XColor.FromGrayScale(V(i - 1));
                    if (t[i] == "rg" && i >= 3) return XColor.FromArgb((int)(V(i - 3) * 255), (int)(V(i - 2) * 255), (int)(V(i - 1) * 255));
                }
                return XColors.Black;
            }
        }

        /// <summary>The field's font; a size of 0 (fit to the box) is taken as 12 points.</summary>
        public PdfFont Font
        {
            get
            {
                if (font == null)
                {
                    ParseFont(out string resource, out float size);
                    string baseFont = "";
                    var fontDict = PdfObjects.Dict(PdfObjects.Dict(PdfObjects.Dict(Form.Dictionary, "/DR"), "/Font"), resource);
                    if (fontDict != null && fontDict.Elements.ContainsKey("/BaseFont"))
                        baseFont = fontDict.Elements.GetName("/BaseFont");
                    var family = baseFont.Contains("Courier") || resource == "/Cour" ? PdfFontFamily.Courier
                        : baseFont.Contains("Times") || resource.StartsWith("/TiRo", StringComparison.Ordinal) ? PdfFontFamily.TimesRoman
                        : baseFont.Contains("Symbol") ? PdfFontFamily.Symbol
                        : baseFont.Contains("Dingbats") || resource == "/ZaDb" ? PdfFontFamily.ZapfDingbats
                        : PdfFontFamily.Helvetica;
                    var style = PdfFontStyle.Regular;
                    if (baseFont.Contains("Bold")) style |= PdfFontStyle.Bold;
                    if (baseFont.Contains("Oblique") || baseFont.Contains("Italic")) style |= PdfFontStyle.Italic;
                    font = new PdfStandardFont(family, size > 0 ? size : 12, style);
                }
                return font;
            }
            set
            {
                font = value ?? throw new ArgumentNullException(nameof(value));
                ParseFont(out string resource, out float size);
                string da = DefaultAppearance;
                string sized = string.Format(CultureInfo.InvariantCulture, "{0} {1:0.##} Tf", resource, value.Size);
                int at = da.IndexOf(" Tf", StringComparison.Ordinal);
                if (at >= 0)
                {
                    int start = da.LastIndexOf(resource, at, StringComparison.Ordinal);
                    da = start >= 0 ? da.Substring(0, start) + sized + da.Substring(at + 3) : sized + " 0 g";
                }
                else
                    da = sized + " 0 g";
                Dictionary.Elements["/DA"] = new Sharp.PdfString(da);
                Redraw();
            }
        }

        /// <summary>The lines the field shows, and which of them are selected (list boxes).</summary>
        internal virtual IList<string> ShownLines(out ISet<int> selected)
        {
            selected = null;
            return null;
        }

        /// <summary>Draws the field's appearance anew into each of its widgets.</summary>
        internal void Redraw()
        {
            var lines = ShownLines(out ISet<int> selected);
            if (lines == null)
                return;
            var doc = Form.Document.Document;
            int alignment = (int)PdfObjects.Number(PdfObjects.Inherited(Dictionary, "/Q"));
            bool multiline = this is PdfLoadedTextBoxField && (PdfObjects.Flags(Dictionary) & (1 << 12)) != 0;
            var xfont = Font.XFont;
            foreach (var widget in Widgets)
            {
                var rect = PdfObjects.Rect(widget, "/Rect");
                if (rect == null || xfont == null)
                    continue;
                double w = Math.Max(1, rect[2] - rect[0]), h = Math.Max(1, rect[3] - rect[1]);
                var form = new XForm(doc, new XSize(w, h));
                using (var g = XGraphics.FromForm(form))
                {
                    var brush = new XSolidBrush(TextColor);
                    var format = alignment == 1 ? XStringFormats.TopCenter : alignment == 2 ? XStringFormats.TopRight : XStringFormats.TopLeft;
                    double lineHeight = xfont.GetHeight();
                    var shown = multiline ? Font.Wrap(string.Join("\n", lines), w - 4) : lines;
                    double y = shown.Count == 1 && !multiline && selected == null ? Math.Max(0, (h - lineHeight) / 2) : 2;
                    for (int i = 0; i < shown.Count; i++)
                    {
                        if (selected != null && selected.Contains(i))
                            g.DrawRectangle(new XSolidBrush(XColor.FromArgb(153, 193, 218)), 0, y, w, lineHeight);
                        g.DrawString(shown[i] ?? "", xfont, brush, new XRect(2, y, w - 4, lineHeight), format);
                        y += lineHeight;
                    }
                }
                var ap = new Sharp.PdfDictionary(doc);
                ap.Elements["/N"] = FormObject(doc, form, w, h);
                widget.Elements["/AP"] = ap;
            }
        }

        /// <summary>
        /// The form XObject of a drawn XForm: PDFsharp makes it when the form is first drawn, so it
        /// is drawn on a page added for this and taken from that page's resources, and the page removed.
        /// </summary>
        private static PdfReference FormObject(Sharp.PdfDocument doc, XForm form, double w, double h)
        {
            var scratch = doc.AddPage();
            using (var g = XGraphics.FromPdfPage(scratch))
                g.DrawImage(form, 0, 0, w, h);
            var xobjects = PdfObjects.Dict(scratch.Resources, "/XObject");
            var reference = (PdfReference)xobjects.Elements.Values.First(v => v is PdfReference);
            doc.Pages.Remove(scratch);
            return reference;
        }
    }

    public partial class PdfLoadedTextBoxField : PdfLoadedStyledField
    {
        internal PdfLoadedTextBoxField(PdfLoadedForm form, Sharp.PdfDictionary dictionary, string name) : base(form, dictionary, name) { }

        public string Text
        {
            get { return PdfObjects.Text(PdfObjects.Inherited(Dictionary, "/V")) ?? ""; }
            set
            {
                Dictionary.Elements["/V"] = PdfObjects.String(value ?? "");
                Redraw();
            }
        }

        internal override IList<string> ShownLines(out ISet<int> selected)
        {
            selected = null;
            string text = Text;
            if ((PdfObjects.Flags(Dictionary) & (1 << 13)) != 0)
                text = new string('*', text.Length);
            return new[] { text };
        }
    }

    public partial class PdfLoadedListItem
    {
        internal PdfLoadedListItem(string text, string value)
        {
            Text = text;
            Value = value;
        }

        /// <summary>
        /// The item's text is internal in this stub, while Syncfusion's PdfLoadedListItem makes its
        /// Text public.
        /// </summary>
        internal string Text { get; }

        /// <summary>The value the item gives the field (its export value).</summary>
        public string Value { get; }
    }

    public partial class PdfLoadedListItemCollection : IEnumerable
    {
        internal readonly List<PdfLoadedListItem> Items = new List<PdfLoadedListItem>();

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public partial class PdfLoadedChoiceField : PdfLoadedStyledField
    {
        internal PdfLoadedChoiceField(PdfLoadedForm form, Sharp.PdfDictionary dictionary, string name) : base(form, dictionary, name) { }

        /// <summary>The field's items (its /Opt entries).</summary>
        public PdfLoadedListItemCollection Values
        {
            get
            {
                var items = new PdfLoadedListItemCollection();
                var opt = PdfObjects.Inherited(Dictionary, "/Opt") as Sharp.PdfArray;
                if (opt != null)
                {
                    foreach (var entry in opt.Elements)
                    {
                        var item = PdfObjects.Resolve(entry);
                        if (item is Sharp.PdfArray pair && pair.Elements.Count >= 2)
                            items.Items.Add(new PdfLoadedListItem(PdfObjects.Text(PdfObjects.Resolve(pair.Elements[1])), PdfObjects.Text(PdfObjects.Resolve(pair.Elements[0]))));
                        else
                        {
                            string text = PdfObjects.Text(item);
                            items.Items.Add(new PdfLoadedListItem(text, text));
                        }
                    }
                }
                return items;
            }
        }

        /// <summary>The values the field holds now.</summary>
        internal List<string> Selected
        {
            get
            {
                var v = PdfObjects.Inherited(Dictionary, "/V");
                if (v is Sharp.PdfArray array)
                    return array.Elements.Select(e => PdfObjects.Text(PdfObjects.Resolve(e))).ToList();
                string one = PdfObjects.Text(v);
                return one == null ? new List<string>() : new List<string> { one };
            }
        }

        internal void Select(IList<string> values)
        {
            var items = Values.Items;
            if (values.Count == 1)
                Dictionary.Elements["/V"] = PdfObjects.String(values[0]);
            else
            {
                var array = new Sharp.PdfArray(Form.Document.Document);
                foreach (string v in values)
                    array.Elements.Add(PdfObjects.String(v));
                Dictionary.Elements["/V"] = array;
            }
            var indices = new Sharp.PdfArray(Form.Document.Document);
            for (int i = 0; i < items.Count; i++)
            {
                if (values.Contains(items[i].Value))
                    indices.Elements.Add(new Sharp.PdfInteger(i));
            }
            Dictionary.Elements["/I"] = indices;
            Redraw();
        }
    }

    public partial class PdfLoadedComboBoxField : PdfLoadedChoiceField
    {
        internal PdfLoadedComboBoxField(PdfLoadedForm form, Sharp.PdfDictionary dictionary, string name) : base(form, dictionary, name) { }

        public string SelectedValue
        {
            get { return Selected.FirstOrDefault(); }
            set { Select(new[] { value ?? "" }); }
        }

        internal override IList<string> ShownLines(out ISet<int> selected)
        {
            selected = null;
            string value = SelectedValue;
            if (value == null)
                return null;
            var item = Values.Items.Find(i => i.Value == value);
            return new[] { item != null ? item.Text : value };
        }
    }

    public partial class PdfLoadedListBoxField : PdfLoadedChoiceField
    {
        internal PdfLoadedListBoxField(PdfLoadedForm form, Sharp.PdfDictionary dictionary, string name) : base(form, dictionary, name) { }

        public string[] SelectedValue
        {
            get { return Selected.ToArray(); }
            set { Select(value ?? new string[0]); }
        }

        internal override IList<string> ShownLines(out ISet<int> selected)
        {
            var items = Values.Items;
            var values = Selected;
            selected = new HashSet<int>();
            for (int i = 0; i < items.Count; i++)
            {
                if (values.Contains(items[i].Value))
                    selected.Add(i);
            }
            return items.Select(i => i.Text).ToList();
        }
    }

    public partial class PdfLoadedCheckBoxField : PdfLoadedField
    {
        internal PdfLoadedCheckBoxField(PdfLoadedForm form, Sharp.PdfDictionary dictionary, string name) : base(form, dictionary, name) { }

        public bool Checked
        {
            get
            {
                string v = PdfObjects.Text(PdfObjects.Inherited(Dictionary, "/V"));
                return v != null && v != "Off";
            }
            set
            {
                string on = null;
                foreach (var widget in Widgets)
                    on = on ?? States(widget).FirstOrDefault(s => s != "/Off");
                on = on ?? "/Yes";
                string state = value ? on : "/Off";
                Dictionary.Elements["/V"] = new Sharp.PdfName(state);
                foreach (var widget in Widgets)
                    widget.Elements["/AS"] = new Sharp.PdfName(States(widget).Contains(state) ? state : "/Off");
            }
        }
    }

    public partial class PdfLoadedRadioButtonListField : PdfLoadedField
    {
        internal PdfLoadedRadioButtonListField(PdfLoadedForm form, Sharp.PdfDictionary dictionary, string name) : base(form, dictionary, name) { }

        /// <summary>The chosen button's value (its appearance state's name); an unknown value changes nothing.</summary>
        public string SelectedValue
        {
            get
            {
                string v = PdfObjects.Text(PdfObjects.Inherited(Dictionary, "/V"));
                return v == "Off" ? null : v;
            }
            set
            {
                string state = "/" + (value ?? "");
                if (!Widgets.Any(w => States(w).Contains(state)))
                    return;
                Dictionary.Elements["/V"] = new Sharp.PdfName(state);
                foreach (var widget in Widgets)
                    widget.Elements["/AS"] = new Sharp.PdfName(States(widget).Contains(state) ? state : "/Off");
            }
        }
    }

    public partial class PdfLoadedSignatureField : PdfLoadedField
    {
        internal PdfLoadedSignatureField(PdfLoadedForm form, Sharp.PdfDictionary dictionary, string name) : base(form, dictionary, name) { }
    }
}
