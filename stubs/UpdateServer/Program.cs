// Stand-in for the central update server: UpdateServer.exe [updates folder] [url]
using System;
using System.IO;
using System.Threading;
using dorvaFen.Adapter.Common.Configuration;

namespace dorvaFen.AdapterManagement.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : "updates";
            var url = args.Length > 1 ? args[1] : ManagementConfigLoader.ServiceUrl;
            StubUpdateService.Start(url, folder, Console.Out);
            Console.WriteLine("stand-in update server on {0}, updates from {1}", url, Path.GetFullPath(folder));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
