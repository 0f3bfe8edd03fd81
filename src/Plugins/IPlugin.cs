/*
 * Declares what a plugin provides: preparation, work over an argument list, cleanup after a result
 * or a rollback, a readiness check against the last run time, an identifier and its run hours.
 */
namespace dorvaFen.AdapterManagement.Service.Plugins
{
    using System;
    using System.Collections.Generic;
    using System.ServiceProcess;
    using Dorvafen.ScriptExchange.DataContracts.AutoUpdate;

    public interface IPlugin
    {
        OperationResponse Prepare();

        OperationResponse DoWork(List<object> argsList);

        OperationResponse FinaliseCleanup(OperationResponse opr, ServiceBase parent);

        OperationResponse RollbackCleanup();

        bool ReadyToRun(DateTime lastRanDt);

        string GetPluginId();

        List<int> GetRunTimeHours();
    }
}
