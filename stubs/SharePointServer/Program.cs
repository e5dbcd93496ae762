// Stand-in SharePoint server (see README): serves a data file's site collections, webs, lists and
// views on http://127.0.0.1:PORT/ until the process is ended.
using System;
using System.IO;
using System.Threading;

namespace SharePointServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var port = 5080;
            var dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json");
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else dataFile = args[i];
            }

            using (var server = new SharePointServer(File.ReadAllText(dataFile), port))
            {
                server.Start();
                Console.WriteLine($"SharePoint stand-in listening on {server.Url}/ with {dataFile}");
                new ManualResetEvent(false).WaitOne();
            }
            return 0;
        }
    }
}
