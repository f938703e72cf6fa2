/*
 * Draws one or more text blocks onto an image and stores the result in an attachment field or in a
 * file under the home folder. The constructor turns XML attributes and TEXT child elements into a
 * list of text blocks, clamping the size, margin and quality settings. Execute finds the
 * connection, the records and a task manager, then runs AddText as a background task. AddText
 * loads the bitmap, fills in each block's values, places the block relative to the image size,
 * then encodes and stores the image. RefreshField is set by AddText and read in the completion
 * callback, so it carries state from the task to the callback before the ONCOMPLETE steps run.
 */
using System;
using System.Collections.Generic;
using static Common.Setup;
using XmlLib;
using Common;
using Cache;
using UI;
using Global;
using System.IO;
using Lanlavo.Locale;

namespace Functions
{
    /// <summary>
    /// Action that draws one or more text blocks onto an image from a field or file and saves the
    /// result to a field or file.
    /// </summary>
    public class ImageAddText: FunctionBase
    {
        /// <summary>
        /// The nine values form a three by three grid of anchor points, and AddText maps each one
        /// to a point and an alignment. The "position" attribute is matched against these names
        /// with Enum.TryParse.
        /// </summary>
        enum PositionType { TopLeft,Top,TopRight,Left,Center,Right,BottomLeft,Bottom,BottomRight }
        /// <summary>
        /// Text is kept with its placeholders unfilled; AddText fills in the values again on each
        /// run.
        /// </summary>
        class TextBlock
        {
            public string Text { get; set; }
            public PositionType Position { get; set; }
        }

        /// <summary>
        /// When both are set, AddText reads only the input field and ignores the input file.
        /// </summary>
        string InputField;      // Input field name
        string InputFile;       // Input file name
        /// <summary>
        /// When an output field is set, the image goes to that attachment and OutputFile only
        /// supplies its name; otherwise the image is written to OutputFile.
        /// </summary>
        string OutputField;     // Output field name
        string OutputFile;      // Output file name
        string OutputType;      // jpeg, png
        int JpegQuality;        // Jpeg quality
        string FontName;        // Font name
        bool FontBold;          // Bold
        /// <summary>
        /// A percentage of image height, so the same setting scales with the image; see the worked
        /// numbers in AddText.
        /// </summary>
        int FontSize;           // Font size as a percentage
        int FontMargin;         // Margin as a percentage
        Color FontFG;           // Foreground (text)
        Color FontBG;           // Background (behind the text)
        FunctionList OnComplete;
        /// <summary>
        /// Set only when AddText writes to a field, and never cleared, so it keeps its value across
        /// later runs.
        /// </summary>
        private Field RefreshField;
        /// <summary>
        /// Blocks are drawn in list order, which follows their order in the XML.
        /// </summary>
        private List<TextBlock> TextList = new List<TextBlock>();

        public ImageAddText(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            // A missing attribute becomes an empty string, so the IsNullOrEmpty checks in AddText
            // treat it as not given.
            InputField = xml["inputfield"] ?? "";
            InputFile = xml["inputfile"] ?? "";
            // Output defaults to the input, so without output attributes the source is
            // overwritten.
            OutputField = xml.Str("outputfield", InputField);
            OutputFile = xml.Str("outputfile", InputFile);
            // May stay null; the save step then falls back to JPEG.
            OutputType = xml["outputtype"];
            // Clamped ranges: quality 1 to 99, font size 1 to 100 and margin 1 to 40, both
            // percentages of image height.
            JpegQuality = Math.Max(1, Math.Min(99, xml.Int("jpegquality", 90)));
            FontName = xml["typeface"];
            FontBold = xml.Bool("bold");
            FontSize = Math.Max(1, Math.Min(100, xml.Int("size", 7)));
            FontMargin = Math.Max(1, Math.Min(40, xml.Int("margin", 1)));
            FontFG = Color.FromStr(xml["fgcolor"]) ?? Color.White;
            FontBG = Color.FromStr(xml["bgcolor"]) ?? Color.Clear;

            // Text in the Action attributes or TEXT elements
            string text = xml["text"] ?? "";
            // This variable is reused for each TEXT element, and every element is parsed on its
            // own.
            PositionType pos;
            // A missing or unknown position falls back to the top left.
            if (!Enum.TryParse<PositionType>(xml["position"], out pos))
                pos = PositionType.TopLeft;
            // The action's own text comes first, then TEXT children in document order; blocks with
            // empty text are skipped.
            if (!string.IsNullOrEmpty(text))
                TextList.Add(new TextBlock() { Text = text, Position = pos });
            // Only direct children named exactly "TEXT" are read here; the comparison is
            // case-sensitive.
            foreach (XmlNode node in xml.Children)
            {
                if (node.Name.Equals("TEXT"))
                {
                    text = node["text"] ?? "";
                    if (!Enum.TryParse<PositionType>(node["position"], out pos))
                        pos = PositionType.TopLeft;
                    if (!string.IsNullOrEmpty(text))
                        TextList.Add(new TextBlock() { Text = text, Position = pos });
                }
            }

            OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);
        }

