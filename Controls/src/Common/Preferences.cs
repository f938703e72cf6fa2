using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common
{
	/// <summary>
	/// A single instance holds named string values in sections, keeps values set by device
	/// management locked, and saves them to the preferences file with encrypted passwords.
	/// </summary>
	public class Preferences
	{
		/// <summary>
		/// Orig is the value as last loaded or saved, so HasChanged compares against the file. Used
		/// records whether the value was read since ClearUsed.
		/// </summary>
		public class PrefValue
		{
			public string Value { get; set; }
			public string Orig { get; set; }
			public bool Used { get; set; }

			public PrefValue(string v)
			{
				Value = v;
				Orig = v;
			}

			public bool HasChanged {
				get {
					// Null and empty count as the same value, so clearing an unset value is not a
					// change.
					bool value_null = string.IsNullOrEmpty(Orig);
					bool new_null = string.IsNullOrEmpty(Value);
					if (value_null && new_null) {
						return false;
					}

					if (value_null != new_null) {
						return true;
					}

					return !Orig.Equals(Value);
				}
			}
		}

		public class SectionMap : Dictionary<string, PrefValue>
		{
			public string Get(string name)
			{
				if (ContainsKey(name)) {
					return this[name].Value;
				}

				return "";
			}

			/// <summary>
			/// Reading a missing name adds an empty entry marked used, which a flushing save can
			/// then keep. Get does not add or mark anything.
			/// </summary>
			public string GetPref(string name)
			{
				if (!ContainsKey(name)) {
					this[name] = new PrefValue("");
				}

				var value = this[name];
				value.Used = true;
				return value.Value;
			}

			public void SetPref(string name, string value)
			{
				if (ContainsKey(name)) {
					this[name].Value = value;
				} else {
					Add(name, new PrefValue(value));
				}
			}
		}

		public class PreferenceMap : Dictionary<string, SectionMap>
		{
			/// <summary>
			/// Reading a missing section creates and stores it. Lookups therefore never fail, but
			/// they do grow the map.
			/// </summary>
			public new SectionMap this[string section] {
				get {
					SectionMap value = null;
					if (ContainsKey(section)) {
						value = base[section];
					} else {
						value = new SectionMap();
						base.Add(section, value);
					}
					
					return value;
				}
				set {
					if (value == null) {
						if (ContainsKey(section)) {
							Remove(section);
						}
					} else {
						base[section] = value;
					}
				}
			}

			public string this[string section, string name] {
				get {
					return this[section].GetPref(name);
				}
				set {
					// An empty section or name makes the set do nothing, apart from the
					// empty-section cleanup below.
					if (!string.IsNullOrEmpty(section)) {
						SectionMap settings = this[section];
						if (!string.IsNullOrEmpty(name)) {
							settings.SetPref(name, value);
						}
						// Drops a section that the lookup above has just created when nothing was
						// added to it.
						if (settings.Count == 0) {
							Remove(section);
						}
					}
				}
			}
		}

		public const string filename = "_Preferences.xml"; // prefix with underscore to get rid of duplicate entry in settings

		// XML elements
		const string ElemPref = "Preferences";
		const string ElemSection = "Section";
		const string ElemItem = "Item";

		// common XML attributes
		public const string AttrName = "name";
		public const string AttrValue = "value";

		// SYSTEM section attributes
		public const string AttrSystemInternal = "SystemInternal";
		public const string AttrSystem = "System";
		public const string AttrNoMultiUser = "NoMultiUser";
		public const string AttrNoMultiNetworks = "NoMultiNetworks";
		public const string AttrSecure = "Secure";
		public const string AttrSecureCache = "SecureCache";
		public const string AttrNeedsLocation = "NeedsLocation";
		public const string AttrLocationRequired = "LocationRequired";  // location is required to use app
		public const string AttrLocationRequiredAge = "LocationRequiredAge";  // location required age
		public const int DefaultLocationRequiredAge = 3600;
		public const string AttrLicenseNoAutoRefresh = "LicenseNoAutoRefresh";  // do not automatically refresh license
		public const string AttrLicenseShowWarning = "LicenseShowWarning";  // if license nearing expiration display warning to user
		public const string AttrLicenseWarningTime = "LicenseWarningTime";  // time before end of license to warn of expiration
		public const string AttrLogoutSaveCredentials = "LogoutSaveCredentials";  // should we allow user to select to save user credentials on logout
		public const string AttrLogoutDetails = "LogoutDetails";  // should we display detailed logout screen or just last message
		public const string AttrLockTime = "LockTime";
		public const int DefaultLockTime = 60;
		public const string AttrLocked = "Locked";
		public const string AttrLogEmail = "LogEmail";
		public const string AttrCrashEmail = "CrashEmail";
		public const string AttrReauthenticate = "Reauthenticate";  // reauthenticate after re-activation

		// NETWORK section attributes
		public const string AttrNetwork = "Network";
		public const string AttrDRABELIOServer = "DRABELIOServer";
		public const string AttrRemedy = "RemedyServer";  // deprecated
		public const string AttrDBServer = "DBServer";
		public const string AttrUsername = "username";
		public const string AttrPassword = "password";
		public const string AttrPasswordTime = "password_time";
		public const string AttrTimeout = "timeout";
		public const string AttrServer = "server";
		public const string AttrPlatform = "platform";
		public const int MaxNetworkTimeout = 600;
		public const int DefaultNetworkTimeout = 60;
		public const string AttrUseTouchID = "UseTouchID";  // use fingerprint or faceID to logon

		// GENERAL section attributes
		public const string AttrGeneral = "General";
		public const string AttrLauncherType = "LauncherType";
		public const string AttrUseScriptNetwork = "UseScriptNetwork";
		public const string AttrRotation = "Rotation";
		public const string AttrCleanup = "Cleanup";  // Minutes to hold app data after close
		public const string AttrHideClearCacheIcon = "HideClearCacheIcon";  // Hide clear cache icon
		public const string AttrCommLog = "CommLog";
		public const string AttrAutoCorrect = "AutoCorrect";
		public const string AttrLinea = "Linea";
		public const string AttrEnable = "Enable";
		public const string AttrSound = "Sound";
		public const string AttrVolume = "Volume";
		public const string AttrAlwaysOn = "AlwaysOn";
		public const string AttrPassThroughSync = "PassThroughSync";  // Pass through syncronisation for NFC
		public const string AttrChargeDevice = "ChargeDevice";  // Charge device when it is connected
		public const string AttrScanndy = "Scanndy";
		public const string AttrUseSComP = "UseSComP";
		public const string AttrNullToSpace = "NullToSpace";
		public const string AttrUserReadLen = "UserReadLen";
		public const string AttrLanguage = "Language";
		public const string AttrNfc = "Nfc";
		public const string AttrSkipReadOnly = "SkipReadOnly";  // skip emptying items refreshed from server
		public const string AttrSkipID = "SkipID";  // skip emptying ID field when refreshed from server
		public const string AttrBeep = "Beep";  // beep sequence when performing onStart event like show_license
		public const string AttrSocketMobile = "SocketMobile";
		public const string AttrGalteTec = "GalteTec";
		public const string AttrEMDK = "EMDK";
		public const string AttrHoneywell = "Honeywell";
		public const string AttrCynenia = "Cynenia";
		public const string AttrMaxSize = "MaxSize";  // Maximum length of block to write from server
		public const string AttrPowerLevel = "PowerLevel";
		public const string AttrBuzzer = "Buzzer";
		public const string AttrVibration = "Vibration";
		public const string AttrDuration = "Duration";
		public const string AttrBuzzerOff = "Off";
		public const string AttrBuzzerLow = "Low";
		public const string AttrBuzzerMedium = "Medium";
		public const string AttrBuzzerHigh = "High";
		public const string AttrDurationShort = "Short";
		public const string AttrDurationMedium = "Medium";
		public const string AttrDurationLong = "Long";
		public const string AttrCamera = "Camera";
		public const string AttrMode = "Mode";
		public const string AttrModeScript = "App Controlled";
		public const string AttrModeAlways = "Always Available";
		public const string AttrModeNever = "Never Available";

		// SCANNERS section attributes
		public const string AttrScanners = "Scanners";  // scanner generic container settings
		public const string AttrReconnect = "Reconnect";  // can we reconnect to known device

		// AUTOMATION section attributes
		public const string AttrAutoUpdate = "AutoUpdate";
		public const string AttrAutoFetch = "AutoFetch";
		public const string AttrAutoPush = "AutoPush";
		public const string AttrAutoTimer = "AutoTimer";
		public const string AttrAutoTimerInterval = "AutoTimerInterval";  // timer interval in minutes
		public const string AttrAutoLocation = "AutoLocation";
		public const string AttrAutoLocTime = "AutoLocationTime";  // minutes between location updates
		public const string AttrAutoLocDist = "AutoLocationDistance";  // meters
		public const string AttrAutoBGOnly = "AutoBGOnly";  // automatically refresh if in the background
		public const string AttrAutoNoActive = "AutoNoForeground";  // Never trigger when in foreground

		// PRIVATE section attributes
		public const string AttrEncryption = "Encryption";
		public const string AttrEncNone = "None";
		public const string AttrEncShared = "Shared";
		public const string AttrEncPrivate = "Private";

		// Calendar Attributes
		public const string AttrCalendar = "Calendar";
		public const string AttrLastUsedView = "LastUsedView";
		public const string IsLoggedIn = "IsLoggedIn";

		static Preferences _Instance;
		PreferenceMap data;

		public static Preferences Instance {
			get {
				// Lazy creation with no locking, so the first access should come from one thread
				// only.
				if (_Instance == null) {
					_Instance = new Preferences();
					_Instance.Init();
				}

				return _Instance;
			}
		}

		public string this[string section, string name] {
			get {
				return data[section, name];
			}
			set {
				data[section, name] = value;
			}
		}

		public SectionMap this[string section] {
			get {
				return data[section];
			}
		}

		Dictionary<string, string> MDMData = new Dictionary<string, string>();

		const string MDMSep = "/";

		public const string NetworkPrefix = "Network";

		Preferences()
		{
		}

		public void Init()
		{
			InitMDM();
			Load();
		}

		~Preferences()
		{
			CleanupMDM();
		}

		/// <summary>
		/// Load the Mobile Device Management settings
		/// 
		/// All values in system management will override everything.
		/// Each value loaded this way is locked so the user cannot override it.
		/// 
		/// Values are in the form of:
		///     section/name=value
		///     
		/// So for example if you wish to require gps update every 20 mintes the entry could be:
		///     AUTOMATION/AutoLocationTime=20
		/// </summary>
		public void LoadMDM()
		{
			foreach ( var kvp in MDMData ) {
				string section = "";
				string name = kvp.Key;
				string value = kvp.Value;

				// Only the first "/" splits the key. "AUTOMATION/AutoLocationTime" gives the
				// section "AUTOMATION", and a key with no "/" goes into the "" section.
				int i = name.IndexOf( MDMSep );
				if ( i != -1 ) {
					section = name.Substring( 0, i );
					name = name.Substring( i + 1 );
				}

				// Goes through the static setters and so through Instance. Calling this from Init
				// on the first access would build a second instance.
				Preferences.Set( section, name, value );
				Preferences.SetLocked( section, name );
			}
		}

		public void Load()
		{
			data = new PreferenceMap();
			var path = Path.Combine( Global.Constants.HomePath, filename );

			try {
				foreach ( XmlLib.XmlNode section in XmlLib.XmlNode.Restore( path, false ) ) {
					var section_name = section[AttrName];
					foreach ( XmlLib.XmlNode item in section ) {
						var name = item[AttrName];
						var value = item.Text;

						// map the deprecated server name
						if ( name.Equals( AttrRemedy ) ) {
							name = AttrDBServer;
						}

						if ( name.Equals( AttrPassword ) ) {
							// The stored text for a password is swapped for the plain password
							// through the encrypted-preferences store before it is kept in memory.
							value = UI.EncryptedPreferences.GetEncryptedPassword( section_name, value );
						}

						// Orig is set equal to the loaded value, so loaded values do not count as
						// changed.
						data[section_name, name] = value;
					}
				}

				LoadMDM();
			} catch ( Exception ) {
			}
		}

		public void Save(bool flush_unused = false)
		{
			// Device-management values are applied again first, so no user edit to a locked value
			// reaches the file.
			LoadMDM();

			// if a network server has changed, force a system login
			if ( HasChanged(NetworkSectionName(""), AttrDRABELIOServer) || HasChanged(NetworkSectionName(""), AttrUsername) || HasChanged(NetworkSectionName(""), AttrPassword) ) {
				// Only the default network section is checked here, while the cache clearing below
				// covers every section.
				Set( AttrSystemInternal, AttrLocked, true );
			}

			var clear_caches = new HashSet<string>();

			// save the preferences file
			var pref = new XmlLib.XmlNode( ElemPref );
			// The encrypted password store is rebuilt from scratch while the sections are written
			// out below.
			UI.EncryptedPreferences.ClearEncryptedPasswords();
			foreach(var section_pair in data.ToArray()) {
				var section_name = section_pair.Key;
				var section = pref.AddChild( ElemSection );
				section[AttrName] = section_name;
				foreach( var value_pair in section_pair.Value.ToArray()) {
					var name = value_pair.Key;
					string value = value_pair.Value.Value;

					if (flush_unused) {
						// System, SystemInternal and LockTime entries are kept even when unread,
						// so flushing never drops locks or internal state.
						if (        !value_pair.Value.Used
						         && !section_name.Equals(AttrSystem)
						         && !section_name.Equals(AttrSystemInternal)
						         && !name.Equals(AttrLockTime)) { 
							continue;
						}
					}

					// don't bother saving empty values
					if ( string.IsNullOrEmpty( value ) ) {
						continue;
					}

					// determine whether we have to reset the private caches
					if (name.Equals(AttrPassword) && HasChanged(section_name, AttrPassword) || name.Equals(AttrUsername) && HasChanged(section_name, AttrUsername)) {
						var base_name = NetworkBaseName( section_name );
						if ( !clear_caches.Contains( base_name ) ) {
							clear_caches.Add( base_name );
						}
					}

					// determine last password time
					if (name.Equals(AttrPassword)) {
						// save encrypted password
						value = UI.EncryptedPreferences.SaveEncryptedPassword( section_name, value );

						bool new_password = HasChanged(section_name, AttrPassword);
						int pw_time = 0;
						if (new_password) {
							pw_time = DateTimeUtilities.DateTimeToUnixTime(DateTime.UtcNow);
							Set(section_name, AttrPasswordTime, pw_time);
						} else {
							// An unchanged password keeps its stored time. Password time items are
							// only written next to a password, so the time is lost when the
							// password is empty.
							pw_time = Int(section_name, AttrPasswordTime);
						}

						var pw_time_node = section.AddChild(ElemItem, pw_time.ToString());
						pw_time_node[AttrName] = AttrPasswordTime;
					} else if (name.Equals(AttrPasswordTime)) {
						continue;
					}

					var prefnode = section.AddChild( ElemItem, value );
					prefnode[AttrName] = name;
				}

				// if we didn't actually save any values delete the section
				if ( section.Children.Count == 0 || ( section.Children.Count == 1 && section.Children[0][AttrName] == AttrLockTime ) ) {
					// A section with nothing saved is removed again. It is the last child because
					// it was just added.
					pref.DeleteChild( pref.Children.Count - 1 );
				}
			}

			var filename = Path.Combine( Global.Constants.HomePath, Preferences.filename );
			pref.Save( filename, true );

			// our save was successful, so mark all data as unchanged
			foreach( var section_pair in data ) {
				foreach(var value_pair in section_pair.Value ) {
					value_pair.Value.Orig = value_pair.Value.Value;
				}
			}

			// if our DRABELIO server or username or password is different, clear the private caches
			if ( clear_caches.Count > 0 ) {
				// Runs after the save, so caches are cleared only once the new credentials are on
				// disk.
				ScriptManager.Instance.ClearPrivateCaches( clear_caches.ToArray() );
			}
		}

		public void ResetPasswordTime(string section)
		{
			var pw_time = DateTimeUtilities.DateTimeToUnixTime(DateTime.UtcNow);
			Set(section, AttrPasswordTime, pw_time);
			Save(false);
		}

		public void ClearUsed()
		{
			foreach (var section_pair in data) {
				foreach (var value_pair in section_pair.Value) {
					value_pair.Value.Used = false;
				}
			}
		}

		public bool HasChanged( string section, string name )
		{
			var settings = data[section];
			return settings.ContainsKey( name ) && settings[name].HasChanged;
		}

		public static string NetworkSectionName( string name )
		{
			if ( string.IsNullOrEmpty( name ) ) {
				return NetworkPrefix;
			}

			// "A" gives "Network-A" and empty gives "Network", the default network section.
			return string.Format( NetworkPrefix+"-{0}", name );
		}

		public static string NetworkSectionLabel( string name )
		{
			if ( string.IsNullOrEmpty( name ) ) {
				return NetworkPrefix;
			}

			return string.Format( NetworkPrefix+" - {0}", name );
		}

		public static string NetworkTabName( string name )
		{
			// if the network is the default, the tab name is just the network name
			if ( string.IsNullOrEmpty( name ) ) {
				return NetworkPrefix;
			}

			return name;
		}

		/// <summary>
		/// Reverses both the section form "Network-A" and the label form "Network - A" to "A". The
		/// default section gives "".
		/// </summary>
		public static string NetworkBaseName( string section_name )
		{
			if ( section_name.Equals( NetworkPrefix ) ) {
				return "";
			}

			if ( section_name.StartsWith( NetworkPrefix + "-" ) ) {
				return section_name.Substring( NetworkPrefix.Length + 1 );
			}

			if ( section_name.StartsWith( NetworkPrefix + " - " ) ) {
				return section_name.Substring( NetworkPrefix.Length + 3 );
			}

			return section_name;
		}

		public SectionMap FindNetwork( string name )
		{
			var network_name = FindNetworkName( name );
			return data[NetworkSectionName( network_name )];
		}

		public string FindNetworkName(string name)
		{

			// see if there is a script network section for the given network
			var network_name = NetworkSectionName( name );

			// A named network is used only when script networks are enabled and that section has a
			// non-empty DRABELIOServer. Otherwise it falls back to the default section.
			if( data.ContainsKey( network_name ) && Preferences.Bool( AttrGeneral, AttrUseScriptNetwork ) ) {
				var network = data[network_name];
				if ( network.ContainsKey( AttrDRABELIOServer ) && !string.IsNullOrEmpty( network[AttrDRABELIOServer].Value ) ) {
					return name;
				}
			}

			return "";
		}

		public StringMap GetConnOptions( Script.NetworkInfo network )
		{
			var connoptions = new StringMap();

			var section = FindNetwork( network.Name );

			// get the defaults from the options list
			foreach ( var option in network.Options ) {
				// Names are lowercased, so section entries override option defaults whatever their
				// case.
				var name = CleanOptionName( option.Name );
				connoptions[name] = option.Default;
			}

			// now get the network section list and set them
			foreach ( var opt in section ) {
				var name = CleanOptionName( opt.Key );
				var value = opt.Value.Value;
				if ( !string.IsNullOrEmpty( value ) ) {
					connoptions[name] = value;
				}
			}

			return connoptions;
		}

		string CleanOptionName( string input )
		{
			String name = input.ToLower();

			// The deprecated and the current database server names both become "server" in the
			// connection options.
			if( name.Equals( AttrRemedy, StringComparison.OrdinalIgnoreCase )) {
				name = AttrServer;
			}

			if( name.Equals( AttrDBServer, StringComparison.OrdinalIgnoreCase )) {
				name = AttrServer;
			}

			return name;
		}

		public string GetEncryptionKey(Script.NetworkInfo network, bool force_private)
		{
			var key = "";
			var section = FindNetwork( network.Name );

			// The key is built only for an encryption type other than None, or when force_private
			// is set. Private or forced keys also include the username and password, so changing
			// them changes the key.
			var enc_type = section.Get( AttrEncryption ) ?? "";

			// if we have a non-empty, non-none encryption key, create one
			if (force_private || !string.IsNullOrEmpty(enc_type) && !enc_type.Equals(AttrEncNone )) {
				key = "KEY_PREFIX_PLACEHOLDER/";

				key += section.Get(AttrDRABELIOServer) + "/";
				key += section.Get(AttrDBServer) + "/";

				if ( force_private || enc_type.Equals( AttrEncPrivate ) ) {
					key += section.Get( AttrUsername ) + "/";
					key += section.Get( AttrPassword );
				}
			}

			return key;
		}

		public static string Str(string section, string name, string default_value)
		{
			var value = default_value;
			var new_value = Preferences.Instance[section, name];

			if (!string.IsNullOrEmpty(new_value)) {
				value = new_value;
			}

			return value;
		}

		public static string Str(string section, string name)
		{
			return Str(section, name, "" );
		}

		public static int Int(string section, string name, int default_value)
		{
			var value = default_value;
			var new_value = Preferences.Instance[section, name];

			if (!string.IsNullOrEmpty(new_value)) {
				// Any non-empty text goes through the conversion, so a value that is not a number
				// is not replaced by the default.
				value = Data.ChangeType<int>(new_value);
			}

			return value;
		}

		public static int Int(string section, string name)
		{
			return Int(section, name, 0);
		}

		public static double Real(string section, string name, double default_value )
		{
			var value = default_value;
			var new_value = Preferences.Instance[section, name];

			if ( !string.IsNullOrEmpty( new_value ) ) {
				value = Data.ChangeType<double>( new_value );
			}

			return value;
		}

		public static double Real( string section, string name )
		{
			return Real( section, name, 0.0 );
		}

		public static bool Bool(string section, string name, bool default_value)
		{
			// Bools are stored as integers. Any non-zero number reads as true.
			var value = Convert.ToBoolean(Int(section, name, default_value ? 1 : 0));
			return value;
		}

		public static bool Bool(string section, string name)
		{
			return Bool(section, name, false);
		}

		public static void Set(string section, string name, string value)
		{
			Preferences.Instance[section, name] = value;
		}

		public static void Set(string section, string name, int value)
		{
			Preferences.Instance[section, name] = Data.ChangeType<string>( value );
		}

		public static void Set(string section, string name, bool value)
		{
			Set(section, name, value ? 1 : 0);
		}

		static string LockedName( string section, string name )
		{
			return "Locked/" + section + "/" + name;
		}

		public static void SetLocked( string section, string name )
		{
			// Locks are stored as System entries "Locked/section/name" with the value 1, so they
			// survive a flushing save.
			Set( AttrSystem, LockedName( section, name ), true );			
		}

		public static bool IsLocked( string section, string name )
		{
			return Bool( AttrSystem, LockedName( section, name ) );
		}

		void InitMDM()
		{
		}

		void CleanupMDM()
		{
		}
	}
}
