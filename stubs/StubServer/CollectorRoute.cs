/*
 * Stands in for the statistics collector that PeriodicSender posts to: unpacks the gzip body and
 * saves it as a file in a folder, answering 200.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

namespace StubServer
{
    public static class CollectorRoute
    {
        private static int _count;

        public static string Save(string folder, HttpListenerRequest request, HttpListenerResponse response)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, string.Format("statistics-{0:yyyyMMdd-HHmmss}-{1}.stat", System.DateTime.Now, Interlocked.Increment(ref _count)));
            using (var zip = new GZipStream(request.InputStream, CompressionMode.Decompress))
            using (var file = File.Create(path))
                zip.CopyTo(file);
            response.StatusCode = 200;
            return "saved " + path;
        }
    }
}
