using System.Runtime.Serialization;

namespace FlowRemoteClient.FlowRemoteService
{
    // The data contracts that IFlowRemoteService returns, with the members that ServiceClientV2 reads.

    [DataContract]
    public class ClientInfo
    {
        [DataMember]
        public int ClientId { get; set; }

        [DataMember]
        public string ClientCode { get; set; }
    }

    [DataContract]
    public class ClientConfiguration
    {
        [DataMember]
        public int RefreshInterval { get; set; }

        [DataMember]
        public string DefaultDirectory { get; set; }
    }

    /// <summary>
    /// One file of a result set waiting for the client.
    /// </summary>
    [DataContract]
    public class ResultSet
    {
        [DataMember]
        public int WizardId { get; set; }

        [DataMember]
        public int ResultSetId { get; set; }

        [DataMember]
        public int ExportConfigId { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Directory { get; set; }

        [DataMember]
        public string ContentHash { get; set; }

        [DataMember]
        public string EncryptionAlgorithm { get; set; }
    }
}
