/*
 * Exercises the image markup editor, opened from a Photo attachment and from a FileEdit button,
 * and the PDF editor, opened on the Report field. Helpers pick tools, colours, widths and fonts
 * from selector popups, and draw strokes given in image coordinates. Those coordinates become view
 * coordinates only after a frame has set the image's offset and scale. Results are checked on the
 * saved bytes: the colour of one pixel where a line was drawn, and the GPS tags read back from the
 * JPEG.
 */
using System.Linq;
using Android.Graphics;
using Controls;
using Tests.Support;
using Xunit;

namespace Tests.Views
{
    /// <summary>The image markup editor and the PDF editor, from an attachment and from FileEdit.</summary>
    [Collection(InProcessApp.Name)]
    public class EditorTests
    {
        /// <summary>Picks an item of a selector's popup panel, as a touch on the item does.</summary>
        private static void Pick(RecordsApp app, SelectorButton selector, int section, int item) => app.Ui(() =>
        {
            // Clicking opens the popup, the item is selected by section and index, and the popup
            // is hidden, as a touch would leave it.
            selector.PerformClick();
            selector.PopupSelectItem(section, item);
            selector.Popup.Hide();
        });

        /// <summary>A stroke (the runner's draw line) over the shown image between two points of the image, then a frame, which commits the shape.</summary>
        private static void Draw(RecordsApp app, (int X, int Y) from, (int X, int Y) to)
        {
            // The frame before the stroke lays the view out, so ImageOffset and ImageScale hold
            // the values At needs.
            ViewSteps.Frame(app);
            var view = ViewSteps.Find<ImageEditor.ImageCtrl>(app).Single();
            // An image point maps to offset plus point times scale, cut to whole pixels; with
            // offset (10, 20) and scale 2, image point (5, 8) becomes view point 20,36.
            string At((int X, int Y) p) => (int)(view.ImageOffset.X + p.X * view.ImageScale) + "," + (int)(view.ImageOffset.Y + p.Y * view.ImageScale);
            // The stroke passes start, midpoint and end, and the midpoint uses integer halves, so
            // (5, 8) to (90, 8) passes (47, 8).
            Assert.StartsWith("ok", app.Do("draw ImageCtrl " + At(from) + " " + At(((from.X + to.X) / 2, (from.Y + to.Y) / 2)) + " " + At(to)));
            ViewSteps.Frame(app);
        }

        private static Color Pixel(byte[] image, int x, int y)
        {
            using var bitmap = BitmapFactory.DecodeByteArray(image, 0, image.Length);
            var px = new int[1];
            bitmap.GetPixels(px, 0, 1, x, y, 1, 1);
            return new Color(px[0]);
        }

        private static (double, double) Gps(string name, byte[] image)
        {
            double lat = 0, lon = 0;
            Assert.True(UI.Image.GetGPS(name, image, ref lat, ref lon));
            // Both values are rounded to three places, so coordinates agreeing to a thousandth of
            // a degree compare equal; a photo without tags fails the assertion.
            return (System.Math.Round(lat, 3), System.Math.Round(lon, 3));
        }

