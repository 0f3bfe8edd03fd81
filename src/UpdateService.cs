/*
 * Hosts the plugins as a Windows service. OnStart creates one instance of each plugin class found
 * in this assembly and starts a one-shot timer. Each tick runs a self update check, on the first
 * tick only, and then runs each plugin whose ReadyToRun accepts its last run date. Due plugins run
 * one after another through DoWork and FinaliseCleanup, and the timer is re-enabled only after
 * they finish. Each PluginManager pairs a plugin with the time of its last run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Timers;
using dorvaFen.Adapter.Common;
using dorvaFen.Adapter.Common.Configuration;
using dorvaFen.Adapter.Common.Helpers;
using dorvaFen.AdapterManagement.Service.Plugins;
using Dorvafen.ScriptExchange.DataContracts.AutoUpdate;

namespace dorvaFen.AdapterManagement.Service
{
    public class UpdateService : ServiceBase
    {
        #region constructor/properties/fields

        /// <summary>
        /// Logging is configured before the program data folder is prepared, so that a failure
        /// there can be logged; the rethrow means the service object is not created.
        /// </summary>
        public UpdateService()
        {
            InitializeComponent();

            LogHelper.Configure();

            try
            {
                ManagementConfigLoader.PrepareProgramDataFolder();    
            }
            catch (Exception e)
            {
                LogHelper.WriteException(e, "error preparing program data directory");
                throw;
            }            
        }

        private Timer _polltimer;
        private bool _firstStart = true;
        private List<PluginManager> _activePlugins;
        private DateTime _lastLogged;
        private IContainer components;

        #endregion

        #region dev debug

        /// <summary>
        /// start up one time for debug
        /// </summary>
        public void StartDebug()
        {
            OnStart(null);
        }

        /// <summary>
        /// used for coding debug to run a plugin individually
        /// </summary>
        /// <param name="plugin"></param>
        public void DebugPlugin(IPlugin plugin)
        {
            // The plugin runs at once without ReadyToRun. This manager is thrown away afterwards,
            // so the run date that RunPlugin sets is not kept.
            var mgr = new PluginManager { LastRanDate = DateTime.MinValue, Plugin = plugin };
            RunPlugin(mgr);
        }

        #endregion

        #region start/stop

        protected override void OnStart(string[] args)
        {
            // The list is rebuilt on each start, so every start creates new plugin instances.
            _activePlugins = new List<PluginManager>();

            foreach (var type in GetPluginTypes())
            {
                try
                {
                    // If a plugin's constructor throws, the error is logged and only that plugin
                    // is left out.
                    var plugin = (BasePlugin) Activator.CreateInstance(type);
                    _activePlugins.Add(new PluginManager
                    {
                        LastRanDate = DateTime.Now,
                        Plugin = plugin
                    });
                    LogHelper.WriteInfo("plugin loaded - " + type.FullName);
                }
                catch (Exception ex)
                {
                    LogHelper.WriteException(ex, "error setting up plugin - " + type.FullName);
                }
            }

            if (_activePlugins.Count == 0)
            {
                LogHelper.WriteWarning("no plugins loaded.  see log of potential errors.");
            }

            var rand = new Random();
            _polltimer = new Timer
            {
                Interval = (rand.Next(60, 70) * 1000), /* all machines wont poll same time */
                AutoReset = false
            };
            _polltimer.Elapsed += Polltimer_Elapsed;
            _polltimer.Enabled = true;

            LogHelper.WriteInfo("management service started with " + _activePlugins.Count + " plugins");
            LogHelper.WriteInfo("poll interval is: " + _polltimer.Interval);
            _lastLogged = DateTime.Now;
        }

        private void Polltimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var timer = (Timer)sender;
            timer.Enabled = false;

            // log active status every hour
            if ((DateTime.Now - _lastLogged).TotalMinutes > 60)
            {
                LogHelper.WriteInfo(string.Format("polling timer is active with {0} plugins loaded...", _activePlugins.Count));
                _lastLogged = DateTime.Now;
            }

            // The self update check runs before any plugin, once per service instance; a later
            // OnStart does not reset the flag.
            if (_firstStart)
            {
                // check if this server needs update first before running anything
                var selfplugin = new SelfUpdatePlugin();
                selfplugin.CheckAndReportUpdate();
                _firstStart = false;
            }

            // look for plugins to run
            foreach (var pmgr in _activePlugins)
            {
                // Plugins are checked and run in load order on the timer thread, so a long plugin
                // delays the ones after it.
                if (pmgr.Plugin.ReadyToRun(pmgr.LastRanDate))
                {
                    LogHelper.WriteInfo("running plugin " + pmgr.Plugin.GetPluginId() + " because last run time was " + pmgr.LastRanDate);
                    RunPlugin(pmgr);
                }
            }

            // not after OnStop, which has let go of this timer
            timer.Enabled = timer == _polltimer;
        }

        private void PtOnSummarySent(object sender, EventArgs e)
        {
        }

        protected override void OnStop()
        {
            if (_polltimer != null)
            {
                try
                {
                    // Clearing the field also stops a tick that is already running: it finishes
                    // its plugins, finds that the field no longer points to its timer, and leaves
                    // the timer disabled.
                    _polltimer.Enabled = false;
                    _polltimer = null;
                }
                catch (Exception) { }
            }
        }

        #endregion

        #region plugin related methods

        /// <summary>
        /// search for service plugins
        /// </summary>
        private List<Type> GetPluginTypes()
        {
            // Only direct subclasses of BasePlugin are found, so a class that derives from another
            // plugin class is not loaded; a name starting with "Base" excludes a class.
            return Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.BaseType == typeof(BasePlugin))
                .Where(t => !t.Name.StartsWith("Base"))
                .ToList();
        }

        /// <summary>
        /// runs an individual plugin
        /// </summary>
        private void RunPlugin(PluginManager mgr)
        {
            try
            {
                LogHelper.WriteInfo("starting plugin: " + mgr.Plugin.GetPluginId());
                // Every plugin receives an empty argument list. FinaliseCleanup runs only when
                // DoWork returns, and an exception from either is logged under the plugin id.
                var opr = mgr.Plugin.DoWork(new List<object>());
                mgr.Plugin.FinaliseCleanup(opr, this);
                LogHelper.WriteInfo("finished plugin: " + mgr.Plugin.GetPluginId());
            }
            catch (Exception ex)
            {
                LogHelper.WriteException(ex, mgr.Plugin.GetPluginId());
            }
            finally
            {
                // The run date is set even on failure, so a failing plugin waits for its next
                // scheduled time instead of retrying on every tick.
                mgr.LastRanDate = DateTime.Now;    
            }
        }
        
        /// <summary>
        /// helper class
        /// </summary>
        private class PluginManager
        {
            public IPlugin Plugin { get; set; }
            public DateTime LastRanDate { get; set; }
        }
        #endregion

        #region component

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "dorvaFen Management Service";
        }

        #endregion
    }
}
