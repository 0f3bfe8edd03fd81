using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using dorvaFen.Adapter.Common.Configuration;
using dorvaFen.AdapterManagement.Service.Plugins;
using dorvaFen.AdapterManagement.Stubs;
using Xunit;

namespace dorvaFen.AdapterManagement.Service.Tests
{
    /// <summary>
    /// the stand-in update server on the configured ServiceUrl, with the stubs' site certificate in
    /// the machine store when it holds none
    /// </summary>
    public class UpdateServerFixture : IDisposable
    {
        public readonly X509Certificate2 Site;
        private readonly StringWriter _received = new StringWriter();
        private readonly ServiceHost _host;

        public UpdateServerFixture()
        {
            Site = EnsureSiteCertificate();
            // The server listens on the same configured ServiceUrl the plugins read, and its
            // printed lines go to _received for TakeLines.
            _host = StubUpdateService.Start(ManagementConfigLoader.ServiceUrl, "updates", _received);
        }

        public static X509Certificate2 EnsureSiteCertificate()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // site.cer from the test output folder is added only when the machine store is empty,
            // which requires write access to LocalMachine My. The first certificate is then
            // returned, the same one CertificateStore picks.
            if (store.Certificates.Count == 0)
            {
                store.Add(new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.cer")));
            }
            var site = store.Certificates[0];
            store.Close();
            return site;
        }

        /// <summary>
        /// the lines the server printed since the last call, each starting with thumbprint and entity
        /// </summary>
        public string[] TakeLines()
        {
            // Each log call prints one line, because the stub escapes line breaks inside trace
            // XML, so splitting on NewLine yields one entry per call.
            var lines = _received.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Clearing the builder means the next call sees only lines printed after this one.
            _received.GetStringBuilder().Clear();
            return lines;
        }

        public string Identity
        {
            // Thumbprint and common name are separated by a space, matching the second and third
            // fields of each printed line.
            get { return Site.Thumbprint + " " + Site.GetNameInfo(X509NameType.SimpleName, false); }
        }

        public void Dispose()
        {
            _host.Close();
        }
    }

    public class PluginRunTests : IClassFixture<UpdateServerFixture>
    {
        private readonly UpdateServerFixture _server;

        public PluginRunTests(UpdateServerFixture server)
        {
            _server = server;
            // The fixture is shared by every test in the class, so lines left from earlier tests
            // are discarded here.
            _server.TakeLines();
        }

        [Fact]
        public void DownloaderRunUploadsItsTrace()
        {
            new UpdateService().DebugPlugin(new AdapterDownloaderPlugin());

            var line = Assert.Single(_server.TakeLines());
            Assert.StartsWith("LogMessage " + _server.Identity + " AdapterDownloaderPlugin ", line);
            Assert.Contains("AdapterDownloaderPlugin DoWork started", line);
            Assert.Contains(Environment.MachineName, line);
        }

        [Fact]
        public void UpdaterRunReportsItsAttemptThenItsTrace()
        {
            new UpdateService().DebugPlugin(new UpdaterPlugin());

            var lines = _server.TakeLines();
            Assert.Equal(2, lines.Length);
            // Fields are "LogMessage", thumbprint, entity, area, response, so index 4 is the
            // response. The test then requires the attempt line to carry that same response,
            // whatever the outcome.
            var response = lines[1].Split(' ')[4];
            Assert.Equal("LogUpdateAttempt " + _server.Identity + " MSI " + response, lines[0]);
            Assert.StartsWith("LogMessage " + _server.Identity + " UpdaterPlugin " + response + " <trace>", lines[1]);
        }

        [Fact]
        public void SelfUpdateWithoutVersionInLauncherReportsFatalError()
        {
            var launcher = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dorvaFenAdapter", "Updater", "launcher.cmd");
            Directory.CreateDirectory(Path.GetDirectoryName(launcher));
            // The launcher holds an msiexec command with no version in it.
            File.WriteAllText(launcher, "msiexec.exe /i \"update.msi\" /qn\r\n");

            new SelfUpdatePlugin().CheckAndReportUpdate();

            // The first check reports FatalError once and deletes the launcher.
            Assert.Equal(new[] { "LogUpdateAttempt " + _server.Identity + " Manager FatalError" }, _server.TakeLines());
            Assert.False(File.Exists(launcher));

            // With the launcher gone, a second check sends nothing at all.
            new SelfUpdatePlugin().CheckAndReportUpdate();
            Assert.Empty(_server.TakeLines());
        }
    }

    public class NoServerTests
    {
        [Fact]
        public void RunFinishesWhenTheUploadFailsOnBothBindings()
        {
            // No fixture runs here, so nothing listens on ServiceUrl. The certificate is ensured
            // because CertificateStore throws when the store is empty.
            UpdateServerFixture.EnsureSiteCertificate();
            using (var log = new LogCapture())
            {
                new UpdateService().DebugPlugin(new AdapterDownloaderPlugin());

                // The log must show the fallback to the no-proxy binding, the failed endpoint, and
                // the plugin still finishing.
                Assert.Contains("Attempting to use no proxy binding...", log.Text);
                Assert.Contains("ERROR System.ServiceModel.EndpointNotFoundException", log.Text);
                Assert.Contains("finished plugin: AdapterDownloaderPlugin", log.Text);
            }
        }
    }
}
