/*
 * Stores this client's account and schedule values as strings under one HKEY_CURRENT_USER subkey.
 * Every property goes through the private Read/Write pair. Integers and spans are converted
 * through their default text, and date-times through a fixed "yyyy-MM-dd HH:mm:ss" pattern. In dev
 * mode the static constructor adds "_dev" to most value names before any access. Logout removes
 * the whole subkey, and RegStartup adds a per-user Run entry for the executing assembly.
 */
using System;
using Microsoft.Win32;
using System.Reflection;

namespace Things.Power.Client
{
    public class AccountHelper
    {
        private const string subKey = @"Software\Things_Power_Client";

        private static string ComputerIdKey = "id";
        private static string NameKey = "name";
        private static string TimeKey = "time";
        private static string UUIDKey = "uuid";

        private static string TimingShutdownKey = "TimingShutdownKey";
        private static string ShutdownCountKey = "ShutdownCountKey";

        private static string PreRunTimeKey = "PreRuntimeKey";
        private static string PreStartTimeKey = "PreStartTimeKey";
        private static string PreEndTimeKey = "PreEndTimeKey";

        /// <summary>
        /// This value is held only in memory. Unlike the other properties, it is not written to the
        /// registry.
        /// </summary>
        public static DateTime NowStartTime { get; set; }

        /// <summary>
        /// This runs before the first member access, so the renamed value names are in place before
        /// any Read or Write. UUIDKey is left unchanged, so the uuid value is shared by both modes.
        /// </summary>
        static AccountHelper()
        {
            if (Settings.IsDev)
            {
                ComputerIdKey += "_dev";
                NameKey += "_dev";
                TimeKey += "_dev";
                TimingShutdownKey += "_dev";
                ShutdownCountKey += "_dev";
                PreRunTimeKey += "_dev";
                PreEndTimeKey += "_dev";
                PreStartTimeKey += "_dev";
            }
        }

        public static int ComputerId
        {
            get
            {
                var p = Read(ComputerIdKey);
                int id = 0;
                // A missing or non-numeric value leaves id at 0, which Settings.IsLogin treats as
                // not logged in.
                int.TryParse(p, out id);
                return id;
            }
            set { Write(ComputerIdKey, value.ToString()); }
        }

        public static DateTime LastTime
        {
            get
            {
                var p = Read(TimeKey);
                var time = DateTime.Now;
                DateTime.TryParse(p, out time);
                return time;
            }
            // Only seconds are kept; milliseconds are dropped when the value is stored.
            set { Write(TimeKey, value.ToString("yyyy-MM-dd HH:mm:ss")); }
        }

        public static TimeSpan PreRunTime
        {
            get
            {
                var p = Read(PreRunTimeKey);
                var time = TimeSpan.MinValue;
                TimeSpan.TryParse(p, out time);
                return time;
            }
            // The span is stored in default TimeSpan text, e.g. 2 h 5 min as "02:05:00", which
            // TimeSpan.TryParse reads back.
            set { Write(PreRunTimeKey, value.ToString()); }
        }

        public static DateTime PreStartTime
        {
            get
            {
                var p = Read(PreStartTimeKey);
                var time = DateTime.Now;
                DateTime.TryParse(p, out time);
                return time;
            }
            set { Write(PreStartTimeKey, value.ToString("yyyy-MM-dd HH:mm:ss")); }
        }

        public static DateTime PreEndTime
        {
            get
            {
                var p = Read(PreEndTimeKey);
                var time = DateTime.Now;
                DateTime.TryParse(p, out time);
                return time;
            }
            set { Write(PreEndTimeKey, value.ToString("yyyy-MM-dd HH:mm:ss")); }
        }

        public static TimeSpan TimingShutdown
        {
            get
            {
                var p = Read(TimingShutdownKey);
                var time = TimeSpan.MinValue;
                TimeSpan.TryParse(p, out time);
                return time;
            }
            set { Write(TimingShutdownKey, value.ToString()); }
        }

        public static int ShutdownCount
        {
            get
            {
                var p = Read(ShutdownCountKey);
                int count = 0;
                int.TryParse(p, out count);
                return count;
            }
            set { Write(ShutdownCountKey, value.ToString()); }
        }

        /// <summary>
        /// 自启动
        /// </summary>
        public static void RegStartup()
        {
            // Any failure is swallowed silently, including a Run key that cannot be opened.
            try
            {
                Assembly curAssembly = Assembly.GetExecutingAssembly();
                string appName = curAssembly.GetName().Name;

                string regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(regPath, true);
                // The value name is the assembly name and the data is its full path. Writing it
                // again overwrites the earlier entry.
                rk.SetValue(appName, curAssembly.Location); //开机启动
                // The update path is derived by swapping the file name in the same folder, e.g.
                // C:\App\Things.Power.Client.exe becomes C:\App\Things.Power.Client.Update.exe. It
                // is set only after the Run entry has been written.
                Settings.UpdateLocation = curAssembly.Location.Replace("Things.Power.Client.exe", "Things.Power.Client.Update.exe");

                // The false argument makes a missing entry a no-op instead of an exception.
                rk.DeleteValue("Things.Power.Client.Update", false);
                rk.Close();
            }
            catch
            { }
        }

        public static string Name
        {
            get
            {
                return Read(NameKey);
            }
            set { Write(NameKey, value); }
        }

        public static string UUID
        {
            get
            {
                return Read(UUIDKey);
            }
            set { Write(UUIDKey, value); }
        }

        public static bool Logout()
        {
            try
            {
                // This removes every stored value, including the uuid, so afterwards ComputerId
                // reads 0 and SystemHelper.UUID makes a new one. It throws, and so returns false,
                // when the subkey does not exist.
                Registry.CurrentUser.DeleteSubKeyTree(subKey);
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        private static string Read(string key)
        {

            // An empty result means either the subkey or the value is absent, and callers cannot
            // tell which.
            string result = "";
            using (var reg = Registry.CurrentUser.OpenSubKey(subKey))
            {
                if (reg != null)
                {
                    var v = reg.GetValue(key);
                    if (v != null)
                        result = v.ToString();
                }
            }
            return result;
        }

        private static bool Write(string key, string value)
        {
            try
            {
                // The subkey is created on first write or opened for writing. Any failure shows
                // only as a false result, which the property setters ignore.
                RegistryKey reg = Registry.CurrentUser.CreateSubKey(subKey);
                reg.SetValue(key, value);
                reg.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private static bool Delete(string key)
        {
            try
            {
                RegistryKey reg = Registry.CurrentUser.CreateSubKey(subKey);
                // Without a second argument, DeleteValue throws when the value is missing, which
                // becomes a false result.
                reg.DeleteValue(key);
                reg.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