        [Fact]
        public void AttachmentIsMarkedUpWithEachToolAndSaved()
        {
            using var server = new SampleServer();
            var app = ViewSteps.Visits(server);
            var form = ViewSteps.Form(app, "WO000002", "Files");
            ViewSteps.Frame(app);
            app.Do("tap ImageCtrl");                            // a tap on the photo loads it from the server
            app.Do("tap IconEdit");
            ViewSteps.Frame(app);
            var editor = ViewSteps.Find<ImageEditor.EditorView>(app).Single();

            Pick(app, editor.Tools, 0, 0);                      // line, blue, 15 wide
            Pick(app, editor.Colors, 1, 8);
            Pick(app, editor.Widths, 0, 7);
            Draw(app, (5, 8), (90, 8));
            Pick(app, editor.Tools, 0, 1);                      // rectangle
            Draw(app, (5, 20), (40, 50));
            Pick(app, editor.Tools, 0, 2);                      // oval
            Draw(app, (50, 20), (90, 50));
            Pick(app, editor.Tools, 0, 3);                      // text, in the largest font
            // The largest font is the last item, at index count minus one; for example, six fonts
            // give index 5.
            Pick(app, editor.Fonts, 0, app.Ui(() => editor.Fonts.PopupItemCount(0)) - 1);
            app.Ui(() => ViewSteps.Find<Android.Widget.EditText>(app).Single().Text = "Gate");
            // A one-point stroke places the text typed into the editor's text box.
            Draw(app, (10, 55), (10, 55));
            Assert.Equal(4, app.Ui(() => editor.DrawingObjects.Count));
            // Undo drops the last shape, the text, and leaves the other three in drawing order.
            app.Do("tap undo");
            Assert.Equal(new[] { "DrawingLine", "DrawingRect", "DrawingOval" }, app.Ui(() => editor.DrawingObjects.Select(d => d.GetType().Name).ToArray()));
            app.Do("tap delete");
            app.Do("tap refresh");
            // After delete and refresh no shape is left, so the final save holds only the new
            // line.
            Assert.Equal(0, app.Ui(() => editor.DrawingObjects.Count));

            Pick(app, editor.Tools, 0, 0);
            Draw(app, (5, 8), (90, 8));
            app.Do("tap Save");
            byte[] saved = app.Ui(() => form.Rec.Attachment(form.Rec.Table.Fields["Photo"]));
            // Pixel (48, 8) lies on the blue line drawn along row 8 from x 5 to x 90.
            var mark = Pixel(saved, 48, 8);
            Assert.True(mark.B > 150 && mark.R < 100 && mark.G < 100, "blue line");
            // The GPS tags survive the markup save.
            Assert.Equal((52.089, 5.110), Gps("site.jpg", saved));
            // Save closes the editor.
            Assert.DoesNotContain("ImageEditor", app.Screen());
        }

        /// <summary>Saving writes the marks and carries the photo's GPS tags over to the new JPEG.</summary>
        [Fact]
        public void FileEditSavesTheMarksAndKeepsTheGpsTags()
        {
            using var server = new SampleServer();
            var app = ViewSteps.Visits(server);
            ViewSteps.Form(app, "WO000001", "Files");
            // The plan is a file in the home folder, read before and after the edit so the two
            // sets of bytes can be compared.
            string file = System.IO.Path.Combine(Global.Constants.HomePath, "site-plan.jpg");
            byte[] before = System.IO.File.ReadAllBytes(file);
            app.Do("tap Mark up the site plan");
            ViewSteps.Frame(app);
            var editor = ViewSteps.Find<ImageEditor.EditorView>(app).Single();
            Pick(app, editor.Tools, 0, 0);
            Pick(app, editor.Colors, 0, 5);                     // black, 10 wide
            Pick(app, editor.Widths, 0, 6);
            Draw(app, (5, 60), (90, 60));
            app.Do("tap Save");
            byte[] after = System.IO.File.ReadAllBytes(file);
            // On the line's row, the pixel had a green channel over 100 before the edit and under
            // 60 after the black line.
            Assert.True(Pixel(before, 48, 60).G > 100 && Pixel(after, 48, 60).G < 60);
            // The tags read from the old and the new file must agree to three places.
            Assert.Equal(Gps("a.jpg", before), Gps("b.jpg", after));
        }

        /// <summary>The PDF editor stays behind the reader library's licence, which is never granted here.</summary>
        [Fact]
        public void PdfEditorIsRefusedByTheReaderLicence()
        {
            using var server = new SampleServer();
            var app = ViewSteps.Visits(server);
            var form = ViewSteps.Form(app, "WO000001", "Files");
            // The second visible FileField in screen order is the one the test reads back as
            // Report.
            var report = ViewSteps.Find<FileField>(app)[1];
            // A minimal PDF body is set straight into the field as a file source before OnEdit
            // asks for the editor.
            byte[] pdf = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n");
            app.Ui(() => report.SetFile(pdf, "page.pdf", Recview.RScript.File.AttachSource.File));
            app.Ui(report.OnEdit);
            string screen = app.Screen();
            Assert.Contains("PDF Editor activation failed", screen);
            // The form stays in front on its Files tab, and the Report attachment is left byte for
            // byte as it was set.
            Assert.Contains("tabs: Site [Files]", screen);
            Assert.Equal(pdf, app.Ui(() => form.Rec.Attachment(form.Rec.Table.Fields["Report"])));
        }
    }
}
