/*
 * Declares, as a nested static class of RScript, the string constants that spell the form's script
 * element and attribute names, grouped by the element or control kind each goes with. The class
 * holds only these values: no state and no logic.
 */
namespace Recview
{
    public partial class RScript
    {
        /// <summary>
        /// Names read only by the form. The names shared with the list (name, label, tablabel,
        /// nostretch, height, BUTTON, ROW, PAGE, ONACTIVATE, ...) are those of LScript.Tags.
        /// Element names are upper case, attribute names lower case, compared exactly.
        /// </summary>
        public static class Tags
        {
            // Children of controls
            public const string ElemDisabled = "DISABLED";
            /// <summary>
            /// Same letters as AttrHidden below, but upper case; because names are compared
            /// exactly, the element and the attribute stay two separate names, and a script must
            /// use the case that fits where the name appears.
            /// </summary>
            public const string ElemHidden = "HIDDEN";
            public const string ElemValidate = "VALIDATE";
            /// <summary>
            /// The same word in lower case is AttrPattern, an attribute read on VALIDATE and
            /// PATTERN, so one word serves as both element and attribute, told apart only by case.
            /// </summary>
            public const string ElemPattern = "PATTERN";
            public const string ElemOption = "OPTION";
            public const string ElemLocation = "LOCATION";
            public const string ElemSearch = "SEARCH";

            // Events
            public const string ElemOnInsert = "ONINSERT";
            /// <summary>
            /// Each event here is an element, so all five are upper case; they add to the event
            /// names shared with the list.
            /// </summary>
            public const string ElemOnChange = "ONCHANGE";
            public const string ElemOnSelect = "ONSELECT";
            public const string ElemOnReset = "ONRESET";
            public const string ElemOnDelete = "ONDELETE";

            // RECVIEW
            public const string AttrSkipDisabled = "skipdisabled";
            /// <summary>
            /// Two separate attributes rather than one attribute with a value, so nothing in these
            /// names stops a script from giving both.
            /// </summary>
            public const string AttrIgnoreReadonly = "ignorereadonly";
            public const string AttrScannerAlwaysOn = "scanneralwayson";
            public const string AttrScannerAlwaysOff = "scanneralwaysoff";

            // Every control
            public const string AttrHidden = "hidden";
            public const string AttrDisabled = "disabled";
            public const string AttrLabelAbove = "labelabove";
            public const string AttrBackgroundColor = "backgroundcolor";

            // Fields
            public const string AttrAcceptScan = "acceptscan";
            /// <summary>
            /// Being const, each value is copied into every assembly that uses it at compile time,
            /// so changing a value here also needs those callers rebuilt.
            /// </summary>
            public const string AttrReadonly = "readonly";
            public const string AttrRequired = "required";
            public const string AttrMaxLength = "maxlength";
            public const string AttrLines = "lines";
            public const string AttrPassword = "password";
            public const string AttrPhone = "phone";
            public const string AttrNoAutoCorrect = "noautocorrect";
            public const string AttrDelayUpdate = "delayupdate";
            public const string AttrKeyboard = "keyboard";
            public const string AttrAlign = "align";
            public const string AttrDiaryLines = "diarylines";
            public const string AttrDropList = "droplist";
            public const string AttrAddClear = "addclear";
            public const string AttrDelimiter = "delimiter";
            public const string AttrValue = "value";
            /// <summary>
            /// Distinct from mindate and maxdate further down; with exact comparison, neither pair
            /// matches the other.
            /// </summary>
            public const string AttrMin = "min";
            public const string AttrMax = "max";
            public const string AttrDecimal = "decimal";
            public const string AttrShowDate = "showdate";
            public const string AttrShowTime = "showtime";
            public const string AttrShowDuration = "showduration";
            public const string AttrMinDate = "mindate";
            public const string AttrMaxDate = "maxdate";
            public const string AttrDurationBase = "durationbase";
            /// <summary>
            /// Four distinct names: checked, unchecked, checkedlabel and uncheckedlabel; none is a
            /// prefix match for another, since comparison is exact.
            /// </summary>
            public const string AttrChecked = "checked";
            public const string AttrUnchecked = "unchecked";
            public const string AttrCheckedLabel = "checkedlabel";
            public const string AttrUncheckedLabel = "uncheckedlabel";

            // MAP (with LScript's latlong, lat, long, latlongformat, title, subtitle, showroute)
            public const string AttrShowMe = "showme";
            public const string AttrMapType = "maptype";
            public const string AttrAccuracy = "accuracy";
            public const string AttrGeocode = "geocode";
            public const string AttrRouteDistance = "routedistance";
            public const string AttrRouteTime = "routetime";
            public const string AttrRouteDirections = "routedirections";

            // HTML
            public const string AttrUrl = "url";
            public const string AttrUrlBase = "urlbase";
            public const string AttrNoExternal = "noexternal";

            // FILE
            public const string AttrNoDelete = "nodelete";
            public const string AttrNoSave = "nosave";
            public const string AttrNoCamera = "nocamera";
            public const string AttrExternalCamera = "externalcamera";
            public const string AttrNoGallery = "nogallery";
            public const string AttrNoPicker = "nopicker";
            public const string AttrAllowEdit = "allowedit";
            public const string AttrEditCopy = "editcopy";
            public const string AttrCopyFrom = "copyfrom";
            public const string AttrCopyTo = "copyto";
            public const string AttrFixedScale = "fixedscale";
            public const string AttrMaxSize = "maxsize";
            public const string AttrAskResize = "askresize";
            public const string AttrSizeLimit = "sizelimit";
            public const string AttrJpegQuality = "jpegquality";
            public const string AttrBlackAndWhite = "blackandwhite";
            public const string AttrDocumentMode = "documentmode";
            public const string AttrOutputType = "outputtype";

            // RELATEDLIST (with LScript's form, preload, option, noresetall)
            public const string AttrSet = "set";
            /// <summary>
            /// set and recordset are separate attributes, not spellings of one.
            /// </summary>
            public const string AttrRecordset = "recordset";
            public const string AttrNoUpdate = "noupdate";
            public const string AttrNoSearch = "nosearch";
            public const string AttrInsert = "insert";
            public const string AttrDetails = "details";
            public const string AttrDelete = "delete";
            public const string AttrNoGroupBox = "nogroupbox";
            /// <summary>
            /// The only value with underscores; every other name here is plain letters, so a script
            /// must write the underscores exactly as shown.
            /// </summary>
            public const string AttrNoBlankMatch = "no_blank_match";

            // VALIDATE and PATTERN
            public const string AttrJumpField = "jumpfield";
            /// <summary>
            /// jumpfield, message, warning and pattern are shared by both VALIDATE and PATTERN
            /// elements.
            /// </summary>
            public const string AttrMessage = "message";
            public const string AttrWarning = "warning";
            public const string AttrPattern = "pattern";
        }
    }
}
