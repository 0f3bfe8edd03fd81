// Stand-in for the central update server: it serves the project's own IUpdateService contract
// from a folder of update files laid out <folder>/<AutoUpdateType>/<version>/<file>, and prints
// what the plugins log to it.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using dorvaFen.Adapter.Comms.UpdateService;
using Dorvafen.ScriptExchange.DataContracts.AutoUpdate;

namespace dorvaFen.AdapterManagement.Stubs
{
    /// <summary>
    /// UpdateAvailable picks, under &lt;folder&gt;/&lt;type&gt;, the highest subfolder whose name
    /// parses as a version above the caller's and holds a file, and returns its first file by name
    /// with a lowercase hex MD5 and a file URI, or HasUpdate false when none qualifies. The two log
    /// calls each print one line to the writer, naming the response by its OperationResponse value.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class StubUpdateService : IUpdateService
    {
        private readonly string _updatesFolder;
        private readonly TextWriter _output;

        public StubUpdateService(string updatesFolder, TextWriter output)
        {
            _updatesFolder = updatesFolder;
            _output = output;
        }

        /// <summary>
        /// hosts a stand-in over basicHttpBinding at url
        /// </summary>
        public static ServiceHost Start(string url, string updatesFolder, TextWriter output)
        {
            var host = new ServiceHost(new StubUpdateService(updatesFolder, output));
            host.AddServiceEndpoint(typeof(IUpdateService), new BasicHttpBinding(), url);
            host.Open();
            return host;
        }

        public UpdateInfo UpdateAvailable(string thumbprint, string entity, string version, AutoUpdateType type)
        {
            var current = new Version(version);
            var typeFolder = Path.Combine(_updatesFolder, type.ToString());
            var newest = (Directory.Exists(typeFolder) ? Directory.GetDirectories(typeFolder) : new string[0])
                .Select(dir => new { Version = ParseVersion(Path.GetFileName(dir)), File = Directory.GetFiles(dir).OrderBy(f => f).FirstOrDefault() })
                .Where(c => c.Version != null && c.Version > current && c.File != null)
                .OrderByDescending(c => c.Version)
                .FirstOrDefault();
            if (newest == null)
            {
                return new UpdateInfo { HasUpdate = false };
            }

            return new UpdateInfo
            {
                HasUpdate = true,
                Filename = Path.GetFileName(newest.File),
                Version = newest.Version.ToString(),
                Checksum = GetFileMD5CheckSum(newest.File),
                DownloadUrl = new Uri(Path.GetFullPath(newest.File)).AbsoluteUri
            };
        }

        public void LogUpdateAttempt(string thumbprint, string entity, AutoUpdateType type, int response)
        {
            _output.WriteLine("LogUpdateAttempt {0} {1} {2} {3}", thumbprint, entity, type, (OperationResponse)response);
        }

        public void LogMessage(string thumbprint, string entity, string area, string traceXml, int response)
        {
            // line breaks inside messages are written as character references, to keep one line
            _output.WriteLine("LogMessage {0} {1} {2} {3} {4}", thumbprint, entity, area, (OperationResponse)response,
                traceXml.Replace("\r", "&#xD;").Replace("\n", "&#xA;"));
        }

        private static Version ParseVersion(string name)
        {
            Version version;
            return Version.TryParse(name, out version) ? version : null;
        }

        private static string GetFileMD5CheckSum(string fullPath)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(fullPath))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
            }
        }
    }
}
