/*
 * Supplies the updater's settings: the API root from application settings, the client executable's
 * path next to the running assembly, and that executable's version, which is read once and cached
 * until ResetVersion clears it.
 */
using System.IO;
using System.Reflection;

namespace Things.Power.Client.Update.Properties {

    internal sealed partial class Settings {

        /// <summary>
        /// Null means the version hasn't been read yet, or ResetVersion has cleared it, so the next
        /// access reads the file again.
        /// </summary>
        private System.Version version;

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://server.example")]
        public string ApiRoot {
            get {
                return ((string)(this["ApiRoot"]));
            }
        }

        /// <summary>
        /// 客户端与更新程序同在一个目录
        /// </summary>
        public string ClientLocation {
            get {
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Things.Power.Client.exe");
            }
        }

        /// <summary>
        /// 已安装客户端的版本，读取一次后保留，直到 ResetVersion
        /// </summary>
        public System.Version Version {
            get {
                // GetAssemblyName reads the version from the file's metadata without loading that
                // assembly into this process. It throws if the executable is missing.
                if (version == null)
                    version = AssemblyName.GetAssemblyName(ClientLocation).Version;
                return version;
            }
        }

        public void ResetVersion() {
            version = null;
        }
    }
}
