/*
 * Connector that reacts to document events and turns scanned transport-package items into one item
 * per mark. When a document is added, rows of its Остатки table are grouped by package, goods,
 * unit and series into НоменклатураПоТУ, and packages without children are flagged. The document
 * is then persisted. When a document finishes, package items are picked from CurrentItems and each
 * is expanded into cloned single-mark items. Marks come from the document's own Остатки table
 * (offline) or from the shared Remains store (online). The clones are appended and the package
 * items are removed. Initialize must complete before the helper objects used by InvokeMethod
 * exist, and lifeCycle tracks that state through Deinitialize and Dispose.
 */
namespace Alnotor.Connectivity.CyveRia
{
    using Alnotor.Collections;
    using Alnotor.Connectivity.CyveRia.Config;
    using Alnotor.Connectivity.CyveRia.Invoke;
    using Alnotor.DataCollection.Xml;
    using Alnotor.Warehouse;
    using Alnotor.Warehouse.Main;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Загрузка/Выгрузка
    /// </summary>
    public partial class CyveRia : ConnectorTypical, IDisposable
    {
        #region Const

        /// <summary>
        /// Compared by the switch in InvokeMethod with exact, case-sensitive matching, so callers
        /// must pass these names exactly.
        /// </summary>
        private const string Method_GetSSCC = "GetSSCC";
        private const string Method_GetCodeDetails = "GetCodeDetails";

        /// <summary>
        /// Document tables used here. Остатки is the source of marks and goods. НоменклатураПоТУ is
        /// built from it in DocumentAdded. ТранспортныеУпаковки receives noChildren flags.
        /// </summary>
        private const string TableRemains = "Остатки";
        private const string TableGoodsInUnite = "НоменклатураПоТУ";
        private const string TableUnites = "ТранспортныеУпаковки";

        //1C
        private const string uniteField = "идтранспортнойупаковки";
        /// <summary>
        /// Field-name constants are lowercase because every reader compares them against
        /// FieldName.ToLower(). Each key has a Cyrillic form and a Latin form, and either one is
        /// accepted.
        /// </summary>
        private const string goodField = "идтовара";
        private const string packingField = "идединицыизмерения";
        private const string seriaField = "идсерии";
        private const string cellField = "идячейки";
        /// <summary>
        /// Only this one spelling is matched for the recommended-cell field. It shares the switch
        /// with the Latin names in DocumentAdded.
        /// </summary>
        private const string cellRecomendationField = "recomendationcells";
        //WEBModule
        private const string uniteFieldEng = "idtransportnojupakovki";
        private const string goodFieldEng = "idtovara";
        private const string packingFieldEng = "idedinicyizmereniya";
        private const string seriaFieldEng = "idserii";
        private const string cellFieldEng = "idyachejki";
        //1C
        private const string parentField = "идродителя";
        //WEBModule
        private const string parentFieldEng = "idroditelya";

        //1C
        private const string markField = "марка";
        //WEBModule
        private const string markFieldEng = "marka";

        #endregion

        /// <summary>
        /// Created with the instance. Initialized, Initialize, Deinitialize and Dispose all read or
        /// change its state.
        /// </summary>
        private LifeCycleConnectorCyveRia lifeCycle = new LifeCycleConnectorCyveRia();

        #region Properties

        /// <summary>
        /// Настройки. Адрес API-сервера
        /// </summary>
        public string ServerUri { get; set; }

        /// <summary>
        /// Настройки. Режим отладки - логгировать полностью Request/Response и Exceptions
        /// </summary>
        public bool MessageLogs { get; set; }

        /// <summary>
        /// Время ожидания для метода GetSSCC в миллисекундах
        /// </summary>        
        [XmlSerializable(XmlSerializationType.None)]
        public int SSCCTimeOut { get; set; }

        /// <summary>
        /// Методы преобразования данных формата ответа Сервера в формат Скайнера
        /// </summary>
        [XmlSerializable(XmlSerializationType.None)]
        public Converter ConvertCyveRia { get; set; }

        /// <summary>
        /// Методы работы с API сервером УТП
        /// </summary>
        [XmlSerializable(XmlSerializationType.None)]
        public WebAPI WebAPICyveRia { get; set; }

