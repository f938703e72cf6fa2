namespace Lanlavo.Common
{
    /// <summary>
    /// Makes the PDF editor of this platform.
    /// </summary>
    public static class PlatformPdfEditorBuilder
    {
        /// <summary>
        /// The editor of a PDF file; given no file data, it edits the file at filename in place.
        /// </summary>
        public static Controls.FileEditor Build(Recview.RScript.File parent, string filename, Controls.FileEditor.OnCompleteFunc OnEditComplete)
        {
            return new Controls.PDFEditor(parent, filename, null, null, OnEditComplete);
        }
    }
}
