/*
 * Shows a file attachment as a form field: a zoomable, pannable image preview above a toolbar that
 * can delete, refit, save or share, capture, pick, edit or copy the file. FileField owns the File
 * data and a cached Thumbnail. Its nested ImageCtrl decodes that thumbnail lazily through GetImage
 * during drawing and cuts it into tiles; pinch and pan gestures update the parent's ImageScale and
 * ImageOffset. Incoming gallery or camera-app images go through SelectUri, which picks a scale and
 * then rotates, re-encodes and stores them in a background task. CameraWindow is an in-app camera
 * that can outline a document with OpenCV, then processes the shot before handing it to SetFile.
 */
using Android.Content;
using Android.Media;
using Android.Graphics;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using static Recview.RScript;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UI;
using Common;
using Global;
using Org.Opencv.Android;
using Org.Opencv.Core;
using Org.Opencv.Imgproc;
using Lanlavo.Locale;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Path = System.IO.Path;
using File = Recview.RScript.File;
using Point = Android.Graphics.Point;
using Android.OS;


namespace Controls
{
    public partial class FileField: FieldBase, ITabNotify
    {
        /// <summary>
        /// Tab that hosts this field; the constructor registers with it so Activate and Deactivate
        /// arrive through ITabNotify, and Cleanup unregisters again.
        /// </summary>
        TabPage Tab;
        /// <summary>
        /// Attachment model: its flags decide which toolbar buttons exist, and it holds the bytes,
        /// file name and temporary file path. Cleanup sets it to null, so no other member may run
        /// after Cleanup.
        /// </summary>
        File FileData;
        LinearLayout? Container;
        ImageCtrl? ImageControl;
        Toolbar? Tools;
        /// <summary>
        /// Downsampled bitmap decoded by GetImage; null means nothing is decoded yet or the cache
        /// was dropped. ImageCtrl's tile list can hold this same bitmap as its only tile, which is
        /// why FreeSegments skips disposing an entry equal to it.
        /// </summary>
        Bitmap? Thumbnail;
        Button? TrashButton;
        Button? CameraButton;
        Button? PhotosButton;
        Button? FilesButton;
        Button? EditButton;
        Button? CopyButton;
        /// <summary>
        /// Set by GetImage when FileData still has to be fetched; ImageCtrl then draws a
        /// tap-to-load prompt, and a tap calls ServerLoad.
        /// </summary>
        bool NeedsServerLoad;
        /// <summary>
        /// Dirty flag: while true, the next GetImage call drops the cached thumbnail and tiles and
        /// decodes the file again. GetFromData sets it, so it starts true.
        /// </summary>
        bool NeedsReload;
        /// <summary>
        /// Screen pixels per thumbnail pixel. Zero means "fit on next draw": ImageCtrl.Draw then
        /// computes the scale that fits the whole image in the view and centres it.
        /// </summary>
        float ImageScale;
        /// <summary>
        /// Top-left corner, in view pixels, of the scaled image; panning and pinching move it, and
        /// Draw recomputes it whenever ImageScale is zero.
        /// </summary>
        Point ImageOffset;
        /// <summary>
        /// The value 1024 is also used elsewhere as the divisor that turns byte counts into
        /// kilobytes.
        /// </summary>
        const int MaxThumbnailSize = 1024;
        /// <summary>
        /// Output URI given to the external camera app; OnCameraSelected falls back to it when the
        /// result intent has no data URI.
        /// </summary>
        Android.Net.Uri? CaptureUri;
        static int CaptureIndex;


        /// <summary>
        /// Builds a vertical container with the image view on top and a toolbar below, then draws a
        /// border around both. Each optional button is added only when its File flag allows it, and
        /// the order of the list is the toolbar order.
        /// </summary>
        public FileField(TabPage tab, File data): base(tab.Context, data)
        {
            Tab = tab;
            // Registration makes the tab send Activate and Deactivate to this field; Cleanup
            // removes it.
            Tab.AddNotify(this);
            FileData = data;
            // Fields marked NoStretch keep a fixed height instead of growing with the form.
            IsStretchable = !FileData.NoStretch;
            DontInterceptTouch = true;
            // A zero scale defers the fit calculation to the first Draw, when the view size is
            // known.
            ImageScale = 0;
            ImageOffset = new Point(0, 0);
            // -1 is MATCH_PARENT for Android layout params, so the container fills this field in
            // both directions.
            var lpw = new LinearLayout.LayoutParams(-1, -1);
            // The container becomes the base class's Ctrl, so FieldBase treats it as this field's
            // control.
            Ctrl = Container = new LinearLayout(tab.Context);
            Container.Orientation = Android.Widget.Orientation.Vertical;
            AddView(Container, lpw);

            // The image view must exist before GetFromData, because GetFromData invalidates it.
            ImageControl = new ImageCtrl(tab.Context, this);
            GetFromData();
            // Height starts at the image view's minimum (its DesiredHeight plus padding); weight 1
            // makes it take whatever extra height the container has after the toolbar.
            lpw = new LinearLayout.LayoutParams(-1, ImageControl!.MinimumHeight);
            lpw.Weight = 1;
            Container.AddView(ImageControl, lpw);

            var tbutts = new List<MenuItem>();
            if (!FileData.NoDelete)
                tbutts.Add(new MenuItem(TrashButton = new Button(tab.Context, Resource.Drawable.IconTrash, this.OnClear, true)));
            tbutts.Add(new MenuItem(new Button(tab.Context, Resource.Drawable.IconZoom,  this.OnFit, true)));
            if (!FileData.NoSave)
                tbutts.Add(new MenuItem(new Button(tab.Context, Resource.Drawable.IconSave,  this.OnSave, true)));
            if (!FileData.NoCamera)
            {
                // ExternalCamera sends an intent to the system camera app; otherwise the built-in
                // CameraWindow fragment is opened.
                if (FileData.ExternalCamera)
                    tbutts.Add(new MenuItem(CameraButton = new Button(tab.Context, Resource.Drawable.IconCamera,  this.OnCamera, true)));
                else
                    tbutts.Add(new MenuItem(CameraButton = new Button(tab.Context, Resource.Drawable.IconCamera,  this.OnCameraInternal, true)));
            }
            if (!FileData.NoGallery)
                tbutts.Add(new MenuItem(PhotosButton = new Button(tab.Context, Resource.Drawable.IconGallery,  this.OnPhotos, true)));
            if (!FileData.NoPicker)
                tbutts.Add(new MenuItem(FilesButton = new Button(tab.Context, Resource.Drawable.IconFolderOpen,  this.OnFile, true)));
            if (data.AllowEdit)
                tbutts.Add(new MenuItem(EditButton = new Button(tab.Context, Resource.Drawable.IconEdit,  this.OnEdit, true)));
            if (FileData.HasCopyFrom)
                tbutts.Add(new MenuItem(CopyButton = new Button(tab.Context, Resource.Drawable.IconFileUpload, this.OnCopy, true)));
            if (FileData.HasCopyTo)
                tbutts.Add(new MenuItem(CopyButton = new Button(tab.Context, Resource.Drawable.IconFileDownload, this.OnCopy, true)));
            Tools = new Toolbar(tab.Context, tbutts.ToArray(), Constants.MediumIconSize);
            lpw = new LinearLayout.LayoutParams(-1, Tools.MinimumHeight);
            Container.AddView(Tools, lpw);

            // A 2-pixel stroked rectangle forms the border, and the matching 2-pixel padding keeps
            // the children from drawing over it.
            var border = new Android.Graphics.Drawables.ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
            border.Paint.Color = Constants.TableBorder;
            border.Paint.SetStyle(Paint.Style.Stroke);
            border.Paint.StrokeWidth = 2;
            Container.Background = border;
            Container.SetPadding(2, 2, 2, 2);

            // Applies the starting enabled state, so the button states and background colour are
            // correct from the first draw.
            this.SetEnabled(this.IsEnabled);
        }


        /// <summary>
        /// Disposes the thumbnail, lets FileData and the image view release their own resources,
        /// unregisters from the tab, drops button references and then runs the base cleanup. After
        /// this FileData is null.
        /// </summary>
        public override void Cleanup()
        {
            if (Thumbnail != null)
                Thumbnail.Dispose();
            Thumbnail = null;
            if (FileData != null)
                FileData.Cleanup();
            FileData = null!;
            if (ImageControl != null)
                ImageControl.Cleanup();
            ImageControl = null;
            Tab.RemoveNotify(this);
            Container = null;
            TrashButton = null;
            CameraButton = null;
            PhotosButton = null;
            FilesButton = null;
            base.Cleanup();
        }

        /// <summary>
        /// Minimum height is the image view's minimum plus this field's padding, plus the label's
        /// measured height only when the label sits above the field.
        /// </summary>
        protected override int SuggestedMinimumHeight
        {
            get
            {
                var hgt = ImageControl!.MinimumHeight + PaddingTop + PaddingBottom;
                if (FileData.LabelAbove && Label != null) hgt += Label.MeasuredHeight;
                return hgt;
            }
        }


        //
        // Implements FieldBase
        //

        public override void GetFromData()
        {
            // Only a dynamic label is recomputed here. Setting NeedsReload and invalidating makes
            // the next Draw call GetImage, which does the actual decoding.
            if (FileData.DynamicLabel && Label != null)
                Label.Text = FileData.GetLabel();
            NeedsReload = true;
            ImageControl!.Invalidate();
        }

        /// <summary>
        /// Nothing is copied back here: the attachment actions write into FileData directly, for
        /// example through SetFile and ClearFile.
        /// </summary>
        public override void SaveToData()
        {
        }

        /// <summary>
        /// Toggles the background colour and each button that exists. Edit stays usable on a
        /// disabled field when FileData.EditCopy is set, and OnEdit then refreshes the fields found
        /// for EditCopy. Copy needs both an enabled field and CopyDataIsValid.
        /// </summary>
        public override void SetEnabled(bool enabled)
        {
            ImageControl!.SetBackground(enabled);
            if (TrashButton != null) TrashButton.SetEnabled(enabled);
            if (CameraButton != null) CameraButton.SetEnabled(enabled);
            if (PhotosButton != null) PhotosButton.SetEnabled(enabled);
            if (FilesButton != null) FilesButton.SetEnabled(enabled);
            if (EditButton != null) EditButton.SetEnabled(enabled || FileData.EditCopy != null);
            if (CopyButton != null) CopyButton.SetEnabled(enabled && FileData.CopyDataIsValid());
        }


        //
        // Implements ITabNotify
        //

        public void Activate()
        {
            // On tab activation the view refits. Because ImageScale is now zero,
            // ImageControl.ReloadImage always frees the tiles, so the next draw rebuilds them at
            // the fitted size.
            ImageScale = 0.0f;
            ImageOffset = new Point(0, 0);
            ImageControl!.ReloadImage();
        }

        /// <summary>
        /// Frees all bitmap memory while the tab is hidden. NeedsReload makes the file decode again
        /// when the view is next drawn.
        /// </summary>
        public void Deactivate()
        {
            if (Thumbnail != null) Thumbnail.Dispose();
            Thumbnail = null;
            NeedsReload = true;
            ImageControl!.FreeSegments();
        }


        //
        // Local Actions
        //

