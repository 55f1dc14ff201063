using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Alnotor.Connectivity.CyveRia.Model
{
    /// <summary>
    /// Базовый полип документа
    /// </summary>
    public class DocumentHeader
    {
        #region Properties

        /// <summary>
        /// Дата исходящего сообщения
        /// </summary>
        [JsonProperty("sendDate")]
        public string SendDate { get; set; }

        /// <summary>
        /// Актуальная версия документа
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// Тип документа
        /// </summary>
        [JsonProperty("docType")]
        public string DocumentType { get; set; }

        /// <summary>
        /// Содержимое документа
        /// </summary>
        [JsonProperty("content")]
        public Content Content { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Конструктор для JSON
        /// </summary>
        [JsonConstructor]
        public DocumentHeader()
        {
        }

        /// <summary>
        /// Конструктор запроса для выдачи SSCC
        /// </summary>
        public DocumentHeader(string warehouseId, string userId, string typePack, string docType, string orderNumber, bool setUserId)
        {
            SendDate = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture);
            Version = "v4.0";
            DocumentType = docType;
            Content = new Content(warehouseId, userId, typePack, orderNumber, setUserId);
        }

        /// <summary>
        /// Конструктор запроса WebInventory и GetCodeDetails
        /// </summary>
        public DocumentHeader(string warehouseId, string userId, string code, string docType, string orderNumber)
        {
            SendDate = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture);
            Version = "v4.0";
            DocumentType = docType;
            Content = new Content(warehouseId, userId, code, orderNumber);
        }
        #endregion
    }

    public class Content
    {
        #region Properties

        /// <summary>
        /// Уникальный №
        /// </summary>
        [JsonProperty("orderNr")]
        public string OrderNumber { get; set; }

        /// <summary>
        /// слой
        /// </summary>
        [JsonProperty("storeId")]
        public string Store { get; set; }

        /// <summary>
        /// Ответственный сотрудник
        /// </summary>
        [JsonProperty("userId")]
        public string UserId { get; set; }

        /// <summary>
        /// Тип упаковки
        /// </summary>
        [JsonProperty("typePack", NullValueHandling = NullValueHandling.Ignore)]
        public string TypePack { get; set; }

        /// <summary>
        /// Линейный код упаковки
        /// </summary>
        [JsonProperty("sscc", NullValueHandling = NullValueHandling.Ignore)]
        public string SSCC { get; set; }

        /// <summary>
        /// Код (sscc-серия упаковки)
        /// </summary>
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string Code { get; set; }

        /// <summary>
        /// Тип упаковки
        /// </summary>
        [JsonProperty("itemType", NullValueHandling = NullValueHandling.Ignore)]
        public string ItemType { get; set; }

        /// <summary>
        /// gtin
        /// </summary>
        [JsonProperty("gtin", NullValueHandling = NullValueHandling.Ignore)]
        public string Gtin { get; set; }

        /// <summary>
        /// Наименование
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }


        /// <summary>
        /// Серия
        /// </summary>
        [JsonProperty("batchNr", NullValueHandling = NullValueHandling.Ignore)]
        public string BatchNr { get; set; }

        /// <summary>
        /// Дата годности
        /// </summary>
        [JsonProperty("expirationDate", NullValueHandling = NullValueHandling.Ignore)]
        public string ExpirationDate { get; set; }

        /// <summary>
        /// Статус
        /// </summary>
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        public string Status { get; set; }

        /// <summary>
        /// Количество
        /// </summary>
        [JsonProperty("quantity", NullValueHandling = NullValueHandling.Ignore)]
        public int? Quantity { get; set; }

        /// <summary>
        /// Код документа
        /// </summary>
        [JsonProperty("documents", NullValueHandling = NullValueHandling.Ignore)]
        public string Documents { get; set; }

        /// <summary>
        /// Дочерние элементы
        /// </summary>
        [JsonProperty("items", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<Content> Items { get; set; }

        /// <summary>
        /// Дополнительные параметры
        /// </summary>
        [JsonProperty("navigateUp", NullValueHandling = NullValueHandling.Ignore)]
        public Content NavigateUp { get; set; }

        /// <summary>
        /// Дополнительные параметры
        /// </summary>
        [JsonProperty("navigateDown", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<Content> NavigateDown { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Конструктор содержимого для JSON
        /// </summary>
        [JsonConstructor]
        public Content()
        {
        }

        /// <summary>
        /// Конструктор содержимого для открытия документа и завершения
        /// </summary>
        public Content(string warehouseId, string userId, string orderNumber, bool setUserId)
        {
            OrderNumber = orderNumber;
            Store = warehouseId;
            UserId = userId;
        }

        public Content(string warehouseId, string userId, string typePack, string orderNumber, bool setUserId)
        {
            OrderNumber = orderNumber;
            Store = warehouseId;
            UserId = userId;
            TypePack = typePack;
        }

        public Content(string warehouseId, string userId, string code, string orderNumber)
        {
            OrderNumber = orderNumber;
            Store = warehouseId;
            UserId = userId;
            Code = code;
        }

        #endregion
    }
}
