/*
 * Writes raw message bodies to text files under the application's main log folder, and returns
 * fixed JSON texts for tests. LogMessageBody depends on Warehouse.Main.AppInstance and its Folders
 * being available. It never throws: any failure is reduced to one fixed log line. The test methods
 * read no state and build nothing. Apart from choosing by code length, they return string literals
 * unchanged.
 */
using System;
using System.IO;
using System.Text;

namespace Alnotor.Connectivity.CyveRia.Config
{
  public  class MessageLogger
    {
        public void LogMessageBody(string body,string type,string docType,string guid)
        {
            try
            {
                // A null or empty body writes no file and creates no folder.
                if (!string.IsNullOrEmpty(body))
                {
                    // The file name joins type, docType and guid with underscores. For example,
                    // type "out", docType "newSSCC" and guid "g1" give "out_newSSCC_g1.txt". Any
                    // of the three may be empty, which still yields a name such as "__.txt".
                    string fileName = string.Format("{0}_{1}_{2}.txt",type,docType,guid);

                    string dir = Path.Combine(Warehouse.Main.AppInstance.Folders.MainLogFolder, "WebSphere");

                    string pathFile = Path.Combine(dir,fileName);

                    // The folder is created on first use. Without it, StreamWriter would throw for
                    // a missing directory and the write would end in the catch below.
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // append is false, so a later call with the same type, docType and guid
                    // overwrites the earlier file. Encoding.UTF8 also writes a byte order mark at
                    // the start of the file.
                    using (StreamWriter w = new StreamWriter(pathFile,false, Encoding.UTF8))
                    {
                        w.Write(body);
                    }
                }
            }
            catch (Exception)
            {
                // Only this fixed text is logged, without the exception, whatever the cause was: a
                // bad path, missing permissions or a null AppInstance.
                Log.Write("CyveRiaConnector::InvokeMethod:GetSSCC - запись лог-файла сообщения не удалась");
            }
        }

        /// <summary>
        /// Returns the same literal newSSCC-type text on every call.
        /// </summary>
        public string GetSCCDocumnetTest()
        {
            string jsonDocument = "{ \"document\":{ \"docType\":\"newSSCC\",\"sendDate\":\"2013-01-07T00:00:00Z\",\"version\":\"v4.0\",\"content\":{ \"orderNr\":\"123\",\"store\":\"1\",\"sscc\":\"123456789012345678\"}}}";

            return jsonDocument;
        }

        /// <summary>
        /// Returns one literal codeDetails text and takes no input.
        /// </summary>
        public string GetCodeDetailsTest1()
        {
            string jsonDocument = "{\"document\": {\"docType\": \"codeDetails\",\"sendDate\": \"2020-03-02T14:45:41+03:00\",\"version\": \"v4.0\",\"content\": {\"orderNr\": \"d494a4dc-4061-4ff0-a368-c716f3643dc8\",\"sourceCode\": \"01010101\",\"gtins\": [{\"name\": \"Аспирин\",\"batchNr\": \"205\",\"quantity\": 3},{\"name\": \"Аспирин\",\"batchNr\": \"206\",\"quantity\": 3}],\"status\": null,\"documentLastStatusChange\": null,\"documentLastStatusChangeDate\": null,\"parentObject\": \"010101\",\"items\": [{\"sscc\": \"020000000000000081\",\"haveInfo\": 1,\"items\": [{\"sgtins\": [\"033527120018592050000000001\",\"033527120018592050000000002\",\"033527120018592050000000001\"]}]},{\"sscc\": \"020000000000000082\",\"haveInfo\": 1,\"items\": [{\"sscc\": \"020000000000000091\",\"items\": [{\"sgtins\": [\"033527120018592060000000001\",\"033527120018592060000000002\"]}]},{\"sscc\": \"020000000000000092\",\"items\": [{\"sgtins\": [\"033527120018592060000000003\"]}]}]}]}}}";

            return jsonDocument;
        }

