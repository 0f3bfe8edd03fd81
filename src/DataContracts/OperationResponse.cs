namespace Dorvafen.ScriptExchange.DataContracts.AutoUpdate
{
    /// <summary>
    /// Result of a plugin step; sent to the central server as its int value.
    /// </summary>
    public enum OperationResponse
    {
        None,
        Success,
        Failure,
        Error,
        FatalError,
        Exception,
        Restart,
        Started,
        HandlerMissing,
        UpFoundAndAttempted,
        FoundButChecksumFailed,
        UpdateSuccess_Restart
    }
}
