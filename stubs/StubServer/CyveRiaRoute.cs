/*
 * Stands in for the CyveRia server that the CyveRia connector calls:
 *   POST .../alnotor/getNewSscc      a new 18-digit SSCC (GS1 check digit), another on every call
 *   POST .../alnotor/getCodeDetails  the code's fields, its parent (navigateUp), its children
 *                                    (navigateDown) and the goods under it grouped by gtin and batch
 * The codes are looked up in cyveria-codes.json beside the stand-in; an unknown code gets 404.
 * Requests and answers are in the connector's document format: {"document":{..., "content":{...}}}.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public static class CyveRiaRoute
    {
        private const string COMPANY_PREFIX = "04607000";
        private static long _serial = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 10000000;

        public static string Handle(string codesFile, HttpListenerRequest request, HttpListenerResponse response)
        {
            var content = (JObject)JObject.Parse(Server.ReadBody(request))["document"]["content"];
            var answer = new JObject { ["orderNr"] = content["orderNr"], ["storeId"] = content["storeId"] };
            var docType = "codeDetails";
            if (request.Url.AbsolutePath.EndsWith("/alnotor/getNewSscc"))
            {
                docType = "newSSCC";
                answer["sscc"] = NewSscc();
            }
            else
            {
                var codes = JArray.Parse(File.ReadAllText(codesFile)).Cast<JObject>().ToList();
                var found = codes.FirstOrDefault(c => (string)c["code"] == (string)content["code"]);
                if (found == null)
                {
                    response.StatusCode = 404;
                    return "unknown code " + content["code"];
                }
                answer.Merge(found);
                answer.Remove("parent");
                var parent = codes.FirstOrDefault(c => (string)c["code"] == (string)found["parent"]);
                answer["navigateUp"] = parent == null ? new JObject() : Navigation(parent);
                answer["navigateDown"] = new JArray(codes.Where(c => (string)c["parent"] == (string)found["code"]).Select(Navigation));
                answer["items"] = new JArray(Descendants(codes, (string)found["code"])
                    .Where(c => (string)c["itemType"] == "sgtin")
                    .GroupBy(c => (string)c["gtin"] + "|" + (string)c["batchNr"])
                    .Select(g => new JObject
                    {
                        ["gtin"] = g.First()["gtin"],
                        ["name"] = g.First()["name"],
                        ["batchNr"] = g.First()["batchNr"],
                        ["expirationDate"] = g.First()["expirationDate"],
                        ["quantity"] = g.Count(),
                    }));
            }

            var body = new JObject { ["document"] = new JObject { ["docType"] = docType, ["sendDate"] = DateTime.UtcNow.ToString("s"), ["version"] = "v4.0", ["content"] = answer } };
            Server.Answer(response, 200, Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
            return (string)answer["sscc"] ?? (string)answer["code"];
        }

        private static JObject Navigation(JObject code) =>
            new JObject { ["code"] = code["code"], ["itemType"] = code["itemType"], ["status"] = code["status"] };

        private static IEnumerable<JObject> Descendants(List<JObject> codes, string code)
        {
            foreach (var child in codes.Where(c => (string)c["parent"] == code))
            {
                yield return child;
                foreach (var descendant in Descendants(codes, (string)child["code"]))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Extension digit 0, company prefix, serial, GS1 check digit
        /// </summary>
        private static string NewSscc()
        {
            var digits = "0" + COMPANY_PREFIX + Interlocked.Increment(ref _serial).ToString("D8");
            var sum = digits.Reverse().Select((c, i) => (c - '0') * (i % 2 == 0 ? 3 : 1)).Sum();
            return digits + (10 - sum % 10) % 10;
        }
    }
}