        /// <summary>
        /// Методы серирализации. Подготавливают JSON-пакет из параметров метода коннектора
        /// </summary>
        [XmlSerializable(XmlSerializationType.None)]
        public Serializator SerializatorCyveRia { get; set; }

        /// <summary>
        /// Методы регистрации операций коннектора
        /// </summary>
        [XmlSerializable(XmlSerializationType.None)]
        public MessageLogger MessageLoggerCyveRia { get; set; }

        #endregion

        #region Inherited methods

        /// <summary>
        /// True only after Initialize has reached lifeCycle.Initialized(). It stays false when
        /// lifeCycle.Initializing() returned an error or when any later step threw.
        /// </summary>
        public override bool Initialized => lifeCycle != null && lifeCycle.IsInitilized;


        public override void Initialize()
        {
            try
            {
                // A non-empty string here means initialization must not start. The method then
                // logs and returns, leaving the helper properties unset and Initialized unchanged.
                string error = lifeCycle.Initializing();

                if (!string.IsNullOrEmpty(error))
                {
                    Log.Write(error);
                    return;
                }

                Log.Write("CyveRiaConnector: Инициализация");
                Log.Write($"CyveRiaConnector: Версия = '{Assembly.GetExecutingAssembly().GetName().Version}'");

                //Инициализация классов при создании
                ConvertCyveRia = new Converter();

                // WebAPI is created and given ServerUri before the timeout step, because the
                // timeout is checked and converted through this instance.
                WebAPICyveRia = new WebAPI();
                WebAPICyveRia.ServerUri = ServerUri;

                // The checked value replaces the configured seconds value. SSCCTimeOut then holds
                // its millisecond form, so both properties stay consistent.
                GetSSCCTimeOut = WebAPICyveRia.CheckTimeOut(GetSSCCTimeOut);
                SSCCTimeOut = WebAPICyveRia.SecondToMiliSecond(GetSSCCTimeOut);

                SerializatorCyveRia = new Serializator();

                MessageLoggerCyveRia = new MessageLogger();

                // Reached only after every helper exists, so an exception in any earlier step
                // leaves Initialized false.
                lifeCycle.Initialized();

                Log.Write("CyveRiaConnector: Инициализирован");
            }
            catch (Exception exception)
            {
                Log.Write($"CyveRiaConnector: Не инициализирован - {AppInstance.AppName}", exception);

                // Any exception tears the connector down: Deinitialize sets Stoped and then runs
                // Dispose.
                Deinitialize();
            }
        }

        /// <summary>
        /// Passes this connector to the method handler so the handler can reach ServerUri, the
        /// timeout and the helpers created in Initialize. A null or empty name throws, and so does
        /// any name other than the two constants.
        /// </summary>
        public override object InvokeMethod(string methodName, object[] args)
        {
            if (!string.IsNullOrEmpty(methodName))
            {
                Log.Write("CyveRiaConnector::InvokeMethod: " + methodName);

                switch (methodName)
                {
                    case Method_GetSSCC:
                        return GetSSCC.Process(args, this);
                    case Method_GetCodeDetails:
                        return GetCodeDetails.Process(args, this);
                    default:
                        throw new NotSupportedException($"Метод '{methodName}' не поддерживается.");
                }
            }
            else
            {
                throw new NotSupportedException($"Метод '{methodName}' не указан.");
            }
        }

