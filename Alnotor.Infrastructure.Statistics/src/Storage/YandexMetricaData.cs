using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// Данные события Яндекс Метрики: вложенные параметры события (JSON) и плоские поля
    /// </summary>
    public class YandexMetricaData : IData
    {
        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>();
        private readonly JObject _nested = new JObject();

        /// <param name="table">Имя события</param>
        public YandexMetricaData(string table)
        {
            Table = table;
        }

        public IDField Id { get; set; }

        /// <summary>
        /// Плоские поля события
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> Fields => _fields;

        public string Table { get; }

        public bool Replace { get; set; }

        /// <summary>
        /// Добавляет плоское поле
        /// </summary>
        public void Add(string key, string value)
        {
            _fields[key] = value;
        }

        /// <summary>
        /// Задает значение вложенного параметра по пути, например "A" / "B" / "C" дает {"A":{"B":{"C":value}}}
        /// </summary>
        public void SetNestedValue(string[] path, object value)
        {
            var node = _nested;
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (!(node[path[i]] is JObject child))
                    node[path[i]] = child = new JObject();
                node = child;
            }
            node[path[path.Length - 1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        /// <summary>
        /// Добавляет к вложенным параметрам поле с описанием типа его значения
        /// </summary>
        public void LinkFieldTypeToNestedData(string field, string typeJson)
        {
            _fields[field] = typeJson;
        }

        /// <summary>
        /// Добавляет к вложенным параметрам поле со значением
        /// </summary>
        public void LinkFieldsToNestedData(string field, object value)
        {
            _fields[field] = value;
        }

        /// <summary>
        /// Вложенные параметры, заданные SetNestedValue, в виде JSON
        /// </summary>
        public IEnumerable<string> GetJsonData()
        {
            if (_nested.HasValues)
                yield return _nested.ToString(Formatting.None);
        }
    }
}
