// Stand-in for Mono.Android's Android.Webkit: a WebView keeps the page it was given (nothing is rendered) and
// lets its client decide on navigations; MimeTypeMap maps file extensions to MIME types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.Webkit
{
    public enum ClientError
    {
        Unknown = -1,
        HostLookup = -2,
        Connect = -6,
        Timeout = -8,
        BadUrl = -12,
        File = -13,
        FileNotFound = -14,
    }

    public partial class WebViewClient : Java.Lang.Object
    {
        // True keeps the view from loading the url itself.
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) { return false; }

        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
    }

    public partial class WebView : AbsoluteLayout
    {
        private WebViewClient _Client;

        public WebView(Context context) : base(context) { }
        protected WebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public void SetWebViewClient(WebViewClient client) { _Client = client; }

        // The page shown: its address, and the HTML when it was given as data.
        public string Url { get; private set; }
        public string Data { get; private set; }

        // A local file that isn't there is reported to the client as not found.
        public void LoadUrl(string url)
        {
            Url = url;
            Data = null;
            if (url != null && url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) && !File.Exists(new Uri(url).LocalPath))
                Post(() => _Client?.OnReceivedError(this, ClientError.FileNotFound, "net::ERR_FILE_NOT_FOUND", url));
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Url = baseUrl;
            Data = data;
        }

        // A link on the page was followed (the host runner's tap on a link): the client may take it.
        public void FollowLink(string url)
        {
            if (_Client != null && _Client.ShouldOverrideUrlLoading(this, url)) return;
            LoadUrl(url);
        }
    }

    public partial class MimeTypeMap : Java.Lang.Object
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["txt"] = "text/plain", ["htm"] = "text/html", ["html"] = "text/html", ["xml"] = "text/xml",
            ["csv"] = "text/comma-separated-values", ["rtf"] = "text/rtf", ["json"] = "application/json",
            ["pdf"] = "application/pdf", ["zip"] = "application/zip",
            ["doc"] = "application/msword", ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["xls"] = "application/vnd.ms-excel", ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ["ppt"] = "application/vnd.ms-powerpoint", ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif",
            ["bmp"] = "image/bmp", ["webp"] = "image/webp", ["tif"] = "image/tiff", ["tiff"] = "image/tiff",
            ["mp3"] = "audio/mpeg", ["wav"] = "audio/x-wav", ["ogg"] = "audio/ogg", ["m4a"] = "audio/mp4",
            ["mp4"] = "video/mp4", ["3gp"] = "video/3gpp", ["mov"] = "video/quicktime", ["avi"] = "video/avi",
            ["apk"] = "application/vnd.android.package-archive",
        };

        private MimeTypeMap() { }

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        // The MIME type of a lower-case extension, or null when it is unknown.
        public string GetMimeTypeFromExtension(string extension)
        {
            return extension != null && Types.TryGetValue(extension, out var t) ? t : null;
        }

        // The extension of the file a url names (query and fragment dropped), or "" when it has none.
        public static string GetFileExtensionFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            int cut = url.IndexOf('#');
            if (cut >= 0) url = url.Substring(0, cut);
            cut = url.IndexOf('?');
            if (cut >= 0) url = url.Substring(0, cut);
            string name = url.Substring(url.LastIndexOf('/') + 1);
            int dot = name.LastIndexOf('.');
            if (name.Length == 0 || dot < 0 || !Regex.IsMatch(name, @"^[a-zA-Z_0-9.\-()%]+$")) return "";
            return name.Substring(dot + 1);
        }
    }
}
