/*
 * Holds process-wide settings: build version, mode flags, server endpoints and the update path,
 * plus pass-through properties for the account values stored by AccountHelper.
 */
using System;
using System.Reflection;

namespace Things.Power.Client
{
    public class Settings
    {
        /// <summary>
        /// Static field initializers run before this body, so when IsDev is set, the assignments
        /// below replace the production endpoints.
        /// </summary>
        static Settings()
        {
            Version = Assembly.GetExecutingAssembly().GetName().Version;
            IsDebug = false;
            IsDev = false;

            if(IsDev)
            {
                ApiRoot = "http://dev-server.example/api/2.1.0";
                UdpServerIp = "203.0.113.10";
            }
        }

        public static string ApiRoot = "http://server.example/api/2.5.0";

        public static string UdpServerIp = "server.example"; public static int UdpServerPort = 24001; public static int UdpServerReplyPort = 24002;

        public static Version Version
        {
            get;
            private set;
        }

        public static string UpdateLocation { get; set; }

        public static bool IsDebug
        {
            get;
            private set;
        }

        public static bool IsDev
        {
            get;
            private set;
        }

        public static bool IsLogin
        {
            // This is true once a positive computer id is stored. A missing or unparsable value
            // reads as 0.
            get { return AccountHelper.ComputerId>0; }
        }

        public static int Id
        {
            get { return AccountHelper.ComputerId; }
            set { AccountHelper.ComputerId = value; }
        }

        public static string UserName
        {
            get { return AccountHelper.Name; }
            set { AccountHelper.Name = value; }
        }
    }
}