        private Bitmap? GetImage()
        {
            // Lazy decoder called from ImageCtrl.Draw. Only when NeedsReload is set does it drop
            // the cache and decode; otherwise it returns the cached Thumbnail, which may be null.
            if (NeedsReload)
            {
                if (Thumbnail != null) Thumbnail.Dispose();
                Thumbnail = null;
                ImageControl!.FreeSegments();
                // Data that must come from the server is not decoded here; NeedsServerLoad makes
                // the view show the tap-to-load text instead.
                if (FileData.NeedsLoad)
                    NeedsServerLoad = true;
                else
                {
                    NeedsServerLoad = false;
                    var path = FileData.GetTempFile();
                    if (!string.IsNullOrEmpty(path))
                    {
                        try
                        {
                            var options = new BitmapFactory.Options();
                            // The first pass with InJustDecodeBounds reads only the image size and
                            // returns no bitmap, so the using block holds null.
                            options.InJustDecodeBounds = true;
                            using (var test = BitmapFactory.DecodeFile(path, options))
                            {
                                // OutWidth and OutHeight stay -1 when the file cannot be decoded
                                // as an image, so non-image attachments leave Thumbnail null and
                                // Draw shows the file name instead.
                                if (options.OutWidth != -1 && options.OutHeight != -1)
                                {
                                    // The second pass decodes the image subsampled to roughly the
                                    // view size. Example: a 4000x3000 photo in a 1000x500 view
                                    // gives width ratio 4 and height ratio 6, so InSampleSize is
                                    // 6.
                                    options.InSampleSize = CalculateInSampleSize(options, ImageControl!.Width, ImageControl!.Height);
                                    options.InJustDecodeBounds = false;
                                    Thumbnail = BitmapFactory.DecodeFile(path, options);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Decode errors are only logged. Thumbnail then stays null, and
                            // because NeedsReload is still cleared below, the decode is not
                            // retried until something sets NeedsReload again.
                            System.Console.WriteLine(e.GetMessage());
                        }
                    }
                }
                NeedsReload = false;
            }
            return Thumbnail;
        }

        /// <summary>
        /// Returns the larger whole-number ratio between image and target size on either axis, or 1
        /// when the image fits in both. Example: 2500x1200 into 1000x1000 gives floor(2.5)=2 and
        /// floor(1.2)=1, so 2. Because of the floor, a 1500-pixel-wide image into 1000 still gets 1
        /// and is decoded at full size.
        /// </summary>
        public static int CalculateInSampleSize(BitmapFactory.Options options, int target_width, int target_height)
        {
            var height = options.OutHeight;
            var width = options.OutWidth;
            var inSampleSize = 1;

            if (height > target_height || width > target_width)
            {
                var heightRatio = (int) Math.Floor((float) height / target_height);
                var widthRatio = (int) Math.Floor((float) width / target_width);

                inSampleSize = Math.Max(heightRatio, widthRatio);
            }

            return inSampleSize;
        }


        /// <summary>
        /// Runs FileData.LoadFile as a background process through the activity's manager, then
        /// ReloadImage in the completion step. MessageBox.Catch reports any exception thrown while
        /// starting the process.
        /// </summary>
        public void ServerLoad()
        {
            MessageBox.Catch(() => {
                DrabelioActivity.CurrentActivity.Manager.StartProc(task => this.FileData.LoadFile(), task => ReloadImage(), true);
            });
        }


        /// <summary>
        /// Resets to fit-to-view, refreshes the field through the base Refresh, and invalidates so
        /// that Draw runs GetImage again.
        /// </summary>
        public void ReloadImage()
        {
            ImageScale = 0.0f;
            ImageOffset = new Point(0, 0);
            this.Refresh(0);
            ImageControl!.Invalidate();
        }


        /// <summary>
        /// Asks for confirmation first. The buttons are No then Yes, so index 1 means Yes; the file
        /// is then cleared, this field refreshed and the script asked to refresh FileData.Field.
        /// </summary>
        public void OnClear()
        {
            MessageBox.Ask(Res.DlgDeleteAttachment, Res.DlgDeleteAttachmentMsg, new string[] { Res.DlgNo, Res.DlgYes }, (int button) => {
                if (button == 1)
                {
                    FileData.ClearFile();
                    this.Refresh(0);
                    FileData.Script.Refresh(FileData.Field);
                }
            });
        }

        /// <summary>
        /// Full reset: drops the thumbnail and tiles, sets NeedsReload so the file is decoded
        /// afresh, and refits at scale zero. OnEdit and OnCopy call this on each target FileField
        /// after its file has changed.
        /// </summary>
        public void OnFit()
        {
            if (Thumbnail != null) Thumbnail.Dispose();
            Thumbnail = null;
            NeedsReload = true;
            ImageControl!.FreeSegments();
            ImageScale = 0.0f;
            ImageOffset = new Point(0, 0);
            ImageControl!.ReloadImage();
        }

        /// <summary>
        /// Three routes. Data that is not loaded yet only shows a message. A decoded image offers
        /// Gallery (index 1) or the default app (index 2). Any other attachment offers only the
        /// default app, and with no attachment a "nothing to save" message is shown.
        /// </summary>
        public void OnSave()
        {
            if (FileData.NeedsLoad)
                MessageBox.Show(Res.DlgFileNotLoaded);
            else if (Thumbnail != null)
                MessageBox.Ask(Res.DlgSendImage, Res.DlgSendImageMsg, new string[] { Res.DlgNo, Res.DlgGallery, Res.DlgDefaultApp }, (int button) => {
                    // Gallery export creates a new MediaStore image row of type image/jpeg and
                    // copies the temp file's bytes into it unchanged.
                    if (button == 1)
                    {
                        var temp_path = FileData.GetTempFile();
                        var save_values = new ContentValues();
                        save_values.Put("mime_type", "image/jpeg");
                        Android.Net.Uri? save_uri = null;
                        try
                        {
                            // External storage is tried first. If that insert throws, the internal
                            // content URI is tried, and only a second failure is reported and ends
                            // the export.
                            save_uri = DrabelioActivity.CurrentActivity.ContentResolver.Insert(Android.Provider.MediaStore.Images.Media.ExternalContentUri, save_values);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                save_uri = DrabelioActivity.CurrentActivity.ContentResolver.Insert(Android.Provider.MediaStore.Images.Media.InternalContentUri, save_values);
                            }
                            catch (Exception e)
                            {
                                MessageBox.Show(Res.DlgErrorSavingMedia, e);
                                return;
                            }
                        }
                        // Opens the new media row for writing and streams the temp file into it;
                        // both streams are closed when the using blocks end.
                        using (var live_stream = DrabelioActivity.CurrentActivity.ContentResolver.OpenOutputStream(save_uri!))
                        using (var temp_stream = System.IO.File.OpenRead(temp_path))
                        {
                            temp_stream.CopyTo(live_stream);
                            live_stream.Close();
                        }
                    }
                    else if (button == 2)
                    {
                        SendFile();
                    }
                });
            else if (FileData.HasAttachment)
                MessageBox.Ask(Res.DlgSendFile, Res.DlgSendFileMsg, new string[] { Res.DlgNo, Res.DlgDefaultApp }, (int button) => {
                    if (button == 1)
                        SendFile();
                });
            else
                MessageBox.Show(Res.DlgNoDocumentToSave);
        }

        /// <summary>
        /// Opens the attachment in whichever app handles its type. The exception thrown for a
        /// missing temp file is shown to the user by MessageBox.Catch.
        /// </summary>
        public void SendFile()
        {
            MessageBox.Catch(() => {
                var path = FileData.GetTempFile();
                if (string.IsNullOrEmpty(path))
                    throw new Exception("No file to send");
                var ext = Path.GetExtension(FileData.FileName) ?? "";
                if (ext.StartsWith(".")) ext = ext.Substring(1);
                var mime_type = MimeTypeMap.Singleton.GetMimeTypeFromExtension(ext) ?? "*/*";
                var url = External.GetContentUriForFile(path, true);
                var share_intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
                share_intent.SetDataAndType(url, mime_type);
                // The content URI together with GrantReadUriPermission lets the receiving app read
                // the app's temp file.
                share_intent.SetFlags(Android.Content.ActivityFlags.GrantReadUriPermission);
                DrabelioActivity.CurrentActivity.StartActivity(share_intent);
            });
        }

        /// <summary>
        /// Asks the system camera to write into a new temp file named with the current Unix time
        /// and exposed through a content URI. The result arrives in OnCameraSelected.
        /// </summary>
        public void OnCamera()
        {
            var capture_intent = new Android.Content.Intent(Android.Provider.MediaStore.ActionImageCapture);
            CaptureIndex++;
            var capture_path = Path.Combine(Constants.TempPath, "Camera_" + DateTimeUtilities.DateTimeToUnixTime(DateTime.Now).ToString() + ".jpg");
            File.CleanTempFiles(capture_path);
            CaptureUri = External.GetContentUriForFile(capture_path, false);
            capture_intent.PutExtra(Android.Provider.MediaStore.ExtraOutput, CaptureUri);
            DrabelioActivity.CurrentActivity.StartActivityForResult(capture_intent, OnCameraSelected);
        }

        /// <summary>
        /// Cancelled results are ignored. The image is passed to SelectUri with delete=true, so the
        /// capture file is removed after its bytes have been stored.
        /// </summary>
        public void OnCameraSelected(int request_code, Android.App.Result result_code, Android.Content.Intent intent)
        {
            if (result_code == Android.App.Result.Ok)
            {
                Android.Net.Uri? uri = null;
                // With no data in the result intent, the picture is at CaptureUri, the location
                // passed as ExtraOutput.
                if (intent == null || intent.Data == null)
                    uri = CaptureUri;
                else
                    uri = intent.Data;
                SelectUri(uri!, true, File.AttachSource.Camera);
            }
        }

        /// <summary>
        /// The internal camera window calls this field's SetFile itself once a picture is accepted.
        /// </summary>
        public void OnCameraInternal()
        {
            var camera_window = new CameraWindow(this);
            DrabelioActivity.CurrentActivity.StartFragment(camera_window);
        }

        /// <summary>
        /// Opens the image picker on the external image store; the choice arrives in
        /// OnPhotoSelected.
        /// </summary>
        public void OnPhotos()
        {

            var intent = new Android.Content.Intent(Android.Content.Intent.ActionPick, Android.Provider.MediaStore.Images.Media.ExternalContentUri);
            DrabelioActivity.CurrentActivity.StartActivityForResult(intent, OnPhotoSelected);
        }

        /// <summary>
        /// The chosen gallery image goes through SelectUri with delete=false, so the original is
        /// kept. An OK result without a data URI throws.
        /// </summary>
        public void OnPhotoSelected(int request_code, Android.App.Result result_code, Android.Content.Intent intent)
        {
            if (result_code == Android.App.Result.Ok)
            {
                if (intent.Data != null)
                {
                    var uri = intent.Data;
                    SelectUri(uri, false, File.AttachSource.Gallery);
                }
                else
                {
                    throw new Exception("Unknown intent structure in OnPhotoSelected");
                }
            }
        }

        /// <summary>
        /// Uses the system document picker for any openable file of any type. A failure to start it
        /// is shown as an error message.
        /// </summary>
        public void OnFile()
        {
            try
            {
                var intent = new Android.Content.Intent(Android.Content.Intent.ActionOpenDocument);
                intent.AddCategory(Intent.CategoryOpenable);
                intent.SetType("*/*");
                DrabelioActivity.CurrentActivity.StartActivityForResult(intent, OnFileSelected);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error selecting file", e);
            }
        }

        /// <summary>
        /// Attaches any picked document as it is, with no image processing. Content URIs are read
        /// through the content resolver and, if possible, named from the provider's DisplayName
        /// column; other URIs are read as local file paths.
        /// </summary>
        public void OnFileSelected(int request_code, Android.App.Result result_code, Android.Content.Intent intent)
        {
            if (result_code == Android.App.Result.Ok)
            {
                if (intent.Data != null)
                {
                    var uri = intent.Data;
                    var uristr = uri.ToString();
                    try
                    {
                        // The fallback name is the last path segment of the URI; the DisplayName
                        // lookup below can replace it.
                        var name = Path.GetFileName(uri.LastPathSegment)!;
                        byte[]? data = null;

                        if (uristr.StartsWith("content:"))
                        {
                            using (var input_stream = DrabelioActivity.CurrentActivity.ContentResolver.OpenInputStream(uri))
                                data = input_stream.ReadAllBytes();
                            var cursor = DrabelioActivity.CurrentActivity.ContentResolver.Query(uri, null, null, null, null);
                            if (cursor != null && cursor.Count != 0)
                            {
                                int col_index = cursor.GetColumnIndex(Android.Provider.MediaStore.IMediaColumns.DisplayName);
                                if (col_index != -1)
                                {
                                    cursor.MoveToFirst();
                                    var col_name = cursor.GetString(col_index);
                                    if (!string.IsNullOrEmpty(col_name))
                                        name = col_name;
                                }
                            }
                        }
                        else
                        {
                            data = System.IO.File.ReadAllBytes(uri.GetPath()!);
                        }

                        // Keeps only the text after the last ':', '=' or ';'. Example:
                        // "doc:12;name=a.txt" becomes "a.txt". A name that ends in one of these
                        // characters is left as it is, so the name never becomes empty.
                        var chop_index = name.LastIndexOfAny(new char[] { ':', '=', ';' });
                        if (chop_index != -1 && chop_index + 1 < name.Length)
                            name = name.Substring(chop_index + 1);

                        SetFile(data, name, File.AttachSource.File);
                        data = null;
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Error attaching file", e);
                    }
                }
                else
                {
                    throw new Exception("Unknown intent structure in OnFileSelected");
                }
            }
        }

        /// <summary>
        /// Shared end point for new attachments from the file picker and the in-app camera: stores
        /// the bytes, marks the preview dirty, refits, and refreshes the script for this field.
        /// Only ImageScale is zeroed, because Draw recomputes ImageOffset whenever the scale is
        /// zero.
        /// </summary>
        public void SetFile(byte[] filedata, string filename, File.AttachSource source)
        {
            FileData.SetFile(filedata, filename, source);
            NeedsReload = true;
            ImageScale = 0.0f;
            ImageControl!.ReloadImage();
            FileData.Script.Refresh(FileData.Field);
        }

        /// <summary>
        /// Chooses a scale for an incoming image, then hands it to the processing overload. The
        /// rules are checked in order: FixedScale, then MaxSize, then an interactive choice when
        /// AskResize or SizeLimit is set; otherwise full size.
        /// </summary>
        private void SelectUri(Android.Net.Uri uri, bool delete, File.AttachSource source)
        {
            // The URI's path is read directly as a file path, and the whole file is loaded into
            // memory.
            var image_path = uri.GetPath()!;
            var image_data = System.IO.File.ReadAllBytes(image_path);

            // FixedScale is a percentage applied only when it is between 1 and 99 and the file is
            // over 100 KB (bytes divided by 1024). Example: FixedScale 50 becomes 0.5, halving
            // each side.
            if (FileData.FixedScale > 0 && FileData.FixedScale < 100 && image_data.Length / MaxThumbnailSize > 100)
            {
                SelectUri(uri, delete, image_path, image_data, FileData.FixedScale / 100.0f, source);
                return;
            }


            // MaxSize caps the larger pixel dimension. Example: MaxSize 1600 and a 4000x3000 image
            // give 1600/4000 = 0.4. An image already within MaxSize keeps 1.0, but it still goes
            // through the processing overload, so EXIF rotation is still applied.
            if (FileData.MaxSize > 0)
            {
                var new_scale = 1.0;
                var options = new BitmapFactory.Options();
                options.InJustDecodeBounds = true;
                using (BitmapFactory.DecodeFile(image_path, options))
                {
                    if (options.OutWidth != -1 && options.OutHeight != -1)
                    {
                        var maxdim = Math.Max(options.OutWidth, options.OutHeight);

                        if (FileData.MaxSize < maxdim)
                            new_scale = FileData.MaxSize / (double) maxdim;
                    }
                }
                SelectUri(uri, delete, image_path, image_data, (float) new_scale, source);
                return;

            }


            if (FileData.AskResize || FileData.SizeLimit != 0)
            {
                //
                // see if they want to resize it first
                //
                var size = (float) image_data.Length;
                // The size estimate assumes bytes scale with area, so each factor is squared.
                // Example: a 2,048,000-byte file at 1/2 is listed as 500KB.
                var scales = new float[] { 1.0f, 0.75f, 0.5f, 0.25f, 0.1f };
                var labels = new string[] { Res.ButtonFull, "3/4", "1/2", "1/4", "1/10" };
                var choices = new List<string>();
                var start_offset = 0;
                // At most three options are offered. Options whose estimate is over SizeLimit are
                // skipped; because the scales shrink in order, the skipped ones are always the
                // first ones, and start_offset counts them so a button index can be mapped back to
                // the scales array.
                for (var i = 0; i < labels.Length && choices.Count < 3; i++)
                {
                    var new_size_kb = (int) (size * scales[i] * scales[i] / 1024.0f);
                    if (FileData.SizeLimit != 0 && new_size_kb > FileData.SizeLimit)
                    {
                        start_offset = i + 1;
                        continue;
                    }
                    var label = labels[i] + " (" + new_size_kb.ToString() + "KB)";
                    choices.Add(label);
                }
                // No scale fits: the error reports the 1/10 estimate against the limit.
                if (choices.Count == 0)
                {
                    var new_size_kb = (int) (size * scales.Last() * scales.Last() / 1024.0f);
                    throw new Exception(Res.ErrFileTooLarge.Fmt(new_size_kb, FileData.SizeLimit));
                }

                var option_skip = 0;
                // With fewer than three size options a Cancel button goes first, and option_skip
                // shifts the pressed index back. Example: a limit that rules out Full, 3/4 and 1/2
                // sets start_offset 3; choices become Cancel, 1/4, 1/10, and pressing 1/10 (index
                // 2) gives 2-1+3 = 4, which is scale 0.1.
                if (choices.Count < 3)
                {
                    choices.Insert(0, Res.ButtonCancel);
                    option_skip = 1;
                }
                // Cancel is index 0 and fails the b >= option_skip test, so nothing happens. With
                // three options there is no Cancel, and every button chooses a size.
                MessageBox.Ask(Res.DlgSelectImageSize, Res.DlgSelectImageSizeMsg, choices.ToArray(), (int b) => {
                    if (b >= option_skip)
                    {
                        var s = b - option_skip + start_offset;
                        SelectUri(uri, delete, image_path, image_data, scales[s], source);
                    }
                });
                return;
            }

            SelectUri(uri, delete, image_path, image_data, 1.0f, source);
        }

        /// <summary>
        /// Background task with three progress steps: read the EXIF orientation, rotate and scale
        /// when needed, encode as JPEG, carry GPS tags over, then store the bytes in FileData. When
        /// the orientation is normal or undefined and the scale is 1, the original bytes are stored
        /// unchanged. The completion lambda marks the preview dirty, refits and refreshes the
        /// script.
        /// </summary>
        private void SelectUri(Android.Net.Uri uri, bool delete, string image_path, byte[] image_data, float scale, File.AttachSource source)
        {
            DrabelioActivity.CurrentActivity.Manager.StartProc(task => {
                task.Init(Res.MsgConvertImage, 3);

                // free our cached images
                if (Thumbnail != null) Thumbnail.Dispose();
                Thumbnail = null;

                // Every stored image name ends in .jpg. The check ignores case, so "IMG.JPG" keeps
                // its name, while "IMG.jpeg" becomes "IMG.jpeg.jpg".
                var name = uri.LastPathSegment!;
                if (!name.EndsWith(".jpg", StringComparison.CurrentCultureIgnoreCase))
                    name += ".jpg";

                ExifInterface? exif = null;
                Android.Media.Orientation orientation = Android.Media.Orientation.Normal;
                // A file without readable EXIF data keeps the Normal orientation, and exif stays
                // null, so no tags are copied later.
                try
                {
                    exif = new ExifInterface(image_path);
                    orientation = (Android.Media.Orientation) exif.GetAttributeInt(ExifInterface.TagOrientation, (int) Android.Media.Orientation.Normal);
                }
                catch (Exception)
                {
                    // no exif data
                }

                task.Step(Res.MsgRotateResizeImage);
                Bitmap? bitmap = null;
                // Re-encoding happens only for a real rotation (not Normal and not Undefined) or a
                // scale other than 1. The && binds tighter than ||, so the two orientation tests
                // are grouped together.
                if (orientation != Android.Media.Orientation.Normal && orientation != Android.Media.Orientation.Undefined || scale != 1.0f)
                {
                    var m = new Matrix();
                    // Only the three plain rotations set the matrix. Any other orientation value
                    // leaves it as the identity, so such images are only scaled.
                    switch (orientation)
                    {
                        case Android.Media.Orientation.Rotate90:
                            m.PostRotate(90);
                            break;
                        case Android.Media.Orientation.Rotate180:
                            m.PostRotate(180);
                            break;
                        case Android.Media.Orientation.Rotate270:
                            m.PostRotate(270);
                            break;
                    }
                    try
                    {
                        var options = new BitmapFactory.Options();
                        bitmap = BitmapFactory.DecodeFile(image_path, options);
                        // Scaling happens before rotating, so the rotation works on the smaller
                        // bitmap. Each intermediate bitmap is disposed as soon as its replacement
                        // exists.
                        if (scale != 1.0f)
                        {
                            var bitmap2 = Bitmap.CreateScaledBitmap(bitmap, (int) (bitmap.Width * scale), (int) (bitmap.Height * scale), true);
                            bitmap.Dispose();
                            bitmap = bitmap2;
                        }
                        if (!m.IsIdentity)
                        {
                            var bitmap2 = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, m, true);
                            bitmap.Dispose();
                            bitmap = bitmap2;
                        }
                    }
                    catch (Exception e)
                    {
                        // After an error, whatever bitmap exists at that point is still encoded
                        // below; if none was decoded, the original bytes are stored.
                        System.Console.WriteLine(e.GetMessage());
                    }
                }

                task.Step(Res.MsgConvertToJPG);
                if (bitmap != null)
                {
                    try
                    {
                        using (var stream = new MemoryStream())
                        {
                            bitmap.Compress(Bitmap.CompressFormat.Jpeg, FileData.JpegQuality, stream);
                            image_data = stream.ToArray();
                        }
                        bitmap.Dispose();
                        bitmap = null;
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine(e.GetMessage());
                    }
                }

                // extract the exif data from the original image, add it to the copy
                if (exif != null)
                {
                    // Only the GPS tags are carried over to the new bytes. The new bytes are
                    // written to a temp file under the image's name, tagged through ExifInterface,
                    // read back and deleted; with no GPS values present this round trip is
                    // skipped.
                    var names = new string[] { ExifInterface.TagGpsLatitude, ExifInterface.TagGpsLongitude, ExifInterface.TagGpsAltitude,
                        ExifInterface.TagGpsLatitudeRef, ExifInterface.TagGpsLongitudeRef, ExifInterface.TagGpsAltitudeRef,
                        ExifInterface.TagGpsDatestamp, ExifInterface.TagGpsTimestamp, ExifInterface.TagGpsProcessingMethod };
                    var attr = new Dictionary<string, string>();
                    foreach (var n in names)
                    {
                        var val = exif.GetAttribute(n);
                        if (!string.IsNullOrEmpty(val))
                            attr.Add(n, val);
                    }
                    if (attr.Count > 0)
                    {
                        var tail_path = Path.Combine(Constants.TempPath, name);
                        System.IO.File.WriteAllBytes(tail_path, image_data);
                        using (var tail_exif = new ExifInterface(tail_path))
                        {
                            foreach (var kvp in attr)
                                tail_exif.SetAttribute(kvp.Key, kvp.Value);
                            tail_exif.SaveAttributes();
                        }
                        image_data = System.IO.File.ReadAllBytes(tail_path);
                        System.IO.File.Delete(tail_path);
                    }
                }

                task.Step(Res.MsgSaveToCache);
                // Storing happens inside the background task; the completion lambda below then
                // updates the view and script.
                FileData.SetFile(image_data, name, source);
                image_data = null;
                // Only camera captures pass delete=true, so only the temporary capture is removed.
                if (delete) uri.Delete();
            }, task => {
                NeedsReload = true;
                ImageScale = 0.0f;
                ImageControl!.ReloadImage();
                FileData.Script.Refresh(FileData.Field);
            }, true);
        }