        /// <summary>
        /// Runs for every document type on the Added event and always returns null. It builds
        /// НоменклатураПоТУ only once, from a non-empty Остатки table.
        /// </summary>
        [DocumentEventProcessor(EventType = EventType.Added, DocumentType = "*")]
        public override object DocumentAdded(DeviceInfo di, string documentTypeName, Document doc)
        {
            // Получение нового документа от пользователя
            if (doc == null)
            {
                Log.Write("Пустой документ", Log.LogType.Error);
                return null;
            }

            Log.Write($"CyveRiaConnector:Information:DocumentAdded.Begin. DocumentId - {doc.Id}");
            
            // Nothing is changed or persisted unless the document has tables and Остатки has at
            // least one row.
            if (doc.Tables != null && doc.Tables.Count > 0)
            {
                DocumentTable table = doc.Tables.FindByName(TableRemains);

                if (table != null && table.Rows.Count > 0)
                {
                    DocumentTable tableGoodInUnite = doc.Tables.FindByName(TableGoodsInUnite);
                    // The target table is created and attached when missing, so the aggregation
                    // below always has a table to fill.
                    if (tableGoodInUnite == null)
                    {
                        tableGoodInUnite = new DocumentTable() { Name = TableGoodsInUnite };
                        doc.Tables.Add(tableGoodInUnite);
                    }
                    // The table is filled only when it is empty, so a repeated Added event does
                    // not duplicate rows. In that case neither SetIsParentInTransportUnite nor
                    // Persist runs.
                    if (tableGoodInUnite.Rows.Count <= 0)
                    {
                        Dictionary<string,TableGoodsInUniteCach> cacheGoods = new Dictionary<string, TableGoodsInUniteCach>();
                        foreach (Row row in table.Rows)
                        {
                            // These start as empty strings. A non-string field value becomes null
                            // through "as string", and the checks below treat null the same as
                            // missing.
                            string uniteID = "";
                            string goodID = "";
                            string packingID = "";
                            string seriaID = "";
                            string cellID = "";
                            string cellRecomendationCellID = "";
                            foreach (FieldValue fieldV in row.Fields)
                            {
                                // Names are matched case-insensitively in either language. If a
                                // row carries both spellings of one field, the later field in
                                // row.Fields wins.
                                switch (fieldV.FieldName.ToLower())
                                {
                                    case uniteFieldEng:
                                        uniteID = fieldV.Value as string;
                                        break;
                                    case goodFieldEng:
                                        goodID = fieldV.Value as string;
                                        break;
                                    case packingFieldEng:
                                        packingID = fieldV.Value as string;
                                        break;
                                    case seriaFieldEng:
                                        seriaID = fieldV.Value as string;
                                        break;
                                    case cellFieldEng:
                                        cellID = fieldV.Value as string;
                                        break;
                                    case cellRecomendationField:
                                        cellRecomendationCellID = fieldV.Value as string;
                                        break;

                                    case uniteField:
                                        uniteID = fieldV.Value as string;
                                        break;
                                    case goodField:
                                        goodID = fieldV.Value as string;
                                        break;
                                    case packingField:
                                        packingID = fieldV.Value as string;
                                        break;
                                    case seriaField:
                                        seriaID = fieldV.Value as string;
                                        break;
                                    case cellField:
                                        cellID = fieldV.Value as string;
                                        break;
                                }
                            }

                            // A row counts only with package, goods and unit present; series may
                            // be empty. Rows that have a package but lack goods or unit are only
                            // logged, and rows without a package are skipped silently.
                            if (!string.IsNullOrEmpty(uniteID)
                                && !string.IsNullOrEmpty(goodID)
                                && !string.IsNullOrEmpty(packingID))
                            {
                                // The four IDs are concatenated without a separator. For example,
                                // package "U1", goods "G7", unit "P1" and series "" give the key
                                // "U1G7P1", and three such rows form one entry with Count 3. Cell
                                // and recommended cell are taken from the first row of each group.
                                string keyID = uniteID + goodID + packingID + seriaID;
                                if (!cacheGoods.ContainsKey(keyID))
                                {
                                    var tableGood = new TableGoodsInUniteCach();
                                    tableGood.UniteId = uniteID;
                                    tableGood.GoodId = goodID;
                                    tableGood.PackingId = packingID;
                                    tableGood.SeriaId = seriaID;
                                    tableGood.CellId = cellID;
                                    tableGood.RecomendationCells = cellRecomendationCellID;
                                    tableGood.Count = 1;
                                    cacheGoods.Add(keyID, tableGood);
                                }
                                else
                                {
                                    // A row whose key is already cached only adds one to that
                                    // group's Count.
                                    TableGoodsInUniteCach tableGood = null;
                                    if(cacheGoods.TryGetValue(keyID, out tableGood) && tableGood != null)
                                    {
                                        tableGood.Count++;
                                    }                                    
                                }
                            }
                            else if (!string.IsNullOrEmpty(uniteID))
                            {
                                Log.Write($"CyveRiaConnector:Information:DocumentAdded.Proccess.Not get information about goods in unite. DocumentId - {doc.Id}");
                            }
                        }
                        // Each group becomes one row, and КоличествоВНаличии is the number of
                        // Остатки rows merged into it. The mixed-case names written here lowercase
                        // to the same constants, so later readers find these fields.
                        if (cacheGoods != null && cacheGoods.Count > 0)
                        {
                            foreach (var cacheGood in cacheGoods)
                            {
                                Row goods = new Row();
                                goods.SetField("ИдТранспортнойУпаковки", cacheGood.Value.UniteId);
                                goods.SetField("ИдТовара", cacheGood.Value.GoodId);
                                goods.SetField("ИдЕдиницыИзмерения", cacheGood.Value.PackingId);
                                goods.SetField("ИдСерии", cacheGood.Value.SeriaId);
                                goods.SetField("КоличествоВНаличии", cacheGood.Value.Count);
                                goods.SetField("ИдЯчейки", cacheGood.Value.CellId);
                                goods.SetField("RecomendationCells", cacheGood.Value.RecomendationCells);
                                tableGoodInUnite.Add(goods);
                            }
                        }
                        // Parent flags are set before Persist so that they are stored in the same
                        // write as the new rows.
                        SetIsParentInTransportUnite(doc);
                        DocumentStorage.Persist(doc);

                        Log.Write($"CyveRiaConnector:Information:DocumentAdded.End. DocumentId - {doc.Id}");
                    }
                    else
                    {
                        Log.Write($"CyveRiaConnector:Information:DocumentAdded.End. Table has elements - {TableGoodsInUnite} . DocumentId - {doc.Id}");
                    }
                }
                else
                {
                    Log.Write($"CyveRiaConnector:Information:DocumentAdded.End.No remains in document. DocumentId - {doc.Id}");
                }                
            }
            else
            {
                Log.Write($"CyveRiaConnector:Information:DocumentAdded.End.No tables in document. DocumentId - {doc.Id}");
            }
            return null;
        }

