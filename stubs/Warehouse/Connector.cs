/*
 * Stand-in for the warehouse server's API (the host program that loads connectors): the connector
 * base classes and the document event attribute, as a connector overrides and uses them.
 */
using System;
using Alnotor.Warehouse.Main;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// A connector the host creates, initializes, calls and deinitializes
    /// </summary>
    public abstract class ConnectorBase
    {
        public abstract bool Initialized { get; }

        public abstract void Initialize();

        public abstract object InvokeMethod(string methodName, object[] args);

        public abstract void Deinitialize();
    }

    /// <summary>
    /// A connector that also takes the host's document events
    /// </summary>
    public abstract class ConnectorTypical : ConnectorBase
    {
        public abstract object DocumentAdded(DeviceInfo di, string documentTypeName, Document doc);

        public abstract object DocumentFinished(DeviceInfo di, string documentTypeName, Document doc);
    }

    public enum EventType
    {
        Added,
        Finished,
    }

    /// <summary>
    /// Marks the method the host calls for a document event of a document type ("*": every type)
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DocumentEventProcessorAttribute : Attribute
    {
        public EventType EventType { get; set; }

        public string DocumentType { get; set; }
    }

    /// <summary>
    /// The terminal a request comes from
    /// </summary>
    public class DeviceInfo
    {
    }
}
