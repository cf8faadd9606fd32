using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace SkyDriveAPI
{
    public class Config
    {
        private Dictionary<string, string> settings = new Dictionary<string, string>();

        /// <summary>
        /// Reads the appSettings of the .config file; a bare name is looked up in the
        /// application's base folder.
        /// </summary>
        public Config(string fileName)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (File.Exists(path))
            {
                foreach (XElement setting in XDocument.Load(path).Descendants("appSettings").Elements("add"))
                {
                    settings[(string)setting.Attribute("key")] = (string)setting.Attribute("value");
                }
            }
        }

        /// <summary>
        /// The value of key, or defaultValue where the file or key is missing.
        /// </summary>
        public string GetSettingDefault(string key, string defaultValue)
        {
            string value;
            return settings.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
