/*
 * Holds shared constants for the enrollment client: a user-agent string, an event-log source name,
 * server URLs and a disclaimer path that can be changed at runtime, node paths into the MO
 * storage, enrollment error codes and HTML pages shown to the user.
 */
using System;

namespace MomClientS
{
    static class Constants
    {
        public const string MOM_USER_AGENT = "MomClientWin8/1.00";
        public const string EventLogSourceName = "mobiconnect enrollment";
        /// <summary>
        /// These two URLs are static fields, not const, so other code can assign them at runtime.
        /// </summary>
        public static string REGISTER_SERVER_URL = "";
        public static string NOBRAIN_SERVER_URL = "";
        /// <summary>
        /// Built once from the machine-wide application data folder when the class is first used.
        /// </summary>
        public static string LOGGING_DISCLAIMER_PATH = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                                        "\\lanvara\\MomClient\\MoRoot\\logging_disclaimer.rtf";

        // access path on MO
        public static class ACCESSPATH
        {
            /// <summary>
            /// Each path is separated by backslashes, which MoStg splits on '\' to walk storages
            /// down to the final stream.
            /// </summary>
            public const string SERVERID             = "DMAcc\\ServerID";
            public const string SERVCRED0_AAUTHNAME  = "DMAcc\\AppAuth\\ServCred0\\AAuthName";
            public const string APPADDR              = "DMAcc\\AppAddr\\1\\Addr";
            public const string CLCRED0_AAUTHLEVEL   = "DMAcc\\AppAuth\\ClCred0\\AAuthLevel";
            public const string CLCRED0_AAUTHSECRET  = "DMAcc\\AppAuth\\ClCred0\\AAuthSecret";
            public const string CLCRED0_AAUTHNAME    = "DMAcc\\AppAuth\\ClCred0\\AAuthName";
            public const string CLCRED0_AAUTHTYPE    = "DMAcc\\AppAuth\\ClCred0\\AAuthType";
            // support basic auth
            public const string SERVCRED0_AAUTHDATA  = "DMAcc\\AppAuth\\ServCred0\\AAuthData";
            public const string SERVCRED0_AAUTHLEVEL = "DMAcc\\AppAuth\\ServCred0\\AAuthLevel";
            public const string SERVCRED0_AAUTHSECRET = "DMAcc\\AppAuth\\ServCred0\\AAuthSecret";
            public const string DEVINFO_MAN          = "DevInfo\\Man";
            public const string DEVINFO_MOD          = "DevInfo\\Mod";
            public const string DEVINFO_MACADDR      = "DevDetail\\MACAddress";
            public const string DEVINFO_DEVID        = "DevInfo\\DevId";
            public const string ACTIVITY_LOGGING_ACCEPTED = "DeviceCtrl\\Activity\\Logging\\Accepted";
        }

        /// <summary>
        /// All codes share the 0x3000 base, and each failure adds a small offset to it; 0 means
        /// success.
        /// </summary>
        [Flags]
        public enum ErrorCode : int
        {
            Sucess = 0x00000000,
            EnrollBase = 0x00003000,
            InvalidArgument = 0x00003001,
            InvalidOSVersion = 0x00003002,
            // install 関連
            InvalidServerInfo = 0x00003003,
            InvalidInputData = 0x00003004,
            InvalidEnrollData = 0x00003005,
            UserCanceled = 0x00003006,
            MOError = 0x00003007,
            NoInputData = 0x00003008
        }

        public static class MESSAGE
        {
            /// <summary>
            /// HEADER and END_TAG are meant to wrap custom message text in the same green page that
            /// SUCCESS uses.
            /// </summary>
            public const string HEADER = "<html><head></head><body  bgcolor=#5CBC00 text=white><br/><br/><br/><br/><br/><br/><center>";
            public const string END_TAG = "</center></body></html>";
            public const string SUCCESS = "<html><body bgcolor=#5CBC00 text=white><br/><br/><br/><br/><br/><br/><center><font size=6>認証に成功しました</font></center></body></html>";
            /// <summary>
            /// The %d placeholder marks where an error code goes; nothing here substitutes it.
            /// </summary>
            public const string ERROR = "<html><body><br/><br/><br/><br/><br/><br/><center>エラーが発生しました。 errcode = %d</center>" +
                                        "<p><input type='button' value='閉じる' class='ui-btn-hidden' onclick='about:close'></p></body></html>";
        }
    }
}
