/*
 * Stand-in for the warehouse server's API: a document with its fields, tables and current items.
 * The stand-in keeps them in plain lists and dictionaries that JSON maps as they are.
 */
using System.Collections.Generic;
using System.Linq;
using Alnotor.Collections;

namespace Alnotor.Warehouse.Main
{
    public class Document
    {
        public string Id { get; set; }

        public Dictionary<string, object> Fields { get; set; } = new Dictionary<string, object>();

        public DocumentTableCollection Tables { get; set; } = new DocumentTableCollection();

        public DocumentItemCollection CurrentItems { get; set; } = new DocumentItemCollection();

        public object GetField(string name) => Fields.TryGetValue(name, out var value) ? value : null;

        public void SetField(string name, object value) => Fields[name] = value;
    }
}

namespace Alnotor.Warehouse
{
    public class DocumentTableCollection : List<DocumentTable>
    {
        public DocumentTable FindByName(string name) => Find(table => table.Name == name);
    }

    public class DocumentTable
    {
        public string Name { get; set; }

        public RowCollection Rows { get; set; } = new RowCollection();

        public void Add(Row row) => Rows.Add(row);
    }

    public class FieldValue
    {
        public string FieldName { get; set; }

        public object Value { get; set; }
    }

    public class Row
    {
        public List<FieldValue> Fields { get; set; } = new List<FieldValue>();

        public bool Contains(string name) => Fields.Any(field => field.FieldName == name);

        public object GetField(string name) => Fields.FirstOrDefault(field => field.FieldName == name)?.Value;

        public void SetField(string name, object value)
        {
            var field = Fields.FirstOrDefault(f => f.FieldName == name);
            if (field == null)
                Fields.Add(new FieldValue { FieldName = name, Value = value });
            else
                field.Value = value;
        }
    }

    public class RowCollection : List<Row>
    {
        public RowCollection FindByField(string name, object value)
        {
            var rows = new RowCollection();
            rows.AddRange(this.Where(row => Equals(row.GetField(name), value)));
            return rows;
        }
    }

    /// <summary>
    /// A line of the document's content: goods, a transport unit or a mark
    /// </summary>
    public class DocumentItem
    {
        public decimal DeclaredQuantity { get; set; }

        public decimal CurrentQuantity { get; set; }

        public Dictionary<string, object> Fields { get; set; } = new Dictionary<string, object>();

        public object GetField(string name) => Fields.TryGetValue(name, out var value) ? value : null;

        public void SetField(string name, object value) => Fields[name] = value;

        public DocumentItem Clone() => new DocumentItem
        {
            DeclaredQuantity = DeclaredQuantity,
            CurrentQuantity = CurrentQuantity,
            Fields = new Dictionary<string, object>(Fields),
        };
    }
}

namespace Alnotor.Collections
{
    public class DocumentItemCollection : List<Alnotor.Warehouse.DocumentItem>
    {
    }
}
