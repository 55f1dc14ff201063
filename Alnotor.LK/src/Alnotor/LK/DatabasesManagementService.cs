/*
 * Sends database records to the personal-account web API as JSON POST requests, using the base
 * address from LKApiOptions and a bearer token read from the stored authorization file. Each call
 * reads the token again, and when it is empty no request is made and a Debug message is logged
 * instead. A create or change goes to the info/ endpoint and counts as success only on HTTP 200. A
 * deletion goes to deleted/ and only logs a non-200 status. ChangeDatabaseIfIdIsNew chains the
 * two, so the old record is removed only after the new one is accepted.
 */
using Alnotor.LK.Models;
using MultiLang;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Alnotor.LK
{
    public class DatabasesManagementService : IDatabasesManagementService
    {
        /// <summary>
        /// Both endpoints are relative and resolve against LKAddress: with a base ending in a
        /// slash, 'info/' is appended after its last segment, while without that slash the last
        /// segment of the base would be replaced.
        /// </summary>
        private const string CREATE_OR_CHANGE_DATABASE_ENDPOINT = "info/";
        private const string DELETE_DATABASE_ENDPOINT = "deleted/";
        /// <summary>
        /// One client per service instance, reused for every request; its Authorization header is
        /// overwritten before each send.
        /// </summary>
        private readonly HttpClient _client;

        public DatabasesManagementService(LKApiOptions lkApiOptions)
        {
            _client = new()
            {
                BaseAddress = lkApiOptions.LKAddress,
            };
        }

        public async Task<bool> CreateOrChangeDatabase(DatabaseDTO databaseInfo)
        {
            var token = LKConnectionSettings.GetUserToken();

            if (!string.IsNullOrEmpty(token))
            {
                // The token goes on the client's default headers, so it also applies to any later
                // request from this client until the next call replaces it.
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var json = JsonConvert.SerializeObject(databaseInfo);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Post, CREATE_OR_CHANGE_DATABASE_ENDPOINT)
                { Content = content };

                // Network errors are not caught here and reach the caller.
                var response = await _client.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();

                var decodedResponseBody = Regex.Unescape(responseBody);

                // Any status other than 200 counts as failure, including other 2xx codes such as
                // 201 or 204.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Log.Write(string.Format(TR.Translate("ClLkDb-1", "Database named '{0}' with ID '{1}' was not added to personal account. Statuscode - '{2}'."), databaseInfo.DatabaseName, databaseInfo.DatabaseId, response.StatusCode));
                    return false;
                }
                return true;
            }
            else
            {
                // A missing or empty token is logged with Debug type, unlike the HTTP failure
                // above, which passes no type.
                Log.Write(string.Format(TR.Translate("ClLkDb-2", "Database named '{0}' with ID '{1}' was not added to personal account. User is not authorized."), databaseInfo.DatabaseName, databaseInfo.DatabaseId), Log.LogType.Debug);
                return false;
            }
        }

        /// <summary>
        /// Follows the same request flow as CreateOrChangeDatabase but sends only the three IDs and
        /// returns nothing, so callers cannot tell whether the deletion succeeded.
        /// </summary>
        public async Task DeleteDatabase(DatabaseForDeletionDTO databaseInfo)
        {
            var token = LKConnectionSettings.GetUserToken();

            if (!string.IsNullOrEmpty(token))
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var json = JsonConvert.SerializeObject(databaseInfo);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Post, DELETE_DATABASE_ENDPOINT)
                { Content = content };

                var response = await _client.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();

                var decodedResponseBody = Regex.Unescape(responseBody);

                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Log.Write(string.Format(TR.Translate("ClLkDb-3", "Database with ID '{0}' was not deleted from personal account. Statuscode - '{1}'."), databaseInfo.DatabaseId, response.StatusCode));
                }
            }
            else
            {
                Log.Write(string.Format(TR.Translate("ClLkDb-4", "Database with ID '{0}' was not deleted from personal account. User is not authorized."), databaseInfo.DatabaseId), Log.LogType.Debug);
            }
        }

        public async Task ChangeDatabaseIfIdIsNew(DatabaseForDeletionDTO oldDatabaseInfo, DatabaseDTO newDatabaseInfo)
        {
            // A false result (no token or non-200) skips deletion, and an exception thrown by the
            // first request also never reaches DeleteDatabase.
            if (await CreateOrChangeDatabase(newDatabaseInfo))
                await DeleteDatabase(oldDatabaseInfo);
        }
    }
}
