using System;
using System.Linq;
using System.Web;
using System.Configuration;
using System.Xml.Linq;

namespace ASPKeyserverP1.Helpers
{
    /// <summary>
    /// Reads and writes access settings in the appSettings of the root web.config; one shared
    /// instance is used.
    /// </summary>
    public class ConfigHelper
    {
        /// <summary>
        /// Stored in config by name, such as "AdminOnly"; numbers such as "2" also parse through
        /// Enum.TryParse.
        /// </summary>
        public enum AccessLevel
        {
            NoAccess = 0,
            AdminOnly = 1,
            Everyone = 2
        }

        /// <summary>
        /// Static so all readers and writers share one lock, even if further instances are created
        /// through the public constructor.
        /// </summary>
        private static object writeLock = new object();
        Configuration rootWebConfig;
        private static ConfigHelper _instance = new ConfigHelper();

        public static ConfigHelper Instance
        {
            get
            {
                return _instance;
            }
        }

        public ConfigHelper()
        {
            // Opened once when the shared instance is built; later edits made outside this object
            // are not seen.
            rootWebConfig = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("/");
        }

        public string AllowedRoles {
            get
            {
                return GetSetting("allowedRoles");
            }
            set
            {
                SetSetting("allowedRoles", value);
            }
        }

        public AccessLevel UploadAccessLevel
        {
            get
            {
                return GetAccessLevel("mayUpload");
            }
            set
            {
                SetAccessLevel("mayUpload", value);
            }

        }

        public AccessLevel DeleteAccessLevel
        {
            get
            {
                return GetAccessLevel("mayDelete");
            }
            set
            {
                SetAccessLevel("mayDelete", value);
            }
        }

        public AccessLevel DownloadAccessLevel {
            get
            {
                return GetAccessLevel("mayDownload");
            }
            set
            {
                SetAccessLevel("mayDownload", value);
            }
        }

        /// <summary>
        /// A missing or unparsable value falls back to AdminOnly rather than to Everyone.
        /// </summary>
        private AccessLevel GetAccessLevel(string key)
        {
            AccessLevel result;
            if (Enum.TryParse(GetSetting(key), out result) == true)
            {
                return result;
            } else
            {
                return AccessLevel.AdminOnly;
            }
        }

        private void SetAccessLevel(string key, AccessLevel level)
        {
            SetSetting(key, level.ToString());
        }

        /// <summary>
        /// Returns null for a missing key, which GetAccessLevel turns into AdminOnly. Read under the
        /// writers' lock, since the shared collection is not safe to read while it is changed.
        /// </summary>
        private string GetSetting(string key)
        {
            lock (writeLock)
            {
                KeyValueConfigurationElement setting = rootWebConfig.AppSettings.Settings[key];
                if (setting != null) return setting.Value;
                else return null;
            }
        }

        /// <summary>
        /// Adds the key when absent and saves it to the file on every call; the lock keeps two
        /// saves from overlapping.
        /// </summary>
        private void SetSetting(string key, string value)
        {
            lock (writeLock)
            {
                var setting = rootWebConfig.AppSettings.Settings[key];
                if (setting == null)
                {
                    rootWebConfig.AppSettings.Settings.Add(key, value);
                } else
                {
                    setting.Value = value;
                }
                // Only the appSettings entry is written: Mono's Configuration.Save drops sections
                // such as httpHandlers and httpModules from the file.
                XDocument file = XDocument.Load(rootWebConfig.FilePath);
                XElement appSettings = file.Root.Element("appSettings");
                if (appSettings == null)
                    file.Root.AddFirst(appSettings = new XElement("appSettings"));
                XElement entry = appSettings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
                if (entry == null)
                    appSettings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
                else
                    entry.SetAttributeValue("value", value);
                // Mono restarts the application when web.config changes, cutting off the requests
                // in flight; it holds that back for its own saves and is asked to do so here. The
                // values are in force at once all the same: this instance already holds them.
                typeof(System.Web.Configuration.WebConfigurationManager).GetMethod("SuppressAppReload",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.Invoke(null, new object[] { true });
                // Saved beside it and then moved over it, so that no reader meets a half written file.
                file.Save(rootWebConfig.FilePath + ".new");
                System.IO.File.Replace(rootWebConfig.FilePath + ".new", rootWebConfig.FilePath, null);
            }
        }
    }
}
