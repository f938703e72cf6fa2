// Stand-in for Android.Content.Res: resources by id and the assets. Ids map to names through the
// app's generated id class (named by [assembly: ResourceDesigner]) and the framework's
// Android.Resource; the files lie in the app's output folder under Resources/<type>/<name>.<ext>,
// the assets under Assets/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Graphics.Drawables;
using Android.Runtime;

namespace Android.Content.Res
{
    public partial class Resources
    {
        public const string FrameworkPackage = "android";

        internal static readonly Resources Instance = new Resources(false);
        private static readonly Resources system = new Resources(true);

        private readonly bool isSystem;
        private Resources(bool isSystem) { this.isSystem = isSystem; }

        // The framework's own resources.
        public static Resources System => system;

        public partial class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message) { }
        }

        private sealed class Table
        {
            public readonly Dictionary<int, (string Type, string Name)> ById = new Dictionary<int, (string, string)>();
            public readonly Dictionary<(string Type, string Name), int> ByName = new Dictionary<(string, string), int>();
            public string Folder; // the app's output folder, beside its assembly
        }

        private static Table app, framework;
        private static readonly object gate = new object();

        // Nested class names of an id class as resource types (Attribute is "attr").
        private static string TypeName(string nested) => nested == "Attribute" ? "attr" : nested.ToLowerInvariant();

        private static void Fill(Table t, Type idClass, bool snakeCase)
        {
            foreach (var nested in idClass.GetNestedTypes())
            {
                var type = TypeName(nested.Name);
                foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (f.FieldType != typeof(int) || !f.IsLiteral) continue;
                    var name = snakeCase ? SnakeCase(f.Name) : f.Name;
                    var id = (int)f.GetRawConstantValue();
                    t.ById.TryAdd(id, (type, name));
                    t.ByName.TryAdd((type, name), id);
                }
            }
        }

        // The framework's names in their resource form: IcMenuSave is ic_menu_save.
        private static string SnakeCase(string s)
        {
            var sb = new global::System.Text.StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (char.IsUpper(s[i]) && i > 0) sb.Append('_');
                sb.Append(char.ToLowerInvariant(s[i]));
            }
            return sb.ToString();
        }

        private static Table App
        {
            get
            {
                lock (gate)
                {
                    if (app != null) return app;
                    var t = new Table();
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var attr = asm.GetCustomAttribute<ResourceDesignerAttribute>();
                        if (attr == null || !attr.IsApplication) continue;
                        var cls = asm.GetType(attr.FullName);
                        if (cls != null) Fill(t, cls, false);
                        if (!string.IsNullOrEmpty(asm.Location)) t.Folder = Path.GetDirectoryName(asm.Location);
                        break;
                    }
                    if (t.ById.Count == 0) return t; // the app's assembly is not loaded yet: look again next time
                    return app = t;
                }
            }
        }

        private static Table Framework
        {
            get
            {
                lock (gate)
                {
                    if (framework != null) return framework;
                    var t = new Table();
                    Fill(t, typeof(Android.Resource), true);
                    return framework = t;
                }
            }
        }

        // The app's output folder, or this program's before the app is loaded.
        internal static string AppFolder => App.Folder ?? AppContext.BaseDirectory;

        // The file of a resource of the app, or null.
        public static string FindFile(string type, string name)
        {
            var dir = Path.Combine(AppFolder, "Resources", type);
            if (!Directory.Exists(dir)) return null;
            // An id class may name a resource in another case than its file (Delete for delete.png).
            return Directory.EnumerateFiles(dir, name + ".*").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault()
                ?? Directory.EnumerateFiles(dir, name + ".*", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        private (string Type, string Name) Entry(int id)
        {
            if (!isSystem && App.ById.TryGetValue(id, out var e)) return e;
            if (Framework.ById.TryGetValue(id, out e)) return e;
            throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
        }

        public string GetResourceEntryName(int resid) => Entry(resid).Name;
        public string GetResourceTypeName(int resid) => Entry(resid).Type;

        // 0 when there is no such resource. The name may be "type/name" or "package:type/name".
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            var package = defPackage;
            var colon = name.IndexOf(':');
            if (colon >= 0) { package = name.Substring(0, colon); name = name.Substring(colon + 1); }
            var slash = name.IndexOf('/');
            if (slash >= 0) { defType = name.Substring(0, slash); name = name.Substring(slash + 1); }
            var table = isSystem || package == FrameworkPackage ? Framework : App;
            return table.ByName.TryGetValue((defType, name), out var id) ? id : 0;
        }

        private string FileOf(int id)
        {
            var e = Entry(id);
            return Framework.ById.ContainsKey(id) && (isSystem || !App.ById.ContainsKey(id)) ? null : FindFile(e.Type, e.Name);
        }

        // The app's drawables are the bitmaps of its drawable folder; a framework drawable, of
        // which this device has no image, is a transparent one.
        public Drawable GetDrawable(int id)
        {
            var file = FileOf(id);
            if (file == null)
            {
                if (Framework.ById.ContainsKey(id)) return new ColorDrawable(Android.Graphics.Color.Transparent);
                throw new NotFoundException("Resource ID #0x" + id.ToString("x") + " has no file");
            }
            return new BitmapDrawable(this, Android.Graphics.BitmapFactory.DecodeFile(file)) { ResourceName = GetResourceEntryName(id) };
        }

        public AssetFileDescriptor OpenRawResourceFd(int id)
        {
            var file = FileOf(id) ?? throw new NotFoundException("Resource ID #0x" + id.ToString("x") + " has no file");
            return new AssetFileDescriptor(file);
        }

        public Android.Util.DisplayMetrics DisplayMetrics
        {
            get
            {
                var m = new Android.Util.DisplayMetrics();
                m.SetToDefaults();
                return m;
            }
        }
    }

    public partial class AssetFileDescriptor : Java.Lang.Object
    {
        internal AssetFileDescriptor(string path)
        {
            FileDescriptor = new Java.IO.FileDescriptor(path);
            DeclaredLength = new FileInfo(path).Length;
        }

        public Java.IO.FileDescriptor FileDescriptor { get; }
        public long StartOffset => 0;
        public long DeclaredLength { get; }
    }

    // The app's assets: the files of its Assets folder, copied to the app's output.
    public partial class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();
        private AssetManager() { }

        private static string Root => Path.Combine(Resources.AppFolder, "Assets");

        // The names in an asset folder (empty when there is none).
        public string[] List(string path)
        {
            var dir = Path.Combine(Root, path ?? "");
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public Stream Open(string fileName)
        {
            var file = Path.Combine(Root, fileName);
            if (!File.Exists(file)) throw new Java.IO.FileNotFoundException(fileName);
            return File.OpenRead(file);
        }
    }
}

