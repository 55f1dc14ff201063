/*
 * Requests details for one warehouse code from the CyveRia server and unpacks the reply into an
 * InvokeResult. Process reads warehouseId, userId and code from the InvokeArgs in args[0]. The
 * connector's converter builds a request document from them, the serializer turns it into JSON,
 * and the JSON is posted, or answered from a canned reply when the server address is "Test". The
 * reply is deserialized back into a Document. The converter then writes a caption into the result
 * and supplies three row collections, which are stored under "Items", "Parent" and "Children".
 * Each failure path adds an "Error" argument instead of throwing.
 */
using System;
using Alnotor.Connectivity.CyveRia.Model;
using Alnotor.Warehouse;

namespace Alnotor.Connectivity.CyveRia.Invoke
{
    public class GetCodeDetails
    {
        /// <summary>
        /// Keys read from the InvokeArgs passed in args[0].
        /// </summary>
        const string WAREHOUSE_ID = "warehouseId";
        const string USER_ID = "userId";
        const string CODE = "code";
        /// <summary>
        /// Result keys for the three row collections: the up-navigation rows are stored under
        /// "Parent" and the down-navigation rows under "Children".
        /// </summary>
        const string CODE_DETAILS_Items = "Items";
        const string CODE_DETAILS_NavigateUp = "Parent";
        const string CODE_DETAILS_NavigateDown = "Children";
        const string CODE_DETAILS_PARENT = "Parent";
        const string CODE_DETAILS_STATUS = "Status";
        const string ARG_ERROR = "Error";
        /// <summary>
        /// Sent as the request's document type and passed as the category to every message-log call
        /// in this method.
        /// </summary>
        const string DOCUMENT_TYPE = "getCodeDetails";

        public static InvokeResult Process(object[] args, Connectivity.CyveRia.CyveRia connector)
        {
            // Callers read the "Error" argument to detect failure, because problems are recorded
            // there rather than thrown.
            InvokeResult result = new InvokeResult(false);

            try
            {
                // An empty or whitespace-only server address stops the call before any arguments
                // are read.
                if (string.IsNullOrEmpty(connector.WebAPICyveRia.ServerUri) || string.IsNullOrWhiteSpace(connector.WebAPICyveRia.ServerUri))
                {
                    Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetCodeDetails - не указан адрес сервера");
                    result.AddArg(ARG_ERROR, "Не указан адрес сервера CyveRia");
                    return result;
                }

                string warehouseId = "";
                string userId = "";
                string code = "";

                if ((args == null) && (args.Length < 4))
                {
                    Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetCodeDetails - недостаточно параметров");
                }

                // Only args[0] is used. If it is not an InvokeArgs, argsList is null, GetArg
                // throws, and the outer handler turns that into an "Error" argument.
                InvokeArgs argsList = args[0] as InvokeArgs;
                warehouseId = argsList.GetArg(WAREHOUSE_ID) as string;
                userId = argsList.GetArg(USER_ID) as string;
                code = argsList.GetArg(CODE) as string;

                // userId is optional here; an empty warehouseId or code returns "Параметры не
                // заданы" without contacting the server.
                if (!string.IsNullOrEmpty(warehouseId) && !string.IsNullOrEmpty(code))
                {
                    try
                    {
                        // A fresh GUID per call serves as the request's order number and as the
                        // name the outgoing message is logged under.
                        string uniqueGuid = Guid.NewGuid().ToString();

                        var document = connector.ConvertCyveRia.SetCodeDetailDocument(warehouseId, userId, code, DOCUMENT_TYPE, uniqueGuid);
                        string messagePost = connector.SerializatorCyveRia.DocumentToJson(document);

                        if (connector.MessageLogs)
                        {
                            connector.MessageLoggerCyveRia.LogMessageBody(messagePost, "Post", DOCUMENT_TYPE, uniqueGuid);
                        }

                        string websMessage = "";

                        // The literal address "Test" replaces the web call with a canned reply
                        // from the message logger, chosen by code.
                        if (connector.WebAPICyveRia.ServerUri != "Test")
                        {
                            websMessage = connector.WebAPICyveRia.GetCodeDetails(messagePost);
                        }
                        else
                        {
                            websMessage = connector.MessageLoggerCyveRia.GetCodeDetailsTest(code);
                        }

                        Document documentFromMessage = null;

                        try
                        {
                            // If parsing fails, the raw reply is logged under the name "Error" and
                            // the exception message is returned at once, so none of the converter
                            // calls below run.
                            documentFromMessage = connector.SerializatorCyveRia.DocumentFromJson(websMessage);
                        }
                        catch (Exception ex)
                        {
                            if (connector.MessageLogs)
                            {
                                connector.MessageLoggerCyveRia.LogMessageBody(websMessage, "Get", DOCUMENT_TYPE, ARG_ERROR);
                            }

                            result.AddArg(ARG_ERROR, ex.Message);
                            Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetCodeDetails", ex);
                            return result;
                        }

                        if (connector.MessageLogs)
                        {
                            // The reply is logged under an identifier that the converter reads
                            // from the response, not under the request GUID.
                            string fileName = connector.ConvertCyveRia.TryGetGuidFromMessage(documentFromMessage);
                            connector.MessageLoggerCyveRia.LogMessageBody(websMessage, "Get", DOCUMENT_TYPE, fileName);
                        }

                        // An empty reply or a null document yields "Детализация по коду не
                        // получена" instead of empty collections.
                        if (!string.IsNullOrEmpty(websMessage) && (documentFromMessage != null))
                        {
                            // The converter adds its caption arguments straight into result, ahead
                            // of the three collections added below.
                            connector.ConvertCyveRia.GetCodeDetailsCaption(documentFromMessage, result);

                            //Корневая ячейка
                            RowCollection resultCodeDetailsItems = connector.ConvertCyveRia.GetCodeDetailsItems(documentFromMessage);

                            //Список родительских ячеек
                            RowCollection resultCodeDetailsUp = connector.ConvertCyveRia.GetCodeDetailsNavigateUp(documentFromMessage);

                            //Список дочерних ячеек
                            RowCollection resultCodeDetailsDown = connector.ConvertCyveRia.GetCodeDetailsNavigateDown(documentFromMessage);

                            result.AddArg(CODE_DETAILS_Items, resultCodeDetailsItems);
                            result.AddArg(CODE_DETAILS_NavigateUp, resultCodeDetailsUp);
                            result.AddArg(CODE_DETAILS_NavigateDown, resultCodeDetailsDown);

                            Log.Write(string.Format("CyveRiaConnector::InvokeMethod:GetCodeDetails - получена детализация коду - {0}", code));
                        }
                        else
                        {
                            result.AddArg(ARG_ERROR, "Детализация по коду не получена");
                            Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetCodeDetails - Детализация по коду не получена");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches errors from the converter, the serializer and the web call
                        // inside the request block, and reports them as "Error".
                        Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetCodeDetails", ex);
                        result.AddArg(ARG_ERROR, ex.Message);
                    }
                }
                else
                {
                    Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetCodeDetails - параметры не заданы");
                    result.AddArg(ARG_ERROR, "Параметры не заданы");
                }
            }
            catch (Exception ex)
            {
                // Last-resort handler, mainly for a bad or missing args[0].
                Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetCodeDetails", ex);
                result.AddArg(ARG_ERROR, ex.Message);
            }

            return result;
        }
    }
}
