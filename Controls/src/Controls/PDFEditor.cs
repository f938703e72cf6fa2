/*
 * Opens a PDF in an embedded reader fragment for viewing and editing, and returns the saved bytes
 * through the FileEditor base. The constructor activates the reader licence, styles the reader
 * with the app's setup colours and settles the file path to open, first copying any supplied bytes
 * to a file. Edit pushes the reader fragment, and back presses go to DidRequestClose, which may
 * ask about unsaved changes before CloseDocument pops the fragment. The reader reports events
 * through the listener methods: DidSaveDocument reloads Output from the file, and DidCloseReader
 * calls Save after a save, then Complete.
 */
using global::System;
using global::Android.Content;
using global::Android.App;
using UI;
using global::Android.Views.InputMethods;
using global::Android.Views;
using Com.Radaee.Pdf;
using Com.Radaee.Reader;
using Android.Widget;
using ME.Drakeet.Support.Toast;
using Lanlavo.Locale;
using System.IO;
using Com.Radaee.Util;
using Com.Radaee.Pdf.Page;
using Org.Json;
using Common;

namespace Controls
{
    public class PDFEditor : FileEditor,
                             RadaeePluginCallback.IPDFReaderListener
    {
        /// <summary>
        /// Path the reader opens and saves to; after each save its bytes become Output.
        /// </summary>
        string InputFilename;
        /// <summary>
        /// Set when a save occurs, so DidCloseReader knows to call Save.
        /// </summary>
        bool documentWasSaved = false;
        /// <summary>
        /// Non-null only while the reader fragment is shown. CloseDocument checks it to decide
        /// whether there is anything to pop and close.
        /// </summary>
        PDFViewFragment pdfViewFragment;
        Com.Radaee.Util.RadaeePDFManager mPdfManager = null;

        /// <summary>
        /// Licence details passed to the manager at construction. If activation fails, the
        /// constructor throws.
        /// </summary>
        public static int    mLicenseType = 2;
        public static string mCompany     = "Example Company";
        public static string mEmail       = "licensing@company.example";
        public static string mKey         = "YOUR-RADAEE-LICENSE-KEY";

        public PDFEditor(Recview.RScript.File parent,
                         string filename,
                         byte[] filedata,
                         OnSaveFunc onsave,
                         OnCompleteFunc oncomplete = null) : base(parent,
                                                                  filename,
                                                                  filedata,
                                                                  onsave,
                                                                  oncomplete)
        {
            // The manager receives this object as its listener, so the Did, Will and On methods
            // below are its callbacks.
            mPdfManager = new RadaeePDFManager(this);

            activateLicense();

            mPdfManager.SetReaderViewMode(0);
            mPdfManager.SetImmersive(false);
            mPdfManager.SetThumbHeight(50);
            mPdfManager.SetFirstPageCover(true);

            // Each setup colour is split into channels and packed into one int for the manager's
            // colour setters. The background colour goes to the reader, the normal button colour
            // to the title bar, and the light button text colour to the icons.
            int red = Setup.Instance.BackgroundColor.Red;
            int green = Setup.Instance.BackgroundColor.Green;
            int blue = Setup.Instance.BackgroundColor.Blue;
            int alpha =  Setup.Instance.BackgroundColor.Alpha;
            int rgbBackgroundColor = Common.Setup.Color.ToInt32(red, green, blue, alpha);
            mPdfManager.SetReaderBGColor(rgbBackgroundColor);

            red = Setup.Instance.ButtonNormalColor.Red;
            green = Setup.Instance.ButtonNormalColor.Green;
            blue = Setup.Instance.ButtonNormalColor.Blue;
            alpha = Setup.Instance.ButtonNormalColor.Alpha;
            int rgbButtonBackgroundColor = Common.Setup.Color.ToInt32(red, green, blue, alpha);
            mPdfManager.SetTitleBGColor(rgbButtonBackgroundColor);

            red = Setup.Instance.ButtonLightTextColor.Red;
            green = Setup.Instance.ButtonLightTextColor.Green;
            blue = Setup.Instance.ButtonLightTextColor.Blue;
            alpha = Setup.Instance.ButtonLightTextColor.Alpha;
            int rgbButtonIconColor = Common.Setup.Color.ToInt32(red, green, blue, alpha);
            mPdfManager.SetIconsBGColor(rgbButtonIconColor);

            // Supplied bytes are written to a file because the reader opens documents by path.
            // Without bytes, filename is taken to be that path already.
            if (filedata != null)
            {
                InputFilename = CreateWritableFileFromBytes(filedata, filename);
            }
            else
            {
                InputFilename = filename;
            }

            Title = filename;
            OnComplete = oncomplete;
        }

        void activateLicense()
        {
            if (!mPdfManager.ActivateLicense(DrabelioActivity.CurrentActivity, mLicenseType, mCompany, mEmail, mKey))
            {
                throw new Exception("PDF Editor activation failed");
            }
        }

        private string CreateWritableFileFromBytes(byte[] data, string fileName)
        {
            // Define the path to the app's external files directory
            string dir = Android.App.Application.Context.GetExternalFilesDir(null)?.AbsolutePath;
            // A null directory, as when external storage is unavailable, ends in an exception
            // instead of a path. An existing file with the same name is overwritten.
            if (dir != null)
            {
                string path = System.IO.Path.Combine(dir, fileName);

                // Write bytes to the file
                System.IO.File.WriteAllBytes(path, data);

                // Return the path to the file
                return path;
            }

            throw new Exception("Unable to find external storage path");
        }

        public override void Edit()
        {
            
            // When Manager.Check returns false, the editor is not shown at all.
            if (!Manager.Check())
                return;

            DrabelioActivity.CurrentActivity.StartFragment(this);

            FragmentTransaction ft = DrabelioActivity.CurrentActivity.FragmentManager.BeginTransaction();
            pdfViewFragment = mPdfManager.OpenFromPath(DrabelioActivity.CurrentActivity, InputFilename, "");
            // The fragment fills the activity's content area and is pushed under the name
            // PDFViewFragment, which CloseDocument checks before popping.
            ft.Add(Android.Resource.Id.Content, pdfViewFragment, "PDFViewFragment");
            ft.AddToBackStack("PDFViewFragment");
            ft.Show(pdfViewFragment);
            ft.Commit();
        }

        void CloseDocument()
        {
            if (pdfViewFragment != null)
            {
                FragmentManager fm = DrabelioActivity.CurrentActivity.FragmentManager;
                // Only the top back stack entry is examined. It is popped only when it is the
                // reader's entry, so a different fragment on top is not removed.
                int idx = fm.BackStackEntryCount - 1;
                var entry = fm.GetBackStackEntryAt(idx);
                if (entry.Name == "PDFViewFragment")
                    fm.PopBackStack();
                mPdfManager.CloseDocument();
                pdfViewFragment = null;
            }
            // Calls the base handler rather than this class's override, which would route back
            // into DidRequestClose. It runs even when no reader was open.
            base.OnBackPressed();
        }

        public override void Cleanup()
        {
            mPdfManager.Dispose();
            base.Cleanup();
        }

        public override void Save()
        {
            base.Save();
        }

        public override void Complete()
        {
            base.Complete();
        }

        public override void DropKeyboard()
        {
            // ImplicitOnly hides the keyboard only if the user did not explicitly open it.
            var inputManager = (InputMethodManager) DrabelioActivity.CurrentActivity.GetSystemService(Context.InputMethodService);

            // check if no view has focus:
            var view = DrabelioActivity.CurrentActivity.CurrentFocus;
            if (view != null)
            {
                // With a focused view the keyboard is hidden for its window; without one, it is
                // hidden for the activity's decor view window.
                inputManager.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.ImplicitOnly);
            }
            else
            {
                inputManager.HideSoftInputFromWindow(DrabelioActivity.CurrentActivity.Window.DecorView.WindowToken, HideSoftInputFlags.ImplicitOnly);
            }
        }