        /// <summary>
        /// Hands editing to FileData.EditFile. Its callback refreshes each script field found for
        /// EditCopy, or for this field when EditCopy is null, and calls OnFit on each one shown by
        /// a FileField so that it decodes its changed file again.
        /// </summary>
        public void OnEdit()
        {
            MessageBox.Catch(() => {
                FileData.EditFile(() => {
                    foreach (var f in FileData.Script.FindFields(FileData.EditCopy ?? FileData.Field, false))
                        if (f.Control != null && f.Control.Control != null && f.Control.Control is FileField)
                        {
                            var ff = f.Control.Control as FileField;
                            f.Refresh(f.Field);
                            ff!.OnFit();
                        }
                });
            });
        }

        /// <summary>
        /// Same pattern as OnEdit for FileData.CopyFile: the fields found for CopyDestLocal, or for
        /// this field when it is null, are refreshed and each FileField among them is refit with a
        /// fresh decode.
        /// </summary>
        public void OnCopy()
        {
            MessageBox.Catch(() => {
                FileData.CopyFile(() => {
                    foreach (var f in FileData.Script.FindFields(FileData.CopyDestLocal ?? FileData.Field, false))
                        if (f.Control != null && f.Control.Control != null && f.Control.Control is FileField)
                        {
                            var ff = f.Control.Control as FileField;
                            f.Refresh(f.Field);
                            ff!.OnFit();
                        }
                });
            });
        }


        /// <summary>
        /// View that draws the parent's thumbnail at the parent's ImageScale and ImageOffset from
        /// tiles at most SegmentMax pixels on each side. It also turns pinch, one-finger drag and
        /// tap gestures into zoom, pan and load-or-open actions.
        /// </summary>
        public class ImageCtrl: View, ScaleGestureDetector.IOnScaleGestureListener, GestureDetector.IOnGestureListener
        {
            FileField _Parent;
            /// <summary>
            /// Tiles in row-major order (index row * cols + col); null means they are rebuilt on
            /// the next Draw. Building, freeing and drawing them all take lock(this).
            /// </summary>
            List<Bitmap>? ImageSegments;
            int ImageSegmentCols;
            int ImageSegmentRows;
            /// <summary>
            /// Size of the bitmap the tiles were cut from. DrawImageSegments derives its scale from
            /// the width, and ReloadImage compares both values with the thumbnail size.
            /// </summary>
            int ImageSegmentWidth;
            int ImageSegmentHeight;
            Paint BackgroundPaint;
            Paint Pen;
            Paint Text;
            Paint ButtonFrame;
            ScaleGestureDetector ScaleDetector;
            GestureDetector gestureDetector;
            /// <summary>
            /// Pinch state captured in OnScaleBegin: the span, focus, scale and offset at the start
            /// of the gesture, so each OnScale works from the start and rounding does not build up.
            /// A non-null StartFocus also tells OnTouchEvent that a pinch is in progress.
            /// </summary>
            float StartSpan;
            Point? StartFocus;
            float StartScale;
            Point StartOffset;
            const int SegmentMax = 2048;
            /// <summary>
            /// Finger position and image offset at the start of a one-finger drag; PanOffset is
            /// null when no drag is in progress.
            /// </summary>
            Point? PanStart;
            Point? PanOffset;

