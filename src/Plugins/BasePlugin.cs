using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceProcess;
using System.Xml;
using dorvaFen.Adapter.Comms;
using dorvaFen.Adapter.Comms.UpdateService;
using dorvaFen.Adapter.Common;
using dorvaFen.Adapter.Common.Configuration;
using dorvaFen.Adapter.Common.Helpers;
using dorvaFen.AdapterManagement.Service.Utility;
using Dorvafen.ScriptExchange.DataContracts.AutoUpdate;
using Microsoft.Deployment.WindowsInstaller;
using Installer = Microsoft.Deployment.WindowsInstaller.Installer;

namespace dorvaFen.AdapterManagement.Service.Plugins
{
    /// <summary>
    /// template for plugins to inherit
    /// </summary>
    public abstract class BasePlugin : IPlugin
    {
        /// <summary>
        /// handles findindg certs in the OS store
        /// </summary>
        protected CertificateStore CertStore;
        /// <summary>
        /// Replaced by every GetServiceChannel call, which aborts the one before; ResetFactory
        /// closes the latest.
        /// </summary>
        private ChannelFactory<IUpdateService> _updateFactory;
        private readonly string _preferredBinding;

        /// <summary>
        /// trace items to send to central server
        /// </summary>
        protected List<TraceMessage> TraceBucket = new List<TraceMessage>();

        #region constructor

        /// <summary>
        /// standard initialization for plugins
        /// </summary>
        protected BasePlugin()
        {
            // The error is put in the trace bucket before rethrowing, but the instance is never
            // built, so that message is not uploaded.
            try
            {
                _preferredBinding = ManagementConfigLoader.BindingName;
                CertStore = new CertificateStore();    
            }
            catch (Exception e)
            {
                TraceBucket.Add(TraceMessage.CreateError("Error in BasePlugin constructor.", e));
                throw;
            }
            
        }

        #endregion

        #region common methods available to all plugins

        /// <summary>
        /// used to send trace messages to central server
        /// </summary>
        /// <param name="opr"></param>
        public virtual OperationResponse FinaliseCleanup(OperationResponse opr, ServiceBase parent)
        {
            // lastly send a tracing uploaded to central server
            UploadTraceToServer(GetPluginId(), opr);
            ResetFactory();

            return opr;
        }

        public virtual string GetPluginId()
        {
            // The type name serves as plugin id and as the prefix of its schedule setting, for
            // example "UpdaterPlugin.Schedule".
            return GetType().Name;
        }

        /// <summary>
        /// called when it is time for plugin to execute code.  supplied arguments can be passed along
        /// since only this interface is accessed by the update service.
        /// </summary>
        public abstract OperationResponse Prepare();
        public abstract OperationResponse DoWork(List<object> argsList);
        public abstract OperationResponse RollbackCleanup();

        /// <summary>
        /// returns a service client, with no proxy bindings
        /// </summary>
        protected IUpdateService GetServiceChannelNoProxy()
        {
            LogHelper.WriteInfo("Attempting to use no proxy binding...");
            TraceBucket.Add(TraceMessage.CreateInfo("Attempting to use no proxy binding..."));
            
            // Expects a binding named with the "_NoProxy" suffix in the configuration, for example
            // "MyBinding_NoProxy".
            return GetServiceChannel(_preferredBinding + "_NoProxy");
        }

        /// <summary>
        /// returns a service client
        /// </summary>
        protected IUpdateService GetServiceChannel()
        {        
            return GetServiceChannel(_preferredBinding);
        }

        /// <summary>
        /// returns a service client
        /// </summary>
        private IUpdateService GetServiceChannel(string bindingName)
        {
            _updateFactory?.Abort();
            // Each call builds a new factory with the client certificate, so one channel per
            // request.
            _updateFactory = CommsFactory.CreateFactory<IUpdateService>(bindingName, CertStore.GetDefaultEntityCertificate());
            // The DNS identity must match the server certificate or WCF refuses the call.
            EndpointAddress endpointAddress = new EndpointAddress(new Uri(ManagementConfigLoader.ServiceUrl),
                                                            EndpointIdentity.CreateDnsIdentity(ManagementConfigLoader.DnsIdentity));
            return _updateFactory.CreateChannel(endpointAddress);
        }

        /// <summary>
        /// called when done with request
        /// </summary>
        protected void ResetFactory()
        {
            if (_updateFactory != null)
            {
                _updateFactory.Close();
                _updateFactory = null;
            }
        }

        /// <summary>
        /// called when done with update attempt to log to remote server
        /// </summary>
        protected void ReportAttempt(AutoUpdateType type, OperationResponse response)
        {
            IUpdateService client = null;

            // Failures are only traced; a failed report never stops the plugin's work.
            try
            {
                var store = new CertificateStore();
                try
                {
                    client = GetServiceChannel();
                    client.LogUpdateAttempt(store.GetDefaultEntityCertificate().Thumbprint, store.GetDefaultEntity(), type, (int)response);
                }
                catch (EndpointNotFoundException)
                {
                    // retry with no proxy binding
                    client = GetServiceChannelNoProxy();
                    client.LogUpdateAttempt(store.GetDefaultEntityCertificate().Thumbprint, store.GetDefaultEntity(), type, (int)response);
                }
                ((IClientChannel)client).Close();
            }
            catch (Exception e)
            {
                TraceBucket.Add(TraceMessage.CreateInfo(GetPluginId() + " ReportAttempt exceptioned. " + e.Message));
                (client as IClientChannel)?.Abort();
                ResetFactory();
            }
        }