        /// <summary>
        /// Runs for every document type on the Finished event and always returns null. It rewrites
        /// CurrentItems so that scanned packages are replaced by their individual marks.
        /// </summary>
        [DocumentEventProcessor(EventType = EventType.Finished, DocumentType = "*")]
        public override object DocumentFinished(DeviceInfo di, string documentTypeName, Document doc)
        {
            // получение нового документа от пользователя
            if (doc == null)
            {
                Log.Write("Пустой документ при завершении", Log.LogType.Error);
                return null;
            }

            // docProccesFinished stays false while the items are rewritten and becomes true only
            // just before the final Persist. If anything below throws, it remains false.
            doc.SetField("docProccesFinished", false);
            // The document must carry a boolean Online field; the unboxing cast throws if the
            // field is missing or of another type.
            bool onlineMode = (bool)doc.GetField("Online");            

            DocumentItemCollection items_boxs = new DocumentItemCollection();
            DocumentItemCollection items_kms = new DocumentItemCollection();
            // Filled by ref by whichever expansion helper runs, with the package items to remove
            // after their marks have been added.
            DocumentItemCollection items_deleted = new DocumentItemCollection();

            // Offline, marks are looked up in the document's own Остатки table. Online, they are
            // read from the shared Remains store by package codes, and those shared rows are
            // deleted afterwards. In both branches the clones are appended before the package
            // items are removed.
            if (!onlineMode)//Оффлайн
            {
                // получаем транспортные упаковки(из QR) из текущей коллекции
                items_boxs = GetTransportUniteFromCurrentItems(doc.CurrentItems);
                // сохраняем марки в коллекцию из transportable-----пришли космосом
                items_kms = GetKMFromTransportUnite(doc, items_boxs, ref items_deleted);
                // Добавляем новые item в содержимое документа /Заносим марки в содержимое документа
                SetKMFromUnites(doc, items_kms);
                // чистим ненужные элементы
                DeleteUniteFromDocument(doc, items_deleted);
            }
            else //ОнЛайн
            {
                //Получаем транспортные упаковки из текущих items докуменита
                items_boxs = GetTransportUniteFromCurrentItems(doc.CurrentItems);

                // получаем коды транспортных упаковок
                var Codes = GetUnitesCode(items_boxs);
                // работаем с общей таблицей остатков),получаем марки
                items_kms = GetTransportUnitesFromCommonTable(doc, items_boxs, Codes, ref items_deleted);
                // сохраняем марки в содержимое документа
                SetKMFromUnites(doc, items_kms);
                // чистим ненужные элементы в содержимом документа
                DeleteUniteFromDocument(doc, items_deleted);
                // чистим ненужные элементы в общей таблице остатков
                DeleteUnitesFromCommonTable(doc,Codes);
            }

            // The true flag and the rewritten items are saved together by this one Persist.
            doc.SetField("docProccesFinished", true);
            DocumentStorage.Persist(doc);
            return null;
        }

