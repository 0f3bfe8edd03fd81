/*
 * Checks whether the installed adapter service executable is out of date and, if the update
 * service offers a newer file, downloads it into the updater folder and verifies it. DoWork reads
 * the executable's version and asks the update service through a channel. If the endpoint is not
 * found, it retries once with the no-proxy channel, then closes the channel and passes the reply
 * to ProcessInfo. ProcessInfo decides whether to reuse, delete or download the file, and compares
 * its MD5 checksum with the one the server sent. ResetFactory runs in the finally block, so it
 * follows every path out of DoWork.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceModel;
using Dorvafen.ScriptExchange.DataContracts.AutoUpdate;
using dorvaFen.AdapterManagement.Service.Utility;
using dorvaFen.Adapter.Comms.UpdateService;
using System.ServiceProcess;
using dorvaFen.Adapter.Common.Helpers;

namespace dorvaFen.AdapterManagement.Service.Plugins {
    public class AdapterDownloaderPlugin : BasePlugin {
        // retrieves the filename of the related executable
        public string GetRelatedServiceImage() {
            // The image path may not exist on disk, so DoWork checks File.Exists before reading a
            // version from it.
            return ServiceHelper.GetServiceImage("Dorvafen Standard Adapter Service");
        }

        /// <summary>
        /// Both UpdateAvailable calls pass this value so the server compares the version against
        /// the service product rather than the manager.
        /// </summary>
        public AutoUpdateType GetDownloadType() {
            return AutoUpdateType.Service;
        }

        public override OperationResponse Prepare() {
            return OperationResponse.Success;
        }

        public override OperationResponse DoWork(List<object> argList) {
            // Declared outside the try so the outer catch can abort whichever channel was opened.
            IUpdateService proxy = null;
            try {
                TraceBucket.Add(TraceMessage.CreateInfo(GetPluginId() + " DoWork started"));
                string imagePath = GetRelatedServiceImage();
                // A missing executable ends the run with Failure before any server contact.
                if (!File.Exists(imagePath)) {
                    TraceBucket.Add(TraceMessage.CreateWarning(String.Format(GetPluginId() + " Aborting as no service exe found {0}", imagePath)));
                    return OperationResponse.Failure;
                }

                // A null version also yields Failure, because the server needs a version string to
                // compare.
                var currentVersion = GetAssemblyVersion(imagePath);
                if (currentVersion == null) {
                    TraceBucket.Add(TraceMessage.CreateWarning(String.Format("Aborting Downloader service exe found {0} but version is null", imagePath)));
                    return OperationResponse.Failure;
                }

                TraceBucket.Add(TraceMessage.CreateInfo("Current version is " + currentVersion));
                TraceBucket.Add(TraceMessage.CreateInfo("Site thumbprint is " + CertStore.GetDefaultEntityCertificate().Thumbprint));

                UpdateInfo updateInfo = null;
                try
                {
                    // Only EndpointNotFoundException triggers the single no-proxy retry. Any other
                    // exception, or a failure of the retry, reaches the outer catch and yields
                    // Error.
                    proxy = GetServiceChannel();
                    updateInfo = proxy.UpdateAvailable(CertStore.GetDefaultEntityCertificate().Thumbprint,
                                                       CertStore.GetDefaultEntity(), currentVersion.ToString(),
                                                       GetDownloadType());
                }
                catch (EndpointNotFoundException)
                {
                    // try noproxy
                    proxy = GetServiceChannelNoProxy();
                    updateInfo = proxy.UpdateAvailable(CertStore.GetDefaultEntityCertificate().Thumbprint,
                                                       CertStore.GetDefaultEntity(), currentVersion.ToString(),
                                                       GetDownloadType());
                }

                ((IClientChannel)proxy).Close();
                // The result of ProcessInfo becomes the result of DoWork.
                var result = ProcessInfo(updateInfo);
                TraceBucket.Add(TraceMessage.CreateInfo(GetPluginId() + " DoWork finished"));
                return result;
            } catch (Exception e) {
                TraceBucket.Add(TraceMessage.CreateError(GetPluginId() + " Exception occured in Dowork", e));
                // Abort is used rather than Close because closing a faulted WCF channel throws.
                if (proxy != null) {
                    ((IClientChannel)proxy).Abort();
                }
				return OperationResponse.Error;
            } 
            finally {
                // This runs on the early Failure returns too, not only after a channel was
                // created.
                ResetFactory();
            }
        }

        public override OperationResponse RollbackCleanup() {
            return OperationResponse.Success;
        }

        /// <summary>
        /// Returns Success when there is no update or the right file is already present, Restart
        /// after a verified download, and FatalError on a bad download. A null info throws inside
        /// DoWork's try and becomes Error.
        /// </summary>
        private OperationResponse ProcessInfo(UpdateInfo info) {
            TraceBucket.Add(TraceMessage.CreateInfo(String.Format("UpdateInfo hasUpdate: {0}", info.HasUpdate)));
            if (info.HasUpdate) {
                string filePath =
                    Path.Combine(GetUpdaterPath(), info.Filename);
                // A file already on disk with the expected checksum counts as Success, not
                // Restart, so repeated runs do not download it again.
                if ((File.Exists(filePath)) && (GetFileMD5CheckSum(filePath) == info.Checksum)) {
                    TraceBucket.Add(TraceMessage.CreateInfo(String.Format("{0} already on disk with correct checksum",filePath)));
                    return OperationResponse.Success;
                }

                if (File.Exists(filePath)) {
                    // file does exist, but common logic is not checksuming correctly, so lets delete and redownload.
                    TraceBucket.Add(
                        TraceMessage.CreateInfo(String.Format("{0} already on disk with wrong checksum. removing file.",filePath)));
                    File.Delete(filePath);
                }


                TraceBucket.Add(
                    TraceMessage.CreateInfo(String.Format("Attempting to download {0} to {1}", info.DownloadUrl,
                                                           filePath)));

                try {
                    // The first attempt uses default proxy settings. A WebException causes one
                    // direct retry with an empty proxy, and a failure of that retry propagates to
                    // DoWork as Error.
                    using (WebClient client = new WebClient()) {
                        client.DownloadFile(info.DownloadUrl, filePath);
                    }
                }
                catch (WebException we) {
                    LogHelper.WriteException(we, "Error downloading file, retrying with no proxy...");
                    TraceBucket.Add(TraceMessage.CreateError("Error downloading file, retrying with no proxy",we));
                    using (WebClient client = new WebClient()) {
                        client.Proxy = GlobalProxySelection.GetEmptyWebProxy();
                        client.DownloadFile(info.DownloadUrl, filePath);
                    }
                }
                    

                // The checksum is checked again after the download. A mismatched file is deleted
                // so the next run starts clean.
                if (GetFileMD5CheckSum(filePath) != info.Checksum) {
                    TraceBucket.Add(
                        TraceMessage.CreateInfo(String.Format("File download but checksum incorrect.")));
                    File.Delete(filePath);
                    return OperationResponse.FatalError;
                }
                // Restart tells the caller that a new, verified file is now in the updater folder.
                return OperationResponse.Restart;
            }
            return OperationResponse.Success; // nothing to do.
        }
    }
}
