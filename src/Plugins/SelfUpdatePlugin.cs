/*
 * Updates the management service itself from an installer supplied by the update service, then
 * reports the outcome after the service comes back. DoWork reads the running service's version,
 * asks for a Manager update and rejects non-plain file names. It reuses or downloads the
 * installer, verifies its MD5 checksum and hands it to DoUpdateProcess. DoUpdateProcess writes
 * launcher.cmd, whose first line records the target version and whose later lines uninstall and
 * reinstall. It starts the script and returns Failure, and FinaliseCleanup stops the service on
 * that result. On a later call, CheckAndReportUpdate reads the version back from launcher.cmd and
 * compares it with the installed executable. It then reports Restart or FatalError to the server
 * and deletes the script, so the file on disk carries state between the two runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Dorvafen.ScriptExchange.DataContracts.AutoUpdate;
using dorvaFen.Adapter.Common;
using dorvaFen.AdapterManagement.Service.Utility;
using dorvaFen.Adapter.Comms.UpdateService;
using Microsoft.Deployment.WindowsInstaller;
using dorvaFen.Adapter.Common.Helpers;
using System.ServiceProcess;
using System.Diagnostics;
using System.Net;

namespace dorvaFen.AdapterManagement.Service.Plugins {
    public class SelfUpdatePlugin : BasePlugin {

        public override OperationResponse Prepare() {
            return OperationResponse.Success;
        }

        public override OperationResponse RollbackCleanup() {
            return OperationResponse.Success;
        }

        public override OperationResponse DoWork(List<object> argList) {
            IUpdateService proxy = null;
            try {
                // Stays null when the executable is missing or has no version, which leads to the
                // FatalError branch below.
                Version currentVersion = null;
                TraceBucket.Add(TraceMessage.CreateInfo(GetPluginId() + " DoWork started"));

                var serviceImage = ServiceHelper.GetServiceImage("dorvaFen Management Service");
                if (File.Exists(serviceImage)) {
                    currentVersion = GetAssemblyVersion(serviceImage);
                }
                if (currentVersion == null) {
                    // This condition is also written to the Windows event log, because it ends the
                    // run before any server contact.
                    EventLog.WriteEntry("dorvaFen Management Service",
                        "cannot get current version of management service", EventLogEntryType.Warning);
                    TraceBucket.Add(
                        TraceMessage.CreateInfo("cannot get current version of management service.  exiting."));
                    return OperationResponse.FatalError;
                }

                // The certificate thumbprint and default entity identify this site in both
                // UpdateAvailable calls.
                var cs = new CertificateStore();
                UpdateInfo info = null;

                try {
                    // On EndpointNotFoundException the request is repeated once over the no-proxy
                    // channel. Any other failure goes to the outer catch and yields Error.
                    proxy = GetServiceChannel();
                    info = proxy.UpdateAvailable(cs.GetDefaultEntityCertificate().Thumbprint,
                        cs.GetDefaultEntity(),
                        currentVersion.ToString(), AutoUpdateType.Manager);

                }
                catch (EndpointNotFoundException)
                {
                    // try noproxy
                    proxy = GetServiceChannelNoProxy();
                    info = proxy.UpdateAvailable(cs.GetDefaultEntityCertificate().Thumbprint,
                        cs.GetDefaultEntity(),
                        currentVersion.ToString(), AutoUpdateType.Manager);
                }
                

                ((IClientChannel)proxy).Close();
                // This method has no finally block, so ResetFactory is called here on success and
                // again in the catch.
                ResetFactory();

                if (!info.HasUpdate) {
                    TraceBucket.Add(TraceMessage.CreateInfo(String.Format("server returned no update with current version {0}. exiting", currentVersion)));
                    return OperationResponse.Success;
                }
                
                TraceBucket.Add(TraceMessage.CreateInfo(String.Format("update available from {0} to {1}", currentVersion, info.Version)));

                // The name is combined with the updater path and written into launcher.cmd.
                // Anything other than a bare file name is rejected before the attempt is reported
                // or anything is downloaded.
                if (!IsPlainFileName(info.Filename)) {
                    TraceBucket.Add(TraceMessage.CreateInfo(String.Format("update filename {0} is not a plain file name.  exiting.", info.Filename)));
                    return OperationResponse.FatalError;
                }

                // if we got this far then there will be an update of some type available.
                ReportAttempt(AutoUpdateType.Manager, OperationResponse.Started);

                var upgradeFile = Path.Combine(GetUpdaterPath(), info.Filename);
                // A download happens only when the file is missing or its checksum differs. A
                // correct existing file is reused as is.
                if (!File.Exists(upgradeFile) || GetFileMD5CheckSum(upgradeFile) != info.Checksum) {
                    TraceBucket.Add(TraceMessage.CreateInfo(String.Format("{0} not on disk or checksum incorrect.  redownloading.",upgradeFile)));
                    if (File.Exists(upgradeFile)) {
                        // file does exist, but common logic is not checksuming correctly, so lets delete and redownload.
                        TraceBucket.Add(
                            TraceMessage.CreateInfo(String.Format("{0} already on disk with wrong checksum. removing file.", upgradeFile)));
                        File.Delete(upgradeFile);
                    }

                    try
                    {
                        TraceBucket.Add(TraceMessage.CreateInfo(String.Format("Attempting to download {0} to {1}", info.DownloadUrl, upgradeFile)));
                        // The first attempt uses default proxy settings. A WebException triggers
                        // one direct retry with an empty proxy, and a failure of that retry
                        // reaches the outer catch.
                        using (var client = new WebClient()) {
                            client.DownloadFile(info.DownloadUrl, upgradeFile);
                        }
                    }
                    catch (WebException we) {
                        LogHelper.WriteException(we, "Error downloading file, retrying with no proxy...");
                        TraceBucket.Add(TraceMessage.CreateError("Error downloading file, retrying with no proxy",we));
                        using (WebClient client = new WebClient()) {
                            client.Proxy = GlobalProxySelection.GetEmptyWebProxy();
                            client.DownloadFile(info.DownloadUrl, upgradeFile);
                        }
                    }
                    TraceBucket.Add(TraceMessage.CreateInfo(String.Format("File downloaded to {0} ", upgradeFile)));
                }
                // Recomputed for both a reused and a freshly downloaded file. Only a match reaches
                // DoUpdateProcess, and its return value becomes the result of DoWork.
                var fileChecksum = GetFileMD5CheckSum(upgradeFile);
                if (fileChecksum == info.Checksum) {
                    TraceBucket.Add(TraceMessage.CreateInfo("Everything checks out.  preparing to launch..."));
                    return DoUpdateProcess(info.Filename, info.Version);
                    
                }
                TraceBucket.Add(TraceMessage.CreateInfo(String.Format("{0} haz incorrect checksum.  removing file.  expected {1} actual {2}",upgradeFile, info.Checksum,fileChecksum)));
                // A bad file is removed so the next run downloads it again.
                if (File.Exists(upgradeFile)) File.Delete(upgradeFile);
                return OperationResponse.FatalError;

            }
            catch (Exception e) {
                // Only the exception message is traced here, at Info level.
                TraceBucket.Add(TraceMessage.CreateInfo(GetPluginId() + " DoWork exceptioned. " + e.Message));
                if (proxy != null) ((IClientChannel)proxy).Abort();
				ResetFactory();
				return OperationResponse.Error;
            }
        }

        /// <summary>
        /// In this class only DoUpdateProcess produces Failure, after it has started launcher.cmd.
        /// Stopping the service then releases its files so the installer can replace them.
        /// </summary>
        public override OperationResponse FinaliseCleanup(OperationResponse opr, ServiceBase parent) {
            base.FinaliseCleanup(opr, parent);     
            if (opr == OperationResponse.Failure) {
                // need to stop the service here
                parent.Stop();
            }
            return opr;
        }

        /// <summary>
        /// The presence of launcher.cmd is the only sign that an update was started earlier.
        /// Without the file this method does nothing.
        /// </summary>
        public void CheckAndReportUpdate() {
            // check to see if and update has just been effected and report to central service
            var upgradePath = Path.Combine(GetUpdaterPath(), "launcher.cmd");
            if (File.Exists(upgradePath)) {
                string line;
                Version newVersion = null;
                using (var reader = new StreamReader(upgradePath)) {
                    while ((line = reader.ReadLine()) != null) {
                        line = line.Replace("rem ", String.Empty).Trim();
                        try {
                            newVersion = new Version(line);
                        }
                        catch (Exception) {
                            continue;
                        }

                        break;
                    }
                }

                // Restart is reported only when the script named a version and the installed
                // executable now has exactly that version. A missing version line, a missing
                // executable or a different version gives FatalError.
                var retval = OperationResponse.Restart;
                if (newVersion == null) {
                    retval = OperationResponse.FatalError;
                }
                else {
                    var serviceImage = ServiceHelper.GetServiceImage("dorvaFen Management Service");
                    if (!File.Exists(serviceImage)) {
                        retval = OperationResponse.FatalError;
                    }
                    else {
                        var currentVersion = GetAssemblyVersion(serviceImage);
                        retval = currentVersion == newVersion ? OperationResponse.Restart : OperationResponse.FatalError;
                    }
                }
                

                var cs = new CertificateStore();
                IUpdateService proxy = null;
                try {
                    try
                    {
                        // The report uses the same fallback to the no-proxy channel. Any failure
                        // here is swallowed after aborting the channel, so reporting never stops
                        // the method.
                        proxy = GetServiceChannel();
                        proxy.LogUpdateAttempt(cs.GetDefaultEntityCertificate().Thumbprint,
                            cs.GetDefaultEntity(),
                            AutoUpdateType.Manager, (int) retval);
                    }
                    catch (EndpointNotFoundException)
                    {
                        // try noproxy
                        proxy = GetServiceChannelNoProxy();
                        proxy.LogUpdateAttempt(cs.GetDefaultEntityCertificate().Thumbprint,
                            cs.GetDefaultEntity(),
                            AutoUpdateType.Manager, (int) retval);
                    }
                    
                    ((IClientChannel)proxy).Close();
                }
                catch (Exception) {
                    if (proxy != null) {
                        ((IClientChannel)proxy).Abort();
                    }
                }
                finally {
                    ResetFactory();
                }
                // The script is deleted whether or not the report reached the server, so each
                // update is reported at most once.
                File.Delete(upgradePath);
            }
            
        }


        /// <summary>
        /// Throws when the installer is not on disk. DoWork catches this and returns Error.
        /// </summary>
        private OperationResponse DoUpdateProcess(string msiFile, String newVersion) {
            var msiPath = Path.Combine(GetUpdaterPath(), msiFile);
            var productId = String.Empty;
            if (!File.Exists(msiPath)) {
                throw new ApplicationException("msi not on disk " + msiPath);
            }

            // Finds installed products whose name contains "dorvafen management service", ignoring
            // case.
            var products = ProductInstallation.GetProducts(null, "s-1-1-0", UserContexts.All)
                .Where(i => i.ProductName != null && i.ProductName.ToLower().Contains("dorvafen management service")).ToList();
            // Only an unambiguous single match supplies a product code. With zero or several
            // matches, the script installs without uninstalling first.
            if (products.Count() == 1) {
                productId = products[0].ProductCode;
            }

            // Removes a stale script from an earlier attempt before the new one is written.
            var upgradePath = Path.Combine(GetUpdaterPath(), "launcher.cmd");
            if (File.Exists(upgradePath)) File.Delete(upgradePath);

            var b = new StringBuilder();
            b.AppendLine(String.Format("rem {0}", (newVersion ?? String.Empty).Replace("\r", " ").Replace("\n", " ")));
            if (!String.IsNullOrEmpty(productId)) {
                b.AppendLine("msiexec.exe /uninstall " + productId + " /qn");
            }

            // The name is quoted for spaces, and percent signs are doubled so cmd does not expand
            // them as variables.
            b.AppendLine(String.Format("msiexec.exe /i \"{0}\" /qn", msiFile.Replace("%", "%%")));

            using (var writer = new StreamWriter(upgradePath)) {
                writer.Write(b.ToString());
            }

            // The working directory is the updater folder, so the relative script and installer
            // names resolve there. The process is not waited on.
            Process.Start(new ProcessStartInfo {
                WorkingDirectory = GetUpdaterPath(),
                FileName = "launcher.cmd",
                CreateNoWindow = true
            });

            
            // have written the upgrade command to disk, will allow the service to close, which will unlock the assembly
            // and let the update script actually do the work
            return OperationResponse.Failure;
        }

        /// <summary>
        /// For example, "setup.msi" passes. "..", an empty string, or any name containing a
        /// directory part or an invalid file-name character fails, because Path.GetFileName would
        /// differ from the input or the invalid-character check fails.
        /// </summary>
        private static bool IsPlainFileName(string name) {
            return !String.IsNullOrEmpty(name)
                && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name == Path.GetFileName(name);
        }
    }
}