            protected override int SuggestedMinimumHeight
            {
                get { return DesiredHeight + PaddingTop + PaddingBottom; }
            }

            public override int MinimumHeight
            {
                get { return this.SuggestedMinimumHeight; }
            }

            /// <summary>
            /// Height in pixels: File.Height, or 100 when that is zero, multiplied by the device
            /// density. Example: 100 at density 2.0 gives 200 pixels.
            /// </summary>
            int DesiredHeight;


            public ImageCtrl(Context context, FileField parent): base(context)
            {
                _Parent = parent;

                DesiredHeight = _Parent.FileData.Height;
                if (DesiredHeight == 0) DesiredHeight = 100;
                DesiredHeight = (int) (DesiredHeight * DrabelioApplication.DeviceDensity);

                BackgroundPaint = new Paint();
                BackgroundPaint.Color = Color.White;
                BackgroundPaint.SetStyle(Paint.Style.Fill);

                Pen = new Paint();
                Pen.Color = Color.Black;
                Pen.SetStyle(Paint.Style.Stroke);
                Pen.StrokeWidth = 1.0f;

                Text = new Paint();
                Text.Color = Color.Black;
                Text.SetStyle(Paint.Style.Fill);
                // The text size is the bold label font's size times the device density, rounded up
                // to a whole pixel.
                Text.TextSize = (float) (int) Math.Ceiling(Setup.Instance.FieldLabelBoldFont.Size * DrabelioApplication.DeviceDensity);
                Text.SetTypeface(Setup.Instance.FieldLabelBoldFont);

                ButtonFrame = new Paint();
                ButtonFrame.Color = Android.Graphics.Color.Argb(196, 255, 255, 255);
                ButtonFrame.SetStyle(Paint.Style.Fill);

                SetBackground(parent.IsEnabled);

                ScaleDetector = new ScaleGestureDetector(context, this);

                gestureDetector = new GestureDetector(context, this);
            }


            public void Cleanup()
            {
                this.FreeSegments();
            }

            /// <summary>
            /// Disabled fields use the setup's read-only colour. The 2-pixel padding is applied
            /// again on each call.
            /// </summary>
            public void SetBackground(bool enabled)
            {
                this.SetBackgroundColor(enabled ? Color.White : Setup.Instance.ReadonlyBackgroundColor);
                this.SetPadding(2, 2, 2, 2);
            }

            /// <summary>
            /// Width: the parent's size when it is EXACTLY (the container's MATCH_PARENT width
            /// normally arrives that way); otherwise 1 pixel, or 0 under an AT_MOST limit of 0.
            /// Height: the minimum height, replaced by an EXACTLY size or cut down to an AT_MOST
            /// limit.
            /// </summary>
            protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
            {
                var specSize = MeasureSpec.GetSize(widthMeasureSpec);
                var specMode = MeasureSpec.GetMode(widthMeasureSpec);
                var desiredWidth = 1;
                if (specMode == MeasureSpecMode.Exactly || (specMode == MeasureSpecMode.AtMost && desiredWidth > specSize))
                    desiredWidth = specSize;
                specSize = MeasureSpec.GetSize(heightMeasureSpec);
                specMode = MeasureSpec.GetMode(heightMeasureSpec);
                var desiredHeight = this.SuggestedMinimumHeight;
                if (specMode == MeasureSpecMode.Exactly || (specMode == MeasureSpecMode.AtMost && desiredHeight > specSize))
                    desiredHeight = specSize;
                SetMeasuredDimension(desiredWidth, desiredHeight);
            }

            /// <summary>
            /// A size change only forces a refit on the next draw, because the fitted scale was
            /// based on the old size. The tiles are kept and stretched to the new bounds.
            /// </summary>
            protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
            {
                if (changed)
                {
                    _Parent.ImageScale = 0.0f;
                    _Parent.ImageOffset = new Point(0, 0);
                }
            }

            /// <summary>
            /// On the first draw after a reset, the scale is the smaller of the width and height
            /// ratios and the offset centres the image. Example: a 1000x500 thumbnail in a 400x400
            /// view gets scale 0.4, is drawn 400x200, and the offset is (0,100).
            /// </summary>
            public override void Draw(Canvas canvas)
            {
                base.Draw(canvas);
                var image = _Parent.GetImage();
                if (image != null && image.Width >= 1 && image.Height >= 1)
                {
                    if (_Parent.ImageScale == 0.0f)
                    {
                        _Parent.ImageScale = Math.Min((float) this.Width / image.Width, (float) this.Height / image.Height);
                        _Parent.ImageOffset.X = (this.Width - (int) Math.Ceiling(image.Width * _Parent.ImageScale)) / 2;
                        _Parent.ImageOffset.Y = (this.Height - (int) Math.Ceiling(image.Height * _Parent.ImageScale)) / 2;
                    }

                    Android.Graphics.Rect bounds = new Android.Graphics.Rect(_Parent.ImageOffset.X, _Parent.ImageOffset.Y,
                                                             _Parent.ImageOffset.X + (int) Math.Ceiling(image.Width * _Parent.ImageScale),
                                                             _Parent.ImageOffset.Y + (int) Math.Ceiling(image.Height * _Parent.ImageScale));

                    // Tiles are made once, at the size the image has on screen when they are built
                    // and never larger than the thumbnail. Later zooming only stretches or shrinks
                    // those tiles in DrawImageSegments, until ReloadImage or a reset frees them.
                    if (ImageSegments == null)
                    {
                        var src = new Android.Graphics.Rect(0, 0, bounds.Width(), bounds.Height());
                        if (image.Width < src.Width() || image.Height < src.Height())
                        {
                            src.Right = image.Width;
                            src.Bottom = image.Height;
                        }
                        this.BuildScaledSegments(image, src);
                    }

                    this.DrawImageSegments(canvas, bounds);
                }
                else if (_Parent.NeedsServerLoad)
                {
                    canvas.DrawTextBlock(Res.MsgTapToLoad, this.GetBounds(), Text, CanvasExtensions.VAlign.Center, CanvasExtensions.Align.Center);
                }
                else if (_Parent.FileData.HasAttachment)
                {
                    canvas.DrawText(_Parent.FileData.FileName, this.GetBounds(), Text, CanvasExtensions.Align.Center, CanvasExtensions.Align.Center);
                }
            }


            /// <summary>
            /// Frees the tiles when the image is currently shown below full size, or when the tiles
            /// were cut at the thumbnail's full size; otherwise keeps them. Callers that first set
            /// ImageScale to zero always get the tiles freed, and the invalidate rebuilds them.
            /// </summary>
            public void ReloadImage()
            {
                if (_Parent.ImageScale < 1.0f || (ImageSegments != null && _Parent.Thumbnail != null &&
                                                 ImageSegmentWidth == _Parent.Thumbnail.Width && ImageSegmentHeight == _Parent.Thumbnail.Height))
                {
                    this.FreeSegments();
                }

                this.Invalidate();
            }


            /// <summary>
            /// All tile access goes through lock(this). An entry that is the parent's Thumbnail
            /// itself (the single-tile case without downscaling) is not disposed, so the cached
            /// thumbnail stays usable.
            /// </summary>
            public void FreeSegments()
            {
                lock (this)
                {
                    if (ImageSegments != null)
                    {
                        foreach (var seg in ImageSegments)
                            if (seg != _Parent.Thumbnail)
                                seg.Dispose();
                        ImageSegments.Clear();
                    }

                    ImageSegments = null;
                    ImageSegmentRows = 0;
                    ImageSegmentCols = 0;
                }
            }


            /// <summary>
            /// Downscales the whole image only when the target is narrower than it; an equal or
            /// larger target keeps the image as it is. The result is then cut into tiles. Example:
            /// 5000x3000 gives ceil(3000/2048) = 2 rows and ceil(5000/2048) = 3 columns, six tiles,
            /// with the last column 904 wide and the last row 952 high.
            /// </summary>
            private void BuildScaledSegments(Bitmap image, Android.Graphics.Rect size)
            {
                this.FreeSegments();

                //
                // Scale up the whole image
                //
                Bitmap resized_image = image;
                if (size.Width() < image.Width)
                {
                    resized_image = Bitmap.CreateScaledBitmap(image, size.Width(), size.Height(), true);
                }

                lock (this)
                {
                    //
                    // Break it into segments
                    //
                    ImageSegments = new List<Bitmap>();

                    ImageSegmentWidth = resized_image.Width;
                    ImageSegmentHeight = resized_image.Height;
                    ImageSegmentRows = (ImageSegmentHeight + SegmentMax - 1) / SegmentMax;
                    ImageSegmentCols = (ImageSegmentWidth + SegmentMax - 1) / SegmentMax;

                    // A single tile is the resized bitmap itself, or the thumbnail when there was
                    // no resize, so it is stored as it is and not disposed.
                    if (ImageSegmentCols == 1 && ImageSegmentRows == 1)
                    {
                        ImageSegments.Add(resized_image);
                        return;
                    }

                    for (int row = 0; row < ImageSegmentHeight; row += SegmentMax)
                    {
                        for (int col = 0; col < ImageSegmentWidth; col += SegmentMax)
                        {
                            var width = Math.Min(SegmentMax, ImageSegmentWidth - col);
                            var height = Math.Min(SegmentMax, ImageSegmentHeight - row);
                            var segment = Bitmap.CreateBitmap(resized_image, col, row, width, height);
                            ImageSegments.Add(segment);
                        }
                    }
                    resized_image.Dispose();
                }
            }

            /// <summary>
            /// Tiles are placed on a grid spaced SegmentMax times one scale taken from the width
            /// ratio, and the same scale is used vertically. Example: a 4096-wide image drawn 1024
            /// wide has scale 0.25, so column 1 starts 512 pixels right of dst.Left. Tiles whose
            /// native handle is zero are skipped.
            /// </summary>
            private void DrawImageSegments(Canvas canvas, Android.Graphics.Rect dst)
            {
                lock (this)
                {
                    var scale = dst.Width() / (float) ImageSegmentWidth;
                    for (int row = 0; row < ImageSegmentRows; row++)
                    {
                        for (int col = 0; col < ImageSegmentCols; col++)
                        {
                            var seg = ImageSegments![row * ImageSegmentCols + col];
                            if (seg != null && seg.Handle != IntPtr.Zero)
                            {
                                var src = new Android.Graphics.Rect(0, 0, seg.Width, seg.Height);
                                var fdst = new Android.Graphics.Rect((int) (col * SegmentMax * scale) + dst.Left, (int) (row * SegmentMax * scale) + dst.Top, 0, 0);
                                fdst.Right = fdst.Left + (int) (src.Width() * scale);
                                fdst.Bottom = fdst.Top + (int) (src.Height() * scale);
                                canvas.DrawBitmap(seg, src, fdst, null);
                            }
                        }
                    }
                }
            }


            /// <summary>
            /// Every event goes to the scale detector first. While a pinch is active or more than
            /// one finger is down, any drag is cancelled and the event consumed. Next the gesture
            /// detector may take a single tap. Anything left is handled as a one-finger drag that
            /// moves ImageOffset from the position saved at Down.
            /// </summary>
            public override bool OnTouchEvent(MotionEvent e)
            {
                var used = false;
                used = this.ScaleDetector.OnTouchEvent(e);
                if (StartFocus != null || e.PointerCount > 1)
                {
                    PanOffset = null;
                    return true;
                }
                if (this.gestureDetector.OnTouchEvent(e))
                {
                    PanOffset = null;
                    return true;
                }
                var pos = new Point((int) e.GetX(), (int) e.GetY());
                switch (e.Action)
                {
                    case MotionEventActions.Down:
                        PanStart = pos;
                        PanOffset = new Point(_Parent.ImageOffset.X, _Parent.ImageOffset.Y);
                        used = true;
                        break;
                    case MotionEventActions.Move:
                        if (PanOffset != null)
                        {
                            // The offset is recomputed from the values saved at the start instead
                            // of being added up step by step. Example: start offset (10,20),
                            // finger moved from (100,100) to (130,90), new offset (40,10).
                            _Parent.ImageOffset = new Point(PanOffset.X + pos.X - PanStart!.X, PanOffset.Y + pos.Y - PanStart.Y);
                            this.Invalidate();
                            used = true;
                        }
                        break;
                    case MotionEventActions.Up:
                        if (PanOffset != null)
                        {
                            _Parent.ImageOffset = new Point(PanOffset.X + pos.X - PanStart!.X, PanOffset.Y + pos.Y - PanStart.Y);
                            PanOffset = null;
                            this.Invalidate();
                            used = true;
                        }
                        // Reached only when the gesture detector did not take the release as a
                        // tap, for example after a drag.
                        if (_Parent.NeedsServerLoad)
                            _Parent.ServerLoad();
                        break;
                    // A cancelled gesture ends the drag, leaving the image where the last Move put
                    // it.
                    case MotionEventActions.Cancel:
                        PanOffset = null;
                        used = true;
                        break;
                }
                if (!used)
                    used = base.OnTouchEvent(e);
                return used;
            }


