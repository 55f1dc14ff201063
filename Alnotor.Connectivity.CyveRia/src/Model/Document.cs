using Newtonsoft.Json;

namespace Alnotor.Connectivity.CyveRia.Model
{
    /// <summary>
    /// Базовый класс документа
    /// </summary>
    public class Document
    {
        [JsonProperty("document")]
        public DocumentHeader Header { get; set; }
    }
}
