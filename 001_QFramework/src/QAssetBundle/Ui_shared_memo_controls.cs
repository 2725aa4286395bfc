/*
 * Holds one bundle name and the names of its assets as string constants, one constant per asset,
 * all in one class with no behavior.
 */
namespace QAssetBundle
{
    public class Ui_shared_memo_controls
    {
        public const string BundleName = "ui_shared_memo_controls";
        /// <summary>
        /// Constant names are the asset names upper-cased, while the string values keep the asset's
        /// own casing: for example, ADDADD holds "addAdd".
        /// </summary>
        public const string ADDADD = "addAdd";
        public const string ADDBG = "addBg";
        public const string ADDBORDER = "addBorder";
        public const string ARROWL = "arrowL";
        public const string ARROWR = "arrowR";
        public const string BTNEDIT = "btnEdit";
        public const string BTNTIMEBG = "btnTimeBg";
        public const string BTNTOPBG = "btnTopBg";
        public const string CALENDAR = "calendar";
        public const string CALENDARBG = "calendarBg";
        public const string FINISHBG = "finishBg";
        public const string FINISHCIRCLE = "finishCircle";
        public const string FINISHD = "finishD";
        public const string IMPORTANTL = "importantL";
        public const string ITEMLINE = "itemLine";
        public const string NORMALL = "normalL";
        /// <summary>
        /// The NULL-prefixed constants are ordinary asset-name strings with a numeric suffix, not
        /// null references.
        /// </summary>
        public const string NULL18 = "null18";
        public const string NULL30 = "null30";
        public const string NULL31 = "null31";
        public const string NULL33 = "null33";
        public const string NULL64 = "null64";
        public const string NULL89 = "null89";
        public const string NULL90 = "null90";
        public const string REMINDTIMEBG = "remindTimeBg";
    }
}
