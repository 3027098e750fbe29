// Stand-in for the application server's data-exchange service. It reads its contracts from
// contracts.xml in the application root, stores each imported document as a file under App_Data,
// and logs to standard error.
namespace Torretra.AppServer.Stub
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Xml;
    using System.Xml.Linq;

    using Torretra.SAPIntegration.Interfaces;

    public class DataExchangeService : ISAPDataExchangeService
    {
        private readonly string root;
        private readonly XmlElement settings;
        private readonly Dictionary<string, string> descriptions = new Dictionary<string, string>();
        private readonly Dictionary<string, XmlElement> operations = new Dictionary<string, XmlElement>();
        private readonly HashSet<string> clients = new HashSet<string>();

        public DataExchangeService(string root)
        {
            this.root = root;

            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(root, "contracts.xml"));
            this.settings = document.DocumentElement;

            foreach (XmlElement server in this.settings.SelectNodes("server"))
            {
                this.descriptions[server.GetAttribute("id")] = server.GetAttribute("description");
            }

            foreach (XmlElement client in this.settings.SelectNodes("client"))
            {
                this.clients.Add(client.GetAttribute("id"));
                foreach (XmlElement operation in client.SelectNodes("operation"))
                {
                    this.operations[client.GetAttribute("id") + "/" + operation.GetAttribute("name")] = operation;
                }
            }
        }

        //******************************************************************
        public bool IsContractServer(string contractID)
        {
            return this.descriptions.ContainsKey(contractID);
        }

        public bool IsContractClient(string contractID)
        {
            return this.clients.Contains(contractID);
        }

        public string GetContractDescription(string contractID)
        {
            return File.ReadAllText(Path.Combine(this.root, this.descriptions[contractID]));
        }

        //******************************************************************
        public string ImportDocument(string contractID, string action, string message)
        {
            string file = Path.Combine(
                            "App_Data",
                            string.Format("{0}-{1:yyyyMMddHHmmssfff}-{2:N}.xml", contractID, DateTime.UtcNow, Guid.NewGuid()));
            Directory.CreateDirectory(Path.Combine(this.root, "App_Data"));
            File.WriteAllText(Path.Combine(this.root, file), message);
            this.LogMessage(string.Format("Imported {0} for contract {1}, action {2}", file, contractID, action));

            return new XElement(
                        "ImportResult",
                        new XAttribute("contract", contractID),
                        new XAttribute("action", action),
                        new XAttribute("file", file)).ToString();
        }

        //******************************************************************
        public string GetContractLocation(string contractID, string operation)
        {
            // %Port% is the port that TORRETRA_PORT sets, the server's own.
            string port = Environment.GetEnvironmentVariable("TORRETRA_PORT");
            return this.GetOperation(contractID, operation).GetAttribute("location")
                        .Replace("%Port%", string.IsNullOrEmpty(port) ? "8080" : port);
        }

        public string GetContractAction(string contractID, string operation)
        {
            return this.GetOperation(contractID, operation).GetAttribute("action");
        }

        public int GetRequestTimeout()
        {
            return int.Parse(this.settings.GetAttribute("timeout"));
        }

        public ICredentials GetSAPCredentials()
        {
            return new NetworkCredential(this.settings.GetAttribute("user"), this.settings.GetAttribute("password"));
        }

        public string GetProxyServerAddress()
        {
            return this.settings.GetAttribute("proxy");
        }

        //******************************************************************
        public void LogException(Exception exception)
        {
            Console.Error.WriteLine("{0:u} EXCEPTION {1}", DateTime.UtcNow, exception);
        }

        public void LogError(string message)
        {
            Console.Error.WriteLine("{0:u} ERROR {1}", DateTime.UtcNow, message);
        }

        public void LogMessage(string message)
        {
            Console.Error.WriteLine("{0:u} {1}", DateTime.UtcNow, message);
        }

        //******************************************************************
        private XmlElement GetOperation(string contractID, string operation)
        {
            XmlElement element;
            if (!this.operations.TryGetValue(contractID + "/" + operation, out element))
            {
                throw new ArgumentException(
                            string.Format("Client contract {0} has no operation {1}.", contractID, operation));
            }

            return element;
        }
    }
}
