namespace Torretra.SAPIntegration.Interfaces
{
    using System;
    using System.Net;

    /// <summary>
    /// The application server's data-exchange service: it holds the contracts, imports the
    /// documents that server contracts receive and keeps the log. The application server
    /// implements it and hands it in through IAppServerGlobal.GetRemoteService.
    /// </summary>
    public interface ISAPDataExchangeService
    {
        bool IsContractServer(string contractID);

        bool IsContractClient(string contractID);

        /// <summary>
        /// The stored service description (WSDL) of a server contract; "%ServiceObjectURL%"
        /// stands for the service address.
        /// </summary>
        string GetContractDescription(string contractID);

        /// <summary>
        /// Imports the Body's inner XML received for a server contract and action, and returns the
        /// XML that goes back in the reply's Body.
        /// </summary>
        string ImportDocument(string contractID, string action, string message);

        string GetContractLocation(string contractID, string operation);

        string GetContractAction(string contractID, string operation);

        /// <summary>
        /// Timeout of a remote call, in milliseconds.
        /// </summary>
        int GetRequestTimeout();

        ICredentials GetSAPCredentials();

        string GetProxyServerAddress();

        void LogException(Exception exception);

        void LogError(string message);

        void LogMessage(string message);
    }
}