        /// <summary>
        /// Checks for the record, the task manager and the text blocks before any work starts, so
        /// these failures are raised at once and wrapped in "ImageAddText error".
        /// </summary>
        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            try
            {
                Conn conn = null;
                if (Recview != null)
                    conn = Recview.Conn;
                else if (rset != null)
                    conn = rset.Table.Conn;
                else if (other_set != null)
                    conn = other_set.Table.Conn;
                if (other_rec == null)
                    other_rec = rec;
                // The main record is required even for file input and output.
                Record my_rec = rec?.GetRecord();
                if (my_rec == null)
                    throw new Exception(Res.DlgRecordNotFound);
                // Without an other record this is the main record, which then also supplies the
                // values for the text.
                Record other = other_rec?.GetRecord();
                // The record view's manager is used first; the list view's manager is used only
                // when there is no record view.
                TaskManager manager = Recview?.Manager ?? Listview?.Manager;

                if (manager == null)
                    throw new Exception("Can't find task manager");
                // Nothing to draw is treated as an error rather than a no-op.
                if (TextList.Count == 0)
                    throw new Exception("No text blocks defined");
                // The lambdas capture conn, my_rec and other, so AddText works on the records as
                // they are when Execute is called.
                manager.StartProc(t =>
                {
                    AddText(t, conn, my_rec, other);
                }, t =>
                {
                    // The view is refreshed only in a record view, and only after AddText has
                    // written the image to a field.
                    if (Recview != null && RefreshField != null)
                    {
                        Recview.Refresh(RefreshField);
                        Recview.CheckDisabled(true);
                    }
                    OnComplete.Execute(rset, rec, other_set, other_rec);
                }, true);
            }
            catch (Exception ex)
            {
                throw new Exception("ImageAddText error", ex);
            }
        }

        /// <summary>
        /// rec is both the image source and the output target; rec2 only supplies values for the
        /// text, and the connection supplies them when rec2 is null.
        /// </summary>
        private void AddText(TaskInstance t, Conn conn, Record rec, Record rec2)
        {
            // Steps are loading, one per text block and saving.
            t.Init("Add text to image", 2 + TextList.Count);
            try
            {
                t.Step("Load image");
                // Cancellation is checked before each step, so a cancel between blocks stops the
                // task before anything is saved.
                t.CheckForCancel();
                PlatformBitmap bitmap = null;
                if (!string.IsNullOrEmpty(InputField))
                {
                    // The attachment must already be in the cache; unlike AttachmentGet, this
                    // action never downloads it.
                    if (!rec.HasAttachment(InputField))
                        throw new Exception("Field '" + InputField + "' does not have an attached file");
                    if (!rec.IsAttachmentInCache(InputField))
                        throw new Exception("Field '" + InputField + "' has not loaded the attached file from the server");
                    string input = rec.Str(InputField);
                    byte[] image_data = rec.Attachment(InputField);
                    bitmap = new PlatformBitmap(input, image_data);
                }
                else if (!string.IsNullOrEmpty(InputFile))
                {
                    // Only the file name part is kept, so the input is always read from the home
                    // folder.
                    string filename = Path.GetFileName(InputFile);
                    string path = Path.Combine(Constants.HomePath, filename);
                    bitmap = new PlatformBitmap(path, null);
                }
                else
                    throw new Exception("No input source specified");
                
                // Counts from one so the step labels read "Add text 1", "Add text 2" and so on.
                int i = 0;
                foreach (var block in TextList)
                {
                    i++;
                    t.Step("Add text " + i.ToString());
                    t.CheckForCancel();
                    string text = block.Text;
                    // Placeholders are filled from the other record when there is one, else from
                    // connection values.
                    if (rec2 != null)
                        text = rec2.InsertValues(text, true);
                    else
                        text = conn.InsertValues(text, true);
                    text = conn.ConvertSpecial(null, text); // convert special characters
                    // Convert line breaks
                    text = text.Replace("\\r", "\r"); // new line [CR]
                    text = text.Replace("\\n", "\n"); // new line [LF]
                    // CRLF pairs must be reduced before lone CR characters are replaced; otherwise
                    // each CRLF would become two line breaks.
                    text = text.Replace("\r\n", "\n"); // new line [CR][LF]
                    text = text.Replace("\r", "\n"); // new line [CR]
                    // Get font size and margin
                    int font_size = ((bitmap.Height * FontSize) / 100);
                    // Both sizes are derived from image height for each block. For example, height
                    // 600 with size 7 and margin 1 gives a 42 pixel font and a 6 pixel margin.
                    // Integer division truncates, so on a 50 pixel image a size of 1 gives 0.
                    int margin = ((bitmap.Height * FontMargin) / 100);
                    // A position that matches no case below keeps these defaults: anchor 0,0,
                    // aligned left and top.
                    int x = 0, y = 0;
                    PlatformBitmap.HorizontalAlignment hAlign = PlatformBitmap.HorizontalAlignment.Left;
                    PlatformBitmap.VerticalAlignment vAlign = PlatformBitmap.VerticalAlignment.Top;
                    // Worked example: on an 800 by 600 image with margin 6, BottomRight anchors at
                    // 794,594 with right and bottom alignment, so the text ends at the inset
                    // corner.
                    switch (block.Position)
                    {
                        case PositionType.TopLeft:
                            x = margin;
                            y = margin;
                            hAlign = PlatformBitmap.HorizontalAlignment.Left;
                            vAlign = PlatformBitmap.VerticalAlignment.Top;
                            break;
                        case PositionType.Top:
                            // Centered positions use half the width or height with no margin; edge
                            // positions are inset by the margin.
                            x = bitmap.Width / 2;
                            y = margin;
                            hAlign = PlatformBitmap.HorizontalAlignment.Center;
                            vAlign = PlatformBitmap.VerticalAlignment.Top;
                            break;
                        case PositionType.TopRight:
                            x = bitmap.Width - margin;
                            y = margin;
                            hAlign = PlatformBitmap.HorizontalAlignment.Right;
                            vAlign = PlatformBitmap.VerticalAlignment.Top;
                            break;
                        case PositionType.Left:
                            x = margin;
                            y = bitmap.Height / 2;
                            hAlign = PlatformBitmap.HorizontalAlignment.Left;
                            vAlign = PlatformBitmap.VerticalAlignment.Center;
                            break;
                        case PositionType.Center:
                            x = bitmap.Width / 2;
                            y = bitmap.Height / 2;
                            hAlign = PlatformBitmap.HorizontalAlignment.Center;
                            vAlign = PlatformBitmap.VerticalAlignment.Center;
                            break;
                        case PositionType.Right:
                            x = bitmap.Width - margin;
                            y = bitmap.Height / 2;
                            hAlign = PlatformBitmap.HorizontalAlignment.Right;
                            vAlign = PlatformBitmap.VerticalAlignment.Center;
                            break;
                        case PositionType.BottomLeft:
                            x = margin;
                            y = bitmap.Height - margin;
                            hAlign = PlatformBitmap.HorizontalAlignment.Left;
                            vAlign = PlatformBitmap.VerticalAlignment.Bottom;
                            break;
                        case PositionType.Bottom:
                            x = bitmap.Width / 2;
                            y = bitmap.Height - margin;
                            hAlign = PlatformBitmap.HorizontalAlignment.Center;
                            vAlign = PlatformBitmap.VerticalAlignment.Bottom;
                            break;
                        case PositionType.BottomRight:
                            x = bitmap.Width - margin;
                            y = bitmap.Height - margin;
                            hAlign = PlatformBitmap.HorizontalAlignment.Right;
                            vAlign = PlatformBitmap.VerticalAlignment.Bottom;
                            break;
                    }
                    bitmap.AddText(text, x, y, hAlign, vAlign, FontName, FontBold, font_size, margin, FontFG, FontBG);
                }

                t.Step("Save image");
                t.CheckForCancel();
                // Anything other than "png", including no type, is saved as JPEG.
                bool as_jpeg = !string.Equals(OutputType, "png", StringComparison.CurrentCultureIgnoreCase);
                byte[] filedata = bitmap.Save(as_jpeg, JpegQuality);

                if (!string.IsNullOrEmpty(OutputField))
                {
                    // When no output file is given, GetFileName returns null or an empty string,
                    // which triggers the fallback below.
                    string filename = Path.GetFileName(OutputFile);
                    // With no output file name, the input field's attachment name is reused.
                    if (string.IsNullOrEmpty(filename))
                        filename = rec.Str(InputField);
                    // The main record receives the attachment, even when the text values came from
                    // the other record.
                    rec.SetAttachment(OutputField, filename, filedata);
                    // The view refresh runs in the completion callback on the task manager, not
                    // here in the background step.
                    RefreshField = rec.Fields.Find(OutputField);
                }
                else
                {
                    // Without an output field the record is left unchanged, and the image is
                    // written to the home folder using only the file name part.
                    string filename = Path.GetFileName(OutputFile);
                    File.WriteAllBytes(Path.Combine(Constants.HomePath, filename), filedata);
                }
            }
            catch (Exception ex)
            {
                // Load, drawing and save failures are wrapped with the same message that Execute
                // uses.
                throw new Exception("ImageAddText error", ex);
            }
        }
    }
}
