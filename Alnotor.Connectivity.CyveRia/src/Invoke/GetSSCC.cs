/*
 * Asks the CyveRia server for a new SSCC code and returns it in an InvokeResult under "SSCC".
 * warehouseId, userId and an optional packType come from the InvokeArgs in args[0]. The converter
 * turns them into a request document tagged with a fresh GUID, which is serialized to JSON,
 * optionally logged, and posted with connector.SSCCTimeOut, or answered by a canned reply when the
 * address is "Test". The reply is deserialized and logged, and the converter extracts the code
 * from it. An empty code, bad input or any exception adds an "Error" argument instead.
 */
using System;

using Newtonsoft.Json.Linq;

using Alnotor.Connectivity.CyveRia.Model;
using Alnotor.Warehouse;

namespace Alnotor.Connectivity.CyveRia.Invoke
{
    public class GetSSCC
    {
        /// <summary>
        /// Keys read from the InvokeArgs passed in args[0].
        /// </summary>
        const string WAREHOUSE_ID = "warehouseId";
        const string USER_ID = "userId";
        /// <summary>
        /// packType is never validated, so a missing value reaches SetSSCCDocument as null.
        /// </summary>
        const string TYPE_PACK = "packType";
        const string ARG_SSCC = "SSCC";
        const string ARG_ERROR = "Error";
        /// <summary>
        /// Sent as the request's document type and used as the log category for both directions.
        /// </summary>
        const string DOCUMENT_TYPE = "getNewSSCC";

        public static InvokeResult Process(object[] args, Connectivity.CyveRia.CyveRia connector)
        {
            // Failure is reported only through the "Error" argument, never by a thrown exception.
            InvokeResult result = new InvokeResult(false);
            
            try
            {
                // An empty or whitespace-only server address stops the call before any arguments
                // are read.
                if (string.IsNullOrEmpty(connector.WebAPICyveRia.ServerUri) || string.IsNullOrWhiteSpace(connector.WebAPICyveRia.ServerUri))
                {
                    Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetSSCC - не указан адрес сервера");
                    result.AddArg(ARG_ERROR, "Не указан адрес сервера CyveRia");
                    return result;
                }

                string warehouseId = "";
                string userId = "";
                string typePack = null;

                if ((args == null) && (args.Length < 2))
                {
                    Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetSSCC - недостаточно параметров");
                }

                // A non-InvokeArgs args[0] leaves argsList null; the resulting exception is caught
                // by the outer handler.
                Warehouse.InvokeArgs argsList = args[0] as Warehouse.InvokeArgs;
                warehouseId = argsList.GetArg(WAREHOUSE_ID) as string;
                userId = argsList.GetArg(USER_ID) as string;
                typePack = argsList.GetArg(TYPE_PACK) as string;

                // Unlike the code-details request, both warehouseId and userId are required here.
                if (!string.IsNullOrEmpty(warehouseId) && !string.IsNullOrEmpty(userId))
                {
                    try
                    {
                        // The GUID becomes the order number in the request and the log name of the
                        // outgoing message.
                        string uniqueGuid = Guid.NewGuid().ToString();
                        var document = connector.ConvertCyveRia.SetSSCCDocument(warehouseId, userId, typePack, DOCUMENT_TYPE, uniqueGuid);
                        string messagePost = connector.SerializatorCyveRia.DocumentToJson(document);

                        if (connector.MessageLogs)
                        {
                            connector.MessageLoggerCyveRia.LogMessageBody(messagePost, "Post", DOCUMENT_TYPE, uniqueGuid);
                        }

                        string websMessage = "";
                        // The address "Test" swaps the web call for a canned reply from the
                        // message logger that takes no input.
                        if (connector.WebAPICyveRia.ServerUri != "Test")
                        {
                            // This is the only call that passes the connector's SSCC timeout.
                            websMessage = connector.WebAPICyveRia.GetSSCCWeb(messagePost, connector.SSCCTimeOut);
                        }
                        else
                        {
                            websMessage = connector.MessageLoggerCyveRia.GetSCCDocumnetTest();
                        }

                        Document documentFromMessage = null;
                        try
                        {
                            // A parse failure logs the raw reply under the name "Error" and
                            // returns the exception message before any extraction.
                            documentFromMessage = connector.SerializatorCyveRia.DocumentFromJson(websMessage);
                        }
                        catch (Exception ex)
                        {
                            if (connector.MessageLogs)
                            {
                                connector.MessageLoggerCyveRia.LogMessageBody(websMessage, "Get", DOCUMENT_TYPE, ARG_ERROR);
                            }

                            result.AddArg(ARG_ERROR, ex.Message);
                            Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetSSCC", ex);
                            return result;
                        }

                        if (connector.MessageLogs)
                        {
                            // The incoming reply is logged under an identifier read from the
                            // response, not under the request GUID.
                            string fileName = connector.ConvertCyveRia.TryGetGuidFromMessage(documentFromMessage);
                            connector.MessageLoggerCyveRia.LogMessageBody(websMessage, "Get", DOCUMENT_TYPE, fileName);
                        }

                        // A null or empty extracted code is treated as "SSCC - код не получен"
                        // rather than success.
                        string sscc = connector.ConvertCyveRia.GetSSCCDocument(documentFromMessage);

                        if (!string.IsNullOrEmpty(sscc))
                        {
                            result.AddArg(ARG_SSCC, sscc);
                            Log.Write(string.Format("CyveRiaConnector::InvokeMethod:GetSSCC - получен SSCC код - {0}", sscc));
                        }
                        else
                        {
                            result.AddArg(ARG_ERROR, "SSCC - код не получен");
                            Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetSSCC - SSCC код не получен");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures of the converter, the serializer or the web call, and
                        // reports them as "Error".
                        Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetSSCC", ex);
                        result.AddArg(ARG_ERROR, ex.Message);
                    }
                }
                else
                {
                    Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetSSCC - не заданы обязательные параметры");
                    result.AddArg(ARG_ERROR, "Параметры не заданы");
                }
            }
            catch (Exception ex)
            {
                // Last-resort handler for failures outside the request block, such as a bad
                // args[0].
                Log.Write("Ошибка выполнение CyveRiaConnector::InvokeMethod:GetSSCC", ex);
                result.AddArg(ARG_ERROR, ex.Message);
            }

            return result;
        }
    }
}