        #endregion

        #region Methods --test
        #region Custom 1(Common table)
        /// <summary>
        /// Используя машину состояния, простовляем транспортные упоковки в ожидание МарокК, записываем в документ.
        /// Используем общую таблицу с кодами транспортной упоковки(ТУ) и маркой(МК).
        /// </summary>
        /// <param name="doc">Документ</param>
        private DocumentItemCollection GetTransportUnitesFromCommonTable(Document doc,
            DocumentItemCollection items, HashSet<string> codes,
            ref DocumentItemCollection uniteToDell)
        {
            // Online counterpart of GetKMFromTransportUnite. It loads all shared Remains rows for
            // the package codes in one query, then expands each package item into one clone per
            // non-empty mark, and queues the package item in uniteToDell.
            DocumentItemCollection itemsKM = new DocumentItemCollection();
            List<string> uids = new List<string>();
            try
            {
                RowCollection rows = new RowCollection();
                // The shared table is opened only for the query and disposed before the loop, so
                // the per-package matching works on the in-memory rows.
                using (var remainsCommon = Remains.OpenTable())
                {
                    rows = remainsCommon.GetRowsByUnitesCode(codes);
                }
                foreach (var itemUnite in items)
                {
                    string uID = itemUnite.GetField("ИдКоробки") as string;
                    if (string.IsNullOrEmpty(uID))
                        continue;

                    // Matching uses the exact field name ИдТранспортнойУпаковки. A package item
                    // with no matching rows is not queued and stays in the document.
                    RowCollection rowsWithUnite = rows.FindByField("ИдТранспортнойУпаковки", uID);
                    if (rowsWithUnite != null && rowsWithUnite.Count >0)
                    {
                        DocumentItemCollection kmCollection = new DocumentItemCollection();

                        foreach (var row in rowsWithUnite)
                        {
                            string KM = GetSgtinCodeFromRow(row);
                            if (string.IsNullOrEmpty(KM))
                                continue;

                            // The package item is cloned so its goods data is kept, then each
                            // clone gets quantity 1 and its own mark. For example, a package with
                            // three marked rows yields three clones of quantity 1.
                            DocumentItem item = itemUnite.Clone();

                            item.DeclaredQuantity = 1;
                            item.CurrentQuantity = 1;
                            item.SetField("Марка", KM);
                            kmCollection.Add(item);
                        }
                        // When several package items share an ID, their marks are added only once,
                        // for the first of them. Every duplicate item is still queued for removal.
                        if (!uids.Contains(uID))
                        {
                            uids.Add(uID);
                            itemsKM.AddRange(kmCollection);
                            uniteToDell.Add(itemUnite);
                        }
                        else
                        {
                            uniteToDell.Add(itemUnite);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // codes is the caller's own set, so narrowing it here changes which package codes
                // DeleteUnitesFromCommonTable later deletes. The clones and queued items gathered
                // before the failure are still returned and applied.
                Log.Write("CyveRiaConnector::Исходная Коллекция не получена", ex);
                // строки упаковок, марки которых не взяты, остаются в общей таблице
                codes.IntersectWith(uids);
            }
            return itemsKM;
        }
        #endregion
        #region Main(Stamdart flow)

        /// <summary>
        /// Фильтруем содержимое документа, создаем из qr(sscc,gtin) коллекцию спецефичных 
        /// транспортных упоковок для использованию в плане отнесения к ним марок(КМ)
        /// </summary>
        /// <param name="doc">Документ</param>
        private DocumentItemCollection GetTransportUniteFromCurrentItems(DocumentItemCollection items)
        {  
            // Отбираем из коллекции документа транспортабельные уп. для получения других типов
            DocumentItemCollection items_boxes = new DocumentItemCollection();

            // An item is treated as a package when its quantity is above 1, or when it is exactly
            // 1 and has no mark. For example, quantity 5 is a package, quantity 1 with a mark
            // stays as an individual mark, and quantity 0 is never picked. A null or empty
            // collection gives an empty result.
            try
            {
                if (items != null && items.Count > 0)
                {
                    foreach (var item in items)
                    {
                        // The mark only decides the quantity-1 case; items with a larger quantity
                        // are picked whatever their mark.
                        string m = item.GetField("Марка") as string;

                        // информация из SGTIN
                        if (item.CurrentQuantity > 1)
                        {
                            items_boxes.Add(item);
                        }
                        // информация из SSCC
                        else if (string.IsNullOrEmpty(m) && item.CurrentQuantity == 1)
                        {
                            // такую же логику можно использовать для выделения одной транспортной уп.
                            items_boxes.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception details are not logged, and the items picked before the failure
                // are still returned.
                Log.Write("CyveRiaConnector::Исходная Коллекция не получена", Log.LogType.Error);
            }
            return items_boxes;
        }

        /// <summary>
        /// Collects the distinct, non-empty ИдКоробки values of the package items. The online
        /// branch uses them both to query shared Remains and to delete from it.
        /// </summary>
        private HashSet<string> GetUnitesCode(DocumentItemCollection items)
        {
            HashSet<string> Codes = new HashSet<string>();
            try
            {
                foreach (var item_t in items)
                {
                    string boxID = item_t.GetField("ИдКоробки") as string;
                    if (!string.IsNullOrEmpty(boxID) && !Codes.Contains(boxID))
                        Codes.Add(boxID);
                }
            }
            catch (Exception ex)
            {
                Log.Write("CyveRiaConnector::Обработка объектов из коллекции иcходного документа прервано", Log.LogType.Error);
            }

            return Codes;
        }

        /// <summary>
        /// Получаем марки, относящиеся к транспортным упоковкам,  из табличной части документа
        /// </summary>
        /// <param name="doc">Документ</param>
        private DocumentItemCollection GetKMFromTransportUnite(Document doc,
            DocumentItemCollection items, ref DocumentItemCollection uniteToDell)
        {

            // Offline expansion from the document's Остатки table. If there are no package items,
            // or the table is missing or empty, an empty collection is returned and nothing is
            // queued for removal.
            DocumentItemCollection itemsKM = new DocumentItemCollection();
            List<string> uids = new List<string>();

            try
            {
                if (items != null && items.Count > 0)
                {
                    DocumentTable table = doc.Tables.FindByName(TableRemains);
                    if (table != null && table.Rows.Count > 0)
                    {
                        // перебираем транспортные упоковки
                        foreach (var item_uniteBox in items)
                        {
                            try
                            {
                                string boxID = item_uniteBox.GetField("ИдКоробки") as string;
                                if (string.IsNullOrEmpty(boxID))
                                    continue;

                                // Each package triggers a full scan of Остатки, matching the
                                // package code exactly.
                                var rows = GetRowsInGoodByTransportUnite(table, boxID);
                                if (rows != null && rows.Count > 0)
                                {
                                    DocumentItemCollection kmCollection = new DocumentItemCollection();
                                    foreach (var row in rows)
                                    {
                                        try
                                        {
                                            // привязка марок к определенной транспортной уп. отсылкой не по коду, а по ID внутренней базы сервера(УТП)
                                            string KM = GetSgtinCodeFromRow(row);
                                            if (!string.IsNullOrEmpty(KM))
                                            {

                                                DocumentItem item = item_uniteBox.Clone();

                                                item.DeclaredQuantity = 1;
                                                item.CurrentQuantity = 1;
                                                item.SetField("Марка", KM);
                                                kmCollection.Add(item);
                                            }
                                            else
                                                continue;
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Write("CyveRiaConnector::Обработка объектов из коллекции иcходной табличной части документа прервано", Log.LogType.Error);
                                            // A failure on one row stops reading that package's
                                            // rows. The clones made before it are still added
                                            // below, and the package is still queued.
                                            break;
                                        }
                                    }

                                    // Same rule as online: the marks of a repeated package ID are
                                    // added once, and every item with that ID is removed.
                                    if (!uids.Contains(boxID))
                                    {
                                        uids.Add(boxID);
                                        itemsKM.AddRange(kmCollection);
                                        uniteToDell.Add(item_uniteBox);
                                    }
                                    else
                                    {
                                        uniteToDell.Add(item_uniteBox);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one package skips only that package; the remaining
                                // packages are still processed.
                                Log.Write("CyveRiaConnector::Обработка объектов из коллекции иcходного документа прервано", Log.LogType.Error);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("CyveRiaConnector::Обработка объектов из коллекции изходного документа полностью прервана", Log.LogType.Error);
            }

            return itemsKM;
        }

        /// <summary>
        /// Appends the mark clones to CurrentItems. A null or empty collection leaves the document
        /// unchanged, and a failure is only logged.
        /// </summary>
        private void SetKMFromUnites(Document doc, DocumentItemCollection items)
        {
            try
            {
                if (items != null && items.Count > 0)
                {
                    doc.CurrentItems.AddRange(items);
                }
            }
            catch (Exception ex)
            {
                Log.Write("CyveRiaConnector::Добавление объектов из коллекции изходного документа прервано", Log.LogType.Error);
            }
        }

        /// <summary>
        /// Removes each queued package item from CurrentItems. An exception stops the removal of
        /// the remaining items and is only logged.
        /// </summary>
        private void DeleteUniteFromDocument(Document doc, DocumentItemCollection items)
        {
            try
            {
                if (items != null && items.Count > 0)
                {
                    foreach (var item in items)
                    {
                        doc.CurrentItems.Remove(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("CyveRiaConnector::Удаление объектов из коллекции изходного документа прервано", Log.LogType.Error);
            }
        }
        #endregion
        #region Extend(Addition methods)
        /// <summary>
        /// Online cleanup of the shared store. It deletes this document's rows from
        /// TransportUnitesTable and Remains, and also Remains rows matching the package codes
        /// regardless of document. Each table is compacted with Vacuum after deletion. A failure in
        /// the first table skips the Remains cleanup.
        /// </summary>
        private void DeleteUnitesFromCommonTable(Document doc, HashSet<string> codes)
        {
            try
            {
                using (var uniteCommon = TransportUnitesTable.OpenTable())
                {
                    uniteCommon.DeleteRowsByDocumentId(doc.Id);
                    uniteCommon.Vacuum();
                }
                using (var remainsCommon = Remains.OpenTable())
                {
                    remainsCommon.DeleteRowsByDocumentId(doc.Id);
                    remainsCommon.DeleteRowsByUnitesCodes(codes);
                    remainsCommon.Vacuum();
                }
            }
            catch (Exception ex)
            {
                Log.Write("CyveRiaConnector::Удаление объектов из коллекции изходного документа прервано", Log.LogType.Error);
            }
        }

        /// <summary>
        /// Поиск марок(строк) принадлежащих транспортной упоковке
        /// </summary>        
        private RowCollection GetRowsInGoodByTransportUnite(DocumentTable table, string uniteCode)
        {
            // Compares with string.Equals, which is exact and case-sensitive. uniteCode must not
            // be null; the callers skip empty IDs before calling. Exceptions are swallowed, so a
            // failure returns only the rows matched so far.
            RowCollection containsUnite = new RowCollection();
            try
            {
                foreach (var row in table.Rows)
                {
                    string goodUnite = GetUniteCodeFromRow(row);
                    if (uniteCode.Equals(goodUnite))
                        containsUnite.Add(row);
                }
            }
            catch (Exception ex)
            {

            }
            return containsUnite;
        }

        /// <summary>
        /// Поиск вложений в транспортную упоковку
        /// </summary>  
        private bool CheckParentInTransportUnite(DocumentTable table, string uniteCode)
        {
            // Returns true if any row of the table names uniteCode as its parent. Rows with an
            // empty parent are ignored, and the scan continues through every row even after a
            // match.
            bool isParent = false;
            try
            {
                foreach (var row in table.Rows)
                {
                    string unitParentCode = GetParentCodeFromTransportUnite(row);
                    if (!string.IsNullOrEmpty(unitParentCode) && uniteCode.Equals(unitParentCode))
                        isParent = true;
                }
            }
            catch (Exception ex)
            {

            }
            return isParent;
        }

        private string GetParentCodeFromTransportUnite(Row row)
        {
            // Returns "" when the row has no parent field in either spelling, and null when the
            // value is not a string. If both spellings are present, the later one wins.
            string parentCode = "";
            try
            {
                foreach (var fieldV in row.Fields)
                {
                    switch (fieldV.FieldName.ToLower())
                    {
                        case parentField:
                            parentCode = fieldV.Value as string;
                            break;
                        case parentFieldEng:
                            parentCode = fieldV.Value as string;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return parentCode;
        }

        private string GetUniteCodeFromRow(Row row)
        {
            // Uses the same two-spelling lookup as the parent code. Failures here are logged, and
            // the value read so far is returned.
            string uniteCode = "";
            try
            {
                foreach (var fieldV in row.Fields)
                {
                    switch (fieldV.FieldName.ToLower())
                    {
                        case uniteField:
                            uniteCode = fieldV.Value as string;
                            break;
                        case uniteFieldEng:
                            uniteCode = fieldV.Value as string;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write($"CyveRiaConnector:Information:Proccess. Proccess error in geting row from - {TableUnites}.", ex);
            }

            return uniteCode;
        }

        private string GetSgtinCodeFromRow(Row row)
        {
            // Reads the mark in either spelling. The callers treat the "" and null results alike
            // and skip that row.
            string sgtinCode = "";
            try
            {
                foreach (var fieldV in row.Fields)
                {
                    switch (fieldV.FieldName.ToLower())
                    {
                        case markField:
                            sgtinCode = fieldV.Value as string;
                            break;
                        case markFieldEng:
                            sgtinCode = fieldV.Value as string;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return sgtinCode;
        }

        private void SetIsParentInTransportUnite(Document doc)
        {
            // Every row of ТранспортныеУпаковки that no other row lists as its parent gets
            // noChildren = true. For example, with rows A and B where B's parent is A, A is left
            // unchanged and B is flagged. Each row triggers a full scan, so the cost grows with
            // the square of the row count.
            string uniteCode = "";
            try
            {
                DocumentTable table = doc.Tables.FindByName(TableUnites);

                if (table != null && table.Rows.Count > 0)
                {
                    foreach (var row in table.Rows)
                    {
                        
                        uniteCode = GetUniteCodeFromRow(row);
                        if (!CheckParentInTransportUnite(table, uniteCode))
                        {
                            // An existing noChildren field is never overwritten, whatever its
                            // value.
                            if (!row.Contains("noChildren"))
                            {
                                row.SetField("noChildren", true);
                            }
                        }                        
                    }
                }
                else
                {
                    // A missing or empty ТранспортныеУпаковки table is only logged, and
                    // DocumentAdded still persists the document.
                    Log.Write($"CyveRiaConnector:Information:DocumentAdded.Proccess.No elements in table - {TableUnites}. DocumentId - {doc.Id}");
                }
            }
            catch (Exception ex)
            {
                Log.Write($"CyveRiaConnector:Information:DocumentAdded.Proccess.Proccess error in table - {TableUnites}. DocumentId - {doc.Id}", ex);
            }
        }     
        #endregion
        #endregion

        /// <summary>
        /// Stoped is set before Dispose, so the lifecycle state already shows the stop while
        /// disposal runs.
        /// </summary>
        public override void Deinitialize()
        {
            lifeCycle.Stoped = true;

            Dispose();
        }

        public void Dispose()
        {
            // A non-empty string means disposal must not proceed. Dispose then logs and returns
            // without marking lifeCycle as disposed.
            var error = lifeCycle.Disposing();
            if (!string.IsNullOrEmpty(error))
            {
                Log.Write(error);
                return;
            }
            lifeCycle.Disposed();

            Log.Write("CyveRiaConnector::Disposed");
        }

        /// <summary>
        /// One aggregated НоменклатураПоТУ entry per package, goods, unit and series key. The IDs
        /// come from the first matching Остатки row, and Count is the number of rows merged.
        /// </summary>
        private class TableGoodsInUniteCach
        {
            public string CellId { get; set; }
            public string UniteId { get; set; }
            public string GoodId { get; set; }
            public string PackingId { get; set; }
            public string SeriaId { get; set; }
            public string RecomendationCells { get; set; }
            public int Count { get; set; }
        }
    }
}
