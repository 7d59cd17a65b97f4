/*
 * Holds string constants, grouped by screen or feature, that serve as message names within the
 * client. Each value equals its constant's name. Since names are unique within a class, the values
 * are unique too.
 */
namespace RenmeLin.Client.Lib
{
    /// <summary>
    /// These are const, so their values are copied into every compiled caller. A changed value only
    /// reaches other assemblies once those are rebuilt.
    /// </summary>
    public class MessengerSettings
    {
        #region MainWindow
        public const string MESS_APP_CLOSE = "MESS_APP_CLOSE";
        public const string MESS_APP_MINIMIZE = "MESS_APP_MINIMIZE";
        public const string MESS_APP_OUTFOCUS = "MESS_APP_OUTFOCUS";
        public const string MESS_OPENLOGIN = "MESS_OPENLOGIN";
        public const string MESS_WINDOW_CLOSE = "MESS_WINDOW_CLOSE";
        public const string MESS_WINDOW_SHOW = "MESS_WINDOW_SHOW";
        public const string MESS_WINDOW_MAXIMIZE = "MESS_WINDOW_MAXIMIZE";
        public const string MESS_ONBOARDING_NEXT = "MESS_ONBOARDING_NEXT";
        public const string MESS_DATA_ALLOWED = "MESS_DATA_ALLOWED";
        public const string MESS_TWITTER_LAUNCHBROWSER = "MESS_TWITTER_LAUNCHBROWSER";
        public const string MESS_LOGIN_FAILED = "MESS_LOGIN_FAILED";
        public const string MESS_IS_REGISTERED = "MESS_IS_REGISTERED";
        #endregion

        #region Diagnose
        public const string DIAGNOSE_APPEND_LOG = "DIAGNOSE_APPEND_LOG";
        public const string DIAGNOSE_COMPLETED = "DIAGNOSE_COMPLETED";
        public const string DIAGNOSE_GENERATE_REPORT = "DIAGNOSE_GENERATE_REPORT";
        public const string DIAGNOSE_CLOSE = "DIAGNOSE_CLOSE";

        /// <summary>
        /// Uninstall and report outcomes come in success and failure pairs.
        /// </summary>
        public const string DIAGNOSE_UNINSTALL_COMPLETE = "DIAGNOSE_UNINSTALL_COMPLETE";
        public const string DIAGNOSE_UNINSTALL_FAILED = "DIAGNOSE_UNINSTALL_FAILED";

        public const string DIAGNOSE_REPORT_SENT = "DIAGNOSE_REPORT_SENT";
        public const string DIAGNOSE_REPORT_FAILED = "DIAGNOSE_REPORT_FAILED";
        #endregion

        #region Privacy
        public const string MESS_PRIVACY_HEIGHT_CHANGED = "MESS_PRIVACY_HEIGHT_CHANGED";
        public const string MESS_PRIVACY_OPEN = "MESS_PRIVACY_OPEN";
        public const string MESS_PRIVACY_CLOSE = "MESS_PRIVACY_CLOSE";
        #endregion

        #region Preference
        public const string PREF_CURRENT_DOMAIN_SCROLL = "PREF_CURRENT_DOMAIN_SCROLL";
        public const string PREF_CURRENT_DOMAIN_EX_SCROLL = "PREF_CURRENT_DOMAIN_EX_SCROLL";
        #endregion
    }
}
