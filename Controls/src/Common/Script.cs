/*
 * Loads one app definition from a script XML file and runs background auto-updates of its cache
 * database. The constructor reads the APPLICATION element's attributes, FILES, CONNECTION and the
 * LISTVIEW's database name and AUTOUPDATE settings into read-only properties. Status, AutoStatus
 * and AutoBadge are stored per filename in ScriptManager.Info, and stored auto values are dropped
 * once the database file is gone. AutoUpdate gathers recordsets from AUTOUPDATE children, or from
 * legacy LISTVIEW entries when there are none. It then runs BEFORE functions, downloads with
 * BackgroundUpdate, recomputes status and badge, and runs AFTER functions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using File = System.IO.File;

using Android.Graphics.Drawables;

using Functions;
using Listview;
using Recview;
using UI;
using XmlLib;

using Cache;
using System.Linq;

namespace Common
{
	/// <summary>
	/// Built from one script file; construction throws if the file's root is not an APPLICATION
	/// element.
	/// </summary>
	public class Script : DataTypeBase
	{

		/// <summary>
		/// Element and attribute names looked up by the constructor, NetworkInfo and AutoUpdate;
		/// changing a value changes which XML is read.
		/// </summary>
		public static class Tags
		{
			// XML element names
			public const String ElemApplication = "APPLICATION";
			public const String ElemConnection = "CONNECTION";
			public const String ElemOption = "OPTION";
			public const String ElemListview = "LISTVIEW";
			public const String ElemFiles = "FILES";
			public const String ElemFile = "FILE";
			public const String ElemBefore = "BEFORE";
			public const String ElemAfter = "AFTER";

			// XML attribute names
			public const String AttrDb = "db";
			public const String AttrDefault = "default";
			public const String AttrDispatch = "dispatch";
			public const String AttrGroup = "group";
			public const String AttrIcon = "icon";
			public const String AttrLabel = "label";
			public const String AttrLicenseName = "license_name";
			public const String AttrLicenseVersion = "license_version";
			public const String AttrLicenseClientId = "license_client_id";
			public const String AttrLite = "lite";
			public const String AttrName = "name";
			public const String AttrBuildNumber = "buildnumber";
			public const String AttrCompileDate = "compiledate";
			public const String AttrUserVersion = "userversion";
			public const String AttrSecure = "secure";
			public const String AttrSecureCache = "securecache";
			public const String AttrNeedsLocation = "needslocation";
			public const String AttrLocationRequired = "locationrequired";

			// Autoupdate attributes
			public const String ElemAutoUpdate = "AUTOUPDATE";
			public const String AttrStatus = "status";
			public const String AttrBadge = "badge";
			public const String AttrNoForeground = "noforeground";
			public const String AttrNoRecview = "norecview";
			public const String ElemForm = "FORM";
			public const String ElemRecordsets = "RECORDSETS";
			public const String ElemRecordset = "RECORDSET";
			public const String ElemTable = "TABLE";
			public const String AttrForm = "form";
		}

		#region Script Properties

		// The name of the script xml file
		public String Filename { get; private set; }
		public String Fullpath { get; private set; }
		public String IconName { get; private set; }
		public String[] AttachedFiles { get; private set; }
		/// <summary>
		/// Rebuilt on every access, so it always reflects the current IconName, DatabaseName and
		/// AttachedFiles.
		/// </summary>
		public String[] Files => CreateFilesArray();

		/// <summary>
		/// Set by callers; this class only clears them, in the finalizer.
		/// </summary>
		public object IconSmall { get; set; }
		public object IconLarge { get; set; }

		public String Group { get; private set; }
		public String Name { get; private set;  }
		public Boolean Lite { get; private set; }
		public Boolean Secure { get; private set; }
		public Boolean SecureCache { get; private set; }
		public Boolean NeedsLocation { get; private set; }
		public Boolean LocationRequired { get; private set; }
		
		// This is the manually set status
		public String Status
		{
			set
			{
				// Null is stored as an empty string, so the getter then falls through to
				// AutoStatus.
				ScriptManager.Info[this.Filename, "Status"] = value ?? "";
			}
			get
			{
				String status = "";

				// Because status starts empty, this test depends only on the database: a missing
				// database file yields the cache-deleted message, which outranks the manual status
				// and the auto status.
				if (String.IsNullOrEmpty(status) && (!String.IsNullOrEmpty(this.DatabasePath)) && (!File.Exists(this.DatabasePath)))
					status = Lanlavo.Locale.Res.MsgCacheDeleted;
					
				if (String.IsNullOrEmpty(status))
					status = ScriptManager.Info[this.Filename, "Status"];

				if (String.IsNullOrEmpty(status))
					status = AutoStatus;

				return status;
			}
		}

		public String AutoStatus
		{
			set
			{
				ScriptManager.Info[this.Filename, "AutoStatus"] = value ?? "";
			}
			get
			{
				String auto = ScriptManager.Info[Filename, "AutoStatus"];
				// A stored auto status counts only while the database file exists; otherwise what
				// is stored under this filename is cleared and saved, and an empty string is
				// returned.
				if ((!String.IsNullOrEmpty(auto)) && (!File.Exists(this.DatabasePath)))
				{
					ScriptManager.Info[Filename].Clear();
					ScriptManager.Info.Save();
					auto = "";
				}
				return auto;
			}
		}

		public String AutoBadge
		{
			set
			{
				ScriptManager.Info[this.Filename, "Badge"] = value ?? "";
			}
			get
			{
				String badge = ScriptManager.Info[Filename, "Badge"];
				// Same rule as AutoStatus: a badge outliving its database file clears this
				// filename's stored info.
				if ((!String.IsNullOrEmpty(badge)) && (!File.Exists(this.DatabasePath)))
				{
					ScriptManager.Info[Filename].Clear();
					ScriptManager.Info.Save();
					badge = "";
				}
				return badge;
			}

		}

		/// <summary>
		/// Appends the badge in parentheses, e.g. Name "Orders" and badge "3" give "Orders (3)";
		/// reading AutoBadge here may clear stored info if the database is missing.
		/// </summary>
		public String NameBadge
		{
			get
			{
				String name = this.Name;
				String badge = this.AutoBadge;
				if (!String.IsNullOrEmpty(badge))
					name += " (" + badge + ")";
				return name;
			}
		}

		public String Version { get; private set; }
		public Int32 Build { get; private set; }
		public Int32 Date { get; private set; }

		public NetworkInfo Network { get; private set; }

		public String DatabaseName { get; private set; }
		/// <summary>
		/// The database always lives under HomePath; the constructor guarantees DatabaseName is
		/// non-empty.
		/// </summary>
		public String DatabasePath
		{
			get { return Path.Combine(Global.Constants.HomePath, DatabaseName); }
		}

		/// <summary>
		/// True only when LISTVIEW has an AUTOUPDATE child; AutoUpdate reads
		/// AutoUpdateXml.Children, so call it only when this is true.
		/// </summary>
		public Boolean CanAutoUpdate { get { return AutoUpdateXml != null; } }
		public Boolean AutoUpdateNoForeground { get; private set; }
		public Boolean AutoUpdateNoRecview { get; private set; }
		public String AutoUpdateStatus { get; private set; }
		public String AutoUpdateBadge { get; private set; }
		public XmlNode AutoUpdateXml { get; private set; }

		/// <summary>
		/// Whole seconds, rounded up, of the last successful AutoUpdate; set to 0 when an update
		/// fails.
		/// </summary>
		public Int32 LastAutoUpdateTime { get; private set; }

		public XmlNode Xml { get; private set; }

		#endregion

		public Script(String path)
		{
			this.Fullpath = path;
			this.Filename = Path.GetFileName(path);
			this.Xml = XmlNode.Restore(path);
			// A restored document node is narrowed to its APPLICATION child; either way the result
			// must be an APPLICATION element.
			if (this.Xml.IsDocument)
				this.Xml = this.Xml.Child(Tags.ElemApplication);
			if ((this.Xml == null) || (!this.Xml.Name.Equals(Tags.ElemApplication)))
				throw new Exception(this.Filename + " is not an app");

			this.Group = Xml[Tags.AttrGroup];
			this.Name = Xml[Tags.AttrName];
			this.Lite = Xml.Bool(Tags.AttrLite);
			// Marks the display name, e.g. "Orders" becomes "Orders - Lite".
			if (this.Lite)
				this.Name += " - Lite";

			// Each of these flags is true when either the script attribute or the matching system
			// preference is set.
			this.Secure = Xml.Bool(Tags.AttrSecure) | Preferences.Bool("System", "Secure");
			this.SecureCache = Xml.Bool(Tags.AttrSecureCache) | Preferences.Bool("System", "SecureCache");

			this.NeedsLocation = Xml.Bool(Tags.AttrNeedsLocation) | Preferences.Bool("System", "NeedsLocation");
			this.LocationRequired = Xml.Bool(Tags.AttrLocationRequired) | Preferences.Bool("System", "LocationRequired");
			// A required location implies a needed location.
			this.NeedsLocation |= this.LocationRequired;

			this.IconName = Xml[Tags.AttrIcon];
			// Keeps only the file name, e.g. "img/app.png" becomes "app.png", matching the bare
			// names listed by Files.
			if (!String.IsNullOrEmpty(IconName))
				this.IconName = Path.GetFileName(this.IconName);

			this.Version = Xml[Tags.AttrUserVersion];
			this.Build = Xml.Int(Tags.AttrBuildNumber);
			this.Date = Xml.Int(Tags.AttrCompileDate);

			List<String> attachedFiles = new List<string>();
			XmlNode files = Xml.Child(Tags.ElemFiles);
			if (files != null)
			{
				// FILES children without a name attribute are skipped; the rest keep their order
				// and duplicates are not removed here.
				foreach (XmlNode file in files.Children)
				{
					String filename = file[Tags.AttrName];
					if (!String.IsNullOrEmpty(filename))
						attachedFiles.Add(filename);
				}
			}
			this.AttachedFiles = attachedFiles.ToArray();

			// Built even when CONNECTION is missing, in which case NetworkInfo supplies default
			// values.
			this.Network = new NetworkInfo(this.Xml.Child(Tags.ElemConnection));

			XmlNode listview = this.Xml.Child(Tags.ElemListview);
			if (listview != null)
			{
				this.DatabaseName = listview[Tags.AttrDb];
				this.AutoUpdateXml = listview.Child(Tags.ElemAutoUpdate);
				if (this.AutoUpdateXml != null)
				{
					this.AutoUpdateStatus = this.AutoUpdateXml.Str(Tags.AttrStatus);
					this.AutoUpdateBadge = this.AutoUpdateXml.Str(Tags.AttrBadge);
					this.AutoUpdateNoForeground = this.AutoUpdateXml.Bool(Tags.AttrNoForeground);
					this.AutoUpdateNoRecview = this.AutoUpdateXml.Bool(Tags.AttrNoRecview);
				}
			}

			// Without a db attribute, or without LISTVIEW, the name comes from the script file,
			// e.g. "orders.xml" gives "orders.db".
			if (String.IsNullOrEmpty(this.DatabaseName))
				this.DatabaseName = Path.GetFileNameWithoutExtension(this.Filename) + ".db";
		}

		~Script()
		{
			this.IconSmall = null;
			this.IconLarge = null;
			this.Network = null;
			this.Xml = null;
		}

		/// <summary>
		/// Removes the cache database and this script's stored status and badge; afterwards Status
		/// reports the cache-deleted message.
		/// </summary>
		public void Delete()
		{
			File.Delete(DatabasePath);
			ScriptManager.Info[this.Filename].Clear();
			ScriptManager.Info.Save();
		}

		/// <summary>
		/// Returns the count reported by BackgroundUpdate; cancellation checks run between steps,
		/// and any exception sets AutoStatus to its message, clears the badge, zeroes
		/// LastAutoUpdateTime and is rethrown.
		/// </summary>
		public Int32 AutoUpdate(TaskInstance task)
		{
			Int32 count = 0;

			Conn db = null;
			Boolean sharedDB = false;
			XmlComm comm = new XmlComm();
			DateTime start = DateTime.Now;
			try
			{
				// Use the screen's DB if available
				if (Listview.Window.Instance != null && Listview.Window.Instance.Script.Base == this)
				{
					db = Listview.Window.Instance.Script.Conn;
					sharedDB = true;
				}
				else
				{
					db = new Conn(Network.Name, DatabasePath, Preferences.Instance.GetEncryptionKey(Network, SecureCache), task.Manager);
					var options = Preferences.Instance.GetConnOptions(Network);
					db.SetConnection(Network.DispatchModule, options);
					db.SetLicense(Network.LicenseName, Network.LicenseVersion, Network.LicenseClientId);
				}

				// before and after functions for top-level functions / recordsets
				Dictionary<Cache.Recordset, FunctionList> beforeFunctions = new Dictionary<Cache.Recordset, FunctionList>();
				Dictionary<Cache.Recordset, FunctionList> afterFunctions = new Dictionary<Cache.Recordset, FunctionList>();

				// Our initial passset of recordsets by table
				List<Cache.Recordset> recordsets = new List<Cache.Recordset>();
				// FORM adds every known recordset of a table and RECORDSET adds one named
				// recordset; Contains keeps the list free of duplicates in first-seen order.
				foreach (XmlNode node in AutoUpdateXml.Children)
				{
					task.CheckForCancel();
					if (node.Name.Equals(Tags.ElemForm))
					{
						// table
						String form = node.Str(Tags.AttrForm);
						if (!String.IsNullOrEmpty(form))
						{
							Cache.Recordset[] allset = db.GetTable(form).KnownRecordsets;
							if (allset != null)
							{
								foreach (var set in allset)
								{
									if (!recordsets.Contains(set))
										recordsets.Add(set);
								}
							}

							// checking the <BEFORE> function
							FunctionList beforeList = new FunctionList(node, Tags.ElemBefore);
							// For a FORM, BEFORE and AFTER lists are keyed to the table's first
							// known recordset only, so they run once per table; with no known
							// recordsets they are ignored.
							if ((allset != null) && (allset.Length > 0) && (beforeList.Count > 0))
								beforeFunctions[allset.First()] = beforeList;

							// checking the <AFTER> function
							FunctionList afterList = new FunctionList(node, Tags.ElemAfter);
							if ((allset != null) && (allset.Length > 0) && (afterList.Count > 0))
								afterFunctions[allset.First()] = afterList;
						}
					}
					else if (node.Name.Equals(Tags.ElemRecordset))
					{
						// recordset
						String form = node.Str(Tags.AttrForm);
						String name = node.Str(Tags.AttrName);
						if (!String.IsNullOrEmpty(form))
						{
							Cache.Table table = db.GetTable(form);
							// A RECORDSET node is skipped unless it names a recordset the table
							// has.
							if ((!String.IsNullOrEmpty(name)) && (table.HasRecordset(name)))
							{
								// checking the recordset
								var set = table.GetRecordset(name);
								if ((set != null) && (!recordsets.Contains(set)))
									recordsets.Add(set);

								// checking the <BEFORE> function
								FunctionList list = new FunctionList(node, Tags.ElemBefore);
								if (list.Count > 0)
									beforeFunctions[set] = list;

								// checking the <AFTER> function
								list = new FunctionList(node, Tags.ElemAfter);
								if (list.Count > 0)
									afterFunctions[set] = list;
							}
						}
					}
				}

				// The legacy LISTVIEW path is used only when AUTOUPDATE yielded no recordsets, and
				// it adds recordsets without any BEFORE or AFTER functions.
				if (recordsets.Count == 0)
				{
					// use LISTVIEW for upgrade compat

					XmlNode listview = Xml.Child(Tags.ElemListview);
					if (listview != null)
					{
						foreach (var node in listview)
						{
							task.CheckForCancel();
							if (node.Name.Equals(Tags.ElemTable))
							{
								// old TABLE by itself include all recordsets
								String form = node.Str(Tags.AttrForm);
								if (!String.IsNullOrEmpty(form))
								{
									// A table with no known recordsets contributes nothing here.
									foreach (var set in db.GetTable(form).KnownRecordsets ?? new Cache.Recordset[0])
									{
										if (!recordsets.Contains(set))
											recordsets.Add(set);
									}
								}
							}
							else if (node.Name.Equals(Tags.ElemRecordsets))
							{
								// old RECORDSETS contain more RECORDSETS
								foreach (var rnode in node)
								{
									String form = rnode.Str(Tags.AttrForm);
									String name = rnode.Str(Tags.AttrName);
									if (!String.IsNullOrEmpty(form))
									{
										Cache.Table table = db.GetTable(form);
										if ((!String.IsNullOrEmpty(name)) && (table.HasRecordset(name)))
										{
											// checking the recordset
											var set = table.GetRecordset(name);
											if (!recordsets.Contains(set))
												recordsets.Add(set);
										}
									}
								}
							}
						}
					}
				}

				// update via functions

				if ((beforeFunctions != null) && (beforeFunctions.Count > 0))
				{
					// Each BEFORE list runs against its own recordset, each call wrapped
					// separately in MessageBox.Catch, before any download starts.
					foreach (var func in beforeFunctions)
						MessageBox.Catch(() => func.Value.Execute(func.Key, null, func.Key, null));
				}

				task.CheckForCancel();

				// download
				count += db.BackgroundUpdate(task, recordsets.ToArray(), null, null);

				task.CheckForCancel();
				// Status and badge are recomputed from the freshly downloaded data before the
				// AFTER functions run.
				UpdateAutoStatus(db);

				if ((afterFunctions != null) && (afterFunctions.Count > 0))
				{
					foreach (var func in afterFunctions)
						MessageBox.Catch(() => func.Value.Execute(func.Key, null, func.Key, null));
				}

				// record how many seconds the update took
				TimeSpan elapsed = (DateTime.Now - start);
				// Rounded up, e.g. 2.1 seconds is stored as 3.
				this.LastAutoUpdateTime = (Int32)Math.Ceiling(elapsed.TotalSeconds);
				comm.WriteLog("AutoUpdate: " + Name + ", " + this.LastAutoUpdateTime.ToString() + " seconds");
			}
			catch (Exception e)
			{
				comm.WriteLog("Update: " + Name + ", error: " + e.GetMessage());
				// This message is shown by Status unless a manual status or the cache-deleted
				// message takes precedence.
				AutoStatus = e.GetMainMessage();
				AutoBadge = "";
				this.LastAutoUpdateTime = 0;
				throw;
			}
			finally
			{
				// Only a connection opened by this method is disposed; a shared one belongs to the
				// window.
				if (!sharedDB && db != null)
					db.Dispose();
				if (comm != null)
					comm.Dispose();
			}

			return count;
		}

		/// <summary>
		/// Each AUTOUPDATE template is filled through InsertValues and then ConvertSpecial on the
		/// given connection and stored via the setters; an empty template clears the stored value.
		/// </summary>
		public void UpdateAutoStatus(Conn Conn)
		{
			if (!String.IsNullOrEmpty(this.AutoUpdateStatus))
			{
				String vstatus = Conn.InsertValues(this.AutoUpdateStatus);
				this.AutoStatus = Conn.ConvertSpecial(null, vstatus, false);
			}
			else
				this.AutoStatus = "";

			if (!String.IsNullOrEmpty(this.AutoUpdateBadge))
			{
				String vbadge = Conn.InsertValues(this.AutoUpdateBadge);
				this.AutoBadge = Conn.ConvertSpecial(null, vbadge, false);
			}
			else
				this.AutoBadge = "";
		}

		#region NetworkInfo Class

		public class NetworkInfo
		{
			public String Name { get; private set; }
			public String DispatchModule { get; private set; }

			public String LicenseName { get; private set; }
			public Int32 LicenseVersion { get; private set; }
			public Int32 LicenseClientId { get; private set; }

			public List<NetworkOption> Options { get; private set; }

			/// <summary>
			/// Options is never null; without a CONNECTION element the name and dispatch module get
			/// fixed defaults, and the license fields and options stay unset or empty.
			/// </summary>
			public NetworkInfo(XmlNode conn)
			{
				this.Options = new List<NetworkOption>();

				if (conn != null)
				{
					this.Name = conn[Tags.AttrName];
					this.DispatchModule = conn[Tags.AttrDispatch];

					this.LicenseName = conn[Tags.AttrLicenseName];
					this.LicenseVersion = conn.Int(Tags.AttrLicenseVersion);
					this.LicenseClientId = conn.Int(Tags.AttrLicenseClientId);

					foreach (XmlNode option in conn.GetChildren(Tags.ElemOption))
						this.Options.Add(new NetworkOption(option));
				}
				else
				{
					this.Name = "Remedy";
					this.DispatchModule = "DispatchRemedy.dll";
				}
			}

			/// <summary>
			/// Holds the name, label and default value read from one OPTION element.
			/// </summary>
			public class NetworkOption
			{
				public String Name { get; private set; }
				public String Label { get; private set; }
				public String Default { get; private set; }

				public NetworkOption(XmlNode xml)
				{
					this.Name = xml[Tags.AttrName];
					this.Label = xml[Tags.AttrLabel];
					this.Default = xml[Tags.AttrDefault];
				}
			}
		}

		#endregion

		/// <summary>
		/// Order is script file, icon if any, database, then attached files not already listed,
		/// e.g. "a.xml", "a.png", "a.db" plus attached "a.png" and "b.txt" gives a.xml, a.png,
		/// a.db, b.txt.
		/// </summary>
		private String[] CreateFilesArray()
		{
			List<string> files = new List<string>();
			files.Add(Filename);
			if (!string.IsNullOrEmpty(IconName))
				files.Add(IconName);
			files.Add(DatabaseName);
			foreach (String a in AttachedFiles)
			{
				if (!files.Contains(a))
					files.Add(a);
			}
			return files.ToArray();
		}
	}
}
