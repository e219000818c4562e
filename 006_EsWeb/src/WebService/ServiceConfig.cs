/*
 * Holds the web-service switch and user list from WebServiceConfig.config and answers credential
 * checks. The single Config instance loads the file if it exists, then watches its folder. Every
 * change to that file reloads it, so edits apply without a restart.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace EsWeb.WebService
{
    public class ServiceConfig
    {
        public static ServiceConfig Config = new ServiceConfig();
        private bool enableValid;
        private bool enableService;
        private Dictionary<string, string> wsUsers;

        /// <summary>
        /// The order matters. A disabled service refuses everyone, and disabled authentication
        /// admits everyone. Otherwise a non-empty user must match a stored password exactly, with
        /// case-sensitive keys.
        /// </summary>
        public bool Valid(string user, string password)
        {
            if (!enableService)
            {
                return false;
            }

            if (!enableValid)
            {
                return true;
            }
            if (string.IsNullOrEmpty(user))
            {
                return false;
            }

            return wsUsers.ContainsKey(user) && wsUsers[user] == password;
        }
        private ServiceConfig()
        {
            var path = Util.MapPath("~/WebServiceConfig.config");
            wsUsers = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                this.LoadConfig(path);
            }
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(path), "*.config");
            watcher.Changed += new FileSystemEventHandler(w_Changed);
            watcher.EnableRaisingEvents = true;
        }

        private void LoadConfig(string path)
        {
            // Cleared before parsing, so a load that throws leaves no users while the enable flags
            // keep their earlier values.
            wsUsers = new Dictionary<string, string>();
            var doc = new XmlDocument();
            doc.Load(path);
            var node = doc.SelectSingleNode("Config");

            if (node != null)
            {
                // Only an attribute value of 1 turns the service on. A missing attribute or a
                // missing Config node means off.
                enableService = Util.GetAttributeInt(node, "enableWebService", 0) == 1;
            }
            else
            {
                enableService = false;
            }

            if (!enableService) { return; }
            var sec = node.SelectSingleNode("Security");
            if (sec != null)
            {
                enableValid = Util.GetAttributeInt(sec, "enableUserAuthentication", 0) == 1;
            }
            else
            {
                enableValid = false;
            }

            if (!enableValid) { return; }
            // If a name is listed twice, the last password wins.
            foreach (XmlNode n in sec.SelectNodes("Users/User"))
            {
                var key = Util.GetAttribute(n, "name");
                if (!wsUsers.ContainsKey(key))
                {
                    wsUsers.Add(key, Util.GetAttribute(n, "password"));
                }
                else
                {
                    wsUsers[key] = Util.GetAttribute(n, "password");
                }
            }
        }

        private void w_Changed(object sender, FileSystemEventArgs e)
        {
            // The watcher reports every *.config file in the folder, but only this file triggers a
            // reload. IO or XML errors, such as a file still being written, are ignored until the
            // next change.
            if (e.Name == "WebServiceConfig.config")
            {
                try
                {
                    this.LoadConfig(e.FullPath);
                }
                catch (IOException)
                {
                }
                catch (XmlException)
                {
                }
            }
        }
    }
}
