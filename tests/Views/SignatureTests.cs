using System.Linq;
using Controls;
using Tests.Support;
using Xunit;

namespace Tests.Views
{
    /// <summary>The signature field of the Work Orders and Visits forms.</summary>
    [Collection(InProcessApp.Name)]
    public class SignatureTests
    {
        /// <summary>Strokes drawn on the pad below the Work Orders form's photo (the runner's draw line) are kept, cleared, saved, synced and drawn again.</summary>
        [Fact]
        public void StrokesAreSavedClearedSyncedAndRedrawn()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            var form = ViewSteps.Form(app, "WO000001", "Photo", tab: "Open");
            app.Do("draw SignatureCtrl 20,20 40,30 60,20");
            Assert.Matches(@"^SIG1;\d+;20,20 40,30 60,20$", ViewSteps.Field(app, form, "Signature"));
            app.Do("tap Clear");
            Assert.Equal("", ViewSteps.Field(app, form, "Signature"));
            app.Do("draw SignatureCtrl 10,10 30,10");
            app.Do("draw SignatureCtrl 20,5 20,25");
            string signature = ViewSteps.Field(app, form, "Signature");
            Assert.Matches(@"^SIG1;\d+;10,10 30,10;20,5 20,25$", signature);
            app.Do("tap Save");                                         // saved and closed, then synced
            app.Do("tap Update");
            Assert.Equal(signature, server.Server.Store.GetForm("WorkOrder").Records["WO000001"].Get(14));
            ViewSteps.Form(app, "WO000001", "Photo", tab: "Open");      // opened again, it is drawn from the record
            using var ink = app.Ui(() => ViewSteps.Draw(ViewSteps.Find<SignatureField.SignatureCtrl>(app).Single()));
            Assert.True(ViewSteps.Ink(ink).Width() > 100);
        }

        /// <summary>Fit scales the strokes to 90% of the pad and centres them; an image for a PDF field is drawn the same way.</summary>
        [Fact]
        public void FitFillsNinetyPercentOfThePadAndOfAPdfImage()
        {
            using var server = new SampleServer();
            var app = ViewSteps.Visits(server);
            var form = ViewSteps.Form(app, "WO000001", "Files");
            var pad = ViewSteps.Find<SignatureField.SignatureCtrl>(app).Single();
            app.Do("draw SignatureCtrl 10,10 30,20 50,10");
            app.Do("tap Fit");
            var (width, height, ink) = app.Ui(() =>
            {
                using var bitmap = ViewSteps.Draw(pad);
                return (pad.Width - 4, pad.Height - 4, ViewSteps.Ink(bitmap));
            });
            Assert.InRange(ink.Width(), width * 0.85, width * 0.95 + 4);             // the wide stroke fills the width
            Assert.InRange(ink.CenterX() - 2, width / 2 - 4, width / 2 + 4);
            Assert.InRange(ink.CenterY() - 2, height / 2 - 4, height / 2 + 4);

            byte[] png = UI.Image.SigToImage(ViewSteps.Field(app, form, "Signature"), 400, 100);
            using var image = Android.Graphics.BitmapFactory.DecodeByteArray(png, 0, png.Length);
            var drawn = ViewSteps.Ink(image);
            Assert.InRange(drawn.Height(), 85, 97);                                    // the flat stroke fills the height
            Assert.InRange(drawn.CenterX(), 196, 204);
        }
    }
}
