// The replacement of the back-end server: its store, a folder of plain files that it reads and
// writes back (users.xml, forms/, records/, files/, scripts/, prefs.xml, counters.xml, commands.log).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BackEnd
{
    /// <summary>
    /// The store folder. Forms and their records are read once and kept in memory; every change is
    /// written back at once. Users, scripts and preferences are read on each request, so they can be
    /// edited while the server runs. Callers hold the store's lock.
    /// </summary>
    public class Store
    {
        public string Root { get; private set; }

        private Dictionary<string, Form> Forms = new Dictionary<string, Form>(StringComparer.OrdinalIgnoreCase);

        public Store(string root)
        {
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException("Store folder not found: " + root);
            Root = Path.GetFullPath(root);
        }

        public string ScriptsPath => Path.Combine(Root, "scripts");

        /// <summary>The USER element of users.xml with this name (case-insensitive), or null.</summary>
        public XElement FindUser(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            XElement users = Load(Path.Combine(Root, "users.xml"));
            return users?.Elements("USER").FirstOrDefault(u => string.Equals((string)u.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The form with this name (its FORM name attribute), loaded with its records, or null.</summary>
        public Form GetForm(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (Forms.TryGetValue(name, out Form form))
                return form;
            string dir = Path.Combine(Root, "forms");
            if (!Directory.Exists(dir))
                return null;
            foreach (string path in Directory.GetFiles(dir, "*.xml"))
            {
                XElement xml = Load(path);
                if (xml != null && string.Equals((string)xml.Attribute("name"), name, StringComparison.OrdinalIgnoreCase))
                {
                    form = new Form(this, xml, Path.GetFileNameWithoutExtension(path));
                    Forms[name] = form;
                    return form;
                }
            }
            return null;
        }

        /// <summary>App scripts: every scripts/**/*.xml whose root is APPLICATION, with its folder relative to scripts/.</summary>
        public List<(string Folder, string File, XElement App)> Scripts()
        {
            var list = new List<(string, string, XElement)>();
            if (!Directory.Exists(ScriptsPath))
                return list;
            foreach (string path in Directory.GetFiles(ScriptsPath, "*.xml", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                XElement xml = Load(path);
                if (xml != null && xml.Name.LocalName == "APPLICATION")
                {
                    string folder = Path.GetRelativePath(ScriptsPath, Path.GetDirectoryName(path));
                    list.Add((folder == "." ? "" : folder.Replace('\\', '/'), Path.GetFileName(path), xml));
                }
            }
            return list;
        }

        /// <summary>A path under scripts/ for a folder and file name from a request, or null when it would leave scripts/.</summary>
        public string ScriptFile(string folder, string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string path = Path.GetFullPath(Path.Combine(ScriptsPath, folder ?? "", name));
            return path.StartsWith(ScriptsPath + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? path : null;
        }

        /// <summary>The PREF elements of prefs.xml, pushed to the App Manager with SCRIPTLIST.</summary>
        public IEnumerable<XElement> Prefs()
        {
            XElement prefs = Load(Path.Combine(Root, "prefs.xml"));
            return prefs == null ? Enumerable.Empty<XElement>() : prefs.Elements("PREF").ToList();
        }

        /// <summary>The next value of a named counter in counters.xml (values asked for with AUTOFIELD).</summary>
        public int NextCounter(string name)
        {
            string path = Path.Combine(Root, "counters.xml");
            XElement counters = Load(path) ?? new XElement("COUNTERS");
            XElement counter = counters.Elements("COUNTER").FirstOrDefault(c => (string)c.Attribute("name") == name);
            if (counter == null)
                counters.Add(counter = new XElement("COUNTER", new XAttribute("name", name ?? ""), new XAttribute("value", 0)));
            int value = (int?)counter.Attribute("value") ?? 0;
            value++;
            counter.SetAttributeValue("value", value);
            Save(path, counters);
            return value;
        }

        /// <summary>Keeps a COMMAND sent by a client in commands.log.</summary>
        public void LogCommand(string user, string command)
        {
            File.AppendAllText(Path.Combine(Root, "commands.log"),
                DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + user + "\t" + command + "\n");
        }

        public static XElement Load(string path)
        {
            if (!File.Exists(path))
                return null;
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { CheckCharacters = false, IgnoreWhitespace = true }))
                return XElement.Load(reader);
        }

        /// <summary>Writes to a temporary file first, so a store file is never left half written.</summary>
        public static void Save(string path, XElement xml)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            var settings = new XmlWriterSettings { Indent = true, CheckCharacters = false, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(temp, settings))
                xml.Save(writer);
            File.Move(temp, path, true);
        }
    }

    /// <summary>
    /// A field of a form: a FIELD element of forms/&lt;form&gt;.xml, as sent with FIELDMAP.
    /// Every child element of a FIELD is a pick-list option (text, value).
    /// </summary>
    public class FieldDef
    {
        public const int String = 1, Keyword = 2, Integer = 3, Date = 4, Decimal = 5, Real = 6, KeywordNum = 7, File = 8, Julian = 9;

        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Label { get; private set; }
        public int Datatype { get; private set; }
        /// <summary>The longest text the field stores (0: no limit).</summary>
        public int Size { get; private set; }
        public bool Diary { get; private set; }
        public bool Required { get; private set; }
        public List<(string Text, string Value)> Options { get; private set; }

        public FieldDef(XElement xml)
        {
            Id = (int)xml.Attribute("id");
            Name = (string)xml.Attribute("name") ?? "";
            Label = (string)xml.Attribute("label") ?? Name;
            Datatype = (int?)xml.Attribute("datatype") ?? String;
            Size = (int?)xml.Attribute("size") ?? 0;
            Diary = Form.Flag(xml, "diary");
            Required = Form.Flag(xml, "required");
            Options = xml.Elements().Select(o => (o.Value, (string)o.Attribute("value") ?? o.Value)).ToList();
        }

        public bool IsNumeric => Datatype == Integer || Datatype == Date || Datatype == Decimal || Datatype == Real || Datatype == KeywordNum || Datatype == Julian;

        /// <summary>A pick-list option's value for its display text; other text is returned as is.</summary>
        public string OptionValue(string text)
        {
            if (text == null || Options.Any(o => o.Value == text))
                return text;
            foreach (var o in Options)
                if (string.Equals(o.Text, text, StringComparison.OrdinalIgnoreCase))
                    return o.Value;
            return text;
        }
    }

    /// <summary>One record: its key, its modified stamp, and values as text per field id.</summary>
    public class Record
    {
        public string Key;
        public long Modified;
        public Dictionary<int, string> Values = new Dictionary<int, string>();
        public Dictionary<int, string> Diary = new Dictionary<int, string>();

        public string Get(int id) => Values.TryGetValue(id, out string v) ? v : null;
    }

    /// <summary>
    /// A form: forms/&lt;file&gt;.xml (root FORM with name, keyprefix, keyfield, the three checksums,
    /// and FIELD and FRAGMENT children) and its records in records/&lt;file&gt;.xml. Attachments are
    /// kept in files/&lt;file&gt;/&lt;key&gt;.&lt;field id&gt;; the field's value is the file name.
    /// </summary>
    public class Form
    {
        public Store Store { get; private set; }
        public string Name { get; private set; }
        public XElement Xml { get; private set; }
        public List<FieldDef> Fields { get; private set; }
        public SortedDictionary<string, Record> Records { get; private set; } = new SortedDictionary<string, Record>(StringComparer.Ordinal);

        private string FileName;
        private string KeyPrefix;
        private int NextKey;
        private long LastModified;

        public Form(Store store, XElement xml, string file)
        {
            Store = store;
            Xml = xml;
            FileName = file;
            Name = (string)xml.Attribute("name");
            KeyPrefix = (string)xml.Attribute("keyprefix") ?? "";
            Fields = xml.Elements("FIELD").Select(f => new FieldDef(f)).ToList();

            XElement data = Store.Load(RecordsPath);
            if (data != null)
            {
                NextKey = (int?)data.Attribute("nextkey") ?? 1;
                LastModified = (long?)data.Attribute("lastmodified") ?? 0;
                foreach (XElement r in data.Elements("RECORD"))
                {
                    var rec = new Record { Key = (string)r.Attribute("id"), Modified = (long?)r.Attribute("modified") ?? 0 };
                    foreach (XElement f in r.Elements("FIELD"))
                    {
                        int id = (int)f.Attribute("id");
                        XElement diary = f.Element("DIARY");
                        if (diary != null)
                        {
                            rec.Diary[id] = diary.Value;
                            diary.Remove();
                        }
                        rec.Values[id] = f.Value;
                    }
                    Records[rec.Key] = rec;
                    LastModified = Math.Max(LastModified, rec.Modified);
                }
            }
            NextKey = Math.Max(NextKey, 1);
        }

        public static bool Flag(XElement xml, string name)
        {
            string v = (string)xml.Attribute(name);
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private string RecordsPath => Path.Combine(Store.Root, "records", FileName + ".xml");

        /// <summary>The field whose value is the record's key (attribute keyfield), or 0.</summary>
        public int KeyField => (int?)Xml.Attribute("keyfield") ?? 0;

        public FieldDef Field(int id) => Fields.FirstOrDefault(f => f.Id == id);

        /// <summary>A field by name, then by label (both case-insensitive), or null.</summary>
        public FieldDef Find(string name)
        {
            return Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? Fields.FirstOrDefault(f => string.Equals(f.Label, name, StringComparison.OrdinalIgnoreCase));
        }

        public string NewKey()
        {
            string key;
            do
                key = KeyPrefix + (NextKey++).ToString("D6", CultureInfo.InvariantCulture);
            while (Records.ContainsKey(key));
            return key;
        }

        /// <summary>The next modified stamp: the current unix time, but always above the last one given.</summary>
        public long Touch()
        {
            LastModified = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), LastModified + 1);
            return LastModified;
        }

        public string FilePath(string key, int field) => Path.Combine(Store.Root, "files", FileName, key + "." + field.ToString(CultureInfo.InvariantCulture));

        public byte[] ReadFile(string key, int field)
        {
            string path = FilePath(key, field);
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
        }

        public void WriteFile(string key, int field, byte[] data)
        {
            string path = FilePath(key, field);
            if (data == null)
            {
                System.IO.File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, data);
        }

        public void Save()
        {
            var data = new XElement("RECORDS", new XAttribute("nextkey", NextKey), new XAttribute("lastmodified", LastModified));
            foreach (Record rec in Records.Values)
            {
                var r = new XElement("RECORD", new XAttribute("id", rec.Key), new XAttribute("modified", rec.Modified));
                foreach (int id in rec.Values.Keys.Union(rec.Diary.Keys).OrderBy(i => i))
                {
                    var f = new XElement("FIELD", new XAttribute("id", id), rec.Get(id) ?? "");
                    if (rec.Diary.TryGetValue(id, out string diary))
                        f.Add(new XElement("DIARY", diary));
                    r.Add(f);
                }
                data.Add(r);
            }
            Store.Save(RecordsPath, data);
        }
    }
}
