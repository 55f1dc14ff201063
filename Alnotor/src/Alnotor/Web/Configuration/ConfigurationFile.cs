using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Alnotor.Web.Configuration
{
    /// <summary>
    /// Файл настроек: элементы &lt;appSettings&gt;&lt;add key=".." value=".."/&gt;
    /// </summary>
    public class ConfigurationFile
    {
        /// <summary>
        /// Читает настройки. Если файла нет, настройки пусты.
        /// </summary>
        public ConfigurationFile(string path)
        {
            AppSettings = new Dictionary<string, string>();
            if (!File.Exists(path))
                return;

            var xmlDoc = new XmlDocument();
            using (var stream = File.OpenRead(path))
                xmlDoc.Load(stream);
            foreach (XmlElement add in xmlDoc.SelectNodes("//appSettings/add"))
                AppSettings[add.GetAttribute("key")] = add.GetAttribute("value");
        }

        public Dictionary<string, string> AppSettings { get; }
    }
}
