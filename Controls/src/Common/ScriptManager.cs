using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Android.Graphics.Drawables;

namespace Common
{
    /// <summary>
    /// The apps (scripts) installed in the home folder, by group, and what is kept per app between
    /// runs (status, badge, saved sort and tabs). It enumerates as group name and the apps of that
    /// group, both in name order.
    /// </summary>
    public class ScriptManager : IEnumerable<KeyValuePair<string, ScriptManager.ScriptList>>
    {
        /// <summary>The apps of one group, by name.</summary>
        public class ScriptList : SortedList<string, Script>
        {
        }

        private static readonly object InstanceLock = new object();
        private static ScriptManager _Instance;
        private static ScriptInfo _Info;

        /// <summary>The installed apps, read from the home folder on first use.</summary>
        public static ScriptManager Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (_Instance == null)
                    {
                        _Instance = new ScriptManager();
                        _Instance.Reload();
                    }
                    return _Instance;
                }
            }
        }

        /// <summary>What is kept per app file, read from the home folder on first use.</summary>
        public static ScriptInfo Info
        {
            get
            {
                lock (InstanceLock)
                {
                    if (_Info == null)
                        _Info = ScriptInfo.Load();
                    return _Info;
                }
            }
        }

        // Replaced whole by Reload, so a reader on another thread sees the old or the new list.
        private SortedList<string, ScriptList> Groups = new SortedList<string, ScriptList>();
        private readonly Dictionary<string, Drawable> Images = new Dictionary<string, Drawable>();

        /// <summary>
        /// Reads every app file (XML with an APPLICATION root) in the home folder again. Other
        /// files there, and apps that fail to load, are skipped.
        /// </summary>
        public void Reload()
        {
            var groups = new SortedList<string, ScriptList>();
            string home = Global.Constants.HomePath;
            if (Directory.Exists(home))
            {
                var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
                foreach (string path in Directory.EnumerateFiles(home, "*.xml", options))
                {
                    Script script;
                    try
                    {
                        script = new Script(path);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    string group = script.Group ?? "";
                    if (!groups.ContainsKey(group))
                        groups.Add(group, new ScriptList());
                    ScriptList list = groups[group];
                    string key = script.Name ?? "";
                    // Two apps of one name in a group are told apart by their file names.
                    if (list.ContainsKey(key))
                        key += " (" + script.Filename + ")";
                    list[key] = script;
                }
            }

            lock (Images)
                Images.Clear();
            Groups = groups;
        }

        public IEnumerator<KeyValuePair<string, ScriptList>> GetEnumerator()
        {
            return Groups.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int GroupCount()
        {
            return Groups.Count;
        }

        public ScriptList Get(int section)
        {
            return Groups.Values[section];
        }

        public Script Get(int section, int row)
        {
            return Groups.Values[section].Values[row];
        }

        /// <summary>The app of the given name in the given group, or null.</summary>
        public Script Get(string group, string name)
        {
            ScriptList list;
            if (!Groups.TryGetValue(group ?? "", out list))
                return null;
            return list.Values.FirstOrDefault(s => s.Name == name);
        }

        /// <summary>The first app, in group order, of the given name, or null.</summary>
        public Script Find(string name)
        {
            return ToArray().FirstOrDefault(s => s.Name == name);
        }

        public Script[] ToArray()
        {
            return Groups.Values.SelectMany(list => list.Values).ToArray();
        }

        /// <summary>
        /// The first lite app installed. While there is one, the launcher shows it alone.
        /// </summary>
        public Script LiteScript
        {
            get { return ToArray().FirstOrDefault(s => s.Lite); }
        }

        public bool LiteMode
        {
            get { return LiteScript != null; }
        }

        /// <summary>True when any app has an AUTOUPDATE definition.</summary>
        public bool CanAutoUpdate
        {
            get { return ToArray().Any(s => s.CanAutoUpdate); }
        }

        /// <summary>
        /// An image file that came with the apps (from the home folder, else the shared storage),
        /// or null. Images are kept until the apps are reloaded.
        /// </summary>
        public Drawable LoadImage(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return null;
            lock (Images)
            {
                Drawable image;
                if (!Images.TryGetValue(filename, out image))
                {
                    image = Controls.ControlBase.LoadImageFile(filename);
                    Images[filename] = image;
                }
                return image;
            }
        }

        /// <summary>
        /// Deletes the caches of the given networks that are keyed with the user's password (a
        /// secure cache, or a network with Private encryption), which the new login can't open.
        /// </summary>
        public void ClearPrivateCaches(string[] networkBaseNames)
        {
            foreach (Script script in ToArray())
            {
                string network = Preferences.Instance.FindNetworkName(script.Network.Name);
                if (!networkBaseNames.Contains(network))
                    continue;
                string encryption = Preferences.Instance.FindNetwork(script.Network.Name).Get(Preferences.AttrEncryption);
                if (script.SecureCache || encryption == Preferences.AttrEncPrivate)
                {
                    if (File.Exists(script.DatabasePath))
                        script.Delete();
                }
            }
        }

        /// <summary>
        /// Updates every app that has an AUTOUPDATE definition, as the launcher's Update All does.
        /// An app that fails gets the error as its status, the error is shown when the task ends,
        /// and the next app is updated.
        /// </summary>
        public void AutoUpdateAll(TaskInstance task)
        {
            foreach (Script script in ToArray().Where(s => s.CanAutoUpdate))
            {
                task.CheckForCancel();
                try
                {
                    script.AutoUpdate(task);
                }
                catch (TaskInstance.CancelledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    task.ShowMessage(script.Name + ": " + e.GetMessage());
                }
            }
            Info.Save();
        }

        /// <summary>
        /// The background update of the apps with an AUTOUPDATE definition, from the one at index
        /// first of that list on.
        /// The app on screen is skipped when noActive is set, when it says noforeground, or when a
        /// record of it is open and it says norecview. A failing app keeps the error as its status
        /// and the next app is updated. Returns how many records were sent and received.
        /// </summary>
        public int AutoUpdateInc(TaskInstance task, int first, bool noActive, Script foreground, bool inRecview)
        {
            int count = 0;
            Script[] scripts = ToArray().Where(s => s.CanAutoUpdate).ToArray();
            for (int i = Math.Max(first, 0); i < scripts.Length; i++)
            {
                Script script = scripts[i];
                if (script == foreground && (noActive || script.AutoUpdateNoForeground || (inRecview && script.AutoUpdateNoRecview)))
                    continue;

                task.CheckForCancel();
                try
                {
                    count += script.AutoUpdate(task);
                }
                catch (TaskInstance.CancelledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Script.AutoUpdate has logged the error and made it the app's status.
                }
            }
            Info.Save();
            return count;
        }

        /// <summary>
        /// What is kept per app file between runs, e.g. the status, badge, sort and tabs, as
        /// key and value text. Saved to _ScriptInfo.xml in the home folder by Save.
        /// </summary>
        public class ScriptInfo
        {
            private const string FileName = "_ScriptInfo.xml";
            private const string ElemInfo = "SCRIPTINFO";
            private const string ElemScript = "SCRIPT";
            private const string ElemItem = "ITEM";
            private const string AttrName = "name";

            /// <summary>The keys and values of one app file.</summary>
            public class ScriptMap : Dictionary<string, string>
            {
                /// <summary>Removes the keys that start with the prefix, or all keys for null.</summary>
                public void Clear(string prefix)
                {
                    if (prefix == null)
                    {
                        Clear();
                        return;
                    }
                    foreach (string key in Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                        Remove(key);
                }
            }

            private readonly Dictionary<string, ScriptMap> Files = new Dictionary<string, ScriptMap>(StringComparer.OrdinalIgnoreCase);

            /// <summary>The map of an app file, made empty on first use.</summary>
            public ScriptMap this[string filename]
            {
                get
                {
                    lock (Files)
                    {
                        ScriptMap map;
                        if (!Files.TryGetValue(filename, out map))
                        {
                            map = new ScriptMap();
                            Files[filename] = map;
                        }
                        return map;
                    }
                }
            }

            /// <summary>One value of an app file; "" when not set.</summary>
            public string this[string filename, string key]
            {
                get
                {
                    string value;
                    return this[filename].TryGetValue(key, out value) ? value : "";
                }
                set
                {
                    this[filename][key] = value;
                }
            }

            private static string FilePath
            {
                get { return Path.Combine(Global.Constants.HomePath, FileName); }
            }

            internal static ScriptInfo Load()
            {
                var info = new ScriptInfo();
                if (!File.Exists(FilePath))
                    return info;
                try
                {
                    foreach (XmlLib.XmlNode script in XmlLib.XmlNode.Restore(FilePath, false))
                    {
                        ScriptMap map = info[script[AttrName]];
                        foreach (XmlLib.XmlNode item in script)
                        {
                            if (!string.IsNullOrEmpty(item[AttrName]))
                                map[item[AttrName]] = item.Text;
                        }
                    }
                }
                catch (Exception)
                {
                }
                return info;
            }

            public void Save()
            {
                lock (Files)
                {
                    var root = new XmlLib.XmlNode(ElemInfo);
                    foreach (var file in Files)
                    {
                        if (file.Value.Count == 0)
                            continue;
                        var script = root.AddChild(ElemScript);
                        script[AttrName] = file.Key;
                        foreach (var pair in file.Value)
                        {
                            var item = script.AddChild(ElemItem, pair.Value ?? "");
                            item[AttrName] = pair.Key;
                        }
                    }
                    root.Save(FilePath, true);
                }
            }
        }
    }
}
