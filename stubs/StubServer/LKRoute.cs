/*
 * Stands in for the personal-account (LK) server's database API, a sign-in service that is not
 * rebuilt: under /lk/, POST info/ stores or replaces the database of the JSON body by its
 * databaseId and POST deleted/ removes it; both answer 200, and a request without a Bearer token 401.
 */
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class LKRoute
    {
        /// <summary>
        /// Registered databases: databaseId to the JSON body that registered it
        /// </summary>
        public Dictionary<string, string> Databases { get; } = new Dictionary<string, string>();

        public string Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var authorization = (request.Headers["Authorization"] ?? "").Trim();
            if (!authorization.StartsWith("Bearer "))
            {
                response.StatusCode = 401;
                return "no token";
            }

            var body = Server.ReadBody(request);
            var databaseId = (string)JObject.Parse(body)["databaseId"];
            lock (Databases)
            {
                if (request.Url.AbsolutePath.EndsWith("/info/"))
                    Databases[databaseId] = body;
                else if (request.Url.AbsolutePath.EndsWith("/deleted/"))
                    Databases.Remove(databaseId);
                else
                {
                    response.StatusCode = 404;
                    return "no route";
                }
                response.StatusCode = 200;
                return $"database {databaseId}; {Databases.Count} registered";
            }
        }
    }
}
