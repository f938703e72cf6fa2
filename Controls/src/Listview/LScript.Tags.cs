/*
 * Holds the string constants for the element and attribute names a listview script's XML uses,
 * plus key prefixes and a few fixed attribute values. LScript compares node names against these
 * with string.Equals, which is case-sensitive, so changing a value changes which XML the parser
 * accepts. The prefix constants build keys for values stored per script file. The Val constants
 * are compared against attribute values, not attribute names.
 */
using System;

namespace Listview
{
    public partial class LScript
    {
        /// <summary>
        /// Nested in LScript so its parsing code can refer to these as Tags.X. Every member is a
        /// compile-time constant, so switch statements such as the one over SPECIALFIELD types can
        /// use them as case labels.
        /// </summary>
        public static class Tags
        {
            /// <summary>
            /// Element names, all in upper case; script XML must use these exact spellings, because
            /// node names are matched with ordinal equality.
            /// </summary>
            public const string ElemBarcode = "BARCODE";
            public const string ElemButton = "BUTTON";
            public const string ElemCell = "CELL";
            public const string ElemColor = "COLOR";
            public const string ElemColorList = "COLORLIST";
            public const string ElemColumn = "COLUMN";
            public const string ElemColumnSet = "COLUMNSET";
            public const string ElemDataGrid = "DATAGRID";
            public const string ElemSetup = "SETUP";
            /// <summary>
            /// A TABLE's DEFAULTGROUPS children become that table's default tabs, which are used
            /// when no saved tab list can be restored.
            /// </summary>
            public const string ElemDefaultGroups = "DEFAULTGROUPS";
            public const string ElemIcon = "ICON";
            /// <summary>
            /// Used inside a TABLE that has no CELL, COLUMNSET or DATAGRID. It names a fragment of
            /// the table's fields, and the CELL inside that fragment is used as the layout.
            /// </summary>
            public const string ElemInclude = "INCLUDE";
            public const string ElemLine = "LINE";
            public const string ElemListview = "LISTVIEW";
            public const string ElemMap = "MAP";
            public const string ElemCalendar = "CALENDAR";
            public const string ElemOnClick = "ONCLICK";
            public const string ElemPage = "PAGE";
            public const string ElemPopup = "POPUP";
            public const string ElemRecordset = "RECORDSET";
            public const string ElemRecordsets = "RECORDSETS";
            public const string ElemQbe = "QBE";
            public const string ElemQbeview = "QBEVIEW";
            public const string ElemRecview = "RECVIEW";
            public const string ElemRow = "ROW";
            public const string ElemSpecialField = "SPECIALFIELD";
            public const string ElemTable = "TABLE";
            public const string ElemToolbar = "TOOLBAR";

            /// <summary>
            /// Event-handler elements. TabDef.Init builds one function list for each of these tags
            /// from the owning TABLE node, or from the PAGE node for a page.
            /// </summary>
            public const string ElemOnStart = "ONSTART";
            public const string ElemOnActivate = "ONACTIVATE";
            public const string ElemOnRefresh = "ONREFRESH";
            public const string ElemOnScan = "ONSCAN";
            public const string ElemOnMultiScan = "ONMULTISCAN";
            /// <summary>
            /// Read by table buttons, page buttons and page rows. Each occurrence adds one page
            /// event subscription built from its Event and Action attributes and any child nodes.
            /// </summary>
            public const string ElemOnPageEvent = "ONPAGEEVENT";

