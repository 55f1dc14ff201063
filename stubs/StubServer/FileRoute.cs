/*
 * Stands in for the update server: serves the files of one folder by their URL path.
 */
using System;
using System.IO;
using System.Net;

namespace StubServer
{
    public static class FileRoute
    {
        public static string Serve(string folder, HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = Path.Combine(folder, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
            if (!File.Exists(path))
            {
                response.StatusCode = 404;
                return "no file";
            }
            Server.Answer(response, 200, File.ReadAllBytes(path), request.HttpMethod == "HEAD");
            return "";
        }
    }
}
