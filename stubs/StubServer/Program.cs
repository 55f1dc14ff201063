/*
 * Stand-in server for the outside services that the product calls and that can't be had here.
 * It listens on http://127.0.0.1:PORT/ only and has one route per stood-in service:
 *   files=<folder>     GET/HEAD: the update server, serving the files of a folder.
 *   collector=<folder> POST /statistics...: the statistics collector, saving each upload in the folder.
 *   (always)           POST /lk/info/, /lk/deleted/: the personal account's database API.
 *   [cyveria=<file>]   POST .../alnotor/getNewSscc, .../alnotor/getCodeDetails: the CyveRia server,
 *                      with the codes of cyveria-codes.json beside the program unless a file is given.
 * Usage: StubServer.exe <port> [files=<folder>] ...
 */
using System;
using System.Threading;

namespace StubServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("Usage: StubServer.exe <port> [files=<folder>] ...");
                return 1;
            }

            var server = new Server(port);
            for (int i = 1; i < args.Length; i++)
            {
                var pair = args[i].Split(new[] { '=' }, 2);
                server.Folders[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }
            server.Start();
            Console.WriteLine("Stand-in server on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