            /// <summary>
            /// Attribute names. Action and Event are the only capitalised ones, and the shown code
            /// reads them only from ONPAGEEVENT nodes.
            /// </summary>
            public const string AttrAction = "Action";
            public const string AttrBarcodeMultiSearch = "barcodemultisearch";
            public const string AttrBarcodeSingleOnline = "barcodesingleonline";
            public const string AttrBarcodeNoInsert = "barcodenoinsert";
            public const string AttrBarcodePartialSearch = "barcodepartialsearch";
            public const string AttrBasic = "basic";
            public const string AttrBgValue = "bgvalue";
            public const string AttrBlue = "blue";
            public const string AttrClearOnDuplicate = "clearonduplicate";
            public const string AttrColor = "color";
            /// <summary>
            /// On a COLUMN, any non-empty value makes that column the default sort. A value
            /// starting with d, in either case, also reverses it.
            /// </summary>
            public const string AttrDefsort = "defsort";
            public const string AttrDontCancelUpdates = "dontcancelupdates";
            public const string AttrEvent = "Event";
            public const string AttrScanErrmsg = "scanerrmsg";
            public const string AttrInsertErrmsg = "inserterrmsg";
            public const string AttrField = "field";
            public const string AttrFilename = "filename";
            /// <summary>
            /// A comma-separated list of recordset or tab names. Each name is trimmed and
            /// lower-cased, and the recordsets whose names match are collected into InitialUpdates.
            /// </summary>
            public const string AttrFirstUpdate = "firstupdate";
            public const string AttrForm = "form";
            public const string AttrFormat = "format";
            public const string AttrGreen = "green";
            public const string AttrGroupFields = "groupfields";
            public const string AttrHeight = "height";
            public const string AttrHideIfEmpty = "hideifempty";
            public const string AttrHideTabs = "hidetabs";
            public const string AttrHighlight = "highlight";
            public const string AttrImage = "image";
            /// <summary>
            /// On a TABLE this is split on commas; on a RECORDSET it is split with QuotedSplit.
            /// Each resulting name that resolves to a field gets an index, but only when the
            /// database is new.
            /// </summary>
            public const string AttrIndex = "index";
            public const string AttrInitialGroup = "initialgroup";
            /// <summary>
            /// Gives the field name for the starting sort or group. A leading minus reverses it,
            /// and a value saved for the same XML path overrides it.
            /// </summary>
            public const string AttrInitialSort = "initialsort";
            public const string AttrLabel = "label";
            public const string AttrLocation = "location";
            public const string AttrMargin = "margin";
            public const string AttrMultiSelect = "multiselect";
            public const string AttrName = "name";
            public const string AttrNoBackground = "nobackground";
            public const string AttrNoCameraScanner = "nocamerascanner";
            public const string AttrNoHide = "nohide";
            public const string AttrNoInsert = "noinsert";
            public const string AttrNoPrompt = "noprompt";
            public const string AttrNoResetAll = "noresetall";
            public const string AttrNoStretch = "nostretch";
            public const string AttrNoUpdateAll = "noupdateall";
            public const string AttrOption = "option";
            /// <summary>
            /// An empty value is replaced with * before it is passed to Conn.GetTable along with
            /// the form name.
            /// </summary>
            public const string AttrPreload = "preload";
            public const string AttrQbeInsert = "qbeinsert";
            public const string AttrRed = "red";
            public const string AttrReverseGroup = "reversegroup";
            public const string AttrReverseSecondary = "reversesecondary";
            public const string AttrReverseSort = "reversesort";
            public const string AttrShowActive = "showactive";
            /// <summary>
            /// On a COLUMNSET or DATAGRID column this is a 1-based slot in the secondary sort
            /// order. On a CELL it is a field list.
            /// </summary>
            public const string AttrSecondarySort = "secondarysort";
            public const string AttrSharedQBE = "sharedqbe";
            public const string AttrSortFields = "sortfields";
            public const string AttrStartup = "startup";
            public const string AttrStartupOnInit = "startuponinit";
            public const string AttrTabLabel = "tablabel";
            public const string AttrTextColor = "textcolor";
            public const string AttrType = "type";
            public const string AttrWidth = "width";
            public const string AttrRefSource = "refsource";
            public const string AttrRefForm = "refform";
            public const string AttrRefSet = "refset";
            public const string AttrRefTarget = "reftarget";
            public const string AttrRefField = "reffield";

