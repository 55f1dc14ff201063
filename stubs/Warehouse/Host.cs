/*
 * Stand-in for the warehouse server's API: the host's environment (table descriptions, paths, log
 * folder), document storage, invoke arguments and results, and the serialization attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alnotor.Warehouse.Main;
using Newtonsoft.Json;

namespace Alnotor.Warehouse
{
    public class InvokeArgs : Dictionary<string, object>
    {
        public object GetArg(string name) => TryGetValue(name, out var value) ? value : null;
    }

    public class InvokeResult : InvokeArgs
    {
        public InvokeResult(bool result)
        {
            Result = result;
        }

        public bool Result { get; set; }

        public void AddArg(string name, object value) => this[name] = value;
    }

    /// <summary>
    /// Description of a table of the host's environment
    /// </summary>
    public class DocumentTableInfo
    {
        public string Name { get; set; }
    }

    public class DocumentTableInfoCollection : List<DocumentTableInfo>
    {
        public DocumentTableInfo FindByName(string name) => Find(table => table.Name == name);
    }

    /// <summary>
    /// The host's environment: the tables it describes
    /// </summary>
    public static class Environment
    {
        public static DocumentTableInfoCollection Tables { get; } = new DocumentTableInfoCollection();
    }

    public static class PathConfiguration
    {
        public static string DocumentsPath { get; set; }
    }

    public static class DocumentStorage
    {
        /// <summary>
        /// Writes the document to DocumentsPath as &lt;Id&gt;.json
        /// </summary>
        public static void Persist(Document doc)
        {
            File.WriteAllText(Path.Combine(PathConfiguration.DocumentsPath, doc.Id + ".json"), JsonConvert.SerializeObject(doc, Formatting.Indented));
        }
    }
}

namespace Alnotor.Warehouse.Main
{
    public static class AppInstance
    {
        public static string AppName { get; set; } = "Warehouse server (stand-in)";

        public static AppFolders Folders { get; } = new AppFolders();
    }

    public class AppFolders
    {
        public string MainLogFolder { get; set; }
    }
}

namespace Alnotor.DataCollection.Xml
{
    public enum XmlSerializationType
    {
        None,
    }

    /// <summary>
    /// How the host serializes a connector property into its settings (None: not at all)
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class XmlSerializableAttribute : Attribute
    {
        public XmlSerializableAttribute(XmlSerializationType type)
        {
            Type = type;
        }

        public XmlSerializationType Type { get; }
    }
}
