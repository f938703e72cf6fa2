/*
 * Wraps Android intents for opening URLs, maps, files, email and shares, runs queued HTTP GET
 * requests on one background thread, and draws text onto a mutable bitmap. The file actions get
 * their URI from GetContentUriForFile, then start an activity from
 * DrabelioActivity.CurrentActivity with read permission granted to the receiver. GetUrl,
 * GetUrlAbort and GetUrlBackground share the UrlRequests list and the UrlThread field, and each of
 * them locks the list to use them. PlatformBitmap decodes an image once, and AddText and Save then
 * work on that in-memory copy until Dispose.
 */
using Android.Content;
using Android.OS;
using Common;
using Lanlavo;
using Lanlavo.Locale;
using Locale = Lanlavo.Locale;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace UI
{
    public class External
    {
        /// <summary>
        /// Returns null for a null or empty path rather than throwing, so callers can pass an
        /// optional attachment straight through. With assureFileExists, a missing file throws a
        /// localized message naming only the file name, not the folder.
        /// </summary>
        public static Android.Net.Uri GetContentUriForFile(string file, bool assureFileExists)
        {
            Android.Net.Uri fileUri = null;
            if (!String.IsNullOrEmpty(file))
            {
                if (assureFileExists && !File.Exists(file)) throw new Exception(Locale.Res.ErrCantFindFile0.Fmt(Path.GetFileName(file)));

                try
                {
                    Java.IO.File javaFile = new Java.IO.File(file);

                    var sdkInt = (int)Android.OS.Build.VERSION.SdkInt;
                    if (sdkInt < 24)
                    {
                        fileUri = Android.Net.Uri.FromFile(javaFile);
                    }
                    else
                    {
                        fileUri = AndroidX.Core.Content.FileProvider.GetUriForFile(Android.App.Application.Context, Android.App.Application.Context.PackageName + ".fileprovider", javaFile);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is rethrown as a plain Exception that carries only the message
                    // text, so callers can't catch by the original exception type.
                    throw new Exception(ex.GetMessage());
                }
            }
            return fileUri;
        }

        public static void ShowMap(string map_info, bool show_route)
        {
            string url = "http://maps.google.com/maps?" + (show_route ? "f=d&daddr=" : "q=") + map_info;
            ShowUrl(url);
        }


        public static void ShowUrl(string url)
        {
            Intent vi = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
            // With no current activity, nothing is shown and no error is reported.
            if (DrabelioActivity.CurrentActivity != null) DrabelioActivity.CurrentActivity.StartActivity(vi);
        }

        public static void ShowFile(string filename)
        {
            // A path such as "Report.PDF" gives "pdf", which is the form the MIME lookup expects:
            // lower case and without the dot.
            string ext = Path.GetExtension(filename).ToLower().Replace(".", "");
            string type = Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(ext);
            if (!String.IsNullOrEmpty(type))
            {
                Intent vi = new Intent(Intent.ActionView);
                // Passing true means a missing file throws here. ShowFile doesn't catch it, so the
                // exception reaches the caller.
                var fileUri = GetContentUriForFile(filename, true);
                if (fileUri != null)
                {
                    vi.SetDataAndType(fileUri, type);
                    vi.SetFlags(Android.Content.ActivityFlags.GrantReadUriPermission);
                    if (DrabelioActivity.CurrentActivity != null) DrabelioActivity.CurrentActivity.StartActivity(vi);
                }
            }
            else
            {
                MessageBox.Show("Unsupported file type '" + ext + "'");
            }
        }

        public static void SendEmail(string to, string subject, string message, string file = null)
        {
            Intent emailIntent;
            // With no attachment, ACTION_SENDTO with a mailto: URI limits the chooser to email
            // apps. An attachment needs ACTION_SEND, which any app that accepts text/plain can
            // handle.
            if (file == null)
            {
                emailIntent = new Intent(Intent.ActionSendto);
                emailIntent.SetData(Android.Net.Uri.Parse("mailto:"));
            }
            else
            {
                emailIntent = new Intent(Intent.ActionSend);
                emailIntent.SetType("text/plain");
            }
            string[] recipient = to.Split(':').ToArray();
            emailIntent.PutExtra(Intent.ExtraEmail, recipient);
            emailIntent.PutExtra(Intent.ExtraSubject, subject);
            emailIntent.PutExtra(Intent.ExtraText, message);
            try
            {
                // A null file gives a null URI, so no attachment is added. A named file that
                // doesn't exist throws, and the catch below shows the error to the user.
                var fileUri = GetContentUriForFile(file, true);
                if (fileUri != null)
                {
                    emailIntent.PutExtra(Intent.ExtraStream, fileUri);
                    emailIntent.SetFlags(Android.Content.ActivityFlags.GrantReadUriPermission);
                }
                DrabelioActivity.CurrentActivity.StartActivity(Intent.CreateChooser(emailIntent, "Send Email..."));
            }
            catch (Exception ex)
            {
                MessageBox.Show("SendEmail failed", ex);
            }
        }

        /// <summary>
        /// Every failure, including a missing file, is shown in a message box instead of reaching
        /// the caller.
        /// </summary>
        public static void FileShare(string file, string title)
        {
            if (String.IsNullOrEmpty(title)) title = "Share file";

            try
            {
                if (!File.Exists(file)) throw new Exception(Locale.Res.ErrCantFindFile0.Fmt(Path.GetFileName(file)));

                var fileUri = GetContentUriForFile(file, true);

                var extension = Android.Webkit.MimeTypeMap.GetFileExtensionFromUrl(fileUri.ToString());
                var mimeType = Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension.ToLower());
                if (string.IsNullOrEmpty(mimeType)) mimeType = "*/*";

                var intent = new Intent(Intent.ActionSend);
                intent.SetType(mimeType);
                intent.SetFlags(Android.Content.ActivityFlags.GrantReadUriPermission);

                intent.PutExtra(Intent.ExtraStream, fileUri);
                DrabelioActivity.CurrentActivity.StartActivity(Intent.CreateChooser(intent, title));
            }
            catch (Exception ex)
            {
                MessageBox.Show("FileShare failed", ex);
            }
        }


        /// <summary>
        /// One queued request. Tag lets a caller abort it later, and Action receives either the
        /// response body or an error message.
        /// </summary>
        private class UrlRequestNode
        {
            public string Url { get; private set; }
            public object Tag { get; private set; }
            public UrlDelegate Action { get; private set; }

            public UrlRequestNode(string u, object tag, UrlDelegate a)
            {
                Url = u;
                Tag = tag;
                Action = a;
            }
        }
        public delegate void UrlDelegate(string response);

        /// <summary>
        /// Pending requests in arrival order. The head stays in the list while it is being
        /// downloaded, so GetUrlAbort can still remove it. The list is also the lock object that
        /// guards UrlThread.
        /// </summary>
        private static List<UrlRequestNode> UrlRequests = new List<UrlRequestNode>();
        private static Thread UrlThread = null;

        /// <summary>
        /// Queues the request and starts the worker thread only if none is running, so requests are
        /// fetched one at a time, in order.
        /// </summary>
        public static void GetUrl(string url, object tag, UrlDelegate action)
        {
            lock (UrlRequests)
            {
                UrlRequests.Add(new UrlRequestNode(url, tag, action));

                if (UrlThread == null)
                {
                    UrlThread = new Thread(() => GetUrlBackground());
                    UrlThread.Start();
                }
            }
        }

        /// <summary>
        /// Removes only the first request whose tag matches under ==, which for object operands is
        /// reference equality. If that request is already downloading, the worker drops its result
        /// when the download finishes.
        /// </summary>
        public static void GetUrlAbort(object tag)
        {
            lock (UrlRequests)
            {
                var abort = UrlRequests.Find(n => n.Tag == tag);
                if (abort != null)
                    UrlRequests.Remove(abort);
            }
        }

        /// <summary>
        /// The worker loop. It reads the head of the queue, downloads it outside the lock, then
        /// delivers the result unless the request was aborted meanwhile.
        /// </summary>
        public static void GetUrlBackground()
        {
            bool done = false;
            while (!done)
            {
                UrlRequestNode req = null;
                lock (UrlRequests)
                {
                    if (UrlRequests.Count > 0) req = UrlRequests[0];
                    else
                    {
                        // UrlThread is cleared under the same lock that GetUrl holds while adding.
                        // A request added right after this point therefore starts a new worker
                        // instead of waiting on one that is exiting.
                        UrlThread = null;
                        done = true;
                    }
                }

                if (req != null)
                {
                    try
                    {
                        using (Stream stream = WebRequest.Create(req.Url).GetResponse().GetResponseStream())
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string result = reader.ReadToEnd();
                            lock (UrlRequests)
                            {
                                // If the head is no longer this request, GetUrlAbort removed it
                                // during the download, so the result is dropped and the callback
                                // never runs.
                                if (UrlRequests.Count == 0 || req != UrlRequests[0]) req = null; // URL has been aborted by some thread
                                if (req != null) UrlRequests.Remove(req);
                            }
                            // The callback is posted to the top view of the current activity, so
                            // it runs on the UI thread, not on this worker.
                            if (req != null) DrabelioActivity.CurrentActivity.Top.Post(() => req.Action(result));
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (UrlRequests)
                        {
                            if (UrlRequests.Count == 0 || req != UrlRequests[0]) req = null; // URL has been aborted by some thread
                            if (req != null) UrlRequests.Remove(req);
                        }
                        // Errors go to the same callback as a message string, so the callback
                        // can't tell a failed download from a response body.
                        if (req != null) DrabelioActivity.CurrentActivity.Top.Post(() => req.Action(ex.GetMessage()));
                    }
                }
            }
            UrlThread = null;
        }

    }

    /// <summary>
    /// An image decoded into memory as a mutable ARGB_8888 bitmap. Text can be drawn onto it and it
    /// can be encoded again. After Dispose, Output is null, so Save and AddText must not be called.
    /// </summary>
    public class PlatformBitmap : IDisposable
    {
        public string Filename { get; protected set; }
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        private string Filepath;
        private Android.Graphics.Bitmap Output;

        #region Construction

        public PlatformBitmap(string filepath, byte[] filedata = null)
        {
            try
            {
                Filepath = filepath;
                Filename = Path.GetFileName(filepath);

                // When no bytes are passed, or the array is empty, the image is read from filepath
                // instead.
                if ((filedata == null) || (filedata.Length == 0)) filedata = File.ReadAllBytes(Filepath);
                using (var bitmap = Android.Graphics.BitmapFactory.DecodeByteArray(filedata, 0, filedata.Length))
                {
                    if (bitmap == null) throw new Exception("File is not an image");
                    // The decoded bitmap is copied to a mutable ARGB_8888 bitmap so that a Canvas
                    // can draw on it; the using block then disposes the decoded original. Every
                    // failure, including a decode that returns null, is rethrown as "Error loading
                    // image" with the cause as the inner exception.
                    Output = bitmap.Copy(Android.Graphics.Bitmap.Config.Argb8888, true); // Make it mutable
                }

                Width = Output.Width;
                Height = Output.Height;
            }
            catch (Exception ex)
            {
                throw new Exception("Error loading image", ex);
            }
        }

        #endregion

        #region Actions

        public void Dispose()
        {
            Output?.Dispose(); Output = null;
        }

        public byte[] Save(bool jpeg, int jpeg_quality = 90)
        {
            byte[] data = null;
            using (var ms = new MemoryStream())
            {
                // The quality value is used only for JPEG. PNG is lossless, so the compressor
                // ignores it.
                Output.Compress(jpeg ? Android.Graphics.Bitmap.CompressFormat.Jpeg : Android.Graphics.Bitmap.CompressFormat.Png, jpeg_quality, ms);
                data = ms.ToArray();
            }
            return data;
        }

        public enum HorizontalAlignment { Left, Center, Right }
        public enum VerticalAlignment { Top, Center, Bottom }

        /// <summary>
        /// The point (x, y) is the anchor, and the alignments decide where the text block sits
        /// around it. The text is split into lines at '\n', and margin widens only the background
        /// rectangle.
        /// </summary>
        public void AddText(string text, int x, int y, HorizontalAlignment horiz, VerticalAlignment vert, string fontname, bool bold, int size, int margin, Setup.Color fg, Setup.Color bg)
        {
            using (var canvas = new Android.Graphics.Canvas(Output))
            {
                using (var fore = new Android.Graphics.Paint())
                {
                    using (var back = new Android.Graphics.Paint())
                    {
                        using (var font = new Setup.Font(size, bold, fontname, fg))
                        {
                            fore.Color = fg;
                            fore.SetStyle(Android.Graphics.Paint.Style.Fill);
                            fore.TextSize = size;
                            fore.SetTypeface(font);

                            back.Color = bg;
                            back.SetStyle(Android.Graphics.Paint.Style.Fill);
                            back.TextSize = size;
                            back.SetTypeface(font);

                            CanvasExtensions.Align h;
                            CanvasExtensions.VAlign v;
                            // The alignments are converted by member name, so
                            // CanvasExtensions.Align and VAlign must have members named like these
                            // enums.
                            if (!Enum.TryParse(horiz.ToString(), out h) || !Enum.TryParse(vert.ToString(), out v))
                                throw new Exception("Can't parse alignment value");

                            string[] lines = text.Split('\n');

                            var metrics = fore.GetFontMetrics();
                            // Ascent is negative, so with ascent -30, descent 8 and leading 2 each
                            // line takes 40 px, and three lines give area_height 120.
                            int fh = (int)(metrics.Descent - metrics.Ascent + metrics.Leading);

                            int area_height = lines.Length * fh;
                            int max_w = 0;
                            foreach (var line in lines)
                            {
                                int lw = (int)fore.MeasureText(line);
                                if (lw > max_w) max_w = lw;
                            }
                            Android.Graphics.Rect r = new Android.Graphics.Rect(0, 0, max_w, area_height);

                            switch (horiz)
                            {
                                case HorizontalAlignment.Left: r.Left = x; r.Right = x + max_w; break;
                                // Integer division rounds down, so with x = 100 and max_w = 81 the
                                // box runs from 60 to 140 and is 80 wide.
                                case HorizontalAlignment.Center: r.Left = x - max_w / 2; r.Right = x + max_w / 2; break;
                                case HorizontalAlignment.Right: r.Left = x - max_w; r.Right = x; break;
                            }
                            switch (vert)
                            {
                                case VerticalAlignment.Top: r.Top = y; r.Bottom = y + area_height; break;
                                case VerticalAlignment.Center: r.Top = y - area_height / 2; r.Bottom = y + area_height / 2; break;
                                case VerticalAlignment.Bottom: r.Top = y - area_height; r.Bottom = y; break;
                            }

                            var m = r.Inflate(margin, margin);
                            // The background is filled only when bg has some opacity. The text is
                            // drawn into r, not into the inflated m, so the margin affects only
                            // the background.
                            if (bg.Alpha > 0) canvas.DrawRect(m, back);
                            canvas.DrawTextBlock(text, r, fore, v, h);
                        }
                    }
                }
            }
        }

        #endregion
    }

}
