/*
 * WebClient subclass that makes each request a GET with 30-second timeouts and applies the shared
 * certificate validation setup first.
 */
using System;
using System.Net;
using Alnotor.Security;

namespace Alnotor.Infrastructure
{
    public class WebClientTimeout : WebClient
    {
        private const int TIMEOUT = 30000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            // The cast assumes an HTTP or HTTPS address; other schemes make it throw
            // InvalidCastException.
            var request = (HttpWebRequest)base.GetWebRequest(address);

            request.Method = "GET";
            request.ReadWriteTimeout = TIMEOUT;
            request.Timeout = TIMEOUT;
            DefaultCertificatePolicy.SetServicePointManagerCertificateValidation();
            return request;
        }
    }
}
