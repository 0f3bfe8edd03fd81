using System.Runtime.Serialization;
using System.ServiceModel;

namespace dorvaFen.Adapter.Comms.UpdateService
{
    /// <summary>
    /// Contract of the central update server, as the plugins call it.
    /// </summary>
    [ServiceContract]
    public interface IUpdateService
    {
        [OperationContract]
        UpdateInfo UpdateAvailable(string thumbprint, string entity, string version, AutoUpdateType type);

        [OperationContract]
        void LogUpdateAttempt(string thumbprint, string entity, AutoUpdateType type, int response);

        [OperationContract]
        void LogMessage(string thumbprint, string entity, string area, string traceXml, int response);
    }

    /// <summary>
    /// what the server knows of a newer package for the caller
    /// </summary>
    [DataContract]
    public class UpdateInfo
    {
        [DataMember]
        public bool HasUpdate { get; set; }
        [DataMember]
        public string Filename { get; set; }
        [DataMember]
        public string Checksum { get; set; }
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public string DownloadUrl { get; set; }
    }

    public enum AutoUpdateType
    {
        MSI,
        Service,
        Manager
    }
}
