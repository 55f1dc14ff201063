/*
 * Describes one database record sent to the personal-account API, with DataMember names giving the
 * camel-case JSON keys. Marking can be set only through SetMarking, which fills in a default from
 * a fixed table of product IDs when no marking is given.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Alnotor.LK.Models
{
    [DataContract]
    public class DatabaseDTO
    {
        [DataMember(Name = "serverId")]
        public string ServerId { get; set; }
        [DataMember(Name = "databaseId")]
        public string DatabaseId { get; set; }
        [DataMember(Name = "databaseName")]
        public string DatabaseName { get; set; }
        [DataMember(Name = "databaseDescription")]
        public string DatabaseDescription { get; set; }
        [DataMember(Name = "createDate")]
        public string CreateDate { get; set; }
        [DataMember(Name = "clientId")]
        public string ClientId { get; set; }
        [DataMember(Name = "urls")]
        public string[] Urls { get; set; }
        [DataMember(Name = "productId")]
        public string ProductId { get; set; }
        [DataMember(Name = "productName")]
        public string ProductName { get; set; }
        [DataMember(Name = "productVersion")]
        public string ProductVersion { get; set; }
        [DataMember(Name = "serverVersion")]
        public string ServerVersion { get; set; }
        [DataMember(Name = "marking")]
        public string Marking { get; private set; }

        /// <summary>
        /// A non-empty marking is stored as given. An empty or null one is replaced from the table
        /// when ProductId is a key there, so the third key gives 'MS-1C-DRIVER'. Otherwise the
        /// empty or null value is kept. Keys match case-sensitively, so a lowercase GUID string
        /// finds nothing.
        /// </summary>
        public void SetMarking(string marking)
        {
            if (string.IsNullOrEmpty(marking) && ProductId != null && _1CDrivers.ContainsKey(ProductId))
            {
                Marking = _1CDrivers[ProductId];
            }
            else
                Marking = marking;
        }

        /// <summary>
        /// Not a DataMember, so under DataContract opt-in serialization it stays out of the JSON.
        /// </summary>
        private readonly Dictionary<string, string> _1CDrivers = new()
        {
            { "77B4766E-2A56-4E46-8648-18D24D24D0FF", "MS-1C-WIFI-DRIVER" },
            { "8DB44BEC-C1BA-48F1-BFE7-970BFF1FDDCB", "MS-1C-WIFI-DRIVER-PRO" },
            { "49134246-DC95-4206-9E91-E9FBA1E925CB", "MS-1C-DRIVER" },
            { "A8443F95-0A05-4191-A90D-12091C18AA36", "MS-1C-INVENTORY-CHECKING-DRIVER" },
        };
    }
}
