/*
 * Converts a Document to JSON and back with Newtonsoft.Json default settings. A null document
 * gives an empty string, null or empty text gives null, and malformed text throws from
 * DeserializeObject.
 */
using Alnotor.Connectivity.CyveRia.Model;
using Newtonsoft.Json;

namespace Alnotor.Connectivity.CyveRia.Config
{
    public class Serializator
    {
        public string DocumentToJson(Document document)
        {
            string jsonDoc = "";

            if (document != null)
            {
                jsonDoc = JsonConvert.SerializeObject(document);
            }
            return jsonDoc;
        }

        public Document DocumentFromJson(string responseResult)
        {
            if (!string.IsNullOrEmpty(responseResult))
            {
                return JsonConvert.DeserializeObject<Document>(responseResult);
            }
            return null;
        }
    }
}
