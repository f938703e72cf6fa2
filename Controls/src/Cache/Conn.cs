/*
 * Keeps a local SQLite cache of server tables, a logged-in session with a remote dispatch server,
 * and a macro expander for strings that embed $...$ tokens. The constructor opens the database,
 * and SetConnection and SetLicense store the login details. Connect then logs in, or refreshes an
 * open session, before any server traffic. Commands and recordset updates run through the
 * TaskManager: each background task first calls Connect and then uses the shared Server link.
 * Tables are cached by name for the life of the object. ConvertSpecial and InsertValues turn
 * tokens and dotted paths into values taken from variables, preferences, dates, GPS and cached
 * records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using XmlLib;
using Lanlavo.Locale;
using System.IO;
using SQLite;
using Global;
using Syncfusion.Calculate;
using UI;

namespace Cache {
	/// <summary>
	/// Owns the SQLite connection and the server session, so Dispose releases both along with the
	/// cached tables.
	/// </summary>
	public class Conn : IDisposable {

		public string NetworkName { get; private set; }
		public bool IsNewDatabase { get; private set; }

		public string ServerName { get; private set; }
		public string Username { get; private set; }
		public StringMap ServerOptions { get; private set; }
		public int RecordLimit { get; set; }
		/// <summary>
		/// Stays 0 until the first fresh login, which sets it from the server reply or falls back
		/// to DefaultMaxRowsPerBlock when the reply has no positive value.
		/// </summary>
		public int MaxRowsPerBlock { get; private set; }

		public string LicenseName { get; private set; }
		public bool DontCancelUpdates { get; private set; }

		private string DatabaseName;
		private string Password;
		private string DispatchModule;
		private int Timeout;

		/// <summary>
		/// Also used by CheckCompact as the minimum count of free pages before a VACUUM is
		/// considered.
		/// </summary>
		private const int DefaultMaxRowsPerBlock = 100;

		/// <summary>
		/// These license fields are filled from each LOGIN or REFRESH reply, and CheckLicense falls
		/// back from them to the connection username and the default device.
		/// </summary>
		private string LicenseUsername;
		private string LicenseDevice;
		private int LicenseVersion;
		private int LicenseClientId;
		private bool LicenseBarcode;

		/// <summary>
		/// Built once per process from the device's unique id, and sent as "device" in every LOGIN.
		/// </summary>
		public static string DefaultLicenseDevice = "android:" + Constants.UniqueID;

		/// <summary>
		/// Starts as single quotes around names and double quotes around values, and is overwritten
		/// by the values in each login reply.
		/// </summary>
		public MapToString<DelimitersType> Delimiters { get; private set; }

		public enum DelimitersType { NameLeft, NameRight, ValueLeft, ValueRight };

		public enum ServerEnum { Unknown, Remedy, OleDB, Magic, ServiceNow };
		public enum ServerSubtypeEnum { Unknown, Access };

		public ServerEnum ServerType { get; private set; }
		public ServerSubtypeEnum ServerSubtype { get; private set; }

		/// <summary>
		/// Starts from the SystemInternal/LockTime preference (default 60), and a positive LockTime
		/// in a login reply replaces it.
		/// </summary>
		public int Locktime { get; private set; }

		public TaskManager TaskManager { get; private set; }

		internal SQLiteConnection Database { get; private set; }

		/// <summary>
		/// Evaluates the expressions inside $CALCULATE:...$ tokens.
		/// </summary>
		public CalcQuickBase CalcEngine = new CalcQuickBase();

		/// <summary>
		/// Connect uses these two when ServerType is OleDB: an option named "type" whose value
		/// starts with the prefix marks the server subtype as Access.
		/// </summary>
		public const string OledbTypeName = "type";
		public const string AccessTypePrefix = "Microsoft";

		public delegate void CommandResponse(TaskInstance task, XmlNode response);

		public override string ToString() {
			return String.Format("Conn: {0}=>{1}({2})", Path.GetFileName(DatabaseName), ServerName, Username);
		}

		/// <summary>
		/// One Table per name, created on first request by GetTable; entries are only removed when
		/// the whole map is cleared on dispose or finalization.
		/// </summary>
		private Dictionary<string, Table> Tables = new Dictionary<string, Table>();
		/// <summary>
		/// Created on the first SetVariable call; until then GetVariable returns "" for every name.
		/// </summary>
		private StringMap Variables;
		/// <summary>
		/// The live session, null until Connect completes a login; InternalCommand and
		/// InternalCommandNoFail use it without a null check, so Connect must run first.
		/// </summary>
		private XmlComm Server;

		public Conn(string network_name, string database_path, string key, TaskManager task_manager, bool dont_cancel_updates = false) {
			NetworkName = network_name;
			DatabaseName = database_path;
			TaskManager = task_manager;
			DontCancelUpdates = dont_cancel_updates;

			// Checked before the connection is opened, because opening the database creates the
			// file when it is absent.
			IsNewDatabase = !File.Exists(database_path);

			Database = new SQLiteConnection(database_path, key);
			// Keeps the journal and temporary tables in memory and turns off synchronous writes,
			// so commits are not flushed to disk each time.
			Database.ExecuteScalar<int>("PRAGMA journal_mode=MEMORY");
			Database.ExecuteScalar<int>("PRAGMA temp_store=MEMORY");
			Database.ExecuteScalar<int>("PRAGMA synchronous=OFF");
			// Compaction is considered only here, once for each Conn that is constructed.
			CheckCompact();

			Delimiters = new MapToString<DelimitersType>();
			Delimiters[DelimitersType.NameLeft] = "'";
			Delimiters[DelimitersType.NameRight] = "'";
			Delimiters[DelimitersType.ValueLeft] = "\"";
			Delimiters[DelimitersType.ValueRight] = "\"";

			Locktime = Preferences.Int("SystemInternal", "LockTime", 60);
		}

		/// <summary>
		/// Clears the table cache and closes the database like Dispose, but leaves Server and
		/// TaskManager untouched.
		/// </summary>
		~Conn() {
			if (Tables != null) {
				Tables.Clear();
			}
			Tables = null;

			if (Database != null) {
				try {
					Database.Close();
					Database.Dispose();
				} catch (Exception e) {
					Console.WriteLine(e.GetMessage());
				}
				Database = null;
			}
		}

		/// <summary>
		/// Close errors are printed and swallowed so that Disconnect still runs. A second call
		/// finds Tables and Database null and skips them.
		/// </summary>
		public void Dispose() {
			if (Tables != null) {
				Tables.Clear();
			}
			Tables = null;

			TaskManager = null;

			if (Database != null) {
				try {
					Database.Close();
					Database.Dispose();
				} catch (Exception e) {
					Console.WriteLine(e.GetMessage());
				}
				Database = null;
			}

			Disconnect();
		}

		/// <summary>
		/// VACUUM runs only when the free pages exceed 100 and also exceed half of all pages. With
		/// 1000 pages and 600 free it runs (600 &gt; 100 and 600 &gt; 500); with 400 free it does
		/// not; with 150 pages and 90 free it does not, because 90 is not above 100.
		/// </summary>
		public void CheckCompact() {
			int freelist_count = Database.ExecuteScalar<int>("PRAGMA freelist_count");
			int page_count = Database.ExecuteScalar<int>("PRAGMA page_count");
			if (freelist_count > DefaultMaxRowsPerBlock && freelist_count > (page_count / 2)) {
				Database.Execute("VACUUM");
			}
		}


		/// <summary>
		/// The timeout is given in seconds and stored in milliseconds (20 becomes 20000).
		/// ServerOptions is reset on every call. dispatch_module must not be null, and a module
		/// name matching none of the four leaves ServerType unchanged.
		/// </summary>
		public void SetConnection(string server, string username, string password, string dispatch_module, int timeout) {
			ServerName = server;
			Username = username;
			Password = password;
			DispatchModule = dispatch_module;
			Timeout = timeout * 1000;
			ServerOptions = new StringMap();

			if (DispatchModule.Equals("DispatchRemedy.dll", StringComparison.OrdinalIgnoreCase)) {
				ServerType = ServerEnum.Remedy;
			}
			else if (DispatchModule.Equals("DispatchOleDB.dll", StringComparison.OrdinalIgnoreCase)) {
				ServerType = ServerEnum.OleDB;
			}
			else if (DispatchModule.Equals("DispatchMagic.dll", StringComparison.OrdinalIgnoreCase)) {
				ServerType = ServerEnum.Magic;
			}
			else if (DispatchModule.Equals("DispatchServiceNow.dll", StringComparison.OrdinalIgnoreCase)) {
				ServerType = ServerEnum.ServiceNow;
			}
		}


		/// <summary>
		/// Starts from a null server, user and password with a 20-second timeout, then takes values
		/// from the map; empty values are skipped. For example {"timeout":"45","db":"x"} gives
		/// Timeout 45000 and ServerOptions {db=x}. A non-integer timeout is ignored, leaving 20000.
		/// </summary>
		public void SetConnection(string dispatch_module, StringMap options) {
			SetConnection(null, null, null, dispatch_module, 20);

			foreach (var o in options) {
				string name = o.Key;
				string data = o.Value;
				if (!string.IsNullOrEmpty(data)) {
					if (name.Equals("DRABELIOServer", StringComparison.OrdinalIgnoreCase)) {
						ServerName = data;
					}
					else if (name.Equals("username", StringComparison.OrdinalIgnoreCase)) {
						Username = data;
					}
					else if (name.Equals("password", StringComparison.OrdinalIgnoreCase)) {
						Password = data;
					}
					else if (name.Equals("timeout", StringComparison.OrdinalIgnoreCase)) {
						try {
							Timeout = (int.Parse(data) * 1000);
						} catch (Exception) {
						}
					}
					else {
						// Every unrecognised option is later expanded by ConvertSpecial and sent
						// as an attribute of the LOGIN node.
						ServerOptions.Add(name, data);
					}
				}
			}
		}

		/// <summary>
		/// Stored only; the values reach the server at the next fresh login in Connect, not during
		/// a REFRESH of an open session.
		/// </summary>
		public void SetLicense(string license_name, int license_version, int client_id, bool barcode = false) {
			LicenseName = license_name;
			LicenseVersion = license_version;
			LicenseClientId = client_id;
			LicenseBarcode = barcode;
		}

		public LicenseInfo.LicenseState CheckLicense() {
			// The user is the licensed user from the last server reply, else the connection
			// username, else ""; the device is the server's value, else DefaultLicenseDevice.
			return LicenseInfo.Instance.Check(ServerName, LicenseName ?? "", LicenseUsername ?? Username ?? "", LicenseDevice ?? DefaultLicenseDevice);
		}

		/// <summary>
		/// Returns true only when System/Reauthenticate is a positive day count, a password is set,
		/// and more than that many days have passed since this network's stored password_time. With
		/// 7 days and a password saved 8 days ago it returns true.
		/// </summary>
		public bool Reauthenticate() {
			int days = Preferences.Int("System", "Reauthenticate", 0);
			if (days > 0 && !String.IsNullOrEmpty(Password)) {
				DateTime last = DateTimeUtilities.UnixTimeToDateTime(Preferences.Int(Preferences.NetworkSectionName(Preferences.Instance.FindNetworkName(NetworkName)), "password_time"));
				var span = DateTime.Now.ToLocalTime() - last;
				var span2 = new TimeSpan(days, 0, 0, 0);
				if (span > span2) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reuses an open session by sending REFRESH with a 10-second wait and updating the license
		/// state from the reply. A closed session is dropped, and a REFRESH that throws gets a
		/// cancellation check before the link is disconnected and dropped; both cases fall through
		/// to a new login.
		/// </summary>
		public void Connect(TaskInstance task) {
			if (Server != null) {
				try {
					if (Server.IsOpen) {
						task.Comm = Server;
						XmlNode rc = Server.WriteAndRead(new XmlNode("REFRESH"), 10000, true);
						LicenseName = rc.Str("license_name");
						LicenseUsername = rc.Str("license_user");
						LicenseDevice = rc.Str("license_device");
						int minutes = rc.Int("license_timeout");
						LicenseInfo.Instance.Update(ServerName, LicenseName, LicenseUsername, LicenseDevice, minutes);
						return;
					}
					else {
						Server = null;
					}
				} catch (Exception) {
					task.CheckForCancel();
					Server.Disconnect();
					Server = null;
				}
			}

			if (Server == null) {
				// The subtitle is restored only after a successful login, so when the login
				// throws, the task keeps the connecting or login subtitle.
				string save_title = task.Subtitle;

				XmlComm server = new XmlComm();
				task.Comm = server;
				task.Subtitle = Res.MsgConnectTo0.Fmt(ServerName);
				server.ConnectAndLoad(ServerName, DispatchModule, true);

				XmlNode login = new XmlNode("LOGIN");
				login.Set("username", Username);
				login.Set("password", Password);
				login.Set("license_barcode", LicenseBarcode);
				login.Set("license_client", "android");
				login.Set("license_client_id", LicenseClientId);
				login.Set("license_name", LicenseName);
				login.Set("license_version", LicenseVersion);
				login.Set("device", DefaultLicenseDevice);
				login.Set("locale", Constants.Locale);
				login.Set("region", Constants.Region);
				// Option values pass through ConvertSpecial with no field and $USER$ enabled, so
				// tokens are expanded before sending. This loop only ever sets ServerSubtype to
				// Access and never resets it.
				foreach (var o in ServerOptions) {
					string data2 = ConvertSpecial(null, o.Value, false);
					login.Set(o.Key, data2);
					if (this.ServerType == ServerEnum.OleDB && o.Key.Equals(OledbTypeName, StringComparison.OrdinalIgnoreCase) && o.Value.StartsWith(AccessTypePrefix, StringComparison.OrdinalIgnoreCase)) {
						ServerSubtype = ServerSubtypeEnum.Access;
					}
				}

				// The push attributes are added only when the device has a push id.
				if (!string.IsNullOrEmpty(Constants.PushDeviceId)) {
					login.Set("pushid", Constants.PushDeviceId);
					login.Set("platform", "android");
					login.Set("pushversion", "4.2.2326.3195");
				}

				task.Subtitle = Res.ButtonLogin;
				// The login waits for the configured Timeout, unlike REFRESH, which uses a fixed
				// 10 seconds.
				XmlNode rc = server.WriteAndRead(login, Timeout, true);
				LicenseName = rc.Str("license_name");
				LicenseUsername = rc.Str("license_user");
				LicenseDevice = rc.Str("license_device");
				int minutes = rc.Int("license_timeout");
				LicenseInfo.Instance.Update(ServerName, LicenseName, LicenseUsername, LicenseDevice, minutes);
				Delimiters[DelimitersType.NameLeft] = rc.Str("name_left");
				Delimiters[DelimitersType.NameRight] = rc.Str("name_right");
				Delimiters[DelimitersType.ValueLeft] = rc.Str("value_left");
				Delimiters[DelimitersType.ValueRight] = rc.Str("value_right");

				// A LockTime of zero or less in the reply leaves Locktime as it was and skips the
				// security check.
				int locktime = rc.Int("LockTime");
				if (locktime > 0) {
					Locktime = locktime;
					global::Security.Manager.Instance.CheckExpired(this);
				}

				int max_rows = rc.Int("MaxRowsPerBlock");
				if (max_rows > 0)
					MaxRowsPerBlock = max_rows;
				else
					MaxRowsPerBlock = DefaultMaxRowsPerBlock;

				task.Subtitle = save_title;

				// Assigned last, so a failed login leaves Server null and the next Connect starts
				// a new login.
				Server = server;
			}
		}

		public void Disconnect() {
			if (Server != null) {
				Server.Dispose();
				Server = null;
			}
		}

		/// <summary>
		/// Blocks until the task finishes and returns the server's reply node.
		/// </summary>
		public XmlNode Command(XmlNode command, string title = "Command", string subtitle = "") {
			return TaskManager.Run<XmlNode>((task) => BackgroundCommand(task, command, title, subtitle));
		}

		/// <summary>
		/// Returns at once; action receives the task and the reply when the background command
		/// completes.
		/// </summary>
		public void CommandStart(XmlNode command, CommandResponse action, string title = "Command", string subtitle = "") {
			TaskManager.Start<XmlNode>((task) => BackgroundCommand(task, command, title, subtitle), (task, rc) => { action(task, rc); }, true);
		}

		/// <summary>
		/// The task has two progress steps, connect and command, and activity is recorded both
		/// before and after connecting so that a slow login still counts as activity.
		/// </summary>
		private XmlNode BackgroundCommand(TaskInstance task, XmlNode command, string title, string subtitle) {
			global::Security.Manager.Instance.UpdateActivity(this);
			task.Init(title, 2);
			Connect(task);
			global::Security.Manager.Instance.UpdateActivity(this);
			task.Step(subtitle);
			XmlNode rc = InternalCommand(command);
			return rc;
		}

		/// <summary>
		/// A null command returns null without touching the server; any other command needs a
		/// connected Server.
		/// </summary>
		public XmlNode InternalCommand(XmlNode command) {
			if (command == null) {
				return null;
			}
			XmlNode rc = Server.WriteAndRead(command, Timeout);
			return rc;
		}

		/// <summary>
		/// Unlike InternalCommand, it has no null check and passes false and delay_cancel through
		/// to WriteAndRead.
		/// </summary>
		public XmlNode InternalCommandNoFail(XmlNode command, bool delay_cancel = false) {
			XmlNode rc = Server.WriteAndRead(command, Timeout, false, delay_cancel);
			return rc;
		}

		/// <summary>
		/// preload_list is used only when the table is first created; later calls return the cached
		/// Table and ignore it.
		/// </summary>
		public Table GetTable(string tablename, string preload_list = null) {
			if (Tables.ContainsKey(tablename)) {
				return Tables[tablename];
			}
			Table table = new Table(this, tablename, preload_list);
			Tables.Add(tablename, table);
			return table;
		}

		public bool HasTable(string tablename) {
			return Tables.ContainsKey(tablename);
		}

		public Recordset GetRecordset(string tablename, string groupname, string preload_list = null, bool persistent = true) {
			Table table = GetTable(tablename, preload_list);
			if (table == null) {
				return null;
			}
			return table.GetRecordset(groupname, persistent);
		}

		/// <summary>
		/// Looks only at tables and recordsets that already exist, creating neither, and returns
		/// null when either is absent.
		/// </summary>
		public Recordset FindRecordset(string tablename, string groupname) {
			if (Tables.ContainsKey(tablename)) {
				Table table = Tables[tablename];
				if (table.HasRecordset(groupname)) {
					return table.RecordsetNames[groupname];
				}
			}
			return null;
		}

		/// <summary>
		/// The synchronous path waits through TaskManager.Run; the async path only starts the task
		/// and returns.
		/// </summary>
		public void Update(Recordset[] setlist, string[] write_keys, string[] read_keys, bool async) {
			if (!async) {
				TaskManager.Run<object>((task) => BackgroundUpdate(task, setlist, write_keys, read_keys));
			}
			else {
				TaskManager.Start((task) => BackgroundUpdate(task, setlist, write_keys, read_keys));
			}
		}

		public void Update(Recordset[] setlist) {
			Update(setlist, null, null);
		}

		public void UpdateAsync(Recordset[] setlist) {
			Update(setlist, null, null, true);
		}

		public void Update(Recordset[] setlist, string[] write_keys, string[] read_keys) {
			Update(setlist, write_keys, read_keys, false);
		}

		public void UpdateAsync(Recordset[] setlist, string[] write_keys, string[] read_keys) {
			Update(setlist, write_keys, read_keys, true);
		}


		/// <summary>
		/// Gathers the known recordsets of every cached table, in table-map order, for a full
		/// update.
		/// </summary>
		public Recordset[] RecordsetsToUpdate() {
			List<Recordset> setlist = new List<Recordset>();
			foreach (var t in Tables) {
				setlist.AddRange(t.Value.KnownRecordsets);
			}
			return setlist.ToArray();
		}

		public void Update(bool async) {
			Update(RecordsetsToUpdate(), null, null, async);
		}

		public void Update() {
			Update(false);
		}

		public void UpdateAsync() {
			Update(true);
		}

		/// <summary>
		/// Progress has one step per recordset plus a completion step, and Connect runs even when
		/// setlist is empty. The returned count adds up the values returned by every server write
		/// and read.
		/// </summary>
		public int BackgroundUpdate(TaskInstance task, Recordset[] setlist, string[] write_keys, string[] read_keys) {
			int count = 0;
			global::Security.Manager.Instance.UpdateActivity(this);
			task.Init(Res.MsgUpdateRecordsets, setlist.Length);

			Connect(task);
			task.CheckForCancel();
			global::Security.Manager.Instance.UpdateActivity(this);

			foreach (var r in setlist) {
				try {
					task.Step(r.GroupName);
					// Read before ServerWrite, so the choice to read back below depends on the
					// recordset's state at the start of its turn.
					bool was_orphan = r.IsOrphan;
					count += r.ServerWrite(task, write_keys);
					task.CheckForCancel();
					global::Security.Manager.Instance.UpdateActivity(this);
					// The table's orphan recordset is cleared after each write, whichever
					// recordset of that table was written.
					if (r.Table.OrphanRecordset != null) {
						r.Table.OrphanRecordset.Clear(false);
					}
					if (!was_orphan) {
						if (read_keys == null) {
							count += r.ServerGet(task);
						}
						else {
							// With read_keys, only those keys are fetched, passed as a new list so
							// the caller's array is not handed on.
							count += r.ServerGetKeys(task, new List<string>(read_keys), "");
						}
					}
					task.CheckForCancel();
					global::Security.Manager.Instance.UpdateActivity(this);
				} catch (Exception e) {
					// Any failure stops the whole update and is rethrown with the group name of
					// the recordset that failed.
					throw new Exception(Res.MsgErrorUpdating + r.GroupName, e);
				}
			}

			task.Step(Res.MsgUpdateComplete);

			return count;
		}


		/// <summary>
		/// A null input returns null; otherwise Record.InsertValues resolves each key through
		/// FindMapping.
		/// </summary>
		public string InsertValues(string input, bool formatted = true, bool url_encoded = false, bool ignore_errors = false) {
			if (input == null) {
				return null;
			}
			return Record.InsertValues(input, FindMapping, formatted, url_encoded, ignore_errors);
		}

		/// <summary>
		/// A key starting with "%" is looked up as a variable with the "%" kept in the name, and an
		/// unknown variable gives "". A dotted key goes to DotWalk. Any other key yields an error
		/// text that ends up in the output string.
		/// </summary>
		public string FindMapping(string key, bool formatted) {
			string data = "";
			if (key.StartsWith("%")) {
				data = GetVariable(key);
			}
			else if (key.IndexOf(".") != -1) {
				data = DotWalk(key, formatted);
			}
			else {
				return "Error: {" + key + "} not found";
			}
			return data;
		}

		/// <summary>
		/// Needs at least four dot-separated parts: table, recordset, row index, then a path inside
		/// the record. "T.G.2.F" reads record 2 of recordset G in table T and resolves "F" on it.
		/// The table must already be cached; a missing recordset, non-numeric row or out-of-range
		/// row gives "".
		/// </summary>
		private string DotWalk(string input, bool formatted) {
			List<string> parts = new List<string>(input.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries));
			if (parts.Count < 1) {
				return "";
			}

			if (parts.Count > 3 && HasTable(parts[0])) {
				Table table = GetTable(parts[0]);
				if (table.HasRecordset(parts[1])) {
					Recordset rs = table.GetRecordset(parts[1]);
					int row = -1;
					if (int.TryParse(parts[2], out row)) {
						if (row >= 0 && row < rs.Count) {
							Record r = rs[row];
							parts.RemoveRange(0, 3);
							input = String.Join(".", parts);
							return r.FindMapping(input, formatted);
						}
						else {
							return "";
						}
					}
				}
			}

			return "";
		}

		/// <summary>
		/// Scans the string left to right and pairs each $ with the next one, so a lone $ pairs
		/// with the following token's opening $. Each recognised token is replaced; an unrecognised
		/// one is kept as written. Arguments of the parameterised tokens may contain #...# markers,
		/// which become $...$ and are expanded recursively before use.
		/// </summary>
		public string ConvertSpecial(Field f, string data, bool skip_user = false) {
			int s = data.IndexOf("$");
			while (s != -1) {
				int e = data.IndexOf("$", s + 1);
				if (e != -1) {
					string l = data.Substring(0, s);
					string n = data.Substring(s, e - s + 1);
					string r = data.Substring(e + 1);
					if (n.Equals("$USER$", StringComparison.OrdinalIgnoreCase) && !skip_user) {
						n = Username;

					}
					else if (n.Equals("$UNIQUEID$", StringComparison.OrdinalIgnoreCase)) {
						n = Constants.UniqueID;

					}
					else if (n.Equals("$LOCALE$", StringComparison.OrdinalIgnoreCase)) {
						n = Constants.Locale;

					}
					else if (n.Equals("$REGION$", StringComparison.OrdinalIgnoreCase)) {
						n = Constants.Region;

					}
					else if (n.StartsWith("$UPPER:", StringComparison.OrdinalIgnoreCase)) {
						// Strips the 7-character prefix and the closing $: "$UPPER:abc$" gives
						// "ABC".
						n = n.Substring(7, n.Length - 8);
						n = n.ToUpper();

					}
					else if (n.StartsWith("$LOWER:", StringComparison.OrdinalIgnoreCase)) {
						n = n.Substring(7, n.Length - 8);
						n = n.ToLower();

					}
					else if (n.StartsWith("$TIMESTAMP", StringComparison.OrdinalIgnoreCase)) {
						// type is the rest after "$TIMESTAMP": ".date$" gives a Julian day,
						// ".str$" a formatted date, and ".datetime$" or ".time$" unix seconds. A
						// bare "$TIMESTAMP$" follows the field's datatype, and with no field it is
						// a formatted date.
						string type = n.Substring(10);
						if (type.Equals(".datetime$", StringComparison.OrdinalIgnoreCase) || type.Equals(".time$", StringComparison.OrdinalIgnoreCase)) {
							int unixtime = Field.ConvertToUnixTime(DateTime.Now);
							n = unixtime.ToString();
						}
						else if (type.Equals(".date$", StringComparison.OrdinalIgnoreCase)) {
							int julian = Field.ConvertToJulian(DateTime.Now);
							n = julian.ToString();
						}
						else if (type.Equals(".str$", StringComparison.OrdinalIgnoreCase)) {
							n = Field.ConvertDate(Field.ConvertToUnixTime(DateTime.Now));
						}
						else if (f != null && f.Datatype == Field.DatatypeEnum.DATATYPE_DATE) {
							int unixtime = Field.ConvertToUnixTime(DateTime.Now);
							n = unixtime.ToString();
						}
						else if (f != null && f.Datatype == Field.DatatypeEnum.DATATYPE_JULIANDATE) {
							int julian = Field.ConvertToJulian(DateTime.Now);
							n = julian.ToString();
						}
						else {
							n = Field.ConvertDate(Field.ConvertToUnixTime(DateTime.Now));
						}

					}
					else if (n.StartsWith("$PREF:", StringComparison.OrdinalIgnoreCase)) {
						// "$PREF:section,key$" reads that section, and "$PREF:key$" reads from
						// System. A key named password is never substituted, so that token stays
						// as written.
						string[] parts = StringExtensions.QuotedSplit(n.Substring(6, n.Length - 7), ",");
						if (parts.Length > 0) {
							string section = parts.Length > 1 ? parts[0] : "System";
							string key = parts.Length > 1 ? parts[1] : parts[0];
							if (!key.Equals("password", StringComparison.OrdinalIgnoreCase)) {
								n = Preferences.Str(section, key);
							}
						}

					}
					else if (n.StartsWith("$WEEKDAY:", StringComparison.OrdinalIgnoreCase)) {
						// Arguments are date, weekday (0 is Sunday, as in DayOfWeek) and an
						// optional "t" to move backwards. A date above 99999 is treated as unix
						// seconds and anything else as a Julian day; the result comes back in the
						// same form. A date that does not parse leaves the token unchanged.
						string s_args = n.Substring(9, n.Length - 10);
						if (s_args.IndexOf("#") != -1) {
							s_args = ConvertSpecial(f, s_args.Replace("#", "$"), skip_user);
						}
						string[] pieces = StringExtensions.QuotedSplit(s_args, ",");
						int julian = 0;
						if (pieces.Length > 0 && !string.IsNullOrEmpty(pieces[0]) && int.TryParse(pieces[0], out julian)) {
							int dow = 0;
							if (pieces.Length > 1 && !string.IsNullOrEmpty(pieces[1])) {
								int.TryParse(pieces[1], out dow);
							}
							bool previous = pieces.Length > 2 && pieces[2].Equals("t", StringComparison.OrdinalIgnoreCase);

							DateTime date;
							if (julian > 99999) {
								date = DateTimeUtilities.UnixTimeToDateTime(julian);
							}
							else {
								date = DateTimeUtilities.ConvertFromJulian(julian);
							}
							int current_dow = (int)date.DayOfWeek;
							if (dow != current_dow) {
								int offset = 0;
								if (previous) {
									// Moving back to the previous matching weekday: from Wednesday
									// (3) to Monday (1) the offset is -2, and from Monday (1) to
									// Wednesday (3) it is 2 - 7 = -5.
									offset = (dow - current_dow) - (dow > current_dow ? 7 : 0);
								}
								else {
									// Without "t" the date moves forward to the next matching
									// weekday: from Wednesday (3) to Monday (1) gives -2 + 7 = 5.
									offset = (dow - current_dow) + (dow < current_dow ? 7 : 0);
								}
								date += new TimeSpan(offset, 0, 0, 0);
							}
							int ret_value = julian > 99999 ? DateTimeUtilities.DateTimeToUnixTime(date) : DateTimeUtilities.ConvertToJulian(date);
							n = ret_value.ToString();
						}

					}
					else if (n.StartsWith("$WEEKNUM:", StringComparison.OrdinalIgnoreCase)) {
						// Arguments are date, optional "t" to start weeks on Monday instead of
						// Sunday, and optional "t" to keep the partial first week as week 1.
						string s_args = n.Substring(9, n.Length - 10);
						if (s_args.IndexOf("#") != -1) {
							s_args = ConvertSpecial(f, s_args.Replace("#", "$"), skip_user);
						}
						string[] pieces = StringExtensions.QuotedSplit(s_args, ",");
						int julian = 0;
						if (pieces.Length > 0 && !string.IsNullOrEmpty(pieces[0]) && int.TryParse(pieces[0], out julian)) {
							bool first_week = pieces.Length > 1 && pieces[1].Equals("t", StringComparison.OrdinalIgnoreCase);
							bool ignore_zero = pieces.Length > 2 && pieces[2].Equals("t", StringComparison.OrdinalIgnoreCase);

							DateTime date;
							if (julian > 99999) {
								date = DateTimeUtilities.UnixTimeToDateTime(julian);
							}
							else {
								date = DateTimeUtilities.ConvertFromJulian(julian);
							}

							DateTime yearstart = new DateTime(date.Year, 1, 1, date.Hour, date.Minute, date.Second, date.Kind);
							int dow0 = (int)yearstart.DayOfWeek;
							if (first_week) {
								dow0--;
								if (dow0 < 0) {
									dow0 += 7;
								}
							}
							// For a year starting on Wednesday (dow0 = 3), 1 January gives 0/7 + 1
							// = 1, lowered to week 0. Sunday 5 January gives (4 + 3)/7 + 1 = 2,
							// lowered to week 1. With ignore_zero the lowering is skipped and
							// those days are weeks 1 and 2.
							int week = ((date.DayOfYear - 1) + dow0) / 7 + 1;
							if (!ignore_zero && dow0 != 0) {
								week--;
							}

							n = week.ToString();
						}

					}
					else if (n.StartsWith("$DATETOSTRING:", StringComparison.OrdinalIgnoreCase)) {
						// The first argument is a unix time, a Julian day or a date string; the
						// remaining arguments are rejoined with commas into the .NET format, so
						// the format may itself contain commas. An unparseable date gives "".
						string s_args = n.Substring(14, n.Length - 15);
						if (s_args.IndexOf("#") != -1) {
							s_args = ConvertSpecial(f, s_args.Replace("#", "$"), skip_user);
						}
						string[] pieces = StringExtensions.QuotedSplit(s_args, ",");
						DateTime date = new DateTime();
						string format = "";
						bool success = false;
						if (pieces.Length > 0 && !string.IsNullOrEmpty(pieces[0])) {
							int julian = 0;
							if (int.TryParse(pieces[0], out julian)) {
								if (julian > 99999) {
									date = DateTimeUtilities.UnixTimeToDateTime(julian);
								}
								else {
									date = DateTimeUtilities.ConvertFromJulian(julian);
								}
								success = true;
							}
							else {
								success = DateTime.TryParse(pieces[0], out date);
							}
							format = string.Join(",", pieces, 1, pieces.Length - 1);
						}
						if (success) {
							n = date.ToString(format);
						}
						else {
							n = "";
						}

					}
					else if (n.StartsWith("$ADD:", StringComparison.OrdinalIgnoreCase)) {
						// The pieces are summed as integers, or as doubles when any piece contains
						// the decimal point, so pieces 2 and 3 give 5. If any piece fails to
						// parse, the token is treated as a date or duration sum.
						string s_args = n.Substring(5, n.Length - 6);
						if (s_args.IndexOf("#") != -1) {
							s_args = ConvertSpecial(f, s_args.Replace("#", "$"), skip_user);
						}
						string[] pieces = StringExtensions.QuotedSplit(s_args, Constants.NumberSeparator);

						bool failed = false;
						// check integers for decimal points
						if (pieces.Count(n1 => n1.IndexOf(Constants.DecimalPoint) != -1) > 0) {
							double total_decimal = 0.0;
							foreach (var n2 in pieces) {
								try {
									total_decimal += Double.Parse(n2);
								} catch (Exception) {
									failed = true;
									break;
								}
							}
							if (!failed) {
								n = total_decimal.ToString();
							}
						}
						else {
							int total_int = 0;
							foreach (var n2 in pieces) {
								try {
									total_int += int.Parse(n2);
								} catch (Exception) {
									failed = true;
									break;
								}
							}
							if (!failed) {
								n = total_int.ToString();
							}
						}

						// if failed, assume unix timestamps
						if (failed) {
							// Pieces that parse as dates become unix seconds, and the rest (such
							// as suffixed durations) are kept. The sum comes from the
							// timestamp-only expander and is formatted as a date; if that sum is
							// not an integer, the token stays as written.
							List<string> ttu = new List<string>();
							foreach (var n2 in pieces) {
								DateTime tmpdt;
								if (DateTime.TryParse(n2, out tmpdt)) {
									ttu.Add(DateTimeUtilities.DateTimeToUnixTime(tmpdt).ToString());
									continue;
								}
								ttu.Add(n2);
							}

							int temp_int = 0;
							if (int.TryParse(this.ConvertSpecialTimestamp(null, "$ADD:" + string.Join(",", ttu) + "$"), out temp_int)) {
								n = Field.ConvertDate(temp_int);
							}
						}

					}
					else if (n.StartsWith("$COUNT:", StringComparison.OrdinalIgnoreCase)) {
						// Needs exactly two arguments, table and recordset, and counts only a
						// recordset that already exists; otherwise the token stays as written.
						string[] parts = StringExtensions.QuotedSplit(n.Substring(7, n.Length - 8));
						if (parts.Length == 2) {
							string tablename = parts[0];
							string groupname = parts[1];
							Recordset rs = FindRecordset(tablename, groupname);
							if (rs != null) {
								int count = rs.Count;
								n = count.ToString();
							}
						}

					}
					else if (n.Equals("$GPS$", StringComparison.OrdinalIgnoreCase)) {
						// When no position is obtained, the GPS tokens stay as written.
						string lat = "";
						string lng = "";
						if (GPS.Instance.GetModal(out lat, out lng)) {
							n = lat + Constants.NumberSeparator + lng;
						}

					}
					else if (n.Equals("$LAT$", StringComparison.OrdinalIgnoreCase)) {
						string lat = "";
						string lng = "";
						if (GPS.Instance.GetModal(out lat, out lng)) {
							n = lat;
						}

					}
					else if (n.Equals("$LONG$", StringComparison.OrdinalIgnoreCase)) {
						string lat = "";
						string lng = "";
						if (GPS.Instance.GetModal(out lat, out lng)) {
							n = lng;
						}


					}
					else if (n.StartsWith("$QUOTE:", StringComparison.OrdinalIgnoreCase)) {
						string s_args = n.Substring(7, n.Length - 8);
						if (s_args.IndexOf("#") != -1) {
							s_args = ConvertSpecial(f, s_args.Replace("#", "$"), skip_user);
						}
						// Backslashes are doubled first so that the backslashes added for quotes
						// are not doubled again. Curly quotes become escaped straight quotes.
						s_args = s_args.Replace("\\", "\\\\");
						s_args = s_args.Replace("\"", "\\\"");
						s_args = s_args.Replace("“", "\\\"");
						s_args = s_args.Replace("”", "\\\"");
						n = s_args;

					}
					else if (n.StartsWith("$CALCULATE:", StringComparison.OrdinalIgnoreCase)) {
						string s_args = n.Substring(11, n.Length - 12);
						if (s_args.IndexOf("#") != -1) {
							s_args = ConvertSpecial(f, s_args.Replace("#", "$"), skip_user);
						}
						try {
							// When the engine throws, the expanded expression text is used as the
							// value.
							n = CalcEngine.ParseAndCompute(s_args);
						} catch (Exception) {
							n = s_args;
						}

					}
					// A null replacement, such as a missing Username, becomes "". The scan resumes
					// after the inserted text, so replaced values are never expanded again.
					if (n == null) n = "";
					data = l + n + r;
					s = data.IndexOf("$", l.Length + n.Length);
				}
				else {
					// An unmatched $ ends the scan and is left in the output.
					s = -1;
				}
			}
			return data;
		}

		// Takes a string array of a format sequence and returns the sum
		// of the input in seconds
		private double SumOfSecondsFromFormattedString(string[] values) {
			int arg;
			// Starts at the unix epoch and applies each piece as a calendar offset from it. The
			// result is therefore the offset in seconds, for example bare pieces 30 and 15 give
			// 45.
			DateTime base_date = DateTimeUtilities.UnixTimeToDateTime(0, false);

			foreach (string v in values) {
				string arg_str = v.Trim();
				if (arg_str.Length > 0) {
					char suffix = arg_str.Last();
					// Every copy of the suffix letter is removed before parsing. A bare number
					// keeps its last digit as "suffix" and falls to the default case, adding
					// seconds; a piece that still fails to parse is skipped.
					if ("YMDHNS".Contains(suffix)) {
						arg_str = arg_str.Replace(suffix.ToString(), "");
					}

					if (int.TryParse(arg_str, out arg)) {

						switch (suffix) {

						case Constants.YearSuffix:
							base_date = base_date.AddYears(arg);
							break;
						case Constants.MonthSuffix:
							base_date = base_date.AddMonths(arg);
							break;
						case Constants.DaySuffix:
							base_date = base_date.AddDays(arg);
							break;
						case Constants.HourSuffix:
							base_date = base_date.AddHours(arg);
							break;
						case Constants.MinuteSuffix:
							base_date = base_date.AddMinutes(arg);
							break;
						default:
							base_date = base_date.AddSeconds(arg);
							break;
						}
					}
				}
			}

			return DateTimeUtilities.DateTimeToUnixTime(base_date);
		}

		// This method is a subset of ConvertSpecial that deals with Timestamp special
		// macros. They are broken up in order to avoid an infinite loop
		public string ConvertSpecialTimestamp(Field f, string data, bool skip_user = false) {

			// Only $TIMESTAMP...$ and $ADD:...$ are handled here; all other tokens are left as
			// written, and #...# arguments recurse only into this method.
			int s = data.IndexOf("$");
			while (s != -1) {
				int e = data.IndexOf("$", s + 1);
				if (e != -1) {
					string l = data.Substring(0, s);
					string n = data.Substring(s, e - s + 1);
					string r = data.Substring(e + 1);
					if (n.StartsWith("$TIMESTAMP", StringComparison.OrdinalIgnoreCase)) {
						string type = n.Substring(10);
						// The suffix after TIMESTAMP is ignored: the value is a Julian day for a
						// Julian-date field and unix seconds otherwise.
						if (f != null && f.Datatype == Field.DatatypeEnum.DATATYPE_DATE) {
							int unixtime = Field.ConvertToUnixTime(DateTime.Now);
							n = unixtime.ToString();
						}
						else if (f != null && f.Datatype == Field.DatatypeEnum.DATATYPE_JULIANDATE) {
							int julian = Field.ConvertToJulian(DateTime.Now);
							n = julian.ToString();
						}
						else {
							int unixtime = Field.ConvertToUnixTime(DateTime.Now);
							n = unixtime.ToString();
						}
					}
					else if (n.StartsWith("$ADD:", StringComparison.OrdinalIgnoreCase)) {
						string s_args = n.Substring(5, n.Length - 6);
						if (s_args.IndexOf("#") != -1) {
							s_args = ConvertSpecialTimestamp(f, s_args.Replace("#", "$"), skip_user);
						}
						string[] pieces = StringExtensions.QuotedSplit(s_args, Constants.NumberSeparator);
						// check integers for decimal points
						if (pieces.Count(n2 => n2.IndexOf(Constants.DecimalPoint) != -1) > 0) {
							n = SumOfSecondsFromFormattedString(pieces).ToString();
						}
						else {
							n = ((int)SumOfSecondsFromFormattedString(pieces)).ToString();
						}

					}
					if (n == null) n = "";
					data = l + n + r;
					s = data.IndexOf("$", l.Length + n.Length);
				}
				else {
					s = -1;
				}
			}
			return data;
		}

		/// <summary>
		/// Overwrites any earlier value; the name is stored exactly as given, so a variable read
		/// through FindMapping must include its leading "%".
		/// </summary>
		public void SetVariable(string name, string data) {
			if (Variables == null) {
				Variables = new StringMap();
			}
			Variables[name] = data;
		}

		public string GetVariable(string name) {
			if (Variables != null && Variables.ContainsKey(name)) {
				return Variables[name];
			}
			return "";
		}

	}

}
