/*
 * Builds the screen that lists installed apps and updates them from a server. The list starts from
 * the scripts on the device, and Refresh then logs in with the network preferences and asks for
 * the server's script list. Reload merges that list into a GroupList, applies server-sent
 * preferences, and the Table.Info adapter flattens the groups into header and item rows. Selecting
 * a row or "Update All" collects the scripts that are not Ready and deletes or downloads each one
 * in a background task. A download arrives as hex blocks that are joined, unchained by XOR and
 * saved into the home folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Util;
using Android.Views;
using Android.Widget;
using Common;
using Controls;
using Orientation = Android.Widget.Orientation;
using Lanlavo.Locale;
using UI;
using XmlLib;
using Exception = System.Exception;

namespace AppManager
{
	/// <summary>
	/// ConfigurationChanges tells Android the activity handles these changes itself, so it is not
	/// recreated and the loaded list and open connection survive a rotation or locale change.
	/// </summary>
	[Activity(Label = "App Manager", Icon = "@drawable/icon72", ConfigurationChanges = ConfigChanges.Mcc | ConfigChanges.Mnc | ConfigChanges.Locale | ConfigChanges.Touchscreen | ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Navigation | ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.UiMode | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.FontScale, Theme = "@style/Theme.Normal")]
	public class AppManager : DrabelioActivity
	{
		/// <summary>
		/// A bordered RelativeLayout that holds the single ListView showing the adapter's rows.
		/// </summary>
		public class Table : RelativeLayout
		{
			/// <summary>
			/// One list row: either a group header (GroupHeader true, Info unset) or an app row
			/// whose Info carries the local and server details.
			/// </summary>
			public class Node
			{
				public string Name;

				public bool GroupHeader;

				public ScriptInfo Info;
			}

			/// <summary>
			/// The row view for a group name; Set lets a recycled header show another group.
			/// </summary>
			public class HeaderView : TextView
			{
				public HeaderView(AppManager appmanager, Node node)
					: base(appmanager)
				{
					var gradientDrawable = ControlBase.CreateGradient(Global.Constants.TableBarColor, 0.6f, false, false, false);
					Background = gradientDrawable;
					Text = node.Name;
					SetTextColor(Global.Constants.SeparatorText);
					SetTextSize(ComplexUnitType.Sp, (float)Setup.Instance.GridHeaderFont.Size);
					SetTypeface(Setup.Instance.GridHeaderFont, Setup.Instance.GridHeaderFont);
					Gravity = GravityFlags.CenterHorizontal;
				}

				public void Set(Node node)
				{
					Text = node.Name;
				}
			}

			/// <summary>
			/// The row view for one app: status icon on the left, then name, file name and version
			/// info stacked vertically. Clicking it passes the current node, not the one it was
			/// built with, to AppManager.Selected.
			/// </summary>
			public class ItemView : LinearLayout
			{
				private AppManager _appmanager;

				private Node _node;

				private ImageView _icon;

				private TextView _name;

				private TextView _filename;

				private TextView _info;

				public ItemView(AppManager appmanager, Node node)
					: base(appmanager)
				{
					_appmanager = appmanager;
					_node = node;
					Orientation = Orientation.Horizontal;
					SetBackgroundColor(Android.Graphics.Color.White);
					SetPadding(2, 2, 2, 2);
					Click += delegate
					{
						_appmanager.Selected(_node);
					};
					var layoutParameters = new LinearLayout.LayoutParams(Global.Constants.IconSize, Global.Constants.IconSize);
					layoutParameters.Gravity = GravityFlags.Center;
					_icon = new ImageView(_appmanager);
					// The status enum value indexes StatusIcons, so the array order must follow
					// StatusEnum.
					_icon.SetImageDrawable(_appmanager.StatusIcons[(int)node.Info.Status()]);
					_icon.SetScaleType(ImageView.ScaleType.FitCenter);
					_icon.SetPadding(Global.Constants.IconPadding, Global.Constants.IconPadding, Global.Constants.IconPadding, Global.Constants.IconPadding);
					AddView(_icon, layoutParameters);
					var linearLayout = new LinearLayout(_appmanager);
					linearLayout.Orientation = Orientation.Vertical;
					linearLayout.SetPadding(4, 0, 4, 0);
					AddView(linearLayout, -2, -2);
					_name = new TextView(_appmanager);
					_name.Text = node.Name;
					_name.SetTextColor((Android.Graphics.Color)Setup.Instance.TableLargeFont.Color);
					_name.SetTextSize(ComplexUnitType.Sp, (float)Setup.Instance.TableLargeFont.Size);
					_name.SetTypeface(Setup.Instance.TableLargeFont, Setup.Instance.TableLargeFont);
					linearLayout.AddView(_name, -2, -2);
					_filename = new TextView(_appmanager);
					_filename.Text = node.Info.Filename;
					// TableSmallFont's colour is optional; without one, the subtitle colour is
					// used.
					_filename.SetTextColor((Setup.Instance.TableSmallFont.Color != null) ? ((Android.Graphics.Color)Setup.Instance.TableSmallFont.Color) : Global.Constants.SubtitleText);
					_filename.SetTextSize(ComplexUnitType.Sp, (float)Setup.Instance.TableSmallFont.Size);
					_filename.SetTypeface(Setup.Instance.TableSmallFont, Setup.Instance.TableSmallFont);
					linearLayout.AddView(_filename, -2, -2);
					_info = new TextView(_appmanager);
					_info.Text = node.Info.Info;
					_info.SetTextColor((Setup.Instance.TableSmallFont.Color != null) ? ((Android.Graphics.Color)Setup.Instance.TableSmallFont.Color) : Global.Constants.SubtitleText);
					_info.SetTextSize(ComplexUnitType.Sp, (float)Setup.Instance.TableSmallFont.Size);
					_info.SetTypeface(Setup.Instance.TableSmallFont, Setup.Instance.TableSmallFont);
					linearLayout.AddView(_info, -2, -2);
				}

				/// <summary>
				/// Rebinds a recycled view to another node; _node must change too or a click would
				/// select the old app.
				/// </summary>
				public void Set(Node node)
				{
					_node = node;
					_name.Text = node.Name;
					_filename.Text = node.Info.Filename;
					_info.Text = node.Info.Info;
					_icon.SetImageDrawable(_appmanager.StatusIcons[(int)node.Info.Status()]);
				}
			}

			public delegate void SelectedCallback(Node item);

			/// <summary>
			/// Adapter that flattens AppManager.Data into one list, a header row before each named
			/// group followed by its apps in sorted order.
			/// </summary>
			public class Info : ArrayAdapter<Node>
			{
				private AppManager _appmanager;

				/// <summary>
				/// Two view types, matching GetItemViewType: 0 for app rows, 1 for headers.
				/// </summary>
				public override int ViewTypeCount => 2;

				public Info(AppManager appmanager)
					: base(appmanager, 0)
				{
					_appmanager = appmanager;
					Reload();
				}

				/// <summary>
				/// Rebuilds the rows from the current Data; scripts in the empty-named group get no
				/// header row. For example, groups "" and "Tools" give rows app, app, "Tools", app.
				/// </summary>
				public void Reload()
				{
					Clear();
					foreach (KeyValuePair<string, ScriptList> data in _appmanager.Data)
					{
						if (!System.String.IsNullOrEmpty(data.Key))
						{
							Add(new Node
							{
								Name = data.Key,
								GroupHeader = true
							});
						}
						foreach (KeyValuePair<string, ScriptInfo> value in data.Value)
						{
							Add(new Node
							{
								Name = value.Value.Name,
								Info = value.Value
							});
						}
					}
				}

				public override bool AreAllItemsEnabled()
				{
					return false;
				}

				/// <summary>
				/// Header rows cannot be clicked; AreAllItemsEnabled returns false so the list asks
				/// per row.
				/// </summary>
				public override bool IsEnabled(int index)
				{
					return !GetItem(index).GroupHeader;
				}

				public override int GetItemViewType(int position)
				{
					if (!GetItem(position).GroupHeader)
					{
						return 0;
					}
					return 1;
				}

				/// <summary>
				/// Reuses oldview only when it has the right class for the row; otherwise a new
				/// header or item view is built.
				/// </summary>
				public override View GetView(int index, View oldview, ViewGroup parent)
				{
					View view = oldview;
					Node item = GetItem(index);
					if (item.GroupHeader)
					{
						if (oldview is HeaderView)
						{
							((HeaderView)oldview).Set(item);
						}
						else
						{
							view = new HeaderView(_appmanager, item);
						}
					}
					else if (oldview is ItemView)
					{
						((ItemView)oldview).Set(item);
					}
					else
					{
						view = new ItemView(_appmanager, item);
					}
					return view;
				}
			}

			private ListView _table;

			public Table(Context context, Info adapter)
				: base(context)
			{
				var shapeDrawable = new ShapeDrawable(new RectShape());
				shapeDrawable.Paint.Color = Global.Constants.TableBackground;
				shapeDrawable.Paint.SetStyle(Android.Graphics.Paint.Style.Fill);
				var shapeDrawable2 = new ShapeDrawable(new RectShape());
				shapeDrawable2.Paint.Color = Global.Constants.TableBorder;
				shapeDrawable2.Paint.SetStyle(Android.Graphics.Paint.Style.Stroke);
				shapeDrawable2.Paint.StrokeWidth = 2f;
				Background = new LayerDrawable(new Drawable[2] { shapeDrawable, shapeDrawable2 });
				SetPadding(2, 2, 2, 2);
				_table = new ListView(context);
				_table.ChoiceMode = ChoiceMode.None;
				_table.Adapter = adapter;
				var layoutParameters = new LayoutParams(-1, -1);
				AddView(_table, layoutParameters);
			}

			public void ReloadData()
			{
				_table.RefreshDrawableState();
			}
		}

		/// <summary>
		/// Element and attribute names of the server XML exchange; the methods below write the same
		/// strings as literals.
		/// </summary>
		public class Tags
		{
			public const string CmdLogin = "LOGIN";

			public const string CmdScriptlist = "SCRIPTLIST";

			public const string CmdGetScript = "GETSCRIPT";

			public const string ElemScript = "SCRIPT";

			public const string ElemFile = "FILE";

			public const string ElemIcon = "ICON";

			public const string AttrServer = "server";

			public const string AttrUsername = "username";

			public const string AttrPassword = "password";

			public const string AttrIconName = "iconname";

			public const string AttrIPhone = "iphone";

			public const string AttrManualMode = "manualmode";

			public const string AttrOffset = "offset";

			public const string AttrTotalsize = "totalsize";

			public const string AttrBlocksize = "blocksize";

			public const string AttrPlatform = "platform";

			public const string AttrDevPrefix = "dev";

			public const string AttrXmlName = "name";

			public const string AttrXmlValue = "value";

			public const string AttrPixelWidth = "width";

			public const string AttrPixelHeight = "height";

			public const string AttrCharWidth = "char_width";

			public const string AttrCharHeight = "char_height";

			public const string AttrDeviceType = "type";

			public const string AttrDeviceName = "name";

			public const string AttrDeviceModel = "model";

			public const string AttrDeviceVersion = "version";

			public const string AttrAllow = "allow";

			public const string AttrFilename = "filename";

			public const string AttrFolder = "folder";

			public const string ElemPref = "PREF";

			public const string AttrSection = "section";

			public const string AttrName = "name";

			public const string AttrValue = "value";

			public const string AttrLocked = "locked";
		}

		/// <summary>
		/// One app as known on the device and as described by the server; the Server* properties
		/// stay empty until MergeServer runs.
		/// </summary>
		public class ScriptInfo : DataTypeBase
		{
			public enum StatusEnum
			{
				Unknown = 0,
				Ready,
				Update,
				Delete
			}

			public string Filename { get; set; }

			public string Group { get; set; }

			public string Name { get; set; }

			public string Version { get; set; }

			public int Build { get; set; }

			public int Date { get; set; }

			/// <summary>
			/// Joins version, build and compile date for display; empty parts are left out. For
			/// example Version "1.2", Build 5, Date 0 gives "1.2(5)".
			/// </summary>
			public string Info
			{
				get
				{
					string text = "";
					if (!System.String.IsNullOrEmpty(Version))
					{
						text += Version;
					}
					if (Build != 0)
					{
						text = text + "(" + Build + ")";
					}
					if (Date != 0)
					{
						// Date holds Unix time in seconds, shown in the current culture's short
						// date and time format.
						text = text + " - " + DateTimeUtilities.UnixTimeToDateTime(Date).ToString("g");
					}
					return text;
				}
			}

			public string ServerFilename { get; set; }

			public string ServerGroup { get; set; }

			public string ServerName { get; set; }

			public string ServerIcon { get; set; }

			public string ServerPath { get; set; }

			public string ServerVersion { get; set; }

			public int ServerBuild { get; set; }

			public int ServerDate { get; set; }

			public bool ServerAllow { get; set; }

			/// <summary>
			/// Takes only the local details; Status stays Unknown until server data is merged.
			/// </summary>
			public ScriptInfo(Common.Script script)
			{
				Filename = script.Filename;
				Group = script.Group;
				Name = script.Name;
				Version = script.Version;
				Build = script.Build;
				Date = script.Date;
			}

			public ScriptInfo(XmlNode xml)
			{
				MergeServer(xml);
			}

			/// <summary>
			/// Copies the server's attributes; the local filename, group and name are replaced only
			/// when none were set, as for an app that exists only on the server.
			/// </summary>
			public void MergeServer(XmlNode xml)
			{
				ServerFilename = xml["filename"];
				ServerGroup = xml["group"];
				ServerName = xml["name"];
				ServerIcon = xml["icon"];
				ServerPath = xml["folder"];
				ServerVersion = xml["userversion"];
				ServerBuild = xml.Int("buildnumber");
				ServerDate = xml.Int("compiledate");
				ServerAllow = xml.Bool("allow");
				if (System.String.IsNullOrEmpty(Filename))
				{
					Filename = ServerFilename;
					Group = ServerGroup;
					Name = ServerName;
				}
			}

			/// <summary>
			/// Decides the row's state: no server filename means Unknown; the server not allowing
			/// it means Delete; any difference in version, build or date means Update; otherwise
			/// Ready.
			/// </summary>
			public StatusEnum Status()
			{
				if (System.String.IsNullOrEmpty(ServerFilename))
				{
					return StatusEnum.Unknown;
				}
				if (!ServerAllow)
				{
					return StatusEnum.Delete;
				}
				if (!ServerVersion.Equals(Version) || ServerBuild != Build || ServerDate != Date)
				{
					return StatusEnum.Update;
				}
				return StatusEnum.Ready;
			}
		}

		/// <summary>
		/// Scripts of one group, keyed and sorted by filename.
		/// </summary>
		private class ScriptList : SortedList<string, ScriptInfo>
		{
			public ScriptInfo Get(int index)
			{
				return base.Values[index];
			}
		}

		/// <summary>
		/// Groups keyed and sorted by group name, each holding its ScriptList.
		/// </summary>
		private class GroupList : SortedList<string, ScriptList>
		{
			public ScriptList Get(int groupindex)
			{
				return base.Values[groupindex];
			}

			public ScriptInfo Get(int groupindex, int index)
			{
				return base.Values[groupindex].Values[index];
			}

			public int GetGroupCount()
			{
				return base.Values.Count;
			}

			public int GetCount(int groupindex)
			{
				return base.Values[groupindex].Values.Count;
			}

			/// <summary>
			/// Creates the group on first use; a second script with the same group and filename
			/// replaces the first.
			/// </summary>
			public void Add(ScriptInfo info)
			{
				if (!ContainsKey(info.Group))
				{
					Add(info.Group, new ScriptList());
				}
				this[info.Group][info.Filename] = info;
			}

			/// <summary>
			/// Searches every group and ignores case, so the server's filename can match a local
			/// script in any group.
			/// </summary>
			public ScriptInfo FindFile(string filename)
			{
				foreach (var value in base.Values)
				{
					foreach (var value2 in value.Values)
					{
						if (value2.Filename.Equals(filename, System.StringComparison.CurrentCultureIgnoreCase))
						{
							return value2;
						}
					}
				}
				return null;
			}

			/// <summary>
			/// Gives scripts the server did not list a server filename of their own. Their
			/// ServerAllow stays false, so Status turns them from Unknown into Delete.
			/// </summary>
			public void FlagUnknown()
			{
				foreach (var value in base.Values)
				{
					foreach (var value2 in value.Values)
					{
						if (System.String.IsNullOrEmpty(value2.ServerFilename))
						{
							value2.ServerFilename = value2.Filename;
						}
					}
				}
			}
		}

		private const bool save_as_compiled = true;

		public const string ParamAutoRun = "AutoRun";

		public const string ParamNeedReset = "NeedReset";

		private LinearLayout _Top;

		/// <summary>
		/// Replaced as a whole on every Reload; the adapter reads it when its own Reload runs.
		/// </summary>
		private GroupList Data = new GroupList();

		private Table.Info _Adapter;

		private Table _Table;

		private Drawable[] StatusIcons;

		/// <summary>
		/// Set from the server's manualmode flag; in manual mode a tap updates only that app and
		/// the screen stays open after updating.
		/// </summary>
		private bool ManualMode;

		/// <summary>
		/// The open server connection, or null between tasks.
		/// </summary>
		private XmlComm Comm;

		/// <summary>
		/// Read and write timeout in milliseconds, set by Connect.
		/// </summary>
		private int Timeout;

		/// <summary>
		/// Set by the caller's intent; updates then run without asking and the screen closes when
		/// done, until a failure turns it off.
		/// </summary>
		private bool AutoRun;

		private bool NeedReset;

		/// <summary>
		/// Size asked for in each GETSCRIPT round; Update writes the same number as a literal.
		/// </summary>
		private const int DownloadBlocksize = 2097152;

		public AppManager()
		{
			AutoRun = false;
			NeedReset = false;
			Title = Res.TitleAppManager;
		}

		/// <summary>
		/// Lists the apps on the device at once, then asks the server for its list; AutoRun goes
		/// on to update every app that is not ready, and NeedReset lets the server's preferences
		/// replace the ones already set.
		/// </summary>
		protected override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			AutoRun = Intent.GetBooleanExtra(ParamAutoRun, false);
			NeedReset = Intent.GetBooleanExtra(ParamNeedReset, false);

			// One icon per ScriptInfo.StatusEnum value, in its order.
			StatusIcons = new Drawable[4]
			{
				Resources.GetDrawable(Resource.Drawable.status_white_empty),
				Resources.GetDrawable(Resource.Drawable.status_green_up),
				Resources.GetDrawable(Resource.Drawable.status_yellow_flag),
				Resources.GetDrawable(Resource.Drawable.status_red_flag)
			};

			Menu.Add(new MenuItem(Res.ButtonRefresh, Resource.Drawable.refresh, Refresh));
			Menu.Add(new MenuItem("Update All", Resource.Drawable.button_update, UpdateAll));
			Menu.Add(new MenuItem(Res.DlgDeviceValues, Android.Resource.Drawable.IcMenuInfoDetails, InfoClicked));

			Reload(null);
			_Adapter = new Table.Info(this);
			_Table = new Table(this, _Adapter);
			_Top = new LinearLayout(this);
			_Top.Orientation = Orientation.Vertical;
			_Top.AddView(_Table, -1, -1);
			Top = _Top;
			SetContentView(_Top);

			SetNavBarColors(true);

			Refresh();
		}

		/// <summary>
		/// Runs only when Manager.Check() returns true. Reloads the script manager so the rest of
		/// the app sees changes before going back; clear_lock also unlocks and resets the network
		/// security state.
		/// </summary>
		public void Done(bool clear_lock)
		{
			if (Manager.Check())
			{
				if (clear_lock)
				{
					ClearLock();
				}
				ScriptManager.Instance.Reload();
				base.OnBackPressed();
			}
		}

		public override void OnBackPressed()
		{
			Done(false);
		}

		public override void Refresh()
		{
			Refresh(null, null);
		}

		/// <summary>
		/// Runs a three-step task that connects, logs in and fetches SCRIPTLIST; the result handler
		/// closes the connection and rebuilds Data and the rows.
		/// </summary>
		private void Refresh(object sender, MenuItem item)
		{
			if (Manager.Check())
			{
				MessageBox.Catch(delegate
				{
					Manager.Start<XmlNode>(delegate (TaskInstance task)
					{
						task.Init(Res.MsgGetServerAppInfo, 3);
						Connect(task);
						task.Step(Res.MsgGetAppList);
						XmlNode request = new XmlNode("SCRIPTLIST");
						return Comm.WriteAndRead(request, Timeout);
					}, delegate (TaskInstance task, XmlNode result)
					{
						Disconnect();
						Reload(result);
						_Adapter.Reload();
						_Table.ReloadData();
						// In auto mode a successful fetch goes straight on to updating; a failed
						// one turns AutoRun off so the user is not asked again.
						if (!ManualMode && AutoRun)
						{
							if (task.Success)
							{
								UpdateAll();
							}
							else
							{
								AutoRun = false;
							}
						}
					});
					_Table.ReloadData();
				});
			}
		}

		private void InfoClicked(object sender, MenuItem item)
		{
			string text = "";
			foreach (KeyValuePair<string, string> item2 in GetInfo())
			{
				// Shows each device value as one line, spaces made underscores, e.g.
				// "dev_type_phone".
				text = text + "dev_" + item2.Key + "_" + item2.Value.Replace(' ', '_') + "\r\n";
			}
			MessageBox.Show(Res.DlgDeviceValues, text);
		}

		/// <summary>
		/// Device description sent as OPTION children at login and shown by InfoClicked.
		/// </summary>
		private StringMap GetInfo()
		{
			StringMap stringMap = new StringMap();
			stringMap.Add("platform", "Android");
			stringMap.Add("type", DrabelioApplication.IsTablet ? "tablet" : "phone");
			stringMap.Add("name", DrabelioApplication.DeviceName);
			stringMap.Add("model", DrabelioApplication.DeviceModel);
			stringMap.Add("version", DrabelioApplication.DeviceVersion);
			return stringMap;
		}

		/// <summary>
		/// In manual mode only the tapped app is offered; otherwise any tap offers every app that
		/// is not Ready.
		/// </summary>
		private void Selected(Table.Node node)
		{
			if (Manager.Check())
			{
				if (ManualMode)
				{
					List<ScriptInfo> list = new List<ScriptInfo>();
					list.Add(node.Info);
					Update(list);
				}
				else
				{
					UpdateAll();
				}
			}
		}

		/// <summary>
		/// Collects every script whose status is not Ready, so Unknown, Update and Delete entries
		/// are all included.
		/// </summary>
		private void UpdateAll(object sender, MenuItem item)
		{
			if (Manager.Check())
			{
				List<ScriptInfo> list = new List<ScriptInfo>();
				foreach (KeyValuePair<string, ScriptList> item2 in Data)
				{
					foreach (KeyValuePair<string, ScriptInfo> item3 in item2.Value)
					{
						if (item3.Value.Status() != ScriptInfo.StatusEnum.Ready)
						{
							list.Add(item3.Value);
						}
					}
				}
				Update(list);
			}
		}

		private void UpdateAll()
		{
			UpdateAll(null, null);
		}

		/// <summary>
		/// With nothing to update, auto mode closes and clears the lock while a user gets a
		/// message. Otherwise the filenames, one per line, are shown for confirmation unless
		/// AutoRun is set.
		/// </summary>
		private void Update(List<ScriptInfo> update_list)
		{
			_Table.ReloadData();
			if (update_list.Count == 0)
			{
				if (!AutoRun)
				{
					MessageBox.Show(Res.DlgNoAppsUpdated);
				}
				else
				{
					Done(true);
				}
				return;
			}
			string text = "";
			foreach (ScriptInfo item in update_list)
			{
				if (text.Length > 0)
				{
					text += "\r\n";
				}
				text += item.Filename;
			}
			if (!AutoRun)
			{
				MessageBox.Ask(Res.DlgUpdateApps, text, new String[2] { Res.ButtonCancel, Res.DlgUpdate }, delegate (int button)
				{
					// Button index 1 is the second caption, the update button.
					if (button == 1)
					{
						DoUpdate(update_list.ToArray());
					}
				}, null);
			}
			else
			{
				DoUpdate(update_list.ToArray());
			}
		}

		/// <summary>
		/// Runs the update in a background task; only a successful run outside manual mode closes
		/// the screen, anything else ends AutoRun.
		/// </summary>
		private void DoUpdate(ScriptInfo[] update_list)
		{
			MessageBox.Catch(delegate
			{
				Manager.Start((TaskInstance t) =>
				{
					Update(t, update_list.ToArray());
					return null;
				}, delegate (TaskInstance t)
				{
					if (!ManualMode && t.Success)
					{
						Done(true);
					}
					else
					{
						AutoRun = false;
					}
				});
			});
		}

		private void ClearLock()
		{
			Preferences.Set("SystemInternal", "Locked", value: false);
			Preferences.Instance.Save();
			Security.Manager.Instance.Reset("Network");
		}

		/// <summary>
		/// Rebuilds Data from the scripts on the device, then, when a server reply is given, shows
		/// its messages and merges its SCRIPT and PREF entries. With null only local scripts are
		/// listed, all Unknown.
		/// </summary>
		private void Reload(XmlNode xml)
		{
			GroupList groupList = new GroupList();
			foreach (Common.Script item in ScriptManager.Instance.ToArray())
			{
				groupList.Add(new ScriptInfo(item));
			}
			if (xml != null)
			{
				string messages = xml.GetMessages();
				if (!System.String.IsNullOrEmpty(messages))
				{
					MessageBox.Show(messages);
				}
				XmlNode xmlNode = xml.Child("DATA");
				if (xmlNode != null)
				{
					// The System section is emptied before the server's preferences are applied.
					Preferences.SectionMap sectionMap = Preferences.Instance["System"];
					if (sectionMap != null)
					{
						sectionMap.Clear();
					}
					// Set when any server script is not Ready; the lock is released only when all
					// of them are.
					bool flag = false;
					ManualMode = xmlNode.Bool("manualmode");
					foreach (XmlNode child in xmlNode.Children)
					{
						if (child.Name.Equals("SCRIPT"))
						{
							string text = child.Attrs["filename"];
							ScriptInfo scriptInfo = groupList.FindFile(text);
							if (scriptInfo != null)
							{
								scriptInfo.MergeServer(child);
							}
							else
							{
								groupList.Add(scriptInfo = new ScriptInfo(child));
							}
							if (scriptInfo.Status() != ScriptInfo.StatusEnum.Ready)
							{
								flag = true;
							}
						}
						else
						{
							if (!child.Name.Equals("PREF"))
							{
								continue;
							}
							string text2 = child.Attrs["section"];
							string text3 = child.Attrs["name"];
							string text4 = child.Attrs["value"];
							bool flag2 = child.Bool("locked");
							// A PREF needs a name, and either a value or a section; a missing
							// section means "System".
							if (System.String.IsNullOrEmpty(text3) || (System.String.IsNullOrEmpty(text4) && System.String.IsNullOrEmpty(text2)))
							{
								continue;
							}
							if (System.String.IsNullOrEmpty(text2))
							{
								text2 = "System";
							}
							string str = Preferences.Str(text2, text3);
							// An empty value or "0" counts as not yet set.
							bool flag3 = System.String.IsNullOrEmpty(str) || str.Equals("0");
							// Locked entries and NeedReset always overwrite; other entries only
							// fill values not yet set.
							if (flag2 || NeedReset || flag3)
							{
								Preferences.Set(text2, text3, text4);
							}
							if (flag2)
							{
								Preferences.SetLocked(text2, text3);
							}
						}
					}
					if (Preferences.Bool("System", "NoMultiNetworks"))
					{
						Preferences.Set("General", "UseScriptNetwork", value: false);
					}
					if (!flag)
					{
						Preferences.Set("SystemInternal", "Locked", value: false);
					}
					Preferences.Instance.Save();
					Security.Manager.Instance.Reset("Network");
				}
				// Runs only after a server reply, so local apps the server left out become Delete.
				groupList.FlagUnknown();
			}
			Data = groupList;
		}

		/// <summary>
		/// Opens a fresh connection (closing any previous one), logs in and stores the licence
		/// details from the reply; throws when no server is configured.
		/// </summary>
		private void Connect(TaskInstance task)
		{
			Disconnect();
			// The timeout preference is in seconds with a default of 20, giving 20000 ms.
			Timeout = Preferences.Int("Network", "timeout", 20) * 1000;
			string text = Preferences.Str("Network", "DRABELIOServer");
			if (System.String.IsNullOrEmpty(text))
			{
				throw new Exception("Network preferences haven't been set");
			}
			task.Step(Res.MsgConnectTo0.Fmt(text));
			Comm = new XmlComm();
			task.Comm = Comm;
			Comm.ConnectAndLoad(text, "DispatchScript.dll");
			task.Step("Login");
			XmlNode xmlNode = new XmlNode("LOGIN");
			xmlNode.Attrs["server"] = Preferences.Str("Network", "DBServer");
			xmlNode.Attrs["username"] = Preferences.Str("Network", "username");
			xmlNode.Attrs["password"] = Preferences.Str("Network", "password");
			xmlNode.Attrs["platform"] = "android";
            xmlNode.Attrs["license_client"] = "android";
            xmlNode.Attrs["device"] = Cache.Conn.DefaultLicenseDevice;
            xmlNode.Attrs["locale"] = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
			// The push attributes are sent only when the device has a push id.
			if (!System.String.IsNullOrEmpty(Global.Constants.PushDeviceId))
			{
				xmlNode.Set("pushid", Global.Constants.PushDeviceId);
				xmlNode.Set("platform", "android");
				xmlNode.Set("pushversion", "4.2.2326.3195");
			}
			foreach (KeyValuePair<string, string> item in GetInfo())
			{
				XmlNode xmlNode2 = xmlNode.AddChild("OPTION");
				xmlNode2.Set("name", item.Key);
				xmlNode2.Set("value", item.Value.Replace(' ', '_'));
			}
			XmlNode xmlNode3 = Comm.WriteAndRead(xmlNode, Timeout);
			int num = xmlNode3.Int("LockTime");
			// A positive LockTime from the login reply is passed to the security manager's expiry
			// check.
			if (num > 0)
			{
				Security.Manager.Instance.CheckExpired("", num);
			}
			string str = xmlNode3.Str("license_name");
			string str2 = xmlNode3.Str("license_user");
			string str3 = xmlNode3.Str("license_device");
			int num2 = xmlNode3.Int("license_timeout");
			Cache.LicenseInfo.Instance.Update(text, str, str2, str3, num2);
		}

		/// <summary>
		/// True when path resolves to a place under basePath; an empty basePath means the current
		/// folder. The separator is appended so "/home/ab" does not accept "/home/abc/x", and
		/// "/home/ab/../x" resolves outside and is refused.
		/// </summary>
		private static bool IsInsideFolder(string basePath, string path)
		{
			string root = Path.GetFullPath(System.String.IsNullOrEmpty(basePath) ? "." : basePath);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), System.StringComparison.Ordinal))
			{
				root += Path.DirectorySeparatorChar;
			}
			string full = Path.GetFullPath(path);
			return full.StartsWith(root, System.StringComparison.Ordinal);
		}

		private void Disconnect()
		{
			if (Comm != null)
			{
				Comm.Disconnect();
				Comm = null;
			}
		}

		/// <summary>
		/// Background work for DoUpdate: one step per script plus the two from Connect. Delete
		/// entries remove the local file and its stored info; all others are fetched block by
		/// block, unpacked and saved into the home folder.
		/// </summary>
		private void Update(TaskInstance task, ScriptInfo[] scripts)
		{
			bool flag = Preferences.Bool("General", "Cleanup");
			task.Init(Res.MsgUpdateApps, scripts.Length + 2);
			Connect(task);
			foreach (ScriptInfo t in scripts)
			{
				if (t.Status() == ScriptInfo.StatusEnum.Delete)
				{
					task.Step("Delete " + t.Name);
					// The local script is looked up by the merged group and name; if none exists
					// there is nothing to delete.
					Common.Script script = ScriptManager.Instance.Get(t.Group, t.Name);
					if (script != null)
					{
						File.Delete(script.Fullpath);
						ScriptManager.Info[t.Filename].Clear();
						ScriptManager.Info.Save();
					}
					continue;
				}
				task.Step("Load " + t.Name);
				bool flag2 = false;
				string text = "";
				int num = 0;
				int num2 = 0;
				// Each round asks for the data from offset num; num is the length of text gathered
				// so far, and the loop ends once it reaches the reported total size.
				while (!flag2)
				{
					if (num > 0 && num2 > 0)
					{
						// Progress is counted in blocks of 2097152 characters, rounding the total
						// up: 3000000 of 5000000 shows 1 of 3.
						task.Counter("MB", num / 2097152, (num2 + 2097152 - 1) / 2097152);
					}
					XmlNode xmlNode = new XmlNode("GETSCRIPT");
					xmlNode.Attrs["folder"] = t.ServerPath;
					xmlNode.Attrs["filename"] = t.ServerFilename;
					xmlNode.Attrs["iconname"] = t.ServerIcon;
					xmlNode.Set("iphone", value: true);
					xmlNode.Set("offset", num);
					xmlNode.Set("blocksize", 2097152);
					XmlNode xmlNode2 = Comm.WriteAndRead(xmlNode, Timeout).Child("DATA");
					if (xmlNode2 == null)
					{
						throw new Exception("Response missing DATA element");
					}
					XmlNode xmlNode3 = xmlNode2.Child("SCRIPT");
					if (xmlNode3 == null)
					{
						throw new Exception("Response missing SCRIPT element");
					}
					XmlNode xmlNode4 = xmlNode3.Child("FILE");
					if (xmlNode4 != null)
					{
						num2 = xmlNode4.Int("totalsize");
						int num3 = xmlNode4.Int("blocksize");
						int num4 = xmlNode4.Int("offset");
						string text2 = xmlNode4.Text;
						// The block must be as long as the reply says and must start exactly where
						// the previous one ended, or the whole update fails.
						if (text2 == null || text2.Length != num3)
						{
							throw new Exception("Invalid data block size");
						}
						if (num4 != num)
						{
							throw new Exception("Invalid data block offset");
						}
						text += text2;
						num = text.Length;
						if (num >= num2)
						{
							flag2 = true;
						}
					}
					// An icon may come with any block; it is saved to the home folder under its
					// bare file name, replacing an existing file.
					XmlNode xmlNode5 = xmlNode3.Child("ICON");
					if (xmlNode5 == null)
					{
						continue;
					}
					string path = xmlNode5["iconname"];
					byte[] buffer = XmlNode.HexToBytes(xmlNode5.Text);
					string fileName = Path.GetFileName(path);
					using (FileStream fileStream = new FileStream(Path.Combine(Global.Constants.HomePath, fileName), FileMode.Create, FileAccess.Write))
					{
						fileStream.Write(buffer, 0, buffer.Length);
					}
				}
				byte[] array = XmlNode.HexToBytes(text);
				// Undoes the chaining: working from the end, each byte is XORed with the byte
				// before it, which is still unchanged at that point. The first byte is left as it
				// is.
				for (int num5 = array.Length - 1; num5 > 0; num5--)
				{
					array[num5] ^= array[num5 - 1];
				}
				// The unchained bytes are UTF-8 XML text holding the script.
				XmlNode xmlNode6 = new XmlNode(Encoding.UTF8.GetString(array, 0, array.Length));
				XmlNode xmlNode7 = xmlNode6.Child("FILES");
				if (xmlNode7 != null)
				{
					// Each FILES child carries a hex body written to the home folder under its
					// name; names that resolve outside that folder are skipped, and a failed write
					// is logged without stopping the update.
					foreach (XmlNode child in xmlNode7.Children)
					{
						text = child.Text;
						string text3 = child.Attrs["name"];
						if (!System.String.IsNullOrEmpty(text3) && !System.String.IsNullOrEmpty(text))
						{
							byte[] array2 = XmlNode.HexToBytes(text);
							string text4 = Path.Combine(Global.Constants.HomePath, text3);
							try
							{
								if (IsInsideFolder(Global.Constants.HomePath, text4))
								{
									using (FileStream fileStream2 = File.Open(text4, FileMode.Create))
									{
										fileStream2?.Write(array2, 0, array2.Length);
									}
								}
							}
							catch (Exception ex)
							{
								Console.WriteLine(ex.GetMessage());
							}
						}
						// The body is cleared so the saved script does not keep a copy of the file
						// data.
						child.Text = "";
					}
				}
				// Only the file name part of the server's name is used, so the script is always
				// saved directly in the home folder.
				string fileName2 = Path.GetFileName(t.ServerFilename);
				string text5 = Path.Combine(Global.Constants.HomePath, fileName2);
				xmlNode6.Save(text5);
				Common.Script script2 = new Common.Script(text5);
				if (script2 == null)
				{
					continue;
				}
				// With the Cleanup preference on, Delete is called on the newly loaded script;
				// otherwise its status is set to the updated message.
				if (flag)
				{
					script2.Delete();
				}
				else
				{
					script2.Status = Res.MsgUpdatedApp; 
				}
			}
			Disconnect();
		}
	}
}
