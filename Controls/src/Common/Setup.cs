/*
 * Holds the app's look-and-feel settings as one active Setup plus a stack of saved ones, so a
 * scoped change can be pushed and later popped back. The constructor sets fixed font sizes and
 * then default colours and fonts. XML elements are merged in by matching each child's name
 * attribute, ignoring case, to a public property, and a SetupBase subclass is built for it through
 * a dynamic creator. ReloadSetup rebuilds the active setup from the base instance, two optional
 * files under the home path and each loaded script's GLOBALSETUP element. It reports whether the
 * result differs by comparing hashes of the XML applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using System.IO;

using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Global;
using UI;
using XmlLib;


namespace Common
{
	public partial class Setup
	{
		/// <summary>
		/// Created lazily by Instance. After any Push this is the top of the stack rather than the
		/// base setup.
		/// </summary>
		private static Setup _Instance = null;
		/// <summary>
		/// Earlier instances, most recent on top. The bottom entry is the instance that was active
		/// before the first Push.
		/// </summary>
		private static Stack<Setup> _SavedInstances = new Stack<Setup>();

		/// <summary>
		/// The first read builds a Setup with full defaults. Later reads return whatever Push or
		/// Pop left active.
		/// </summary>
		public static Setup Instance
		{
			get
			{
				if (_Instance == null)
				{
					_Instance = new Setup();
				}

				return _Instance;
			}
		}

		/// <summary>
		/// Makes config active and saves the previous one. With no argument it pushes a shallow
		/// copy of the current instance, so reassigning a property changes only the copy while
		/// nested setting objects stay shared.
		/// </summary>
		public static void Push(Setup config = null)
		{
			_SavedInstances.Push(_Instance);
			
			if (config == null)
			{
				config = _Instance.Copy();
			}
			
			_Instance = config;
		}

		/// <summary>
		/// Returns the instance that was active and restores the saved one beneath it. With nothing
		/// saved it changes nothing and returns null, so the base setup is never popped.
		/// </summary>
		public static Setup Pop()
		{
			Setup ret = null;

			if (_SavedInstances.Count > 0)
			{
				ret = _Instance;
				_Instance = _SavedInstances.Pop();
			}

			return ret;
		}

		/// <summary>
		/// Pops down to the bottom entry, the setup active before the first Push. With an empty
		/// stack the current instance stays.
		/// </summary>
		public static void PopAll()
		{
			while (_SavedInstances.Count > 0)
			{
				_Instance = _SavedInstances.Pop();
			}
		}

		/// <summary>
		/// Base for setting values built from XML. Each object takes the next number from one
		/// counter shared by all subclasses, so the first is 1, the next 2, and so on.
		/// </summary>
		public abstract class SetupBase: IDisposable
		{
			private static int NextIndex = 1;
			protected int Index;

			public SetupBase()
			{
				Index = NextIndex++;
			}

			/// <summary>
			/// Forwards to PlatformDispose, which subclasses override to release platform objects
			/// such as decoded bitmaps.
			/// </summary>
			public virtual void Dispose()
			{
				PlatformDispose();
			}

			public virtual void PlatformDispose()
			{
			}
		}

		/// <summary>
		/// Every setting starts empty here. SetDefaults fills most of them, but BackgroundGradient,
		/// BackgroundImage, HeaderImage, FooterImage and TabActiveColor stay null until a merge
		/// sets them.
		/// </summary>
		public Color BackgroundColor { get; set; } = null;
		public Gradient BackgroundGradient { get; set; } = null;
		public Image BackgroundImage { get; set; } = null;
		public Color ReadonlyBackgroundColor { get; set; } = null;
		public Color LoginBackgroundColor { get; set; } = null;
		public Color LockBackgroundColor { get; set; } = null;
		public Color LicenseBackgroundColor { get; set; } = null;
		public Color NavBarBackgroundColor { get; set; } = null;
		public Color NavBarForegroundColor { get; set; } = null;
		public Color TabActiveColor { get; set; } = null;
		public Color TabInactiveColor { get; set; } = null;
		public Color TabBackgroundColor { get; set; } = null;

		public Color ButtonLightTextColor { get; set; } = null;
		public Color ButtonDarkTextColor { get; set; } = null;
		public Color ButtonNormalColor { get; set; } = null;
		public Color ButtonHighlightColor { get; set; } = null;
		public Color LoginButtonColor { get; set; } = null;
		public Color LockButtonColor { get; set; } = null;
		public Color LicenseButtonColor { get; set; } = null;

		public int FontSize { get; set; } = 0;
		public int TinyFontSize { get; set; } = 0;
		public int SmallFontSize { get; set; } = 0;
		public int LargeFontSize { get; set; } = 0;
		public Font TableLargeFont { get; set; } = null;
		public Font TableSmallFont { get; set; } = null;
		public Font FieldLabelBoldFont { get; set; } = null;
		public Font FieldLabelFont { get; set; } = null;
		public Font FieldDataFont { get; set; } = null;
		public Font ButtonFont { get; set; } = null;
		public Font GroupboxFont { get; set; } = null;
		public Font LoginButtonFont { get; set; } = null;
		public Font LockButtonFont { get; set; } = null;
		public Font LicenseButtonFont { get; set; } = null;

		public Image HeaderImage { get; set; } = null;
		public Image FooterImage { get; set; } = null;
		public Image LoginImage { get; set; } = null;
		public Image LockImage { get; set; } = null;
		public Image LicenseImage { get; set; } = null;
		public Font GridTitleFont { get; set; } = null;
		public Font GridSubtitleFont { get; set; } = null;
		public Font GridHeaderFont { get; set; } = null;
		public Font GridBadgeFont { get; set; } = null;
		public Grid LauncherGrid { get; set; } = null;
		public DataGrid DataGridOptions { get; set; } = null;

		public Flag HideDemoButton { get; set; } = null;

		/// <summary>
		/// The hash depends only on the XML text merged into this setup, not on property values, so
		/// setups built by the same sequence of merges hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return HashedSettings.GetHashCode();
		}

		/// <summary>
		/// Grows by the XML of each element MergeSetup applies. A Copy keeps the parent's text, so
		/// a pushed setup hashes the whole chain of merges behind it.
		/// </summary>
		private string HashedSettings = "";

		/// <summary>
		/// Font sizes are set first because SetDefaults builds fonts from them. With set_defaults
		/// false only the sizes are filled.
		/// </summary>
		public Setup(bool set_defaults = true)
		{
			GetPlatformConstants();

			if (set_defaults)
			{
				SetDefaults();
			}
		}

		/// <summary>
		/// MemberwiseClone copies property references, so the copy shares Font, Color, Image and
		/// other setting objects with the original until a property is reassigned.
		/// </summary>
		public Setup Copy()
		{
			return (Setup)MemberwiseClone();
		}

		/// <summary>
		/// Fonts here are built from the sizes GetPlatformConstants filled. With FontSize 17 and
		/// SmallFontSize 13, ButtonFont is bold 17 and FieldLabelFont is plain 13.
		/// </summary>
		public void SetAppDefaults()
		{
			NavBarBackgroundColor = Color.LanlavoBlue;
			NavBarForegroundColor = Color.White;
			ButtonLightTextColor = Color.White;
			ButtonDarkTextColor = Color.Black;
			ButtonNormalColor = Color.LanlavoBlue;
			ButtonHighlightColor = Color.FromHSB(0, 0.8f, 0.7f);

			TabBackgroundColor = NavBarBackgroundColor;
			TabInactiveColor = Color.LightGray;

			// SetDefaults and LoadAppDefaults both follow this with SetPlatformDefaults, which
			// replaces these two with bold 22 and plain 17.
			TableLargeFont = new Font(FontSize, true);
			TableSmallFont = new Font(SmallFontSize, false);

			FieldLabelBoldFont = new Font(SmallFontSize, true, null, Color.DarkGray);
			FieldLabelFont = new Font(SmallFontSize, false, null, Color.Gray);
			FieldDataFont = new Font(FontSize, false, null, Color.Black);

			ButtonFont = new Font(FontSize, true);
			GroupboxFont = new Font(FontSize, true, null, Color.DarkGray);
		}

		public void SetDefaults()
		{
			BackgroundColor = Color.FromHSB(0, 0, 0.95f);
			ReadonlyBackgroundColor = Color.FromHSB(0, 0, 0.85f);
			LoginBackgroundColor = Color.LanlavoBlue;
			LockBackgroundColor = Color.LanlavoBlue;
			LicenseBackgroundColor = Color.LanlavoBlue;

			// These copy ButtonHighlightColor, ButtonNormalColor and ButtonFont, so the app
			// defaults come first.
			SetAppDefaults();
			LoginButtonColor = ButtonHighlightColor;
			LockButtonColor = ButtonNormalColor;
			LicenseButtonColor = ButtonNormalColor;
			LoginButtonFont = ButtonFont;
			LockButtonFont = ButtonFont;
			LicenseButtonFont = ButtonFont;

			GridTitleFont = new Font(SmallFontSize, true);
			GridSubtitleFont = new Font(TinyFontSize, false, null, Color.Gray);
			GridHeaderFont = new Font(SmallFontSize, false, null, Color.Gray);
			GridBadgeFont = new Font(TinyFontSize, false, null, Color.White);
			
			LauncherGrid = new Grid();
			DataGridOptions = new DataGrid();
			
			LoginImage = new Image("LanlavoTitle.png", null, Image.PositionType.Center, true, true);
			LockImage = new Image("LanlavoTitle.png", null, Image.PositionType.Center, true, true);
			LicenseImage = new Image("LanlavoTitle.png", null, Image.PositionType.Center, true, true);

			HideDemoButton = new Flag(false);

			// Runs last so its table fonts override the ones SetAppDefaults set.
			SetPlatformDefaults();
		}

		/// <summary>
		/// Both are built on first use by MergeSetup and then shared by every later merge.
		/// </summary>
		static private DynamicCreator<SetupBase> ObjectCreator = null;
		static private Dictionary<string, PropertyInfo> Properties = null;

		/// <summary>
		/// Keys each public instance property by lower-case name, so "buttonfont" and "ButtonFont"
		/// find the same property. It fills the map only once.
		/// </summary>
		static public void LoadProperties()
		{
			if (Properties == null)
			{
				Properties = new Dictionary<string, PropertyInfo>();

				foreach (var info in typeof(Setup).GetProperties(BindingFlags.Instance | BindingFlags.Public))
				{
					string name = info.Name.ToLower();
					Properties.Add(name, info);
				}
			}
		}

		/// <summary>
		/// Merges into a copy of the active setup and pushes the copy only if at least one property
		/// was set. Otherwise the stack is untouched and false is returned.
		/// </summary>
		static public bool PushSetup(XmlNode script)
		{
			var config = Instance.Copy();
			var ret = MergeSetup(config, script);

			if (ret)
			{
				Push(config);
			}

			return ret;
		}

		/// <summary>
		/// Keeps a single pushed layer. With nothing saved it merges into a copy and pushes it,
		/// leaving the base below. Once something is saved it merges straight into the active
		/// instance. After PopAll, the first merge that sets a property pushes, and later merges
		/// extend that layer.
		/// </summary>
		static public bool PushOrMergeSetup(XmlNode script)
		{
			var config = Instance;
			bool ret;

			if (_SavedInstances.Count == 0)
			{
				config = Instance.Copy();
			}

			ret = MergeSetup(config, script);

			if (ret)
			{
				// config is Instance only when the merge went into the active setup in place,
				// which needs no push.
				if (config != Instance)
				{
					Push(config);
				}
			}

			return ret;
		}

		/// <summary>
		/// Returns true when at least one child set a property. For each child, the name attribute
		/// picks the property and the element's own name picks the type to build.
		/// </summary>
		static public bool MergeSetup(Setup config, XmlNode script)
		{
			bool modified = false;

			if (ObjectCreator == null)
			{
				ObjectCreator = new DynamicCreator<SetupBase>();
			}

			if (Properties == null)
			{
				LoadProperties();
			}

			foreach (var setup in script.Children)
			{
				string name = setup.Attrs["name"].ToLower();

				// Unknown names are logged and skipped, so one bad entry does not stop the rest.
				if (!Properties.ContainsKey(name))
				{
					Console.WriteLine("SETUP property '" + name + "' not found");
					continue;
				}

				PropertyInfo info = Properties[name];
				string type = setup.Name;
				// The value on the active Instance is handed to the new object. The XML
				// constructors take it as old_obj and fall back on it for attributes the element
				// leaves out.
				object setlocal_object = info.GetValue(Instance);
				SetupBase setobj = ObjectCreator.Create(type, config, setup, setlocal_object);

				if (setobj != null)
				{
					var obj_type = setobj.GetType();
					// Only an exact runtime type match is assigned, so an element of another type
					// is dropped without a message.
					if (info.PropertyType.Equals(obj_type))
					{
						info.SetValue(config, setobj);
						modified = true;
						// The element's XML joins the hash text only once it has been applied.
						string hash_string = setup.Xml();
						config.HashedSettings += hash_string;
					}
				}
				else
				{
					Console.WriteLine("SETUP type '" + type + "' not found");
				}
			}

			return modified;
		}

		private static int GlobalSetupHash = 0;

		static public bool ReloadSetup()
		{
			///
			/// First check for a "_Setup.xml" in the base folder and apply it if
			/// it has a "SETUP" element or is one.
			/// 
			/// Then do the same for "_GlobalSetup.xml".
			/// 
			/// Next look for "GLOBALSETUP" elements inside the loaded scripts and apply
			/// them to the setup so each script can have their own look and feel.
			/// 
			/// Return whether the setup hash changed, so the UI layer knows when to reload.
			/// 

			// Restore base setup
			int oldSetupHash = GlobalSetupHash;

			// Returns to the base setup so a reload starts from defaults instead of stacking on
			// the last reload.
			PopAll();

			// Each file has its own try block, so a failure on the first still lets the second
			// apply. Errors are only logged.
			try
			{
				string base_filename = System.IO.Path.Combine(Constants.HomePath, "_Setup.xml");
				
				if (File.Exists(base_filename))
				{
					XmlNode xml = XmlNode.Restore(base_filename, false);

					// The file may hold a SETUP child or be a SETUP element itself. A child takes
					// priority.
					XmlNode setup1 = xml.Child("SETUP");
					
					if (setup1 != null)
					{
						PushOrMergeSetup(setup1);
					}
					else
                    {
						if (xml.Name.Equals("SETUP", StringComparison.OrdinalIgnoreCase))
						{
							PushOrMergeSetup(xml);
						}
                    }
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}

			try
			{
				string base_filename = System.IO.Path.Combine(Constants.HomePath, "_GlobalSetup.xml");
				
				if (File.Exists(base_filename))
				{
					XmlNode xml = XmlNode.Restore(base_filename, false);

					XmlNode setup1 = xml.Child("SETUP");
					
					if (setup1 != null)
					{
						PushOrMergeSetup(setup1);
					}
                    else
                    {
						if (xml.Name.Equals("SETUP", StringComparison.OrdinalIgnoreCase))
						{
							PushOrMergeSetup(xml);
						}
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}

			// Scripts are merged in the order the manager yields them, so for a property several
			// scripts set, the last one wins.
			foreach (Script script in ScriptManager.Instance.ToArray())
			{
				XmlNode setup = script.Xml.Child("GLOBALSETUP");

				if (setup != null)
				{
					PushOrMergeSetup(setup);
				}
			}

			// GlobalSetupHash starts at 0, so a computed 0 is moved to 1. Otherwise a first reload
			// that hashed to 0 would report no change.
			GlobalSetupHash = Instance.GetHashCode();

			if (GlobalSetupHash == 0)
            {
				GlobalSetupHash++;
            }

			return oldSetupHash != GlobalSetupHash;
		}

		/// <summary>
		/// Resets this object's app and platform defaults. The GLOBALSETUP merge then goes through
		/// the static stack, so it acts on Instance rather than on this object.
		/// </summary>
		public void LoadAppDefaults(Script script)
		{
			SetAppDefaults();
			SetPlatformDefaults();

			XmlNode xml = script.Xml.Child("GLOBALSETUP");

			if (xml != null)
			{
				PushOrMergeSetup(xml);
			}
		}

		public Font PopupFont { get; private set; } = null;

		/// <summary>
		/// Worked values: 17 × 0.75 = 12.75 rounds up to 13, 17 × 0.65 ≈ 11.05 to 12, and 17 × 1.25
		/// = 21.25 to 22.
		/// </summary>
		private void GetPlatformConstants()
		{
			FontSize = 17;
			SmallFontSize = (int)Math.Ceiling(FontSize * 0.75f);
			TinyFontSize = (int)Math.Ceiling(FontSize * 0.65f);
			LargeFontSize = (int)Math.Ceiling(FontSize * 1.25f);
		}

		/// <summary>
		/// PopupFont is set only here, and the table fonts set here take precedence over the shared
		/// ones.
		/// </summary>
		private void SetPlatformDefaults()
		{
			TableLargeFont = new Font(LargeFontSize, true);
			TableSmallFont = new Font(FontSize, false);
			PopupFont = new Font(FontSize, false, null, Color.Black);
		}
	}
}
