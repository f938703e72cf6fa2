/*
 * Holds the fixed names used as element and attribute keys: element names are upper-case strings
 * with an Elem prefix, and attribute names are mostly lower-case strings with an Attr prefix.
 * Every member is a public const string, so each value is a compile-time constant that can be used
 * in switch labels and attribute arguments. Each value is also copied into any compiled code that
 * references it, so a changed value only takes effect in another assembly once that assembly is
 * rebuilt.
 */
namespace Functions
{
    /// <summary>
    /// A const is implicitly static, so members are reached through the type, as in Tags.ElemIf,
    /// and no instance is ever needed.
    /// </summary>
    public class Tags
    {
        /// <summary>
        /// Each element value is its constant name without the Elem prefix, written in upper case;
        /// for example, ElemOnStart is "ONSTART" and ElemColumnSet is "COLUMNSET". An ordinal,
        /// case-sensitive comparison matches only that exact spelling.
        /// </summary>
        public const string ElemAnswer = "ANSWER";
        public const string ElemCell = "CELL";
        public const string ElemColorList = "COLORLIST";
        public const string ElemColumnSet = "COLUMNSET";
        public const string ElemElse = "ELSE";
        public const string ElemFailure = "FAILURE";
        public const string ElemField = "FIELD";
        public const string ElemFound = "FOUND";
        public const string ElemGroup = "GROUP";
        public const string ElemIf = "IF";
        public const string ElemModify = "MODIFY";
        public const string ElemOnStart = "ONSTART";
        public const string ElemOnValue = "ONVALUE";
        public const string ElemOnComplete = "ONCOMPLETE";
        public const string ElemOnSuccess = "ONSUCCESS";
        public const string ElemOnFailure = "ONFAILURE";
        public const string ElemOnInsert = "ONINSERT";
        public const string ElemOnSave = "ONSAVE";
        public const string ElemOnReset = "ONRESET";
        public const string ElemOnDelete = "ONDELETE";
        public const string ElemOnSelect = "ONSELECT";
        public const string ElemNotFound = "NOTFOUND";
        public const string ElemReadonly = "READONLY";
        public const string ElemRecordset = "RECORDSET";
        public const string ElemSearch = "SEARCH";
        public const string ElemSignature = "SIGNATURE";
        public const string ElemSort = "SORT";
        public const string ElemSuccess = "SUCCESS";
        public const string ElemText = "TEXT";
        public const string ElemThen = "THEN";
        public const string ElemVariable = "VARIABLE";
        public const string ElemCommand = "COMMAND";

        /// <summary>
        /// Attribute values are lower case and run the words of the constant name together with no
        /// separator; for example, AttrGetUserInput is "getuserinput" and AttrFgColor is "fgcolor".
        /// The few values that differ from this pattern are marked below.
        /// </summary>
        public const string AttrActivate = "activate";
        public const string AttrAll = "all";
        public const string AttrAnswer = "answer";
        public const string AttrAudioFile = "audiofile";
        public const string AttrAuto = "auto";
        public const string AttrClearList = "clearlist";
        public const string AttrCommand = "command";
        public const string AttrCopyList = "copylist";
        public const string AttrData = "data";
        public const string AttrDefault = "default";
        public const string AttrError = "error";
        public const string AttrField = "field";
        public const string AttrFile = "file";
        public const string AttrForeach = "foreach";
        public const string AttrForm = "form";
        public const string AttrGetUserInput = "getuserinput";
        public const string AttrIgnoreCurrent = "ignorecurrent";
        public const string AttrInsert = "insert";
        public const string AttrJumpAction = "jumpaction";
        public const string AttrMsg = "msg";
        public const string AttrName = "name";
        /// <summary>
        /// Words in this value are joined by underscores, unlike every other value in this class.
        /// </summary>
        public const string AttrNoBlankMatch = "no_blank_match";
        public const string AttrNoClose = "noclose";
        public const string AttrNoCloseMsg = "noclosemsg";
        public const string AttrNoMsg = "nomsg";
        public const string AttrNoNetwork = "nonetwork";
        public const string AttrNoShow = "noshow";
        public const string AttrNoEncode = "noencode";
        public const string AttrOption = "option";
        public const string AttrOnlyOnce = "onlyonce";
        public const string AttrPingGateway = "pinggateway";
        public const string AttrPreload = "preload";
        public const string AttrProgress = "progress";
        public const string AttrQuestion = "question";
        public const string AttrRelated = "related";
        public const string AttrReverse = "reverse";
        public const string AttrSave = "save";
        public const string AttrSet = "set";
        public const string AttrShowErrors = "showerrors";
        public const string AttrSound = "sound";
        public const string AttrSubtitle = "subtitle";
        public const string AttrSuccessMsg = "successmsg";
        public const string AttrSuccessTone = "successtone";
        public const string AttrTab = "tab";
        public const string AttrTitle = "title";
        public const string AttrUpdate = "update";
        public const string AttrUpdateSingle = "updatesingle";
        public const string AttrUseMain = "usemain";
        public const string AttrUseSecondary = "usesecondary";
        public const string AttrValue = "value";
        public const string AttrUpdateAll = "updateall";
        public const string AttrUserInputLabel = "userinputlabel";
        public const string AttrUserInputRequired = "userinputrequired";
        public const string AttrUserInputVariable = "userinputvariable";

