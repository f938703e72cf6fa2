/*
 * Drives the Visits form's Files page through its attachment buttons and checks what lands in the
 * record. Each test starts its own sample server, reopens the shared in-process app on it and
 * opens work order WO000001 on the Files page. Steps are runner lines, frames that give views
 * their size, and reads of a field's text and attachment bytes on the UI thread. The camera test
 * uses Shoot, which finds the shutter from the red pixels of the preview's overlay, so a frame
 * must be drawn before the overlay is read.
 */
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Tests.Support;
using Xunit;

namespace Tests.Views
{
    /// <summary>The attachment fields of the Visits form: camera, gallery, files, sharing, deleting, copying.</summary>
    [Collection(InProcessApp.Name)]
    public class AttachmentTests
    {
        /// <summary>The built-in camera window: the shutter the overlay draws over the preview is tapped (a point of the preview) and the picture kept.</summary>
        private static byte[] Shoot(RecordsApp app, Recview.RScript form, string camera, string name, string ext)
        {
            app.Do("tap " + camera);
            ViewSteps.Frame(app);                                             // the preview's surface opens the camera
            var preview = ViewSteps.Find<Android.Views.TextureView>(app).Single();
            // The overlay (the preview's parent) is drawn into a bitmap, and each pure opaque red
            // pixel is collected. The mean column and mean row of those pixels give the point
            // tapped; for example, red at indices 250 and 252 in a 100-wide bitmap gives x 251, y
            // 2. With no red pixel, Average throws and the step fails.
            var (x, y) = app.Ui(() =>
            {
                using var overlay = ViewSteps.Draw((Android.Views.View)preview.Parent);
                int w = overlay.Width, h = overlay.Height;
                var px = new int[w * h];
                overlay.GetPixels(px, 0, w, 0, 0, w, h);
                int[] red = Enumerable.Range(0, px.Length).Where(i => px[i] == unchecked((int)0xFFFF0000)).ToArray();
                return ((int)red.Average(i => i % w), (int)red.Average(i => i / w));
            });
            app.Do("tap TextureView@" + x + "," + y);
            Assert.Contains("dialog AlertDialog \"Use this picture (", app.Screen());
            app.Do("tap Yes");
            // The camera names the file Camera_ plus digits, with the field's output type as the
            // extension.
            Assert.Matches(@"^Camera_\d+\." + ext + "$", ViewSteps.Field(app, form, name));
            return app.Ui(() => form.Rec.Attachment(form.Rec.Table.Fields[name]));
        }

        [Fact]
        public void CameraTakesAPageAsPdfAndABlackAndWhitePng()
        {
            using var server = new SampleServer();
            var app = ViewSteps.Visits(server);
            // A solid orange 320 x 240 frame is given to the camera, so the saved photo's size and
            // colour can be checked.
            var scene = Bitmap.CreateBitmap(320, 240, Bitmap.Config.Argb8888);
            using (var c = new Canvas(scene)) c.DrawColor(new Color(255, 160, 0));
            Android.Hardware.Camera.SetFrame(scene);

            var form = ViewSteps.Form(app, "WO000001", "Files");
            byte[] pdf = Shoot(app, form, "IconCamera #2", "Report", "pdf");                        // Report: a document page as PDF
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));

            // A recview of the test's own gives the Photo field PNG output in black and white.
            form = ViewSteps.Form(app, "WO000001", "Files", new XmlLib.XmlNode(
                "<RECVIEW><PAGE name=\"Files\"><FILE name=\"Photo\" outputtype=\"PNG\" blackandwhite=\"true\"/></PAGE></RECVIEW>", null, false));
            byte[] png = Shoot(app, form, "IconCamera", "Photo", "png");
            using var photo = BitmapFactory.DecodeByteArray(png, 0, png.Length);
            var pixel = new int[1];
            // The centre pixel must come out with equal channels and above 100, so the orange
            // scene was turned to a light grey rather than kept in colour.
            photo.GetPixels(pixel, 0, 1, 160, 120, 1, 1);
            var grey = new Color(pixel[0]);
            Assert.Equal((320, 240), (photo.Width, photo.Height));
            Assert.True(grey.R == grey.G && grey.G == grey.B && grey.R > 100, "grey " + grey.R + "," + grey.G + "," + grey.B);
        }

        [Fact]
        public void GalleryPickSaveCopyDeleteAndAFileForTheDefaultApp()
        {
            using var server = new SampleServer();
            var app = ViewSteps.Visits(server);
            var form = ViewSteps.Form(app, "WO000001", "Files");
            string scripts = System.IO.Path.Combine(System.AppContext.BaseDirectory, "ServerSample", "scripts");
            var resolver = Application.Context.ContentResolver;
            byte[] Data(string field) => app.Ui(() => form.Rec.Attachment(form.Rec.Table.Fields[field]));

            app.Do("tap IconGallery");                                       // the gallery hands back the picture picked
            // The pick line answers "ok: " followed by the picked picture's URI, and the prefix is
            // cut off before parsing.
            var picture = Android.Net.Uri.Parse(app.Do("pick " + System.IO.Path.Combine(scripts, "site-plan.jpg")).Substring("ok: ".Length));
            string name = ViewSteps.Field(app, form, "Photo");
            Assert.Equal(picture.LastPathSegment + ".jpg", name);
            double lat = 0, lon = 0;
            // The site plan's GPS tags must be readable from the bytes stored in the field.
            Assert.True(UI.Image.GetGPS(name, Data("Photo"), ref lat, ref lon) && System.Math.Abs(lat - 52.0894) < 0.001);

            ViewSteps.Frame(app);                                            // the photo is shown, then saved to the gallery
            app.Do("tap IconSave");
            app.Do("tap Gallery");
            // The test expects the gallery copy to take the next media id after the picked one
            // (picked id 7 gives saved id 8). It then compares the copy's bytes with the field's.
            var saved = Android.Net.Uri.Parse(Android.Provider.MediaStore.Images.Media.ExternalContentUri + "/" + (int.Parse(picture.LastPathSegment) + 1));
            using (var s = resolver.OpenInputStream(saved))
            using (var copy = new MemoryStream())
            {
                s.CopyTo(copy);
                Assert.Equal(Data("Photo"), copy.ToArray());
            }

            app.Do("tap IconFileDownload");                                 // copied into Report
            // Report must get both Photo's file name and Photo's bytes.
            Assert.Equal((name, Data("Photo")), (ViewSteps.Field(app, form, "Report"), Data("Report")));
            app.Do("tap IconTrash");
            app.Do("tap Yes");
            Assert.Equal("", ViewSteps.Field(app, form, "Photo"));

            app.Do("tap IconFolderOpen");                                   // the file picker hands back a file
            app.Do("pick " + System.IO.Path.Combine(scripts, "workorders-readme.txt"));
            Assert.Equal("workorders-readme.txt", ViewSteps.Field(app, form, "Photo"));
            app.Do("tap IconSave");
            app.Do("tap Default App");
            // Opening with the default app records an outside view intent, read here as the last
            // one sent.
            var view = app.Ui(() => ActivityThread.OutsideIntents.Last());
            Assert.Equal(Intent.ActionView + " text/plain", view.Action + " " + view.Type);
            Assert.EndsWith("workorders-readme.txt", view.Data.ToString());
        }
    }
}
