// The replacement of the back-end server: one client session, answering each request message
// from the store (LOAD, ENCRYPT, LOGIN, REFRESH, QUIT, FIELDMAP, ENTRYLIST, GETENTRY, GETFILE,
// PUTFILE, INSERT, UPDATE, DELETE, COMMAND, SCRIPTLIST, GETSCRIPT), and the encrypted blocks of
// the messages after ENCRYPT.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BackEnd
{
    /// <summary>
    /// The state of one connection (TCP) or one session id (HTTP): the logged-in user and the
    /// files sent with PUTFILE for the next INSERT or UPDATE.
    /// Replies: <c>SUCCESS</c>; <c>ERROR</c> with the message as text; for INSERT and UPDATE,
    /// <c>ERROR</c> or <c>CONFLICT</c> with <c>MESSAGE level="error"</c> children, which the client
    /// reads as the record's error; <c>WARNING</c> with such a message when the record is stored
    /// but not every value as sent. Messages to show go in <c>MESSAGE</c> children.
    /// </summary>
    public class Session
    {
        /// <summary>Hex characters of a file sent per GETFILE reply (the size the client's progress assumes).</summary>
        public const int FileChunk = 2 * 1024 * 1024;

        private readonly Store Store;
        private readonly string Offered;
        private string User;
        private string LicenseName;
        private string Device;
        private readonly Dictionary<(string, int), StringBuilder> PendingFiles = new Dictionary<(string, int), StringBuilder>();

        /// <summary>Set once QUIT has been answered.</summary>
        public bool Closed { get; private set; }

        /// <summary>The session key's cipher once ENCRYPT has been answered: every later message both ways is a block.</summary>
        public SymmetricAlgorithm Cipher { get; private set; }

        /// <param name="encryption">The encryption the announce offers: aes256, high (3DES), low (DES) or none.</param>
        public Session(Store store, string encryption)
        {
            Store = store;
            Offered = encryption;
        }

        /// <summary>The message sent unasked when a client connects (TCP), or as the reply to /Connect (HTTP).</summary>
        public string Announce()
        {
            return Write(new XElement("ANNOUNCE", new XAttribute("encryption", Offered), new XAttribute("server", "store server"), new XAttribute("version", "1")));
        }

        /// <summary>
        /// A reply as a block the client's Decrypt reads: 'X', the length after this 9-byte header and
        /// the text's length (big-endian), then the zlib-compressed UTF-8 text encrypted with the
        /// session key (CBC, zero IV, PKCS7).
        /// </summary>
        public byte[] Seal(string xml)
        {
            byte[] text = Encoding.UTF8.GetBytes(xml);
            var zipped = new MemoryStream();
            using (var z = new ZLibStream(zipped, CompressionLevel.Optimal))
                z.Write(text);
            byte[] body = Cipher.EncryptCbc(zipped.ToArray(), new byte[Cipher.BlockSize / 8]);
            var block = new byte[9 + body.Length];
            block[0] = (byte)'X';
            BinaryPrimitives.WriteInt32BigEndian(block.AsSpan(1), body.Length);
            BinaryPrimitives.WriteInt32BigEndian(block.AsSpan(5), text.Length);
            body.CopyTo(block, 9);
            return block;
        }

        /// <summary>The text of a block as the client's Encrypt writes it (the same form as <see cref="Seal"/>).</summary>
        public string Open(byte[] block, int length)
        {
            byte[] zipped = Cipher.DecryptCbc(block.AsSpan(9, length - 9), new byte[Cipher.BlockSize / 8]);
            using (var reader = new StreamReader(new ZLibStream(new MemoryStream(zipped), CompressionMode.Decompress), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>Answers one request message with one reply message.</summary>
        public string Handle(string text, out string command)
        {
            command = "?";
            XElement reply;
            try
            {
                XElement request;
                using (XmlReader reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { CheckCharacters = false, DtdProcessing = DtdProcessing.Prohibit }))
                    request = XElement.Load(reader);
                command = request.Name.LocalName;
                lock (Store)
                    reply = Answer(request);
            }
            catch (Exception ex)
            {
                reply = Error(ex.Message);
            }
            return Write(reply);
        }

        /// <summary>Serialises a reply: no declaration, CR written as a character reference (so no reply holds the TCP terminator).</summary>
        public static string Write(XElement xml)
        {
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize, CheckCharacters = false };
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
                xml.WriteTo(writer);
            return sb.ToString();
        }

        private XElement Answer(XElement req)
        {
            string name = req.Name.LocalName;
            switch (name)
            {
                case "LOAD":
                    // Any dispatch module: every form answers queries in the generic dialect.
                    return Success();
                case "ENCRYPT":
                    return Encrypt(req);
                case "LOGIN":
                    return Login(req);
                case "QUIT":
                    Closed = true;
                    return Success();
            }
            if (User == null)
                return Error("Not logged in");
            switch (name)
            {
                case "REFRESH": return Licence(Success());
                case "FIELDMAP": return FieldMap(req);
                case "ENTRYLIST": return EntryList(req);
                case "GETENTRY": return GetEntry(req);
                case "GETFILE": return GetFile(req);
                case "PUTFILE": return PutFile(req);
                case "INSERT": return Insert(req);
                case "UPDATE": return Update(req);
                case "DELETE": return Delete(req);
                case "COMMAND": return Command(req);
                case "SCRIPTLIST": return ScriptList();
                case "GETSCRIPT": return GetScript(req);
            }
            return Error("Unknown command " + name);
        }

        // Replies

        private static string Attr(XElement x, string name) => (string)x.Attribute(name) ?? "";

        private static int Int(XElement x, string name, int def = 0)
        {
            return int.TryParse((string)x.Attribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;
        }

        private static XElement Success(params object[] content) => new XElement("SUCCESS", content);

        private static XElement Error(string text) => new XElement("ERROR", text);

        private static XElement Message(string level, string text) => new XElement("MESSAGE", new XAttribute("level", level), text);

        /// <summary>A failed INSERT or UPDATE: the client keeps the messages as the record's error.</summary>
        private static XElement Failure(string root, string text) => new XElement(root, Message("error", text));

        /// <summary>A stored INSERT or UPDATE: SUCCESS, or WARNING (which the client keeps on the record) naming the texts cut.</summary>
        private static XElement Stored(List<string> cut, XElement data) =>
            cut.Count == 0 ? Success(data) : new XElement("WARNING", Message("warning", string.Join("; ", cut)), data);

        /// <summary>A text value as stored: cut to its field's size, noted in cut.</summary>
        private static string Fit(FieldDef f, string value, List<string> cut)
        {
            if (f.Size <= 0 || f.IsNumeric || value.Length <= f.Size)
                return value;
            cut.Add("'" + f.Label + "' was cut to " + f.Size + " characters");
            return value.Substring(0, f.Size);
        }

        private Form GetForm(XElement req)
        {
            string name = Attr(req, "form");
            return Store.GetForm(name) ?? throw new InvalidOperationException("Unknown form '" + name + "'");
        }

        // Session

        /// <summary>
        /// Makes a session key of the offered cipher's size and answers it as the client's
        /// SetupEncryption reads DATA: a 12-byte header it skips (a CryptoAPI SIMPLEBLOB's: type 1,
        /// version 2, the cipher's and RSA key exchange's algorithm ids), then the key encrypted with
        /// the client's RSA public key (its CSP blob, PKCS#1 v1.5), bytes in reverse order.
        /// </summary>
        private XElement Encrypt(XElement req)
        {
            var (cipher, algid) = Offered switch
            {
                "aes256" => ((SymmetricAlgorithm)Aes.Create(), 0x6610),
                "high" => (TripleDES.Create(), 0x6603),
                "low" => (DES.Create(), 0x6601),
                _ => (null, 0),
            };
            if (cipher == null)
                return Error("This server offers no encryption");
            byte[] key;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(Convert.FromHexString(req.Value.Trim()));
                key = rsa.Encrypt(cipher.Key, false);
            }
            Array.Reverse(key);
            var blob = new byte[12];
            blob[0] = 1;
            blob[1] = 2;
            BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(4), algid);
            BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(8), 0xA400);
            Cipher = cipher;
            return Success(new XElement("DATA", Convert.ToHexString(blob) + Convert.ToHexString(key)));
        }

        private XElement Login(XElement req)
        {
            XElement user = Store.FindUser(Attr(req, "username"));
            if (user == null || Attr(user, "password") != Attr(req, "password"))
            {
                User = null;
                return Error("Login failed: wrong user name or password");
            }
            User = Attr(user, "name");
            LicenseName = Attr(req, "license_name");
            Device = Attr(req, "device");
            return Licence(Success(Message("info", "Logged in as " + User + "; no licence is available from this server")));
        }

        /// <summary>
        /// The licence part of a LOGIN or REFRESH reply, and the quotes of the query dialect. This
        /// server is the licence server and always refuses: the lease runs out at once
        /// (license_timeout 0), so the client shows its licence-expired page.
        /// </summary>
        private XElement Licence(XElement reply)
        {
            reply.Add(new XAttribute("license_name", LicenseName ?? ""), new XAttribute("license_user", User ?? ""),
                new XAttribute("license_device", Device ?? ""), new XAttribute("license_timeout", 0),
                new XAttribute("name_left", "\""), new XAttribute("name_right", "\""),
                new XAttribute("value_left", "'"), new XAttribute("value_right", "'"),
                new XAttribute("LockTime", 0), new XAttribute("MaxRowsPerBlock", 100));
            return reply;
        }

        // Forms and records

        private static XElement Checksums(Form form, XElement data)
        {
            foreach (string c in new[] { "structure_checksum", "info_checksum", "fragment_checksum" })
                data.Add(new XAttribute(c, Int(form.Xml, c)));
            return data;
        }

        private XElement FieldMap(XElement req)
        {
            Form form = GetForm(req);
            XElement data = Checksums(form, new XElement("DATA"));
            data.Add(form.Xml.Elements().Where(e => e.Name == "FIELD" || e.Name == "FRAGMENT").Select(e => new XElement(e)));
            return Success(data);
        }

        private List<Record> Select(Form form, XElement req)
        {
            string option = Attr(req, "option").Replace("$USER$", User);
            var query = new Query(option, form);
            return form.Records.Values.Where(query.Matches).ToList();
        }

        private XElement EntryList(XElement req)
        {
            Form form = GetForm(req);
            List<Record> matches = Select(form, req);
            int limit = Int(req, "recordlimit");
            List<Record> sent = limit > 0 ? matches.Take(limit).ToList() : matches;
            XElement data = Checksums(form, new XElement("DATA", new XAttribute("recordlimit", limit),
                new XAttribute("matchcount", matches.Count), new XAttribute("sentcount", sent.Count)));
            data.Add(sent.Select(r => new XElement("ENTRY", new XAttribute("id", r.Key), new XAttribute("modified", r.Modified))));
            return Success(data);
        }

        /// <summary>The asked-for records that exist and match the option. File content is sent inline only up to maxsize bytes (0: names only; the client asks with GETFILE).</summary>
        private XElement GetEntry(XElement req)
        {
            Form form = GetForm(req);
            HashSet<Record> matches = Attr(req, "option").Length > 0 ? new HashSet<Record>(Select(form, req)) : null;
            int maxsize = Int(req, "maxsize");
            var data = new XElement("DATA");
            foreach (XElement entry in req.Elements("ENTRY"))
            {
                if (!form.Records.TryGetValue(Attr(entry, "id"), out Record rec) || (matches != null && !matches.Contains(rec)))
                    continue;
                var x = new XElement("ENTRY", new XAttribute("id", rec.Key), new XAttribute("modified", rec.Modified));
                foreach (FieldDef f in form.Fields)
                {
                    string value = rec.Get(f.Id);
                    rec.Diary.TryGetValue(f.Id, out string diary);
                    if (value == null && diary == null)
                        continue;
                    var fx = new XElement("FIELD", new XAttribute("id", f.Id));
                    if (f.Datatype == FieldDef.File)
                    {
                        fx.Add(new XAttribute("filename", value ?? ""));
                        byte[] content = form.ReadFile(rec.Key, f.Id);
                        if (content != null && maxsize > 0 && content.Length <= maxsize)
                            fx.Add(Convert.ToHexString(content));
                    }
                    else
                        fx.Add(value ?? "");
                    if (f.Diary)
                        fx.Add(new XElement("DIARY", diary ?? ""));
                    x.Add(fx);
                }
                data.Add(x);
            }
            return Success(data);
        }

        private Record GetRecord(Form form, XElement req)
        {
            string key = Attr(req, "id");
            return form.Records.TryGetValue(key, out Record rec) ? rec : throw new InvalidOperationException("No record '" + key + "' in form " + form.Name);
        }

        /// <summary>A file in hex, from offset (in hex characters), in chunks of FileChunk.</summary>
        private XElement GetFile(XElement req)
        {
            Form form = GetForm(req);
            Record rec = GetRecord(form, req);
            byte[] content = form.ReadFile(rec.Key, Int(req, "field")) ?? new byte[0];
            string hex = Convert.ToHexString(content);
            int offset = Math.Clamp(Int(req, "offset"), 0, hex.Length);
            string chunk = hex.Substring(offset, Math.Min(FileChunk, hex.Length - offset));
            return Success(new XElement("DATA", new XAttribute("size", hex.Length), chunk));
        }

        /// <summary>Keeps a file for the next INSERT or UPDATE of the same form and field (offset &gt; 0 appends).</summary>
        private XElement PutFile(XElement req)
        {
            var slot = (Attr(req, "form"), Int(req, "field"));
            if (Int(req, "offset") == 0 || !PendingFiles.ContainsKey(slot))
                PendingFiles[slot] = new StringBuilder();
            PendingFiles[slot].Append(req.Value.Trim());
            return Success();
        }

        /// <summary>The content of a file field in an INSERT or UPDATE: inline hex, else the file sent before with PUTFILE, else null.</summary>
        private byte[] TakeFile(Form form, XElement field, int id)
        {
            string hex = field.Value.Trim();
            if (hex.Length == 0)
            {
                var pending = PendingFiles.FirstOrDefault(p => p.Key.Item2 == id && string.Equals(p.Key.Item1, form.Name, StringComparison.OrdinalIgnoreCase));
                if (pending.Value == null)
                    return null;
                PendingFiles.Remove(pending.Key);
                hex = pending.Value.ToString();
            }
            return Convert.FromHexString(hex);
        }

        /// <summary>A diary field's value is a new entry: it is added to the diary with the time and user, and the value stays empty.</summary>
        private void AddDiary(Record rec, FieldDef f, string entry)
        {
            rec.Diary.TryGetValue(f.Id, out string diary);
            string added = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) + "\n" + User + "\n" + entry;
            rec.Diary[f.Id] = string.IsNullOrEmpty(diary) ? added : diary + "\x03" + added;
            rec.Values[f.Id] = "";
        }

        private XElement Insert(XElement req)
        {
            Form form = GetForm(req);
            var rec = new Record();
            var files = new Dictionary<int, byte[]>();
            var cut = new List<string>();
            foreach (XElement x in req.Elements())
            {
                int id = Int(x, "id");
                FieldDef f = form.Field(id);
                if (f == null)
                    return Failure("ERROR", "No field " + id + " in form " + form.Name);
                if (x.Name == "AUTOFIELD")
                    rec.Values[id] = Store.NextCounter(Attr(x, "form")).ToString(CultureInfo.InvariantCulture);
                else if (f.Datatype == FieldDef.File)
                {
                    rec.Values[id] = Attr(x, "filename");
                    files[id] = TakeFile(form, x, id);
                }
                else if (f.Diary)
                    AddDiary(rec, f, x.Value);
                else
                    rec.Values[id] = Fit(f, x.Value, cut);
            }
            FieldDef missing = form.Fields.FirstOrDefault(f => f.Required && !f.Diary && f.Id != form.KeyField && string.IsNullOrEmpty(rec.Get(f.Id)));
            if (missing != null)
                return Failure("ERROR", "Required field '" + missing.Label + "' has no value");
            rec.Key = form.NewKey();
            if (form.KeyField != 0)
                rec.Values[form.KeyField] = rec.Key;
            rec.Modified = form.Touch();
            form.Records[rec.Key] = rec;
            foreach (var file in files)
                form.WriteFile(rec.Key, file.Key, file.Value);
            form.Save();
            return Stored(cut, new XElement("DATA", new XAttribute("modified", rec.Modified), new XElement("ENTRY", new XAttribute("id", rec.Key))));
        }

        /// <summary>Two field values as the same value: both empty, equal numbers for a numeric field, or equal text.</summary>
        private static bool Same(FieldDef f, string a, string b)
        {
            a = a?.Replace("\r\n", "\n") ?? "";
            b = b?.Replace("\r\n", "\n") ?? "";
            if (a.Length == 0 || b.Length == 0)
                return a.Length == b.Length;
            if (f.IsNumeric && Query.Number(a, out double x) && Query.Number(b, out double y))
                return x == y;
            return a == b;
        }

        /// <summary>Changes only the fields sent (texts cut to their size, with a WARNING). Each FIELD's OLD (missing: empty) must still match the stored value, else nothing changes and a CONFLICT names the fields.</summary>
        private XElement Update(XElement req)
        {
            Form form = GetForm(req);
            if (!form.Records.TryGetValue(Attr(req, "id"), out Record rec))
                return Failure("ERROR", "No record '" + Attr(req, "id") + "' in form " + form.Name);
            var conflicts = new List<string>();
            foreach (XElement x in req.Elements("FIELD"))
            {
                FieldDef f = form.Field(Int(x, "id"));
                if (f == null)
                    return Failure("ERROR", "No field " + Attr(x, "id") + " in form " + form.Name);
                if (f.Datatype != FieldDef.File && !f.Diary && !Same(f, (string)x.Element("OLD"), rec.Get(f.Id)))
                    conflicts.Add("'" + f.Label + "' is now '" + rec.Get(f.Id) + "'");
            }
            if (conflicts.Count > 0)
                return Failure("CONFLICT", "Record " + rec.Key + " was changed on the server: " + string.Join(", ", conflicts));

            var cut = new List<string>();
            foreach (XElement x in req.Elements())
            {
                FieldDef f = form.Field(Int(x, "id"));
                if (f == null)
                    return Failure("ERROR", "No field " + Attr(x, "id") + " in form " + form.Name);
                if (x.Name == "AUTOFIELD")
                    rec.Values[f.Id] = Store.NextCounter(Attr(x, "form")).ToString(CultureInfo.InvariantCulture);
                else if (f.Datatype == FieldDef.File)
                {
                    // A new name with no content keeps the stored content; an empty name clears it.
                    string filename = Attr(x, "filename");
                    rec.Values[f.Id] = filename;
                    byte[] content = TakeFile(form, x, f.Id);
                    if (filename.Length == 0)
                        form.WriteFile(rec.Key, f.Id, null);
                    else if (content != null)
                        form.WriteFile(rec.Key, f.Id, content);
                }
                else if (f.Diary)
                {
                    string entry = (string)x.Element("NEW");
                    if (!string.IsNullOrEmpty(entry))
                        AddDiary(rec, f, entry);
                }
                else
                    rec.Values[f.Id] = Fit(f, (string)x.Element("NEW") ?? "", cut);
            }
            rec.Modified = form.Touch();
            form.Save();
            return Stored(cut, new XElement("DATA", new XAttribute("modified", rec.Modified)));
        }

        private XElement Delete(XElement req)
        {
            Form form = GetForm(req);
            Record rec = GetRecord(form, req);
            form.Records.Remove(rec.Key);
            foreach (FieldDef f in form.Fields.Where(f => f.Datatype == FieldDef.File))
                form.WriteFile(rec.Key, f.Id, null);
            form.Save();
            return Success();
        }

        /// <summary>A free-text command (SERVERCOMMAND): kept in commands.log and acknowledged in a message.</summary>
        private XElement Command(XElement req)
        {
            string command = Attr(req, "command");
            if (command.Trim().Length == 0)
                return Error("Empty command");
            Store.LogCommand(User, command);
            return Success(Message("info", "Command received: " + command));
        }

        // App Manager

        /// <summary>The store's app scripts (their APPLICATION root attributes) and the preferences to push.</summary>
        private XElement ScriptList()
        {
            var data = new XElement("DATA", new XAttribute("manualmode", 0));
            foreach (var (folder, file, app) in Store.Scripts())
                data.Add(new XElement("SCRIPT", new XAttribute("filename", file), new XAttribute("folder", folder),
                    new XAttribute("group", Attr(app, "group")), new XAttribute("name", Attr(app, "name")),
                    new XAttribute("icon", Attr(app, "icon")), new XAttribute("userversion", Attr(app, "userversion")),
                    new XAttribute("buildnumber", Int(app, "buildnumber")), new XAttribute("compiledate", Int(app, "compiledate")),
                    new XAttribute("allow", 1)));
            data.Add(Store.Prefs().Select(p => new XElement(p)));
            return Success(data);
        }

        /// <summary>
        /// One block of a script: the script XML (FILES/FILE entries filled with the hex of the files
        /// beside it) in the transfer encoding e[0]=p[0], e[i]=p[i]^e[i-1], as hex, from offset for
        /// blocksize hex characters; the icon goes with the first block.
        /// </summary>
        private XElement GetScript(XElement req)
        {
            string folder = Attr(req, "folder");
            string path = Store.ScriptFile(folder, Attr(req, "filename"));
            if (path == null || !File.Exists(path))
                return Error("No app script '" + Attr(req, "filename") + "'");
            XElement app = Store.Load(path);
            foreach (XElement file in app.Elements("FILES").Elements("FILE"))
            {
                string attached = Store.ScriptFile(folder, Attr(file, "name"));
                if (file.Value.Length == 0 && attached != null && File.Exists(attached))
                    file.Value = Convert.ToHexString(File.ReadAllBytes(attached));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(Write(app));
            for (int i = 1; i < bytes.Length; i++)
                bytes[i] ^= bytes[i - 1];
            string hex = Convert.ToHexString(bytes);

            int offset = Math.Clamp(Int(req, "offset"), 0, hex.Length);
            int blocksize = Int(req, "blocksize", FileChunk);
            string block = hex.Substring(offset, Math.Min(blocksize > 0 ? blocksize : FileChunk, hex.Length - offset));
            var script = new XElement("SCRIPT", new XElement("FILE", new XAttribute("totalsize", hex.Length),
                new XAttribute("blocksize", block.Length), new XAttribute("offset", offset), block));
            string iconname = Attr(req, "iconname");
            string icon = Store.ScriptFile(folder, Path.GetFileName(iconname));
            if (offset == 0 && icon != null && File.Exists(icon))
                script.Add(new XElement("ICON", new XAttribute("iconname", iconname), Convert.ToHexString(File.ReadAllBytes(icon))));
            return Success(new XElement("DATA", script));
        }
    }
}