        /// <summary>
        /// Picks the reply by code length only. An 8-character code gets the first text and an
        /// 18-character code the second. Any other non-empty length, for example 27, gets the
        /// third. A null or empty code returns an empty string. The characters themselves are not
        /// checked, so any 18-character string gets the same reply.
        /// </summary>
        public string GetCodeDetailsTest(string code)
        {
            string jsonDocument ="";

            if (!string.IsNullOrEmpty(code))
            {
                switch (code.Length)
                {
                    case 8:
                        // код адресного хранения
                        jsonDocument = "{ \"document\":{\"docType\": \"codeDetails\",\"msgType\": \"PHX-704\",\"sendDate\": \"2019-11-20T10:08:42+01:00\",\"version\": \"v4.0\",\"content\": {\"orderNr\": \"6dad3aa1-1298-4928-9377-0c2b93b9c8af\",\"storeId\": \"01\",\"code\": \"01010210\",\"itemType\": \"storageAddr\",\"status\": \"\", \"items\": [{ \"gtin\": \"03352712001859\",\"name\": \"Оциллококцинум, гранулы, 6 шт.\",\"quantity\": 15,\"batchNr\": \"0152463000000\",\"expirationDate\": \"2022-12-05\"},{\"gtin\": \"03352712001859\",\"name\": \"Оциллококцинум, гранулы, 6 шт.\",\"quantity\": 12, \"batchNr\": \"0152463000001\",\"expirationDate\": \"2022-11-06\"},{\"gtin\": \"03352712001859\",\"name\": \"Оциллококцинум, гранулы, 6 шт.\",\"quantity\": 11,\"batchNr\": \"0152463000002\", \"expirationDate\": \"2022-10-07\"}],\"documents\": \"\",\"navigateUp\":{},\"navigateDown\":[{\"code\": \"010000000000000110\",\"itemType\": \"sscc\", \"status\": \"Готово к отгрузке\" },{\"code\": \"033527120018590152463000100\",\"itemType\": \"sgtin\", \"status\": \"хранится\"},{\"code\": \"033527120018590152463000101\",\"itemType\": \"sgtin\",\"status\": \"хранится\"},{\"code\": \"033527120018590152463000102\",\"itemType\": \"sgtin\",\"status\": \"хранится\"},{\"code\": \"033527120018590152463000103\",\"itemType\": \"sgtin\",\"status\": \"хранится\"},{\"code\": \"033527120018590152463000104\",\"itemType\": \"sgtin\",\"status\": \"хранится\"}]}}}";
                    break;
                    case 18:
                        // код SSCC
                        jsonDocument = "{ \"document\": {\"docType\": \"codeDetails\", \"msgType\": \"PHX-704\",\t\"sendDate\": \"2019-11-20T10:08:42+01:00\",\"version\": \"v4.0\", \"content\": {\"orderNr\": \"0a11964a-8a51-4f1d-b0a5-427ec75bef04\",\"storeId\": \"01\", \"code\": \"010000000000000110\", \"itemType\": \"sscc\",\"status\": \"хранение\", \"items\": [{\"gtin\": \"03352712001859\",\"name\": \"Оциллококцинум, гранулы, 6 шт.\",\"quantity\": 5, \"batchNr\": \"0152463000000\",\"expirationDate\": \"2022-12-05\"},{\"gtin\": \"03352712001859\",\"name\": \"Оциллококцинум, гранулы, 6 шт.\",\"quantity\": 2, \"batchNr\": \"0152463000001\",\"expirationDate\": \"2022-11-06\"},{\"gtin\": \"03352712001859\",\"name\": \"Оциллококцинум, гранулы, 6 шт.\",\"quantity\": 1, \"batchNr\": \"0152463000002\",\"expirationDate\": \"2022-10-07\"}],\"documents\": \"Приходная накладная 123ПН от 22/03/2019 | Акт инвентаризации №12 15.11.2019\",\"navigateUp\":{\"code\": \"01010210\",\"itemType\": \"storageAddr\",\"status\": \"\"},\"navigateDown\":[{\"code\": \"010000000000000110\",\"itemType\": \"sscc\",\"status\": \"Готово к отгрузке\"},{\"code\": \"033527120018590152463000000\",\"itemType\": \"sgtin\",\"status\": \"хранится\"},{\"code\": \"033527120018590152463000001\",\"itemType\": \"sgtin\",\"status\": \"хранится\"},{\"code\": \"033527120018590152463000002\",\"itemType\": \"sgtin\",\"status\": \"хранится\"},{\"code\": \"033527120018590152463000003\",\"itemType\": \"sgtin\",\"status\": \"хранится\"},{\"code\": \"033527120018590152463000004\",\"itemType\": \"sgtin\",\"status\": \"хранится\" }]}}}";
                        break;
                    default:
                        // код SGTIN
                        jsonDocument = "{ \"document\": {\"docType\": \"codeDetails\", \"msgType\": \"PHX - 704\",\"sendDate\": \"2019 - 11 - 20T10: 08:42 + 01:00\", \"version\": \"v4.0\", \"content\": {\"orderNr\": \"90cf28c5 - 062e-43b8 - a532 - 422eb6196f5a\",\"storeId\": \"01\",\"code\": \"033527120018590152463000000\", \"itemType\": \"sgtin\",\"gtin\": \"03352712001859\",\"name\": \"Оциллококцинум, гранулы, 6 шт.\",\"quantity\": 1, \"batchNr\": \"0152463000000\", \"expirationDate\": \"2022 - 12 - 05\", \"items\": [],\"documents\": \"Приходная накладная 123ПН от 22 / 03 / 2019 | Акт инвентаризации №12 15.11.2019 | Включение в SSCC 010000000000000110 2020 - 01 - 20\",\"navigateUp\": {\"code\": \"010000000000000110\", \"itemType\": \"sscc\", \"status\": \"хранение\"},\"navigateDown\":[]}}}";
                        break;
                }
            }

           return jsonDocument;
        }

    }
}
