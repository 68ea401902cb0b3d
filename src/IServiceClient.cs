/*
 * Describes the settings and operations that FlowRemote uses without knowing whether a version 1
 * or version 2 client is behind them. FlowRemote fills the settings from the registry, calls
 * Register only when the client is not yet registered, then calls LoadConfigFromServer and repeats
 * Fetch.
 */
using System.Security.Cryptography.X509Certificates;

namespace FlowRemoteClient
{
    // Service client interface
    public interface IServiceClient
    {
        // Properties
        bool Debug { get; set; }
        bool Registered { get; set; }
        string RootDirectory { get; set; }

        int ClientId { get; set; }
        string ClientCode { get; set; }

        int SecondsBetweenEachFetch { get; set; }

        string ExternalCommandAfterFetch { get; set; }

        string PgpKeyPairText { get; set; }

        // Methods
        void SetPgpKeyPair(string keyPair);
        void LoadConfigFromServer();
        string GetFileDownloadUrl();
        bool Register();
        void Fetch();
        bool ReportError(int wizardId, int resultsetId, int exportconfigId, int errorCode, string errorMessage);
    }
}
