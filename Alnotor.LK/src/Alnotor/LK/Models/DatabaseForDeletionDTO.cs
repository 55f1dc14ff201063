/*
 * Identifies a database for DeleteDatabase by its server, database and client IDs, serialized
 * under camel-case JSON keys.
 */
using System.Runtime.Serialization;

namespace Alnotor.LK.Models
{
    [DataContract]
    public class DatabaseForDeletionDTO
    {
        [DataMember(Name = "serverId")]
        public string ServerId { get; set; }
        [DataMember(Name = "databaseId")]
        public string DatabaseId { get; set; }
        [DataMember(Name = "clientId")]
        public string ClientId { get; set; }
    }
}
