/*
 * Stand-in server: the HttpListener loop that hands each request to the route of the service it
 * stands in for and prints one line per request taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace StubServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public Server(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
        }

        public string Url { get; }

        /// <summary>
        /// Folders and files of the routes by route name (files, ...)
        /// </summary>
        public Dictionary<string, string> Folders { get; } = new Dictionary<string, string>();

        public LKRoute LK { get; } = new LKRoute();

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string note;
            try
            {
                note = Route(request, response);
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                note = ex.Message;
            }
            Console.WriteLine("{0} {1} -> {2} {3}", request.HttpMethod, request.Url.AbsolutePath, response.StatusCode, note);
            response.Close();
        }

        private string Route(HttpListenerRequest request, HttpListenerResponse response)
        {
            if ((request.HttpMethod == "GET" || request.HttpMethod == "HEAD") && Folders.ContainsKey("files"))
                return FileRoute.Serve(Folders["files"], request, response);
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath.StartsWith("/statistics") && Folders.ContainsKey("collector"))
                return CollectorRoute.Save(Folders["collector"], request, response);
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath.Contains("/alnotor/"))
                return CyveRiaRoute.Handle(Folders.ContainsKey("cyveria") ? Folders["cyveria"] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cyveria-codes.json"), request, response);
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath.StartsWith("/lk/"))
                return LK.Handle(request, response);
            response.StatusCode = 404;
            return "no route";
        }

        public static void Answer(HttpListenerResponse response, int status, byte[] body, bool head = false)
        {
            response.StatusCode = status;
            response.ContentLength64 = body.Length;
            if (!head)
                response.OutputStream.Write(body, 0, body.Length);
        }

        public static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, System.Text.Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