        /// <summary>
        /// A back press follows the same close path as a close request from the reader.
        /// </summary>
        public override void OnBackPressed()
        {
            DidRequestClose();
        }

        public void DidChangePage(int p0)
        {
            Console.WriteLine($"{this.GetType().Name} Did change page to {p0}.");
        }

        public void DidCloseReader()
        {
            // Save is called only if a save happened during the session, and always before
            // Complete. A reader closed without saving only completes.
            if (documentWasSaved)
            {
                Save();
            }
            Complete();
            Console.WriteLine($"{this.GetType().Name} Did close reader.");
        }

        public void DidRequestClose()
        {
            Console.WriteLine($"{this.GetType().Name} Did request close.");
            // An unmodified document closes at once. Otherwise the answer index picks the action:
            // 0 (Cancel) keeps the reader open, 1 saves and then closes, and 2 closes and discards
            // the changes.
            if (mPdfManager.IsModified)
            {
                MessageBox.Ask(Res.DlgDocumentChanged, Res.DlgChangedMsg,
                               new string[] { Res.ButtonCancel, Res.ButtonSave, Res.DlgDontSave }, (button) =>
                {
                    switch (button)
                    {
                        case 1: // Save And Close
                        {
                            mPdfManager.SaveDocument();
                            // The flag is also set here, so the later DidCloseReader calls Save
                            // for this close.
                            documentWasSaved = true;
                            CloseDocument();
                        }
                        break;

                        case 2: // Close Without Saving
                        {
                            CloseDocument();
                        }
                        break;
                    }
                }, null);
            }
            else
            {
                CloseDocument();
            }
        }

        public void DidSaveDocument()
        {
            documentWasSaved = true;
            // Reloads the whole file into Output so the editor's result matches what the reader
            // just wrote to InputFilename.
            Output = File.ReadAllBytes(InputFilename);
            ToastCompat.MakeText(DrabelioActivity.CurrentActivity, Res.DlgDocumentSaved, ToastLength.Short).Show();
        }

        /// <summary>
        /// This callback and the ones below, apart from DidClearFocus, only write the event and the
        /// class name to the console.
        /// </summary>
        public void DidSearchTerm(string p0, bool p1)
        {
            Console.WriteLine($"{this.GetType().Name} Did search for '{p0}' found = {p1}.");
        }

        public void DidShowReader()
        {
            Console.WriteLine($"{this.GetType().Name} Did show reader.");
        }

        public void WillCloseReader()
        {
            Console.WriteLine($"{this.GetType().Name} Will close reader.");
        }

        public void WillShowReader()
        {
            Console.WriteLine($"{this.GetType().Name} Will show reader.");
        }

        public void DidClearFocus()
        {
            Console.WriteLine($"{this.GetType().Name} Did clear focus.");
            // When focus leaves the reader, the soft keyboard is hidden as well.
            DropKeyboard();
        }

        public void OnAnnotTapped(Annotation annotation)
        {
            Console.WriteLine($"{this.GetType().Name} Annotation tapped ({annotation.Name}).");
        }

        public void OnBlankTapped(int page)
        {
            Console.WriteLine($"{this.GetType().Name} Blank space tapped page {page}.");
        }

        public void OnDoubleTapped(int page, float x, float y)
        {
            Console.WriteLine($"{this.GetType().Name} Double tapped page {page} at ({x}, {y})");
        }

        public void OnLongPressed(int page, float x, float y)
        {
            Console.WriteLine($"{this.GetType().Name} Long pressed page {page} at ({x}, {y})");
        }
    }
}