        /// <summary>
        /// From here on, attributes are grouped by topic rather than sorted: position and accuracy
        /// values first, then to, subject, message and url, and then file names.
        /// </summary>
        public const string AttrLocation = "location";
        public const string AttrLatLongFormat = "latlongformat";
        public const string AttrLatitude = "latitude";
        public const string AttrLongitude = "longitude";
        public const string AttrGeocode = "geocode";
        public const string AttrTag = "tag";
        public const string AttrRoute = "route";
        public const string AttrAccuracy = "accuracy";
        public const string AttrDesiredAccuracy = "desiredaccuracy";
        public const string AttrTimeout = "timeout";
        public const string AttrOverwrite = "overwrite";
        public const string AttrCurrent = "current";
        public const string AttrOffset = "offset";
        public const string AttrFlags = "flags";
        public const string AttrTo = "to";
        public const string AttrSubject = "subject";
        public const string AttrMessage = "message";
        public const string AttrUrl = "url";
        public const string AttrAttachedFile = "attachedfile";
        public const string AttrLocalFile = "localfile";
        public const string AttrFilename = "filename";

        /// <summary>
        /// Start and end points each come either as a combined location value or as separate
        /// latitude and longitude values, mirroring location, latitude and longitude above.
        /// </summary>
        public const string AttrStartLocation = "startlocation";
        public const string AttrStartLatitude = "startlatitude";
        public const string AttrStartLongitude = "startlongitude";
        public const string AttrEndLocation = "endlocation";
        public const string AttrEndLatitude = "endlatitude";
        public const string AttrEndLongitude = "endlongitude";
        public const string AttrRouteDistance = "routedistance";
        public const string AttrRouteTime = "routetime";
        /// <summary>
        /// The value is "routedirections", in line with the neighbouring route values rather than
        /// with the constant's own name.
        /// </summary>
        public const string AttrDirections = "routedirections";
        public const string AttrScript = "script";
        public const string AttrRecord = "record";
        public const string AttrTabName = "tabname";
        public const string AttrStatus = "status";
        public const string AttrFieldList = "fieldlist";
        public const string AttrRequired = "required";
        public const string AttrTemplate = "template";
        public const string AttrTemplateName = "templatename";
        public const string AttrOutput = "output";
        public const string AttrAllowEditing = "allowediting";
        public const string AttrInput = "input";
        public const string AttrLocalName = "localname";
        public const string AttrDownload = "download";
        public const string AttrVariable = "variable";
        public const string AttrList = "list";
        public const string AttrSeparator = "separator";

        /// <summary>
        /// rssilow, rssihigh and lowdelay open the last group, which continues with input and
        /// output names and then styling values such as typeface, bold, size, margin and the two
        /// colors.
        /// </summary>
        public const string AttrRssiLow = "rssilow";
        public const string AttrRssiHigh = "rssihigh";
        public const string AttrLowDelay = "lowdelay";
        /// <summary>
        /// This is the only value with an upper-case letter, so a case-sensitive comparison matches
        /// "dialogStyle" but not "dialogstyle".
        /// </summary>
        public const string AttrDialogStyle = "dialogStyle";
        public const string AttrInputField = "inputfield";
        public const string AttrInputFile = "inputfile";
        public const string AttrOutputField = "outputfield";
        public const string AttrOutputFile = "outputfile";
        public const string AttrOutputType = "outputtype";
        public const string AttrJpegQuality = "jpegquality";
        public const string AttrTypeface = "typeface";
        public const string AttrBold = "bold";
        public const string AttrSize = "size";
        public const string AttrMargin = "margin";
        public const string AttrFgColor = "fgcolor";
        public const string AttrBgColor = "bgcolor";
        public const string AttrText = "text";
        public const string AttrPosition = "position";
    }
}
