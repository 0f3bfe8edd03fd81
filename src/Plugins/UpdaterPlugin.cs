/*
 * Checks a remote update service for a newer MSI package of the adapter and installs it when a
 * matching file is already on disk. DoWork reads the installed adapter's assembly version and asks
 * the service over a WCF channel whether an update exists. It keeps the returned file name inside
 * the updater folder and compares the file's MD5 checksum before handing it to DoUpdateProcess.
 * DoUpdateProcess backs up the config and install folder, stops the services, removes old
 * products, installs silently and restarts the services, with ExecuteFullRollback restoring the
 * backup on failure. FinaliseCleanup passes each outcome other than None to ReportAttempt.
 */
namespace dorvaFen.AdapterManagement.Service.Plugins
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceProcess;
    using System.Threading;
    using Dorvafen.ScriptExchange.DataContracts.AutoUpdate;
    using dorvaFen.Adapter.Comms;
    using dorvaFen.Adapter.Comms.UpdateService;
    using Microsoft.Deployment.WindowsInstaller;

    using dorvaFen.AdapterManagement.Service.Utility;
    using dorvaFen.Adapter.Common.Configuration;
    using dorvaFen.Adapter.Common;
    using dorvaFen.Adapter.Common.Helpers;

    using AutoUpdateType = dorvaFen.Adapter.Comms.UpdateService.AutoUpdateType;

    public class UpdaterPlugin : BasePlugin
    {
        /// <summary>
        /// File name of the installer tool; DoInstallUtil copies it from the application's base
        /// directory into the adapter folder when it is not already there.
        /// </summary>
        private const string DORVAFEN_FILE_INSTUTIL = "InstallUtil.exe";

        public override OperationResponse Prepare()
        {
            return OperationResponse.Success;
        }

        /// <summary>
        /// Nothing is undone here; restoring a failed update happens inside DoUpdateProcess through
        /// ExecuteFullRollback.
        /// </summary>
        public override OperationResponse RollbackCleanup()
        {
            return OperationResponse.Success;
        }

        /// <summary>
        /// Returns None when no update is offered, HandlerMissing when the package is not yet on
        /// disk, FoundButChecksumFailed after deleting a mismatched file, Exception on any thrown
        /// error, or the result of DoUpdateProcess. argList is not read.
        /// </summary>
        public override OperationResponse DoWork(List<object> argList)
        {
            // Declared outside the try so the catch block can abort a channel or factory left open
            // by a failure.
            IUpdateService upClient = null;
            ChannelFactory<IUpdateService> upFactory = null;
            try
            {
                Version adapterVersion = null;
                TraceBucket.Add(TraceMessage.CreateInfo(this.GetPluginId() + " DoWork started"));

                string serviceImage = ServiceHelper.GetServiceImage("Dorvafen Standard Adapter Service");

                if (File.Exists(serviceImage))
                {
                    adapterVersion = GetAssemblyVersion(serviceImage);
                }

                // The default entity certificate secures the channel, and its thumbprint also
                // identifies this adapter in the query.
                var cs = new CertificateStore();

                // create the factory
                upFactory = CommsFactory.CreateFactory<IUpdateService>(
                    ManagementConfigLoader.BindingName,
                    cs.GetDefaultEntityCertificate());

                // now create the endpoint. 
                var ep = new EndpointAddress(
                    new Uri(ManagementConfigLoader.ServiceUrl),
                    EndpointIdentity.CreateDnsIdentity(ManagementConfigLoader.DnsIdentity),
                    new AddressHeader[0]);
                
                upClient = upFactory.CreateChannel(ep);

                   // The reply carries HasUpdate, the package file name and its expected checksum.
                   var info = upClient.UpdateAvailable(
                        cs.GetDefaultEntityCertificate().Thumbprint,
                        cs.GetDefaultEntity(),
                        adapterVersion == null ? "0.0.0.0" : adapterVersion.ToString(),
                        AutoUpdateType.MSI);

                ((ICommunicationObject)upClient).Close();
                // Channel and factory are closed before any install work, so no connection stays
                // open during the long update; if Close throws, the catch aborts both.
                upFactory.Close();

                if (!info.HasUpdate)
                {
                    return OperationResponse.None;
                }

                string updaterPath = GetUpdaterPath();
                // The file name comes from the remote reply. Path.Combine returns an absolute name
                // unchanged, and a name such as "..\x.msi" resolves outside the folder, so both
                // are rejected and end in the catch as Exception.
                string msiFile = Path.Combine(updaterPath, info.Filename);

                if (!IsInsideFolder(updaterPath, msiFile))
                {
                    throw new Exception(string.Format("update file name {0} does not resolve inside the updater folder", info.Filename));
                }

                // The package is fetched by a separate downloader; this plugin only installs what
                // is already present and tries again on its next run.
                if (!File.Exists(msiFile))
                {
                    TraceBucket.Add(TraceMessage.CreateInfo(string.Format("{0} not on disk.  Wait for next downloader run.", msiFile)));
                    return OperationResponse.HandlerMissing;
                }

                // The local hash string must equal the service value exactly, including case, for
                // the install to start.
                if (GetFileMD5CheckSum(msiFile) == info.Checksum)
                {
                    // Reports the attempt before installing; FinaliseCleanup reports the final
                    // outcome afterwards.
                    ReportAttempt(AutoUpdateType.MSI, OperationResponse.UpFoundAndAttempted);
                    return DoUpdateProcess(msiFile);
                }

                TraceBucket.Add(TraceMessage.CreateInfo(string.Format("{0} haz incorrect checksum.  removing file.", msiFile)));

                // The mismatched file is deleted so a later run does not reuse it.
                if (File.Exists(msiFile))
                {
                    File.Delete(msiFile);
                }

                TraceBucket.Add(TraceMessage.CreateInfo(string.Format("{0} removed.", msiFile)));
                return OperationResponse.FoundButChecksumFailed;
            }
            catch (Exception e)
            {
                // Aborting rather than closing releases the channel and factory even when they are
                // in a faulted state.
                TraceBucket.Add(TraceMessage.CreateInfo(this.GetPluginId() + " DoWork exceptioned. " + e.Message));

                if (upClient != null)
                {
                    ((IClientChannel)upClient).Abort();
                }

                if (upFactory != null)
                {
                    upFactory.Abort();
                }

                return OperationResponse.Exception;
            }
        }

        /// <summary>
        /// None means no update was offered, so nothing is reported; every other outcome is sent
        /// before the base cleanup runs.
        /// </summary>
        public override OperationResponse FinaliseCleanup(OperationResponse opr, ServiceBase parent)
        {
            if (opr != OperationResponse.None)
            {
                ReportAttempt(AutoUpdateType.MSI, opr);
            }

            return base.FinaliseCleanup(opr, parent);
        }

        /// <summary>
        /// Returns HandlerMissing if the MSI is gone, UpdateSuccess_Restart after install and
        /// restart, or Exception on failure. rollbackPossible is set once old products are
        /// uninstalled or the service is unregistered, and cleared when the new MSI installs, so
        /// only failures between those points restore the backup.
        /// </summary>
        private OperationResponse DoUpdateProcess(string msiFile)
        {
            OperationResponse opr = OperationResponse.HandlerMissing;
            bool rollbackPossible = false;

                if (File.Exists(msiFile))
                {
                string adapterInstallPath = string.Empty;
                string exeName = string.Empty;
                    try
                    {                       
                        TraceBucket.Add(TraceMessage.CreateInfo(string.Format("starting updating using {0}", msiFile)));
                        // Collects every installed product, across all user contexts, whose name
                        // contains either adapter product name, ignoring case; products with null
                        // names are skipped.
                        List<ProductInstallation> existing =
                            ProductInstallation.GetProducts(null, "s-1-1-0", UserContexts.All)
                                .Where(
                                    i =>
                                    i.ProductName != null
                                    && (i.ProductName.ToLower().Contains("dorvafen standard adapter")
                                        || i.ProductName.ToLower().Contains("dorvafen adapter"))).ToList();

                    // All three values come from the same service registration: the full
                    // executable path, its folder, and the bare file name later passed to
                    // installutil.
                    var originalImageExe = ServiceHelper.GetServiceImage("Dorvafen Standard Adapter Service"); 
                    adapterInstallPath = ServiceHelper.GetServiceImagePath("Dorvafen Standard Adapter Service");
                    exeName = Path.GetFileName(ServiceHelper.GetServiceImage("Dorvafen Standard Adapter Service"));

                        if (string.IsNullOrEmpty(originalImageExe))
                        {
                            throw new Exception("attempting to do update but not service image found.");
                        }

                    var dir = Path.GetDirectoryName(originalImageExe);

                    if(string.IsNullOrEmpty(dir))
                        {
                            throw new Exception("directory to service is null or empty");
                        }

                    // The config is copied aside before anything changes; a missing config aborts
                    // the update before any service is stopped.
                    string cfile = Path.Combine(dir, "Dorvafen.ScriptExchangeAdapter.StandardAdapter.exe.config");
                    string backfile = Path.Combine(GetUpdaterPath(), "adapter.backup.config");

                        if (File.Exists(cfile))
                        {
                            File.Copy(cfile, backfile, true);
                        }
                        else
                        {
                            throw new Exception("could not locate existing config file " + cfile);
                        }

                        LogHelper.WriteInfo("UpdaterPlugin.DoWork stopping store and forward");

                        // Both spellings of the store-and-forward service name are tried and their
                        // results ignored, so whichever is installed gets stopped.
                        ServiceHelper.ControlService("Dorvafen Standard Adapter Store & Forward Service", true);
                        ServiceHelper.ControlService("Dorvafen Standard Adapter Store and Forward Service", true);

                        LogHelper.WriteInfo("UpdaterPlugin.DoWork stopping standard adapter");

                        // Failing to stop the adapter aborts the update; no rollback runs because
                        // nothing has been removed yet.
                        if (!ServiceHelper.ControlService("Dorvafen Standard Adapter Service", true))
                        {
                            throw new Exception("could not stop adapter service");
                        }

                        // A backup failure is rethrown and also ends the update without rollback.
                        this.DoBackup(adapterInstallPath);

                        if (existing.Any())
                        {
                            var i = 0;
                            try
                            {
                                // Uninstalls products in list order; the first failure ends the
                                // loop and is only traced, so any remaining products stay
                                // installed and the install still goes ahead.
                                for (i = 0; i < existing.Count(); i++)
                                {
                                    TraceBucket.Add(
                                        TraceMessage.CreateInfo(
                                            "old adapter install found.  uninstalling instance: " + i + " "
                                            + existing[i].ProductName));
                                
                                    LogHelper.WriteInfo(string.Format("uninstalling {0}", existing[i].ProductName));
                                    this.DoUninstall(existing[i].ProductCode);
                                    TraceBucket.Add(TraceMessage.CreateInfo("instance: " + i + " uninstalled"));
                                }
                            }
                            catch (Exception e)
                            {
                                TraceBucket.Add(
                                    TraceMessage.CreateInfo(
                                        "instance: " + i + " failed to uninstall with " + e.Message + e.StackTrace));
                            }

                            // Set even after a failed uninstall, since earlier products in the
                            // list may already be gone.
                            rollbackPossible = true;
                        }

                        // If the old executable survived the uninstall, it is unregistered with
                        // installutil /u and the install folder is emptied before the new package
                        // goes in.
                        if (File.Exists(originalImageExe))
                        {
                            DoInstallUtil(true, adapterInstallPath, exeName);
                            rollbackPossible = true;
                            new DirectoryInfo(adapterInstallPath).Empty(false);
                        }

                        TraceBucket.Add(TraceMessage.CreateInfo("starting install."));
                        // Silent UI suppresses installer dialogs; InstallProduct throws on
                        // failure, which triggers rollback because the flag is still set.
                        Installer.SetInternalUI(InstallUIOptions.Silent);
                        Installer.InstallProduct(msiFile, string.Empty);
                        TraceBucket.Add(TraceMessage.CreateInfo("install success"));
                        // From here the new version is installed, so later failures to start
                        // services return Exception without restoring the backup.
                        rollbackPossible = false;

                        TraceBucket.Add(TraceMessage.CreateInfo("attempting to start adapter service"));
                        
                        // The adapter gets one retry after 60 seconds before the update is treated
                        // as failed.
                        if (!ServiceHelper.ControlService("Dorvafen Standard Adapter Service", false))
                        {
                            Thread.Sleep(60000);

                            if (!ServiceHelper.ControlService("Dorvafen Standard Adapter Service", false))
                            {
                                throw new Exception("could not start adapter service");
                            }
                        }
                        TraceBucket.Add(TraceMessage.CreateInfo("adapter service started"));
                        TraceBucket.Add(TraceMessage.CreateInfo("attempting to start SF service"));

                        // The "&" name is tried first and the "and" name only if that fails; the
                        // update fails only when neither starts.
                        if (!ServiceHelper.ControlService("Dorvafen Standard Adapter Store & Forward Service", false)
                            && !ServiceHelper.ControlService("Dorvafen Standard Adapter Store and Forward Service", false))
                        {
                            throw new Exception("could not start store and forward service");
                        }

                        TraceBucket.Add(TraceMessage.CreateInfo("SF service started"));
                        TraceBucket.Add(TraceMessage.CreateInfo(string.Format("cleaning up {0}", msiFile)));

                        // The MSI is removed only after a successful install and restart of both
                        // services.
                        if (File.Exists(msiFile))
                        {
                            File.Delete(msiFile);
                        }

                        TraceBucket.Add(TraceMessage.CreateInfo(string.Format("{0} removed.", msiFile)));
                        opr = OperationResponse.UpdateSuccess_Restart;
                    }
                    catch (Exception e)
                    {
                        opr = OperationResponse.Exception;
                        LogHelper.WriteException(e);
                        TraceBucket.Add(
                            TraceMessage.CreateError(
                                this.GetPluginId() + " Exeception occurred at DoUpdateProcess.",
                                e));

                        // Rolls back only when the old install has been at least partly removed
                        // and the new one has not completed.
                        if (rollbackPossible)
                        {
                            ExecuteFullRollback(adapterInstallPath, exeName);
                        }
                    }
                }
                else
                {
                    // opr stays HandlerMissing in this case.
                    TraceBucket.Add(TraceMessage.CreateWarning(string.Format("attempting update process but msi no found? {0}", msiFile)));
                }

            return opr;
            }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);

            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                root += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void DoInstallUtil(bool isUninstall, string sourceDir, string exeName)
        {
            // installutil runs from the target folder with that folder as working directory; the
            // copy from the base directory is made only when the target lacks one and is never
            // overwritten.
            var sourceInstallPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DORVAFEN_FILE_INSTUTIL);
            var destInstallPath = Path.Combine(sourceDir, DORVAFEN_FILE_INSTUTIL);

                if (!File.Exists(destInstallPath))
                {
                File.Copy(sourceInstallPath, destInstallPath);
            }
            
            Process p = Process.Start(
                new ProcessStartInfo(Path.Combine(sourceDir, DORVAFEN_FILE_INSTUTIL))
                    {
                        WorkingDirectory = sourceDir, 
                        Arguments =
                            string.Format("{0} \"{1}\"", isUninstall ? "/u" : "/i", (exeName ?? string.Empty).Replace("\"", string.Empty)), 
                        UseShellExecute = false
                    });

            using (p)
            {
                // Waits up to 60 seconds; the exit code is checked only for uninstalls, so a
                // non-zero code while registering during rollback does not throw.
                p.WaitForExit(60000);

                if (isUninstall && p.ExitCode != 0)
                {
                    throw new Exception("error calling installutil.exe");
                }
            }
        }

        /// <summary>
        /// The backup folder is created or emptied first so it holds only the latest install;
        /// DirectoryCopy never overwrites existing files, which is why emptying is needed.
        /// </summary>
        private void DoBackup(string sourcePath)
        {
            try
            {
                string backPath = Path.Combine(GetUpdaterPath(), "backup");

                if (!Directory.Exists(backPath))
                {
                    Directory.CreateDirectory(backPath);
                }
                else
                {
                    new DirectoryInfo(backPath).Empty(true);
                }

                DirectoryCopy(sourcePath, backPath, true);
            }
            catch (Exception e)
            {
                TraceBucket.Add(TraceMessage.CreateError("error attempting to backup", e));
                throw;
            }
        }

        /// <summary>
        /// Copies the files of the source folder and then, when copySubDirs is true, recurses into
        /// each subfolder. CopyTo is called with overwrite false, so an existing destination file
        /// throws.
        /// </summary>
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            var dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, false);
            }

            if (!copySubDirs)
            {
                return;
            }

            foreach (DirectoryInfo subdir in dirs)
            {
                string temppath = Path.Combine(destDirName, subdir.Name);
                DirectoryCopy(subdir.FullName, temppath, copySubDirs);
            }
        }

        /// <summary>
        /// Empties the install folder, restores the backup into it, re-registers the executable
        /// with installutil /i and tries to start the adapter and both store-and-forward names,
        /// ignoring their results. Any failure is only traced, so DoUpdateProcess still returns
        /// Exception.
        /// </summary>
        private void ExecuteFullRollback(string originalExeDir, string originalExe)
        {
            TraceBucket.Add(TraceMessage.CreateInfo("Attempting to rollback from backup"));

            try
            {
                new DirectoryInfo(originalExeDir).Empty(true);

                TraceBucket.Add(TraceMessage.CreateInfo("original directory cleaned"));

                // Recreated if the emptying step left the folder missing, so the copy below has a
                // destination.
                if (!Directory.Exists(originalExeDir))
                {
                    Directory.CreateDirectory(originalExeDir);
                    TraceBucket.Add(TraceMessage.CreateInfo("original directory recreated"));
                }

                var backPath = Path.Combine(GetUpdaterPath(), "backup");

                DirectoryCopy(backPath, originalExeDir, true);
                TraceBucket.Add(TraceMessage.CreateInfo("files restored from backup"));

                DoInstallUtil(false, originalExeDir, originalExe);
                TraceBucket.Add(TraceMessage.CreateInfo("installutil executed"));

                TraceBucket.Add(TraceMessage.CreateInfo("attempting to start adapter service"));

                ServiceHelper.ControlService("Dorvafen Standard Adapter Service", false);
                ServiceHelper.ControlService("Dorvafen Standard Adapter Store & Forward Service", false);
                ServiceHelper.ControlService("Dorvafen Standard Adapter Store and Forward Service", false);
            }
            catch (Exception e)
            {
                TraceBucket.Add(TraceMessage.CreateError("Rollback failed", e));
            }
        }
    }
}