            /// <summary>
            /// Pinching needs a decoded thumbnail; returning false makes the detector ignore the
            /// gesture. Calling OnScale right away applies the first event at once.
            /// </summary>
            public bool OnScaleBegin(ScaleGestureDetector detector)
            {
                if (_Parent.Thumbnail != null)
                {
                    StartSpan = detector.CurrentSpan;
                    StartFocus = new Point((int) detector.FocusX, (int) detector.FocusY);
                    StartScale = _Parent.ImageScale;
                    StartOffset = _Parent.ImageOffset;
                    OnScale(detector);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Scales relative to the start of the gesture, keeps the point under the starting
            /// focus fixed, and then adds how far the focus has moved. Example: start offset (0,0),
            /// focus (100,100), span doubled (r=2): x1=100, new X offset 0-(200-100) = -100, so
            /// that point lands at -100+2*100 = 100 again.
            /// </summary>
            public bool OnScale(ScaleGestureDetector detector)
            {
                if (_Parent.Thumbnail != null && StartFocus != null)
                {
                    var span = detector.CurrentSpan;
                    var focus = new Point((int) detector.FocusX, (int) detector.FocusY);

                    var r = span / StartSpan;
                    var s = r * StartScale;

                    var x1 = this.StartFocus.X - this.StartOffset.X;
                    var y1 = this.StartFocus.Y - this.StartOffset.Y;

                    var focus_offset = new Point(StartOffset.X - (int) ((x1 * r) - x1) + (focus.X - this.StartFocus.X),
                                                 StartOffset.Y - (int) ((y1 * r) - y1) + (focus.Y - this.StartFocus.Y));

                    _Parent.ImageScale = s;
                    _Parent.ImageOffset = focus_offset;
                    this.Invalidate();
                }
                return true;
            }

            /// <summary>
            /// Clearing StartFocus lets OnTouchEvent handle drags again.
            /// </summary>
            public void OnScaleEnd(ScaleGestureDetector detector)
            {
                this.StartFocus = null;
            }


            /// <summary>
            /// These gesture callbacks return false or do nothing, so downs, scrolls, flings and
            /// long presses reach OnTouchEvent's own drag handling.
            /// </summary>
            public bool OnDown(MotionEvent e)
            {
                return false;
            }
            public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
            {
                return false;
            }
            public void OnLongPress(MotionEvent e)
            {
            }
            public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
            {
                return false;
            }
            public void OnShowPress(MotionEvent e)
            {
            }
            public bool OnSingleTapUp(MotionEvent e)
            {
                // Returning true consumes the tap, so the touch handler does not start a second
                // load while the file is still being loaded.
                if (_Parent.NeedsServerLoad)
                {
                    _Parent.ServerLoad();
                    return true;
                }
                else
                {
                    // Without a pending load, a tap opens the attachment's temp file in an
                    // external viewer; a failure shows the file name and the error.
                    var path = _Parent.FileData.GetTempFile();
                    if (!string.IsNullOrEmpty(path))
                    {
                        try
                        {
                            External.ShowFile(path);
                        }
                        catch (Exception x)
                        {
                            MessageBox.Show("Unable to show file " + _Parent.FileData.FileName + "\n" + x.GetMessage());
                        }
                    }
                }
                return true;
            }
        }


        public partial class CameraWindow: DrabelioFragment, TextureView.ISurfaceTextureListener, Android.Hardware.Camera.IPictureCallback, Android.Hardware.Camera.IAutoFocusCallback
        {
            FileField _Parent;
            LinearLayout? _Frame;
            FrameLayout? _Wrapper;
            CameraWindow.CameraOverlay? _Overlay;
            TextureView? _Preview;
            /// <summary>
            /// Chosen camera preview size; SetupCamera swaps it to match the screen's orientation.
            /// The document outline in _PreviewDocBounds uses these coordinates.
            /// </summary>
            System.Drawing.Size _PreviewSize = new System.Drawing.Size(0, 0);
            /// <summary>
            /// True only while the preview is running. Touches are ignored while it is false, and
            /// OnTouch clears it before a capture so that further taps cannot start another one.
            /// </summary>
            bool _PreviewActive = false;
            /// <summary>
            /// Reused buffer that receives preview frames for document detection; it is rebuilt
            /// only when the preview size changes.
            /// </summary>
            Bitmap? _PreviewBitmap;
            /// <summary>
            /// Set while a thread-pool detection pass is running. No new frames are sampled until
            /// it clears, and Cleanup waits up to ten 100 ms sleeps for it.
            /// </summary>
            bool _TestingPreviewImage = false;
            /// <summary>
            /// Latest document corners in preview coordinates, ordered top-left, top-right,
            /// bottom-right, bottom-left. The detector writes them and the overlay reads them, both
            /// under a lock on this window.
            /// </summary>
            List<System.Drawing.Point>? _PreviewDocBounds;
            /// <summary>
            /// Consecutive failed detections. The outline is dropped only once this passes
            /// _PreviewDocBoundsFailsMin, that is on the fourth miss in a row, so short misses keep
            /// the last outline.
            /// </summary>
            int _PreviewDocBoundsFails = 0;
            const int _PreviewDocBoundsFailsMin = 3;
            /// <summary>
            /// Counts preview updates so that only every _DocumentSkipCount-th (fourth) frame is
            /// sampled for detection.
            /// </summary>
            int _DocumentCounter = 0;
            const int _DocumentSkipCount = 4;
            int _CameraID = -1;
            Android.Hardware.Camera? _Camera;
            int _CameraWidth;
            int _CameraHeight;
            /// <summary>
            /// Last display rotation applied in FixRotation; -1 makes the first call always set the
            /// display orientation.
            /// </summary>
            int _OldRotation = -1;

            /// <summary>
            /// Degrees the preview is rotated for display, computed in FixRotation and used again
            /// in FixImage to rotate the captured picture the same way.
            /// </summary>
            int CameraOrientation;
            /// <summary>
            /// Bytes of the current shot: the camera's data at first, then the encoded output, and
            /// in PDF mode the PDF bytes. While it is non-null, further OnPictureTaken data is
            /// ignored.
            /// </summary>
            byte[]? CameraData;
            Bitmap? CameraBitmap;
            ImageView? CameraImage;
            /// <summary>
            /// Quality of the JPEG the camera itself produces; the final encode in SaveBitmap uses
            /// FileData.JpegQuality instead.
            /// </summary>
            const int CameraJpegQuality = 100;
            /// <summary>
            /// Half the size of the tap-to-focus square and its weight, in the camera's focus-area
            /// coordinates that run from -1000 to 1000.
            /// </summary>
            const int FocusSize = 50;
            const int FocusWeight = 100;
            /// <summary>
            /// Shared by all windows, so OpenCV's debug loader runs only once per process.
            /// </summary>
            static bool OpenCvInit;

            public bool HasCamera
            {
                get { return _Camera != null; }
            }

            public CameraWindow(FileField parent)
            {
                _Parent = parent;
            }


            /// <summary>
            /// Stops and releases the camera before disposing the views that show it, then waits
            /// briefly for a running detection pass before disposing _PreviewBitmap, which that
            /// pass reads.
            /// </summary>
            public override void Cleanup()
            {
                ClearCameraData();
                if (_Camera != null)
                {
                    _PreviewActive = false;
                    _Camera.StopPreview();
                    _Camera.Release();
                    _Camera = null;
                }
                if (_Overlay != null)
                {
                    _Overlay.Dispose();
                    _Overlay = null;
                }
                if (_Preview != null)
                {
                    _Preview.Dispose();
                    _Preview = null;
                }
                if (_Wrapper != null)
                {
                    _Wrapper.Dispose();
                    _Wrapper = null;
                }
                if (_Frame != null)
                {
                    _Frame.Dispose();
                    _Frame = null;
                    Top = null;
                }
                for (var i = 0; _TestingPreviewImage && i < 10; i++)
                {
                    System.Console.WriteLine("Waiting for background thread " + i.ToString());
                    System.Threading.Thread.Sleep(100);
                }
                if (_PreviewBitmap != null)
                {
                    _PreviewBitmap.Dispose();
                    _PreviewBitmap = null;
                }
                base.Cleanup();
            }

            /// <summary>
            /// Drops the current shot: its bytes, the processed bitmap and the confirmation image
            /// view.
            /// </summary>
            void ClearCameraData()
            {
                CameraData = null;
                if (CameraBitmap != null)
                {
                    CameraBitmap.Dispose();
                    CameraBitmap = null;
                }
                if (CameraImage != null)
                {
                    CameraImage.Dispose();
                    CameraImage = null;
                }
            }


            /// <summary>
            /// Clears the previous shot first, because OnPictureTaken only accepts data while
            /// CameraData is null. The window is passed as both the raw and the JPEG callback, and
            /// OnPictureTaken keeps the first non-null data it receives.
            /// </summary>
            void TakePicture()
            {
                if (_Camera == null)
                    return;

                ClearCameraData();
                MessageBox.Catch(() => {
                    _Camera.TakePicture(null, this, this);
                });
            }


            //
            // Implements Android.Hardware.Camera.IPictureCallback
            //

            public void OnPictureTaken(byte[] data, Android.Hardware.Camera camera)
            {
                // The first non-null data is processed by FixImage in the background, then shown
                // for confirmation by KeepImage.
                if (data != null && CameraData == null)
                {
                    CameraData = data;
                    Manager.StartProc(FixImage, KeepImage);
                }
            }


            /// <summary>
            /// Five progress steps: decode, rotate by CameraOrientation, optional greyscale,
            /// optional document crop, and encode. Each step that replaces CameraBitmap disposes
            /// the old one; errors are logged and leave the previous bitmap in place.
            /// </summary>
            public void FixImage(TaskInstance task)
            {
                task.Init(Res.MsgConvertImage, 5);

                task.Step(Res.MsgLoad);
                if (CameraData != null)
                    CameraBitmap = BitmapFactory.DecodeByteArray(CameraData, 0, CameraData.Length);

                task.Step(Res.MsgRotateResizeImage);
                if (CameraBitmap != null && this.CameraOrientation != 0)
                {
                    try
                    {
                        var m = new Matrix();
                        m.PostRotate(CameraOrientation);
                        var bit2 = Bitmap.CreateBitmap(CameraBitmap, 0, 0, CameraBitmap.Width, CameraBitmap.Height, m, true);
                        CameraBitmap.Dispose();
                        CameraBitmap = bit2;
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine(e.GetMessage());
                    }
                }

                task.Step(Res.MsgProcessImage);
                if (_Parent.FileData.BlackAndWhite && CameraBitmap != null)
                {
                    try
                    {
                        // Each of the red, green and blue output rows is the same weighted sum
                        // 0.3R + 0.59G + 0.11B, so the three channels become equal (grey). The
                        // alpha row ignores the input and outputs 255, so the result is opaque.
                        var mat = new float[]
                        {
                            0.3f, 0.59f, 0.11f, 0, 0,
                            0.3f, 0.59f, 0.11f, 0, 0,
                            0.3f, 0.59f, 0.11f, 0, 0,
                            0, 0, 0, 0, 255,
                        };
                        var bm = Bitmap.CreateBitmap(CameraBitmap.Width, CameraBitmap.Height, Bitmap.Config.Argb8888);
                        var canvas = new Canvas(bm);
                        var paint = new Paint();
                        paint.SetColorFilter(new ColorMatrixColorFilter(new ColorMatrix(mat)));
                        canvas.DrawBitmap(CameraBitmap, 0, 0, paint);
                        CameraBitmap.Dispose();
                        CameraBitmap = bm;
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine(e.GetMessage());
                    }
                }

                task.Step(Res.MsgClipImage);
                // In document mode the picture is replaced by the perspective-corrected crop only
                // when ClipDocument finds four corners; otherwise the full picture is kept.
                if (_Parent.FileData.DocumentMode)
                {
                    var bmp2 = ClipDocument();
                    if (bmp2 != null)
                    {
                        CameraBitmap!.Dispose();
                        CameraBitmap = bmp2;
                    }
                }

                task.Step(Res.MsgConvertToJPG);
                SaveBitmap();
            }

            /// <summary>
            /// Encodes CameraBitmap into CameraData as JPEG for JPG and PDF output, or as PNG, then
            /// decodes those bytes back into CameraBitmap so later steps and the confirmation view
            /// use the encoded image. An unknown output type throws, is logged, and leaves both
            /// unchanged.
            /// </summary>
            void SaveBitmap()
            {
                if (CameraBitmap != null)
                {
                    try
                    {
                        using (var stream = new MemoryStream())
                        {
                            if (_Parent.FileData.OutputType == File.OutputTypeEnum.JPG || _Parent.FileData.OutputType == File.OutputTypeEnum.PDF)
                            {
                                CameraBitmap.Compress(Bitmap.CompressFormat.Jpeg, _Parent.FileData.JpegQuality, stream);
                                CameraData = stream.ToArray();
                            }
                            else if (_Parent.FileData.OutputType == File.OutputTypeEnum.PNG)
                            {
                                CameraBitmap.Compress(Bitmap.CompressFormat.Png, _Parent.FileData.JpegQuality, stream);
                                CameraData = stream.ToArray();
                            }
                            else
                                throw new Exception("Unknown output format " + _Parent.FileData.OutputType.ToString());
                        }
                        var bitmap = BitmapFactory.DecodeByteArray(CameraData, 0, CameraData!.Length);
                        CameraBitmap.Dispose();
                        CameraBitmap = bitmap;
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine(e.GetMessage());
                    }
                }
            }

            /// <summary>
            /// Names the file from the current Unix time with the extension for the output type;
            /// PDF output first wraps the JPEG bytes in a PDF. Then attaches the bytes through the
            /// parent's SetFile and closes the camera window.
            /// </summary>
            void SaveFile()
            {
                var name = "Camera_" + DateTimeUtilities.DateTimeToUnixTime(DateTime.Now).ToString();
                if (_Parent.FileData.OutputType == File.OutputTypeEnum.JPG)
                    name += ".jpg";
                else if (_Parent.FileData.OutputType == File.OutputTypeEnum.PNG)
                    name += ".png";
                else if (_Parent.FileData.OutputType == File.OutputTypeEnum.PDF)
                {
                    name += ".pdf";
                    ConvertToPdf();
                }

                if (CameraData != null)
                {
                    _Parent.SetFile(CameraData, name, File.AttachSource.Camera);
                }
                OnBackPressed();
            }

            /// <summary>
            /// Builds a one-page Letter PDF with the image drawn inside a margin. Errors are only
            /// logged and leave CameraData as it was.
            /// </summary>
            void ConvertToPdf()
            {
                try
                {
                    var doc = new PdfDocument();
                    doc.PageSettings.Size = PdfPageSize.Letter;
                    var page = doc.Pages.Add();
                    using (var stream1 = new MemoryStream(CameraData!, false))
                    {
                        using (var image = new PdfBitmap(stream1))
                        {
                            // The margin is one twentieth of the shorter page side, truncated; a
                            // 612x792-point Letter page gives 30.
                            var b = (int) Math.Min(page.Size.Width / 20, page.Size.Height / 20);
                            page.Graphics.DrawImage(image, b, b, page.Graphics.ClientSize.Width - b, page.Graphics.ClientSize.Height - b);
                        }
                    }
                    using (var stream2 = new MemoryStream())
                    {
                        doc.Save(stream2);
                        CameraData = stream2.ToArray();
                        doc.Close(true);
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e);
                }
            }

            /// <summary>
            /// Finds four corners on the full picture or, if that fails, maps the last preview
            /// outline into picture coordinates, then warps that quadrilateral into an upright
            /// rectangle with OpenCV. Returns null when there are no corners or on error.
            /// </summary>
            Bitmap? ClipDocument()
            {
                Bitmap? bmp = null;
                try
                {
                    if (CameraBitmap != null)
                    {
                        var src = FindDocumentBounds(CameraBitmap);
                        if (src == null && _PreviewDocBounds != null && _PreviewSize.Width > 0 && _PreviewSize.Height > 0)
                        {
                            // Treats the preview as the picture scaled by the smaller ratio, with
                            // the extra length on the other axis split evenly. Example: picture
                            // 4000x3000 and preview 800x480 give xscale 5 and yscale 6.25, so
                            // scale 5, xoffset 0 and yoffset (3000-2400)/2 = 300.
                            double xscale = CameraBitmap.Width / (double) _PreviewSize.Width;
                            double yscale = CameraBitmap.Height / (double) _PreviewSize.Height;
                            var scale = Math.Min(xscale, yscale);
                            var xoffset = xscale > yscale ? (int) (CameraBitmap.Width - (_PreviewSize.Width * yscale)) / 2 : 0;
                            var yoffset = yscale > xscale ? (int) (CameraBitmap.Height - (_PreviewSize.Height * xscale)) / 2 : 0;
                            src = new List<System.Drawing.Point>();
                            foreach (var pt in _PreviewDocBounds)
                                src.Add(new System.Drawing.Point((int) (pt.X * scale) + xoffset, (int) (pt.Y * scale) + yoffset));
                        }

                        if (src != null && src.Count == 4)
                        {
                            var pt1 = new Point(src[0].X, src[0].Y);
                            var pt2 = new Point(src[1].X, src[1].Y);
                            var pt3 = new Point(src[2].X, src[2].Y);
                            var pt4 = new Point(src[3].X, src[3].Y);

                            // The output size takes the longer of each pair of opposite edges: top
                            // or bottom for the width, left or right for the height.
                            var top = (int) Math.Sqrt(Math.Pow(pt2.X - pt1.X, 2) + Math.Pow(pt2.Y - pt1.Y, 2));
                            var bottom = (int) Math.Sqrt(Math.Pow(pt3.X - pt4.X, 2) + Math.Pow(pt3.Y - pt4.Y, 2));
                            var width = Math.Max(top, bottom);

                            var left = (int) Math.Sqrt(Math.Pow(pt4.X - pt1.X, 2) + Math.Pow(pt4.Y - pt1.Y, 2));
                            var right = (int) Math.Sqrt(Math.Pow(pt3.X - pt2.X, 2) + Math.Pow(pt3.Y - pt2.Y, 2));
                            var height = Math.Max(left, right);

                            // One side then grows to match the aspect ratio estimated from the
                            // perspective: if that estimate is narrower than width/height the
                            // height grows, otherwise the width. Example: edges of 800x600 (1.33)
                            // with an estimate of 0.75 give height 800/0.75 = 1066.
                            double aspect1 = width / (double) height;
                            double aspect2 = GetRealAspectRatio(CameraBitmap.Width, CameraBitmap.Height, pt1, pt2, pt4, pt3);
                            if (aspect2 < aspect1)
                                height = (int) (width / aspect2);
                            else
                                width = (int) (height * aspect2);

                            // Four-channel 8-bit matrices match the RGBA layout that
                            // Utils.BitmapToMat gives for an ARGB_8888 bitmap, so the result
                            // converts straight back to a bitmap.
                            using (var doc_mat = new Mat(height, width, Org.Opencv.Core.CvType.Cv8uc4))
                            {
                                using (var src_mat = new Mat())
                                {
                                    Utils.BitmapToMat(CameraBitmap, src_mat);
                                    using (var src_list = new Mat(4, 1, Org.Opencv.Core.CvType.Cv32fc2))
                                    {
                                        // Source corners in top-left, top-right, bottom-right,
                                        // bottom-left order map to (0,0), (width,0),
                                        // (width,height) and (0,height).
                                        src_list.Put(0, 0, new double[] { pt1.X, pt1.Y, pt2.X, pt2.Y, pt3.X, pt3.Y, pt4.X, pt4.Y });
                                        using (var dst_list = new Mat(4, 1, Org.Opencv.Core.CvType.Cv32fc2))
                                        {
                                            dst_list.Put(0, 0, new double[] { 0, 0, width, 0, width, height, 0, height });
                                            using (var transform = Imgproc.GetPerspectiveTransform(src_list, dst_list))
                                            {
                                                Imgproc.WarpPerspective(src_mat, doc_mat, transform, doc_mat.Size());
                                            }
                                        }
                                    }
                                }
                                bmp = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                                Utils.MatToBitmap(doc_mat, bmp);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.GetMessage());
                }
                return bmp;
            }

            /// <summary>
            /// Estimates the true width-to-height ratio of a rectangle seen in perspective from its
            /// four corners, measured from the image centre, by solving for m, n and a focal term
            /// f2. The argument order is top-left, top-right, bottom-left, bottom-right.
            /// </summary>
            public double GetRealAspectRatio(int w, int h, Point tl, Point tr, Point bl, Point br)
            {
                // Integer division happens before the conversion to double, so an odd image size
                // puts the centre half a pixel off.
                double w2 = w / 2;
                double h2 = h / 2;

                var x0 = tl.X - w2;
                var y0 = tl.Y - h2;
                var x1 = tr.X - w2;
                var y1 = tr.Y - h2;
                var x2 = bl.X - w2;
                var y2 = bl.Y - h2;
                var x3 = br.X - w2;
                var y3 = br.Y - h2;

                var m = ((y0 - y3) * x2 - (x0 - x3) * y2 + x0 * y3 - y0 * x3) / ((y1 - y3) * x2 - (x1 - x3) * y2 + x1 * y3 - y1 * x3);
                var n = ((y0 - y3) * x1 - (x0 - x3) * y1 + x0 * y3 - y0 * x3) / ((y2 - y3) * x1 - (x2 - x3) * y1 + x2 * y3 - y2 * x3);
                var f2 = -((n * y2 - y0) * (m * y1 - y0) + (n * x2 - x0) * (m * x1 - x0)) / ((n - 1) * (m - 1));
                var w3 = Math.Sqrt((Math.Pow(m - 1, 2) + Math.Pow(m * y1 - y0, 2) / f2 + Math.Pow(m * x1 - x0, 2) / f2) /
                                   (Math.Pow(n - 1, 2) + Math.Pow(n * y2 - y0, 2) / f2 + Math.Pow(n * x2 - x0, 2) / f2));

                // When f2 is negative, or m and n are both 1 so that (n-1)(m-1) is zero, the
                // result falls back to the top edge length divided by the left edge length.
                if (f2 < 0 || (m == 1 && n == 1))
                {
                    w3 = Math.Sqrt((Math.Pow(y1 - y0, 2) + Math.Pow(x1 - x0, 2)) / (Math.Pow(y2 - y0, 2) + Math.Pow(x2 - x0, 2)));
                }

                return w3;
            }

            /// <summary>
            /// Runs after FixImage: shows the processed picture with its size in KB (byte count
            /// divided by 1024) and asks whether to use it. Yes (index 0) goes through CheckResize
            /// to SaveFile; No clears the shot and restarts the preview for another try.
            /// </summary>
            public void KeepImage(TaskInstance task)
            {
                if (CameraData != null && CameraBitmap != null)
                {
                    CameraImage = new ImageView(this.Activity);
                    CameraImage.SetImageBitmap(CameraBitmap);
                    var size = " (" + (CameraData.Length / FileField.MaxThumbnailSize).ToString() + " KB)";
                    MessageBox.Ask(Res.MsgUsePicture + size, null, new string[] { Res.DlgYes, Res.DlgNo }, (int button) => {
                        if (button == 0)
                        {
                            this.CheckResize(this.SaveFile);
                        }
                        else
                        {
                            this.ClearCameraData();
                            _Camera!.StartPreview();
                            _PreviewActive = true;
                        }
                    }, CameraImage);
                }
            }


            /// <summary>
            /// Follows the same order of rules as SelectUri but in whole percents: FixedScale, then
            /// MaxSize, then an interactive choice when AskResize or SizeLimit is set; otherwise
            /// completion runs at once. Returns without calling completion when there is no
            /// picture.
            /// </summary>
            void CheckResize(System.Action completion)
            {
                if (CameraData == null || CameraBitmap == null)
                    return;
                // Size in KB, truncated; FixedScale applies only above 10 here.
                int size = (int) this.CameraData.Length / MaxThumbnailSize;

                if (_Parent.FileData.FixedScale > 0 && _Parent.FileData.FixedScale < 100 && size > 10)
                {
                    Resize(_Parent.FileData.FixedScale, completion);
                    return;
                }

                if (_Parent.FileData.MaxSize > 0)
                {
                    double scale = 1.0;
                    var newWidth = this.CameraBitmap!.Width;
                    var newHeight = this.CameraBitmap!.Height;
                    var maxdim = Math.Max(this.CameraBitmap!.Width, this.CameraBitmap!.Height);
                    if (_Parent.FileData.MaxSize < maxdim)
                    {
                        // Example: MaxSize 2000 on a 4000x3000 picture gives scale 0.5, target
                        // 2000x1500, passed as 50 percent with explicit dimensions. A picture
                        // already within MaxSize is re-encoded at 100 percent.
                        scale = _Parent.FileData.MaxSize / (double) maxdim;
                        newWidth = (int) Math.Round(newWidth * scale);
                        newHeight = (int) Math.Round(newHeight * scale);
                    }
                    Resize((int) Math.Round((scale * 100.0)), completion, newWidth, newHeight);
                    return;
                }

                if (_Parent.FileData.AskResize || _Parent.FileData.SizeLimit != 0)
                {
                    //
                    // see if they want to resize it first
                    //
                    int[] scales = new int[] { 100, 75, 50, 25, 10 };
                    string[] labels = new string[] { Res.ButtonFull, "3/4", "1/2", "1/4", "1/10" };
                    var choices = new List<string>();
                    var start_offset = 0;
                    for (int i = 0; i < labels.Length && choices.Count < 3; i++)
                    {
                        // Integer estimate: KB times the square of the percent divided by 10000.
                        // Example: 3000 KB at 50 gives 3000*2500/10000 = 750.
                        int new_size_kb = size * scales[i] * scales[i] / 10000;
                        if (_Parent.FileData.SizeLimit != 0 && new_size_kb > _Parent.FileData.SizeLimit)
                        {
                            start_offset = i + 1;
                            continue;
                        }
                        string label = labels[i] + " (" + new_size_kb.ToString() + "KB)";
                        choices.Add(label);
                    }
                    if (choices.Count == 0)
                    {
                        int new_size_kb = size * scales.Last() * scales.Last() / 10000;
                        throw new Exception(Res.ErrFileTooLarge.Fmt(new_size_kb, _Parent.FileData.SizeLimit));
                    }

                    var option_skip = 0;
                    if (choices.Count < 3)
                    {
                        choices.Insert(0, Res.ButtonCancel);
                        option_skip = 1;
                    }

                    MessageBox.Ask(Res.DlgSelectImageSize, Res.DlgSelectImageSizeMsg, choices.ToArray(), (int b) => {
                        if (b >= option_skip)
                        {
                            var s = b - option_skip + start_offset;
                            // Full size skips the resize and re-encode and runs completion
                            // directly.
                            if (scales[s] != 100)
                            {
                                Resize(scales[s], completion);
                                return;
                            }
                            completion.Invoke();
                        }
                    });
                }
                else
                {
                    completion.Invoke();
                }
            }

            /// <summary>
            /// Background resize. Explicit width and height are used when given; otherwise each
            /// side is scaled by the percent with integer division, e.g. 4000 at 75 gives 3000.
            /// SaveBitmap re-encodes the result, and completion runs when the task ends.
            /// </summary>
            void Resize(int scale, System.Action completion, int width = 0, int height = 0)
            {
                DrabelioActivity.CurrentActivity.Manager.StartProc(task => {
                    task.Init(Res.MsgConvertImage, 2);

                    task.Step(Res.MsgRotateResizeImage);
                    try
                    {
                        if (width <= 0)
                            width = this.CameraBitmap!.Width * scale / 100;
                        if (height <= 0)
                            height = this.CameraBitmap!.Height * scale / 100;
                        var bit2 = Bitmap.CreateScaledBitmap(this.CameraBitmap!, width, height, true);
                        this.CameraBitmap!.Dispose();
                        this.CameraBitmap = bit2;
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine(e.GetMessage());
                    }

                    task.Step(Res.MsgConvertToJPG);
                    SaveBitmap();
                }, task => {
                    completion.Invoke();
                }, true);
            }


            /// <summary>
            /// Handles single-finger releases only, and only while the preview runs. A release on
            /// the overlay's shutter circle starts a capture; anywhere else sets a focus area
            /// around the touch and starts autofocus.
            /// </summary>
            void OnTouch(object? sender, View.TouchEventArgs e)
            {
                if (_Wrapper == null || _Preview == null || _Overlay == null || !_PreviewActive)
                {
                    System.Console.WriteLine("Ignore camera touch event: " + e.Event.Action.ToString());
                    return;
                }
                if (e.Event.PointerCount == 1 && e.Event.Action == MotionEventActions.Up)
                {
                    var pos = new Point((int) e.Event.GetX(), (int) e.Event.GetY());
                    // Converts the touch from frame coordinates into preview coordinates, the
                    // space that ButtonRect and the focus mapping use.
                    var bpos = _Frame!.ConvertToView(pos, _Preview);

                    if (_Overlay.ButtonRect.Contains(bpos.X, bpos.Y))
                    {
                        // Cleared before posting so that repeated taps cannot queue a second
                        // capture; KeepImage sets it again when the shot is rejected.
                        _PreviewActive = false;
                        _Frame.Post(this.TakePicture);
                    }
                    else
                    {
                        // Maps preview pixels into the camera's -1000..1000 focus space. Example:
                        // a 1000x1500 preview touched at (500,1500) maps to (0,1000); the square
                        // around it, (-50,950)-(50,1050), is clipped to (-50,950)-(50,999).
                        var xscale = 2000.0 / _Preview.Width;
                        var yscale = 2000.0 / _Preview.Height;
                        bpos = new Point((int) (bpos.X * xscale) - 1000, (int) (bpos.Y * yscale) - 1000);
                        var box = new Android.Graphics.Rect(-1000 + 1, -1000 + 1, 1000 - 1, 1000 - 1);

                        var outerRect = new Android.Graphics.Rect(bpos.X - FocusSize, bpos.Y - FocusSize, bpos.X + FocusSize, bpos.Y + FocusSize);
                        outerRect.Intersect(box);
                        try
                        {
                            var param = _Camera!.GetParameters();
                            var area = new Android.Hardware.Camera.Area(outerRect, FocusWeight);
                            param.FocusAreas = new List<Android.Hardware.Camera.Area>() { area };
                            _Camera.SetParameters(param);
                            _Camera.AutoFocus(this);
                        }
                        catch (Exception x)
                        {
                            System.Console.WriteLine("Exception on focus: " + x.GetMessage());
                        }
                    }
                    
                }
            }

            /// <summary>
            /// The focus result is only logged; taking a picture does not wait for it.
            /// </summary>
            public void OnAutoFocus(bool success, Android.Hardware.Camera camera)
            {
                System.Console.WriteLine("AutoFocus success=" + success.ToString());
            }


            /// <summary>
            /// Runs SetupCamera again when the frame's layout changes; SetupCamera returns early if
            /// the size is unchanged.
            /// </summary>
            void OnFrameLayoutChange(object? sender, View.LayoutChangeEventArgs e)
            {
                if (_Camera != null)
                {
                    this.SetupCamera(this.Top.Width, this.Top.Height);
                }
            }


            //
            // Implements TextureView.ISurfaceTextureListener
            //

            public void OnSurfaceTextureAvailable(Android.Graphics.SurfaceTexture surface, int width, int height)
            {
                try
                {
                    // Once the preview texture exists, opens the first back-facing camera (or
                    // camera 0 if none faces back), sizes the preview to the view and starts it.
                    _TestingPreviewImage = false;
                    _CameraID = -1;
                    var numCams = Android.Hardware.Camera.NumberOfCameras;
                    var camInfo = new Android.Hardware.Camera.CameraInfo();
                    for (var i = 0; i < numCams && _CameraID == -1; i++)
                    {
                        Android.Hardware.Camera.GetCameraInfo(i, camInfo);
                        if (camInfo.Facing == Android.Hardware.CameraFacing.Back)
                            _CameraID = i;
                    }
                    if (_CameraID == -1 && numCams > 0)
                        _CameraID = 0;
                    if (_CameraID != -1)
                    {
                        _Camera = Android.Hardware.Camera.Open(_CameraID);
                        if (_Camera != null)
                        {
                            _Camera.SetPreviewTexture(_Preview!.SurfaceTexture);
                            this.SetupCamera(this.Top!.Width, this.Top!.Height);
                            _Camera.StartPreview();
                            _PreviewActive = true;
                        }
                    }
                }
                catch (Exception x)
                {
                    // Any failure releases a camera that was only partly set up and shows an error
                    // whose dismissal closes the window. When the camera permission is missing,
                    // the message says so instead of showing the exception text.
                    if (_Camera != null)
                    {
                        _PreviewActive = false;
                        _Camera.StopPreview();
                        _Camera.Release();
                        _Camera = null;
                    }
                    if (!DrabelioActivity.CurrentActivity.HasPermissionFor(Android.Manifest.Permission.Camera))
                    {
                        var m = string.Format("{0}\n{1}", Res.LabelNoCameraAvailable, Res.PermissionNeeded);
                        MessageBox.Show(Res.ErrFailedToInitCamera, m, this.OnBackPressed);
                    }
                    else
                        MessageBox.Show(Res.ErrFailedToInitCamera, x.GetMessage(), this.OnBackPressed);
                }
            }

            /// <summary>
            /// Returning true tells the TextureView it may release the texture, now that the camera
            /// no longer draws into it.
            /// </summary>
            public bool OnSurfaceTextureDestroyed(Android.Graphics.SurfaceTexture surface)
            {
                if (_Camera != null)
                {
                    _PreviewActive = false;
                    _Camera.StopPreview();
                    _Camera.Release();
                    _Camera = null;
                }
                return true;
            }

            public void OnSurfaceTextureSizeChanged(Android.Graphics.SurfaceTexture surface, int width, int height)
            {
            }

            /// <summary>
            /// In document mode, samples every fourth frame while no detection pass is running:
            /// copies the frame into _PreviewBitmap at _PreviewSize and queues detection on the
            /// thread pool.
            /// </summary>
            public void OnSurfaceTextureUpdated(Android.Graphics.SurfaceTexture surface)
            {
                if (!_TestingPreviewImage && _Parent.FileData.DocumentMode)
                {
                    _DocumentCounter++;
                    if (_DocumentCounter >= _DocumentSkipCount)
                    {
                        _DocumentCounter = 0;
                        if (_PreviewBitmap == null || _PreviewBitmap.Width != _PreviewSize.Width || _PreviewBitmap.Height != _PreviewSize.Height)
                        {
                            System.Console.WriteLine("Rebuild preview bitmap as " + _PreviewSize.ToString());
                            if (_PreviewBitmap != null)
                                _PreviewBitmap.Dispose();
                            _PreviewBitmap = Bitmap.CreateBitmap(_PreviewSize.Width, _PreviewSize.Height, Bitmap.Config.Argb8888!);
                        }
                        _Preview!.GetBitmap(_PreviewBitmap);
                        _TestingPreviewImage = true;
                        System.Threading.ThreadPool.QueueUserWorkItem(this.FindDocumentBounds);
                    }
                }
            }

            /// <summary>
            /// Thread-pool worker. Updates the shared outline under the lock, and always clears
            /// _TestingPreviewImage and asks the UI thread to redraw the overlay, even after an
            /// error.
            /// </summary>
            void FindDocumentBounds(object? state)
            {
                try
                {
                    if (_PreviewBitmap != null && _Overlay != null)
                    {
                        var bounds = FindDocumentBounds(_PreviewBitmap);
                        lock (this)
                        {
                            if (bounds != null)
                            {
                                _PreviewDocBounds = bounds;
                                _PreviewDocBoundsFails = 0;
                            }
                            else
                            {
                                _PreviewDocBoundsFails++;
                                if (_PreviewDocBoundsFails > _PreviewDocBoundsFailsMin)
                                    _PreviewDocBounds = null;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e);
                }
                finally
                {
                    _TestingPreviewImage = false;
                    DrabelioActivity.CurrentActivity.BeginSafeInvoke(() => {
                        _Overlay?.InvalidateSelf();
                    });
                }
            }


            /// <summary>
            /// Looks for the document as the largest four-sided contour. The image is shrunk to a
            /// quarter on each side, turned grey, blurred, edge-detected and traced into contours
            /// sorted largest first. Returns the corners at full scale, or null when none is found.
            /// </summary>
            List<System.Drawing.Point>? FindDocumentBounds(Bitmap bitmap)
            {
                const int scale = 4;
                List<System.Drawing.Point>? pts = null;
                try
                {
                    // The flag is set before loading, so OpenCV initialisation is attempted only
                    // once per process even if it fails.
                    if (!OpenCvInit)
                    {
                        OpenCvInit = true;
                        OpenCVLoader.InitDebug();
                    }

                    //
                    //
                    // https://stackoverflow.com/questions/51797202/detect-documents-and-crop-them-in-android
                    //
                    //

                    var originalMat = new Mat();
                    var origBitmap = Bitmap.CreateScaledBitmap(bitmap, bitmap.Width / scale, bitmap.Height / scale, true);
                    var minimumArea = origBitmap.Width * origBitmap.Height / 100.0;
                    Utils.BitmapToMat(origBitmap, originalMat);
                    origBitmap.Dispose();
                    var grayMat = new Mat();
                    Imgproc.CvtColor(originalMat, grayMat, Imgproc.ColorBgra2gray);
                    originalMat.Dispose();

                    Imgproc.GaussianBlur(grayMat, grayMat, new Org.Opencv.Core.Size(5, 5), 0);
                    Imgproc.Canny(grayMat, grayMat, 50, 150);

                    IList<MatOfPoint> contours = new Android.Runtime.JavaList<MatOfPoint>();
                    var hierarchy = new Mat();
                    Imgproc.FindContours(grayMat, contours, hierarchy, Imgproc.RetrList, Imgproc.ChainApproxSimple);

                    hierarchy.Dispose();
                    grayMat.Dispose();

                    var sortedContours = new List<MatOfPoint>(contours);
                    contours.Clear();
                    // Sorts by area, largest first. The difference is truncated to int, so areas
                    // less than one unit apart compare as equal.
                    sortedContours.Sort((MatOfPoint x, MatOfPoint y) => {
                        double xarea = Imgproc.ContourArea(x);
                        return (int) (Imgproc.ContourArea(y) - xarea);
                    });

                    MatOfPoint2f? approxCurve = null;

                    foreach (var contour in sortedContours)
                    {
                        double contourArea = Imgproc.ContourArea(contour);
                        if (contourArea < minimumArea) break;
                        var approxContour = new MatOfPoint2f();
                        var contour2f = new MatOfPoint2f();
                        contour.ConvertTo(contour2f, Org.Opencv.Core.CvType.Cv32fc2);
                        // Each contour is simplified with a tolerance of 2% of its perimeter, and
                        // the first one that becomes exactly four points is used. A contour under
                        // 1% of the shrunk image's area ends the search, since all later ones are
                        // smaller.
                        Imgproc.ApproxPolyDP(contour2f, approxContour, Imgproc.ArcLength(contour2f, true) * 0.02, true);
                        if (approxContour.Total() == 4)
                        {
                            approxCurve = approxContour;
                            break;
                        }
                    }

                    if (approxCurve != null)
                    {
                        Org.Opencv.Core.Point[] pts2 = approxCurve.ToArray();
                        var list1 = new List<Org.Opencv.Core.Point>(pts2);
                        // Corner order: smallest x+y is top-left, largest x+y is bottom-right,
                        // smallest y-x is top-right, largest y-x is bottom-left. Example: (0,0),
                        // (10,0), (10,10), (0,10) come out in that same order.
                        list1.Sort((Org.Opencv.Core.Point a, Org.Opencv.Core.Point b) => (a.Y + a.X).CompareTo(b.Y + b.X));
                        var list2 = new List<Org.Opencv.Core.Point>(pts2);
                        list2.Sort((Org.Opencv.Core.Point a, Org.Opencv.Core.Point b) => (a.Y - a.X).CompareTo(b.Y - b.X));
                        var list3 = new List<Org.Opencv.Core.Point>()
                        {
                            list1.First(), list2.First(), list1.Last(), list2.Last()
                        };
                        pts = new List<System.Drawing.Point>();
                        // Each coordinate is truncated and then multiplied by 4 to undo the
                        // shrink.
                        foreach (var pt in list3)
                            pts.Add(new System.Drawing.Point((int) pt.X * scale, (int) pt.Y * scale));
                    }

                    foreach (var contour in sortedContours)
                        contour.Dispose();
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e);
                }
                return pts;
            }
            

            /// <summary>
            /// Configures the camera for the view size minus margins: continuous-picture focus if
            /// supported, else auto; auto flash when available; JPEG output at CameraJpegQuality;
            /// the largest preview that fits the view; the largest picture size. The preview is
            /// stopped around the parameter change, and the wrapper is finally sized to the
            /// preview's aspect ratio.
            /// </summary>
            public void SetupCamera(int width, int height)
            {
                width -= Constants.Margin * 2;
                height -= Constants.Margin * 2;
                if (width == _CameraWidth && height == _CameraHeight)
                    return;

                _CameraWidth = width;
                _CameraHeight = height;
                if (_PreviewActive)
                    _Camera!.StopPreview();

                var parameters = _Camera!.GetParameters();

                if (parameters.SupportedFocusModes != null)
                {
                    if (parameters.SupportedFocusModes.Contains(Android.Hardware.Camera.Parameters.FocusModeContinuousPicture))
                        parameters.FocusMode = Android.Hardware.Camera.Parameters.FocusModeContinuousPicture;
                    else if (parameters.SupportedFocusModes.Contains(Android.Hardware.Camera.Parameters.FocusModeAuto))
                        parameters.FocusMode = Android.Hardware.Camera.Parameters.FocusModeAuto;

                }
                if (parameters.SupportedFlashModes != null)
                {
                    if (parameters.SupportedFlashModes.Contains(Android.Hardware.Camera.Parameters.FlashModeAuto))
                        parameters.FlashMode = Android.Hardware.Camera.Parameters.FlashModeAuto;
                }

                parameters.PictureFormat = (ImageFormatType) Android.Graphics.ImageFormatType.Jpeg;
                parameters.JpegQuality = CameraJpegQuality;

                _PreviewSize = new System.Drawing.Size(0, 0);
                // Picks the supported preview with the largest area that fits in both dimensions.
                // If none fits, _PreviewSize stays 0x0 and the camera's current preview size is
                // left unchanged.
                foreach (var size in parameters.SupportedPreviewSizes!)
                {
                    if (width >= size.Width && height >= size.Height)
                    {
                        var px = _PreviewSize.Width * _PreviewSize.Height;
                        var py = size.Width * size.Height;
                        if (_PreviewSize.Width == 0 || _PreviewSize.Height == 0 || py > px)
                            _PreviewSize = new System.Drawing.Size(size.Width, size.Height);
                    }
                }
                if (_PreviewSize.Width != 0 || _PreviewSize.Height != 0)
                    parameters.SetPreviewSize(_PreviewSize.Width, _PreviewSize.Height);

                var pictureSize = new System.Drawing.Size(0, 0);
                foreach (var size in parameters.SupportedPictureSizes!)
                {
                    var px = pictureSize.Width * pictureSize.Height;
                    var py = size.Width * size.Height;
                    if (pictureSize.Width == 0 || pictureSize.Height == 0 || py > px)
                        pictureSize = new System.Drawing.Size(size.Width, size.Height);
                }
                if (pictureSize.Width != 0 || pictureSize.Height != 0)
                    parameters.SetPictureSize(pictureSize.Width, pictureSize.Height);

                _Camera.SetParameters(parameters);
                if (_PreviewActive)
                    _Camera.StartPreview();

                // FixRotation returns whether the screen is vertical. The stored size is then
                // swapped so it is portrait on a vertical screen and landscape otherwise.
                var fix = FixRotation();
                if ((fix && _PreviewSize.Width > _PreviewSize.Height) || (!fix && _PreviewSize.Width < _PreviewSize.Height))
                    _PreviewSize = new System.Drawing.Size(_PreviewSize.Height, _PreviewSize.Width);


                // Fits the preview's aspect ratio inside the view. Example: a 480x640 preview
                // (0.75) in a 1000x1000 view gives a 750x1000 wrapper.
                var imageRatio = (float) _PreviewSize.Width / _PreviewSize.Height;
                var viewRatio = width / (float) height;
                int sizeX = 0;
                int sizeY = 0;
                if (imageRatio > viewRatio)
                {
                    sizeX = width;
                    sizeY = (int) (sizeX / imageRatio);
                }
                else
                {
                    sizeY = height;
                    sizeX = (int) (sizeY * imageRatio);
                }

                var layout = new LinearLayout.LayoutParams(sizeX, sizeY);
                layout.Gravity = GravityFlags.Center;
                _Wrapper!.LayoutParameters = layout;
            }

            /// <summary>
            /// Returns whether the screen is taller than wide. When the display rotation has
            /// changed since the last call, it recomputes CameraOrientation from the sensor
            /// orientation and the screen rotation and applies it to the preview.
            /// </summary>
            public bool FixRotation()
            {
                var display = DrabelioActivity.CurrentActivity.WindowManager!.DefaultDisplay!;
                var size = new Point();
                display.GetSize(size);
                var orientation = display.Rotation;
                var vertical = size.Y > size.X;

                if (_Camera != null && (int) orientation != _OldRotation) // screen rotation
                {
                    _OldRotation = (int) orientation;
                    var camInfo = new Android.Hardware.Camera.CameraInfo();
                    Android.Hardware.Camera.GetCameraInfo(_CameraID, camInfo);
                    var degrees = 0;
                    switch (orientation)
                    {
                        case SurfaceOrientation.Rotation0:
                            degrees = 0;
                            break;
                        case SurfaceOrientation.Rotation90:
                            degrees = 90;
                            break;
                        case SurfaceOrientation.Rotation180:
                            degrees = 180;
                            break;
                        case SurfaceOrientation.Rotation270:
                            degrees = 270;
                            break;
                    }

                    // Example: a back camera with sensor orientation 90 gives 90 at rotation 0 and
                    // 0 at rotation 90. For a front camera the sum is subtracted from 360, so
                    // sensor 270 at rotation 0 gives 90.
                    if (camInfo.Facing == Android.Hardware.CameraFacing.Front)
                    {
                        CameraOrientation = (camInfo.Orientation + degrees) % 360;
                        CameraOrientation = (360 - CameraOrientation) % 360;
                    }
                    else
                    {
                        CameraOrientation = (camInfo.Orientation - degrees + 360) % 360;
                    }

                    _Camera!.SetDisplayOrientation(CameraOrientation);
                }

                return vertical;
            }


            /// <summary>
            /// Drawable laid over the preview: draws the detected document outline in green and a
            /// red shutter circle with a white ring, and records the circle's bounds in ButtonRect
            /// for OnTouch to hit-test.
            /// </summary>
            public class CameraOverlay: Android.Graphics.Drawables.Drawable
            {
                CameraWindow _Parent;
                public Android.Graphics.Rect ButtonRect;

                /// <summary>
                /// Reports itself as transparent, so the preview stays visible beneath the overlay.
                /// </summary>
                public override int Opacity => (int) Format.Transparent;

                public CameraOverlay(CameraWindow parent)
                {
                    _Parent = parent;
                    ButtonRect = new Android.Graphics.Rect(0, 0, 1, 1);
                }

                public override void Draw(Canvas canvas)
                {
                    // Draws nothing until the window's views exist, or after Cleanup has set them
                    // to null.
                    if (_Parent == null || _Parent._Wrapper == null || _Parent._Preview == null || _Parent._Overlay == null)
                        return;
                    var iconSize = Constants.IconSize;
                    var iconMargin = Constants.Margin * 2;
                    var strokeWidth = (int) (4 * DrabelioApplication.DeviceDensity);

                    var vertical = canvas.Height > canvas.Width;
                    var bounds = new Android.Graphics.Rect(0, 0, canvas.Width, canvas.Height);
                    var paint = new Paint();

                    lock (_Parent)
                    {
                        if (_Parent._PreviewDocBounds != null && _Parent._PreviewDocBounds.Count > 1)
                        {
                            // Outline points are in _PreviewSize coordinates; they are scaled by
                            // the width ratio only, and the same factor is used for both axes.
                            float scale = (float) canvas.Width / _Parent._PreviewSize.Width;
                            var path = new Android.Graphics.Path();
                            path.MoveTo(_Parent._PreviewDocBounds[0].X * scale, _Parent._PreviewDocBounds[0].Y * scale);
                            for (int i = 1; i < _Parent._PreviewDocBounds.Count; i++)
                                path.LineTo(_Parent._PreviewDocBounds[i].X * scale, _Parent._PreviewDocBounds[i].Y * scale);
                            path.Close();
                            paint.Color = Color.Green;
                            paint.SetStyle(Paint.Style.Stroke);
                            paint.StrokeWidth = strokeWidth;
                            canvas.DrawPath(path, paint);
                        }
                    }

                    // The shutter is centred at the bottom on a vertical canvas and centred on the
                    // right side otherwise, inset by twice the margin.
                    if (vertical)
                        ButtonRect = new Android.Graphics.Rect(bounds.CenterX() - iconSize / 2, bounds.Bottom - iconMargin - iconSize,
                                                               bounds.CenterX() + iconSize / 2, bounds.Bottom - iconMargin);
                    else
                        ButtonRect = new Android.Graphics.Rect(bounds.Right - iconMargin - iconSize, bounds.CenterY() - iconSize / 2,
                                                               bounds.Right - iconMargin, bounds.CenterY() + iconSize / 2);

                    paint.Color = Color.Red;
                    paint.SetStyle(Paint.Style.FillAndStroke);
                    paint.StrokeWidth = 1.0f;
                    canvas.DrawCircle(ButtonRect.CenterX(), ButtonRect.CenterY(), iconSize / 2, paint);
                    paint.Color = Color.White;
                    paint.SetStyle(Paint.Style.Stroke);
                    paint.StrokeWidth = strokeWidth;
                    canvas.DrawCircle(ButtonRect.CenterX(), ButtonRect.CenterY(), iconSize / 2, paint);
                }

                /// <summary>
                /// Required overrides of the Drawable base; alpha and colour filters are ignored.
                /// </summary>
                public override void SetAlpha(int alpha)
                {
                }

                public override void SetColorFilter(ColorFilter? cf)
                {
                }
            }

        }

    }
}
