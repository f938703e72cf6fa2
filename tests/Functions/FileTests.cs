/*
 * Tests script functions that copy files between record attachments and the app's home folder,
 * edit or share those files, stamp and geotag images, and fill or flatten PDF forms. Functions
 * write their output into f.Home. Tests compare that output with the expected bytes, pixels, PDF
 * field values or outgoing intents. PdfFields reads a home-folder PDF with Syncfusion's
 * loaded-document parser, which lets the same helper check both filling and flattening. Photo is a
 * template: its ONCLICK downloads a record's Photo attachment as site.jpg, then runs whatever
 * functions are placed in its body.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Syncfusion.Pdf.Parsing;
using Tests.Support;
using Xunit;

namespace Tests.ScriptFunctions
{
    /// <summary>Functions on attachments, files of the home folder, images and PDFs.</summary>
    [Collection(InProcessApp.Name)]
    public class FileTests : IClassFixture<FunctionsApp>
    {
        /// <summary>
        /// One fixture instance is shared by every test in the class, so files one test writes into
        /// the home folder stay there for the others.
        /// </summary>
        private readonly FunctionsApp f;
        public FileTests(FunctionsApp fixture) { f = fixture; }

        /// <summary>
        /// Functions name files by bare name relative to the fixture's home folder, so the test
        /// resolves the same names here.
        /// </summary>
        private string Home(string name) => Path.Combine(f.Home, name);

        // The text fields of a PDF in the home folder, or null when it has no form.
        private Dictionary<string, string> PdfFields(string name)
        {
            // The using declaration keeps the stream open until the method returns, after the
            // fields have been read.
            using var file = File.OpenRead(Home(name));
            var doc = new PdfLoadedDocument(file);
            // Form is null for a PDF without a form, so the result is null rather than an empty
            // dictionary. Only text-box fields are kept, keyed by name.
            return doc.Form?.Fields.OfType<PdfLoadedTextBoxField>().ToDictionary(n => n.Name, n => n.Text);
        }

        // The photo of WO000002 (a JPEG) downloaded, then these functions run.
        private const string Photo = "<ONCLICK activate='AttachmentGet' localname='Photo' download='1' output='site.jpg'>{0}</ONCLICK>";

        [Fact]
        public void AttachmentGetDownloadsTheFileAndNamesIt()
        {
            // output names the downloaded file with its braces filled. variable='file' exposes
            // that name to ONCOMPLETE as %file.
            f.Go("<ONCLICK activate='AttachmentGet' localname='Photo' download='1' output='photo-{Request ID}.png' variable='file'>" +
                "<ONCOMPLETE activate='ModifyFields'><FIELD name='%done' data='{%file}'/></ONCOMPLETE></ONCLICK>");
            Assert.Equal("photo-WO000001.png", f.Var("%done"));
            // The downloaded bytes must match the server's stored attachment file for WO000001
            // exactly.
            Assert.Equal(File.ReadAllBytes(Path.Combine(f.Server.Store, "files", "WorkOrder", "WO000001.9")), File.ReadAllBytes(Home("photo-WO000001.png")));
        }

        [Fact]
        public void AttachmentSetStoresAHomeFileInTheField()
        {
            // AttachmentSet reads workorder-form.pdf from the home folder into the Report
            // attachment field.
            var form = f.Form(FunctionsApp.Button("<ONCLICK activate='AttachmentSet' name='Report' input='workorder-form.pdf'/>"));
            f.App.Do("tap Go");
            Assert.Equal("workorder-form.pdf", f.App.Ui(() => form.Rec.Str("Report")));
            // Both the field's text (the file name) and the stored attachment bytes are checked.
            Assert.Equal(File.ReadAllBytes(Home("workorder-form.pdf")), f.App.Ui(() => form.Rec.Attachment(form.Table.Fields["Report"])));
        }

        [Fact]
        public void FileEditOpensAnImageInTheMarkupEditor()
        {
            f.Go("<ONCLICK activate='FileEdit' filename='site-plan.jpg'><ONCOMPLETE activate='ModifyFields'><FIELD name='%edited' data='yes'/></ONCOMPLETE></ONCLICK>");
            // FileEdit on a JPEG replaces the form with the image editor. ONCOMPLETE sets %edited
            // only after Save returns to the record window.
            Assert.True(f.App.Ui(() => UI.DrabelioFragment.CurrentFragment is Controls.ImageEditor));
            f.App.Do("tap Save");
            Assert.True(f.App.Ui(() => UI.DrabelioFragment.CurrentFragment is Recview.Window));
            Assert.Equal("yes", f.Var("%edited"));
        }

        [Fact]
        public void FileEditOfAPdfStopsAtThePdfEditorsLicence()
        {
            // For a PDF the editor's activation fails, and its message appears in the screen text.
            Assert.Contains("PDF Editor activation failed", f.Go("<ONCLICK activate='FileEdit' filename='workorder-form.pdf'/>"));
        }

        [Fact]
        public void FileShareOffersTheFileToOtherApps()
        {
            f.Go("<ONCLICK activate='FileShare' file='workorders.png' title='Share {Request ID}'/>");
            // The chooser intent carries the title with its braces filled, and it wraps an
            // ACTION_SEND intent.
            Intent chooser = f.App.Ui(() => ActivityThread.OutsideIntents.Single());
            Assert.Equal("Share WO000001", chooser.GetStringExtra(Intent.ExtraTitle));
            Assert.Equal(Intent.ActionSend, ((Intent)chooser.GetParcelableExtra(Intent.ExtraIntent)).Action);
        }

        [Fact]
        public void SendEmailHandsTheMailToTheMailAppWithItsAttachment()
        {
            // to is a colon-separated list. {Assigned To} fills the user part of the second
            // address, and both addresses arrive in EXTRA_EMAIL.
            string screen = f.Go("<ONCLICK activate='SendEmail' to='office@contoso.example:{Assigned To}@contoso.example' subject='Work order {Request ID}' " +
                "message='{Summary} is done.' attachedfile='workorders-readme.txt'/>");
            Assert.Contains("TextView \"android.intent.extra.INTENT: Intent { act=android.intent.action.SEND typ=text/plain", screen);   // the other app's screen
            Assert.Contains("TextView \"  android.intent.extra.EMAIL: office@contoso.example, demo@contoso.example\"", screen);
            Assert.Contains("TextView \"  android.intent.extra.SUBJECT: Work order WO000001\"", screen);
            Assert.Contains("TextView \"  android.intent.extra.TEXT: Replace pump seal is done.\"", screen);
            // The attachment is passed as the file's path in the home folder.
            Assert.Contains("/Lanlavo/workorders-readme.txt (file " + Home("workorders-readme.txt") + ")\"", screen);
        }

        [Fact]
        public void ImageAddTextStampsTheImage()
        {
            // Writes a new PNG from workorders.png, with the Request ID drawn at the centre on a
            // black background.
            f.Go("<ONCLICK activate='ImageAddText' inputfile='workorders.png' outputfile='stamped.png' outputtype='png' text='{Request ID}' position='Center' bgcolor='#000000'>" +
                "<ONCOMPLETE activate='ModifyFields'><FIELD name='%stamped' data='yes'/></ONCOMPLETE></ONCLICK>");
            Assert.Equal("yes", f.Var("%stamped"));
            using var before = SkiaSharp.SKBitmap.Decode(Home("workorders.png"));
            using var after = SkiaSharp.SKBitmap.Decode(Home("stamped.png"));
            Assert.Equal(before.Width, after.Width);
            // Equal widths show the image was not resized. A changed centre pixel shows that text
            // was drawn where position='Center' places it.
            Assert.NotEqual(before.GetPixel(before.Width / 2, before.Height / 2), after.GetPixel(after.Width / 2, after.Height / 2));
        }

        [Fact]
        public void ImageSetGPSWritesTheRecordsPositionIntoThePhoto()
        {
            // Runs on WO000002. The template downloads that record's JPEG, then ImageSetGPS writes
            // the record's Latitude and Longitude into the stored attachment.
            var form = f.Form(FunctionsApp.Button(string.Format(Photo, "<ONCOMPLETE activate='ImageSetGPS' name='Photo' latitude='Latitude' longitude='Longitude'/>")), "WO000002");
            f.App.Do("tap Go");
            double lat = 0, lon = 0;
            // GetGPS reads the coordinates back from the attachment bytes into lat and lon, and
            // returns whether it found them.
            Assert.True(f.App.Ui(() => UI.Image.GetGPS("site.jpg", form.Rec.Attachment(form.Table.Fields["Photo"]), ref lat, ref lon)));
            // Compared to four decimal places, so small rounding in how the image stores the
            // position does not fail the test.
            Assert.Equal(52.0894, lat, 4);
            Assert.Equal(5.1101, lon, 4);
        }

        [Fact]
        public void ImageGetGPSReadsThePhotosPosition()
        {
            // The three ONCOMPLETE lists run in order: write the position into the photo, clear
            // Latitude to 0, then read the latitude back. A final value of 52.0894 can therefore
            // only come from the image.
            var form = f.Form(FunctionsApp.Button(string.Format(Photo, "<ONCOMPLETE activate='ImageSetGPS' name='Photo' latitude='Latitude' longitude='Longitude'/>" +
                "<ONCOMPLETE activate='ModifyFields'><FIELD name='Latitude' data='0'/></ONCOMPLETE>" +
                "<ONCOMPLETE activate='ImageGetGPS' name='Photo' latitude='Latitude'/>")), "WO000002");
            f.App.Do("tap Go");
            Assert.Equal("52.0894", f.App.Ui(() => form.Rec.Str("Latitude")));
        }

        [Fact]
        public void PDFFormFillsTheTemplateFromTheSampleFormsButton()
        {
            // Opens WO000001 from the Open tab and taps the sample form's own PDF report button.
            Forms.Open(f.Ready(), "Open", "WO000001");
            f.App.Do("tap PDF report");
            var fields = PdfFields("wo-WO000001.pdf");
            // One template field is itself named '{Request ID}' and still receives the key, as do
            // Summary and Status.
            Assert.Equal(new[] { "Replace pump seal", "Assigned", "WO000001" }, new[] { fields["Summary"], fields["Status"], fields["{Request ID}"] });
            // The share chooser raised after the PDF is built carries the title with the Request
            // ID filled in.
            Assert.Equal("Work order WO000001", f.App.Ui(() => ActivityThread.OutsideIntents.Single().GetStringExtra(Intent.ExtraTitle)));    // ONCOMPLETE
        }

        [Fact]
        public void PDFResetRefillsFieldsOfAnExistingPdf()
        {
            // Works on a copy so that the template other tests use stays unchanged.
            File.Copy(Home("workorder-form.pdf"), Home("reset.pdf"), true);
            // No field named Missing exists in the PDF. This does not stop Status from being
            // refilled with the record's value.
            f.Go("<ONCLICK activate='PDFReset' attachedfile='reset.pdf' output='reset.pdf' allowediting='yes'><FIELD name='Status' data='{Status}'/>" +
                "<FIELD name='Missing' data='x'/></ONCLICK>");
            Assert.Equal("Assigned", PdfFields("reset.pdf")["Status"]);
        }

        [Fact]
        public void PDFFlattenRemovesTheFormInPlace()
        {
            // Flattening rewrites the named file in place, so it gets its own copy as well.
            File.Copy(Home("workorder-form.pdf"), Home("flat.pdf"), true);
            f.Go("<ONCLICK activate='PDFFlatten' filename='flat.pdf'><ONCOMPLETE activate='ModifyFields'><FIELD name='%flat' data='yes'/></ONCOMPLETE></ONCLICK>");
            Assert.Null(PdfFields("flat.pdf"));
            Assert.Equal("yes", f.Var("%flat"));
            // A path that leaves the home folder through '..' is refused with a message.
            Assert.Contains("is not valid for editing", f.Go("<ONCLICK activate='PDFFlatten' filename='../flat.pdf'/>"));
        }
    }
}