            /// <summary>
            /// Prefixes for keys stored per script file in ScriptManager.Info. tab_ keys hold the
            /// saved tab list; sort_ and group_ are joined with a CELL node's XML path to save the
            /// sort and group chosen for it.
            /// </summary>
            public const string PrefixTab = "tab_";
            public const string PrefixSort = "sort_";
            public const string PrefixGroup = "group_";

            /// <summary>
            /// The accepted values of a SPECIALFIELD type attribute. Any other value leaves the
            /// named field unchanged.
            /// </summary>
            public const string ValNoSave = "NoSave";
            public const string ValNoUpdate = "NoUpdate";
            public const string ValTagGen = "TagGen";

            public const string AttrCameraScanner = "camerascanner";
            public const string AttrAllow2d = "allow2d";
            public const string AttrBarcodeFormat = "barcodeformat";
            public const string AttrStartArmed = "startarmed";
            public const string AttrAutoRearmTime = "autorearmtime";
            public const string AttrKeyboardHeight = "keyboardheight";
            public const string AttrBarcodeWidth = "barcodewidth";
            public const string AttrNoAutoSelect = "noautoselect";
            public const string AttrOnlineSearch = "onlinesearch";
            public const string AttrAutoOnline = "autoonline";

            public const string ValBarcodeName = "barcode";

            /// <summary>
            /// MAP attributes. latlong, lat and long name table fields. HasMap is true when latlong
            /// resolves, when both lat and long resolve, or when latlongformat is non-empty.
            /// </summary>
            public const string AttrLatLong = "latlong";
            public const string AttrLatLongFormat = "latlongformat";
            public const string AttrLat = "lat";
            public const string AttrLong = "long";
            public const string AttrShowRoute = "showroute";
            public const string AttrRouteData = "routedata";
            public const string AttrRouteDir = "routedir";
            public const string AttrMapFirst = "mapfirst";
            public const string AttrTitle = "title";
            public const string AttrSubtitle = "subtitle";
            /// <summary>
            /// CALENDAR attributes. The work hours are read as integers, and excludeweekends is
            /// switched on only by the exact value Yes.
            /// </summary>
            public const string AttrWorkStartHour = "workstarthour";
            public const string AttrWorkEndHour = "workendhour";
            public const string AttrExcludeWeekends = "excludeweekends";
            public const string AttrStartDate = "startdate";
            public const string AttrEndDate = "enddate";
            public const string AttrSubject = "subject";
            public const string AttrNotes = "notes";
            public const string AttrCalendarFirst = "calendarfirst";
            public const string AttrMonthAppointmentDisplay = "monthappointmentdisplay";

            /// <summary>
            /// The values Show Record and Show Summary map to the matching appointment action. Any
            /// other text gives None.
            /// </summary>
            public const string AttrAppointmentSingleTapAction = "appointment_single_tap_action";
            public const string AttrAppointmentDoubleTapAction = "appointment_double_tap_action";
            public const string AttrAppointmentLongPressAction = "appointment_long_press_action";

            public const string AttrColumnSizer = "columnsizing";
            public const string AttrLabelPos = "labelpos";
            public const string AttrWidthList = "widthlist";
            public const string AttrRelativeWidth = "relativewidth";
            public const string AttrPixelWidth = "pixelwidth";

            public const string ElemWidth = "WIDTH";

            public const string AttrCenter = "center";
            public const string AttrData = "data";
            public const string AttrStretch = "stretch";
            public const string AttrNoModified = "nomodified";

            /// <summary>
            /// Read with BoolYesNo, defaulting to false. The two label attributes are read as plain
            /// strings.
            /// </summary>
            public const string AttrEditMode = "editmode";
            public const string AttrEditModeActivateLabel = "editmode_label_activate";
            public const string AttrEditModeDeactivateLabel = "editmode_label_deactivate";
        }
    }
}
