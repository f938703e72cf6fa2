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
    /// <summary>The reader's fragment: an empty view over the document it was opened with.</summary>
    public partial class PDFViewFragment : Fragment
    {
        internal string Path;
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
        private readonly RadaeePluginCallback.IPDFReaderListener _Listener;
        private bool _Activated;
        private PDFViewFragment _Open;

        public RadaeePDFManager(RadaeePluginCallback.IPDFReaderListener listener) { _Listener = listener; }

        /// <summary>Never succeeds: no licence can be activated here.</summary>
        public bool ActivateLicense(Activity activity, int licenseType, string company, string email, string key)
        {
            _Activated = false;
            return _Activated;
        }

        public void SetReaderViewMode(int mode) { }
        public void SetImmersive(bool immersive) { }
        public void SetThumbHeight(int height) { }
        public void SetFirstPageCover(bool cover) { }
        public void SetReaderBGColor(int color) { }
        public void SetTitleBGColor(int color) { }
        public void SetIconsBGColor(int color) { }

        /// <summary>Opens a document, which needs an activated licence.</summary>
        public PDFViewFragment OpenFromPath(Activity activity, string path, string password)
        {
            if (!_Activated)
                throw new InvalidOperationException("The PDF reader's licence is not activated.");
            _Open = new PDFViewFragment { Path = path };
            return _Open;
        }

        /// <summary>Nothing is edited without a renderer, so an open document is never modified.</summary>
        public bool IsModified { get { return false; } }

        public void SaveDocument()
        {
            if (_Open != null)
                _Listener.DidSaveDocument();
        }

        public void CloseDocument()
        {
            if (_Open != null)
            {
                _Listener.WillCloseReader();
                _Open = null;
                _Listener.DidCloseReader();
            }
        }
    }
}
