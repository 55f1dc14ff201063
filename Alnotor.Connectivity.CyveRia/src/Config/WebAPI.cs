/*
 * Posts a JSON body to one of two fixed paths under ServerUri and returns the reply text. Both
 * methods follow the same steps: build the URL, send the UTF-8 body with its exact byte length,
 * then read the reply only for status 200 or 201. A WebException or any other exception is logged,
 * with the server's error body when there is one, and becomes a null return. Any other status that
 * does not throw gives an empty string. ServerUri must be set before a call.
 * HttpWebRequest.Timeout is in milliseconds, and CheckTimeOut and SecondToMiliSecond derive such
 * values from seconds.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Alnotor.Connectivity.CyveRia.Config
{
    public class WebAPI
    {
        private const string Method_GetSSCC = "alnotor/getNewSscc";

        private const string Method_GetCodeDetails = "alnotor/getCodeDetails";

        /// <summary>
        /// The value is in seconds. GetCodeDetails uses it as its timeout, and both helpers below
        /// fall back to it for zero or negative input.
        /// </summary>
        private const int defaultTimeOut = 10;

        /// <summary>
        /// It is joined to the method path with a slash, so a value that already ends in a slash
        /// produces a double slash in the URL.
        /// </summary>
        public string ServerUri { get; set; }

        /// <summary>
        /// timeOut goes straight into HttpWebRequest.Timeout, which is in milliseconds, so a caller
        /// holding seconds must convert first. For example, passing 10 gives a 10 ms limit, while
        /// SecondToMiliSecond(10) gives 10000.
        /// </summary>
        public string GetSSCCWeb(string body, int timeOut)
        {
            string doc ="";
            HttpWebResponse response = null;
            Stream streamSend = null;
            string requestPath = "";

            try
            {
                // With ServerUri X, the request goes to X/alnotor/getNewSscc.
                requestPath = string.Format("{0}/{1}", ServerUri, Method_GetSSCC);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestPath);
                request.Method = "POST";
                request.Accept = "application/json";
                request.ContentType = "application/json";
                request.Timeout = timeOut; 

                // A null body makes GetBytes throw ArgumentNullException, which lands in the
                // general catch and returns null.
                byte[] requestBytes = Encoding.UTF8.GetBytes(body);
                // ContentLength is the byte count, not the string length, so multi-byte Cyrillic
                // characters are counted correctly.
                request.ContentLength = requestBytes.Length;

                using (streamSend = request.GetRequestStream()) {
                    streamSend.Write(requestBytes, 0, requestBytes.Length); }

                // GetResponse throws WebException for 4xx and 5xx statuses and for timeouts, so
                // the else branch only sees other statuses that do not throw.
                response = (HttpWebResponse)request.GetResponse();

                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        doc = new StreamReader(stream).ReadToEnd();
                    }
                }
                else
                {
                    Log.Write(string.Format("Ошибка при выполнение запроса:GetSSCC - Код ответа - {0}", response.StatusCode.ToString()));
                }

                response.Close();
            }
            catch (WebException wex)
            {
                // wex.Response is null when no reply arrived, for example on a timeout or a
                // refused connection. When a reply did arrive, its body is read so the log keeps
                // the server's error text.
                string exWebResponse = "";

                try
                {
                    if (wex.Response != null)
                    {
                        using (Stream streamResponse = wex.Response.GetResponseStream())
                        {
                            exWebResponse = new StreamReader(streamResponse).ReadToEnd();
                        }
                    }
                    Log.Write(string.Format("Ошибка при выполнение запроса:GetSSCC. Url - {0}. Status - {1}. Response - {2}" , requestPath, wex.Status, exWebResponse),wex);
                }
                catch(Exception ex)
                {
                    // Reading the error body can itself fail. In that case only the URL and the
                    // exception are logged.
                    Log.Write(string.Format("Ошибка при выполнение запроса:GetSSCC. Url - {0}", requestPath), ex);
                }
                return null;
            }
            catch (Exception ex) {

                Log.Write(string.Format("Ошибка при выполнение запроса:GetSSCC. Url - {0}", requestPath), ex);
                return null;
            }
            finally
            {
                // This runs on every path, including the null returns from both catch blocks.
                if (response != null)
                {
                    response.Close();
                }
                if (streamSend != null)
                {
                    streamSend.Close();
                }
            }
            // Holds the reply text after a 200 or 201, and stays empty for any other status that
            // did not throw.
            return doc;
        }

        /// <summary>
        /// Same steps as GetSSCCWeb, but the timeout is fixed at defaultTimeOut seconds converted
        /// to 10000 ms, so no caller can change it.
        /// </summary>
        public string GetCodeDetails(string body)
        {
            string doc = "";
            HttpWebResponse response = null;
            Stream streamSend = null;
            string requestPath = "";

            try
            {
                requestPath = string.Format("{0}/{1}", ServerUri, Method_GetCodeDetails);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestPath);
                request.Method = "POST";
                request.Accept = "application/json";
                request.ContentType = "application/json";
                request.Timeout = SecondToMiliSecond(defaultTimeOut);

                byte[] requestBytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = requestBytes.Length;

                using (streamSend = request.GetRequestStream())
                {
                    streamSend.Write(requestBytes, 0, requestBytes.Length);
                }

                response = (HttpWebResponse)request.GetResponse();

                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        doc = new StreamReader(stream).ReadToEnd();
                    }
                }
                else
                {
                    Log.Write(string.Format("Ошибка при выполнение запроса:GetCodeDetails - Код ответа - {0}", response.StatusCode.ToString()));
                }

                response.Close();
            }
            catch (WebException wex)
            {
                string exWebResponse = "";

                try
                {
                    if (wex.Response != null)
                    {
                        using (Stream streamResponse = wex.Response.GetResponseStream())
                        {
                            exWebResponse = new StreamReader(streamResponse).ReadToEnd();
                        }
                    }
                    Log.Write(string.Format("Ошибка при выполнение запроса:GetCodeDetails. Url - {0}. Status - {1}. Response - {2}", requestPath, wex.Status, exWebResponse) , wex);
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка при выполнение запроса:GetCodeDetails. Url - {0}", requestPath) , ex);
                }
                return null;
            }
            catch (Exception ex) {

                Log.Write(string.Format("Ошибка при выполнение запроса:GetCodeDetails. Url - {0}", requestPath), ex);
                return null;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                if (streamSend != null)
                {
                    streamSend.Close();
                }
            }
            return doc;
        }

        /// <summary>
        /// Keeps a positive seconds value and replaces zero or a negative value with 10. For
        /// example, 30 stays 30 and -5 becomes 10. It does not convert to milliseconds.
        /// </summary>
        public int CheckTimeOut(int value)
        {
            if(value > 0)
            {
                return value;
            }
            return defaultTimeOut;
        }

        /// <summary>
        /// Multiplies by 1000, so 5 gives 5000, and zero or a negative value gives 10000. Input
        /// above 2147483 exceeds int range and wraps around in the default unchecked context.
        /// </summary>
        public int SecondToMiliSecond(int value)
        {
            if(value > 0)
            {
                return value * 1000;
            }
            return defaultTimeOut * 1000;
        }

    }

}