        /// <summary>
        /// default behaviour for checking if ready to run for a given cycle
        /// </summary>
        /// <param name="lastRanDt"></param>
        /// <returns></returns>
        public virtual bool ReadyToRun(DateTime lastRanDt)
        {
            var now = DateTime.Now;
            foreach (var runhour in GetRunTimeHours())
            {
                // -ve numbers denote run every X minutes from last run
                if (runhour >= 0)
                {
                    // runs every day at a specific hour
                    var tm = now.Date.AddHours(runhour);  
                    // Strictly after the hour, and only if the last run was before it today, so
                    // each hour slot fires at most once a day.
                    if ((now > tm) && (lastRanDt < tm))
                        return true;
                }
                // is negative
                else
                {
                    var mins = DateTime.Now - lastRanDt;
                    // Example: -120 runs once 120 minutes have passed since the last run.
                    if (mins.TotalMinutes >= Math.Abs(runhour))
                    {
                        return true;
                    }
                }
            }
            // An empty schedule means the plugin never runs by the timer.
            return false;
        }
        #endregion

        #region static methods

        /// <summary>
        /// programdata store and forward path
        /// </summary>
        protected static string GetProgramDataPath()
        {
            var commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonPath, @"dorvaFenAdapter");
        }

        /// <summary>
        /// path for interim facing downloads is
        /// </summary>
        protected static string GetUpdaterPath()
        {
            var path = Path.Combine(GetProgramDataPath(), @"Updater");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// version of assembly
        /// </summary>
        protected static Version GetAssemblyVersion(string fullPath)
        {
            var verinfo = FileVersionInfo.GetVersionInfo(fullPath);
            if (verinfo.FileVersion != null)
            {
                return new Version(verinfo.FileVersion);
            }

            return null;
        }
        #endregion

        #region common utility

        /// <summary>
        /// utility used to help check and report any updates needed
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        protected string GetFileMD5CheckSum(string fullPath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(fullPath))
                {
                    // Lower-case hex with no dashes, 32 characters.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                }
            }
        }

        /// <summary>
        /// times of day to run in int form (0-23)
        /// -ve numbers mean run every X minutes from last run.  -60=>every hour, -120=>every 2 hrs.  etc..
        /// </summary>
        public virtual List<int> GetRunTimeHours()
        {
            return ManagementConfigLoader.GetScheduleHours(GetPluginId() + ".Schedule");
        }

        /// <summary>
        /// send any remaining message bucket items
        /// </summary>
        protected void UploadTraceToServer(string area, OperationResponse opr)
        {
            IUpdateService client = null;
            // Machine name and OS version are added on every upload so the server can tell where
            // the trace came from.
            TraceBucket.Add(TraceMessage.CreateInfo(Environment.MachineName));
            TraceBucket.Add(TraceMessage.CreateInfo(Environment.OSVersion.ToString()));
            try
            {
                try
                {
                    client = GetServiceChannel();
                    // The trace is rebuilt as XML for each attempt, so the retry sends the same
                    // messages.
                    client.LogMessage(CertStore.GetDefaultEntityCertificate().Thumbprint, CertStore.GetDefaultEntity(), area, GetTraceXML(), (int)opr);
                }
                catch (EndpointNotFoundException)
                {
                    // retry with no proxy binding
                    client = GetServiceChannelNoProxy();
                    client.LogMessage(CertStore.GetDefaultEntityCertificate().Thumbprint, CertStore.GetDefaultEntity(), area, GetTraceXML(), (int)opr);
                }

                ((IClientChannel)client).Close();
            }
            catch (Exception ex)
            {
                // abort and swallow
                (client as IClientChannel)?.Abort();
                LogHelper.WriteException(ex);
            }
            finally
            {
                ResetFactory();
                // empty it
                TraceBucket.Clear();
            }
        }

        /// <summary>
        /// convert trace to xml for transmission
        /// </summary>
        /// <returns></returns>
        public string GetTraceXML()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<trace></trace>");
            foreach (var msg in TraceBucket)
            {
                var node = doc.CreateElement("message");
                // Date with offset, for example "2020-01-02 13:04:05 +01:00".
                node.SetAttribute("dt", msg.TimeOccured.ToString("yyyy-MM-dd HH:mm:ss zzz"));
                // InnerText escapes markup, so messages with angle brackets keep the XML well
                // formed.
                node.InnerText = msg.Message;
                doc.DocumentElement.AppendChild(node);
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// used for updater and self updater to uninstall the necessary products
        /// </summary>
        protected void DoUninstall(string productCode)
        {
            LogHelper.WriteInfo("UpdaterPlugin.DoWork stopping store and forward");
            // Both display-name spellings are tried; stopping either one is enough to go on.
            var stopSfAnd = ServiceHelper.ControlService("Dorvafen Standard Adapter Store and Forward Service", true);
            var stopSfAmpersand = ServiceHelper.ControlService("Dorvafen Standard Adapter Store & Forward Service", true);
            if(!(stopSfAnd | stopSfAmpersand))
            {
                throw new Exception("could not stop store and forward service");
            }

            // Services are stopped before uninstalling so their files are not locked.
            LogHelper.WriteInfo("UpdaterPlugin.DoWork stopping standard adapter");
            if (!ServiceHelper.ControlService("Dorvafen Standard Adapter Service", true))
            {
                throw new Exception("could not stop adapter service");
            }

            // Don't show progress to the user
            Installer.SetInternalUI(InstallUIOptions.Silent);

            // uninstall current products
            Installer.ConfigureProduct(productCode, 0, InstallState.Absent, "");
        }        
        #endregion
    }
}
