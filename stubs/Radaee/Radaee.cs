// Stand-in for the Radaee PDF reader library (Com.Radaee.Pdf, .Pdf.Page, .Reader, .Util): a plain
// reader fragment with no renderer. Its licence activation never succeeds, so the editor that uses
// it stays behind its check.
using System;
using Android.App;

namespace Com.Radaee.Pdf.Page
{
    public partial class Annotation : Java.Lang.Object
    {
        public string Name { get; set; }
    }
}

namespace Com.Radaee.Reader
{
    /// <summary>The reader's fragment; never made here, as no document opens without a licence.</summary>
    public partial class PDFViewFragment : Fragment
    {
    }
}

namespace Com.Radaee.Util
{
    using Com.Radaee.Reader;

    public partial class RadaeePluginCallback : Java.Lang.Object
    {
        public partial interface IPDFReaderListener
        {
            void WillShowReader();
            void DidShowReader();
            void WillCloseReader();
            void DidCloseReader();
            void DidChangePage(int pageno);
            void DidSearchTerm(string term, bool found);
            void DidRequestClose();
            void DidSaveDocument();
            void DidClearFocus();
            void OnBlankTapped(int pageno);
            void OnAnnotTapped(Com.Radaee.Pdf.Page.Annotation annot);
            void OnDoubleTapped(int pageno, float x, float y);
            void OnLongPressed(int pageno, float x, float y);
        }
    }

    public partial class RadaeePDFManager : Java.Lang.Object
    {
        /// <summary>The listener hears of open documents only, and none ever opens here.</summary>
        public RadaeePDFManager(RadaeePluginCallback.IPDFReaderListener listener) { }

        /// <summary>Never succeeds: no licence can be activated here.</summary>
        public bool ActivateLicense(Activity activity, int licenseType, string company, string email, string key)
        {
            return false;
        }

        public void SetReaderViewMode(int mode) { }
        public void SetImmersive(bool immersive) { }
        public void SetThumbHeight(int height) { }
        public void SetFirstPageCover(bool cover) { }
        public void SetReaderBGColor(int color) { }
        public void SetTitleBGColor(int color) { }
        public void SetIconsBGColor(int color) { }

        /// <summary>Opening a document needs an activated licence, which is never had here.</summary>
        public PDFViewFragment OpenFromPath(Activity activity, string path, string password)
        {
            throw new InvalidOperationException("The PDF reader's licence is not activated.");
        }

        /// <summary>No document is ever open, so none is modified, saved or closed.</summary>
        public bool IsModified { get { return false; } }

        public void SaveDocument() { }

        public void CloseDocument() { }
    }
}
