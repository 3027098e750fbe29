/*
 * TestAppServer plays both the application server and its data-exchange service with fixed
 * contract answers, and TestWorkerRequest plays one HTTP request inside a real HttpContext. A test
 * builds a TestWorkerRequest, hands its Context or Context.Request to WebServicesHelper and
 * flushes the response. It then reads Status, ContentType and Body, which the response overrides
 * fill, and checks Imported on the server.
 */
namespace Torretra.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Web;

    using Torretra.MWS.Common.Interfaces;
    using Torretra.SAPIntegration.Interfaces;

    /// <summary>
    /// The application server as the tests hand it in: its data-exchange service holds one server
    /// contract, "Orders", and one client contract, "Send", and records the last import.
    /// </summary>
    internal class TestAppServer : IAppServerGlobal, ISAPDataExchangeService
    {
        /// <summary>
        /// Null until RequestRemouteAsmxTests sets it to its listener's address.
        /// </summary>
        public string Location;
        /// <summary>
        /// Returned for every operation; a test may replace it to check how the action is escaped.
        /// </summary>
        public string Action = "http://tempuri.org/Send";
        /// <summary>
        /// Stays null until ImportDocument runs, so a test can tell that nothing was imported.
        /// </summary>
        public string Imported;

        public object GetRemoteService(string serviceType)
        {
            // Gives itself when the named type is one it implements or is, so the one object
            // serves both roles.
            return Type.GetType(serviceType).IsInstanceOfType(this) ? this : null;
        }

        public bool IsContractServer(string contractID) { return contractID == "Orders"; }
        public bool IsContractClient(string contractID) { return contractID == "Send"; }
        /// <summary>
        /// Only the placeholder, so a WSDL test sees exactly what replaced it.
        /// </summary>
        public string GetContractDescription(string contractID) { return "<address location=\"%ServiceObjectURL%\"/>"; }

        public string ImportDocument(string contractID, string action, string message)
        {
            // For example "Orders|Import|<Order n="1" />", the form WebServicesHelperTests
            // expects.
            this.Imported = contractID + "|" + action + "|" + message;
            return "<Imported/>";
        }

        public string GetContractLocation(string contractID, string operation) { return this.Location; }
        public string GetContractAction(string contractID, string operation) { return this.Action; }
        public int GetRequestTimeout() { return 10000; }
        public ICredentials GetSAPCredentials() { return new NetworkCredential(); }
        public string GetProxyServerAddress() { return null; }
        public void LogException(Exception exception) { }
        public void LogError(string message) { }
        public void LogMessage(string message) { }
    }

    /// <summary>
    /// One request to http://localhost/svc/{path} as the ASP.NET pipeline hands it over, and the
    /// response that the handler sends back.
    /// </summary>
    internal class TestWorkerRequest : HttpWorkerRequest
    {
        private readonly string verb;
        private readonly string path;
        private readonly string query;
        private readonly byte[] body;
        private readonly Dictionary<string, string> headers;
        private readonly MemoryStream output = new MemoryStream();

        public readonly HttpContext Context;
        public int Status = 200;
        public string ContentType;

        public TestWorkerRequest(string verb, string pathAndQuery, string body = "", Dictionary<string, string> headers = null)
        {
            // Splits at the first '?' only: "Orders?wsdl" gives path /svc/Orders and query "wsdl",
            // and no '?' gives an empty query.
            string[] parts = pathAndQuery.Split(new[] { '?' }, 2);
            this.verb = verb;
            this.path = "/svc/" + parts[0];
            this.query = parts.Length > 1 ? parts[1] : string.Empty;
            this.body = Encoding.UTF8.GetBytes(body);
            this.headers = headers ?? new Dictionary<string, string>();
            // Content-Length always follows the UTF-8 body, replacing any given value, so the
            // pipeline takes exactly the preloaded bytes.
            this.headers["Content-Length"] = this.body.Length.ToString();
            this.Context = new HttpContext(this);
        }

        public string Body
        {
            // Holds only what reached SendResponseFromMemory, so it stays empty until the buffered
            // response is flushed.
            get { return Encoding.UTF8.GetString(this.output.ToArray()); }
        }

        public override string GetUriPath() { return this.path; }
        public override string GetQueryString() { return this.query; }
        public override string GetRawUrl() { return this.query.Length > 0 ? this.path + "?" + this.query : this.path; }
        public override string GetHttpVerbName() { return this.verb; }
        public override string GetHttpVersion() { return "HTTP/1.0"; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }
        public override int GetRemotePort() { return 50000; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return 80; }
        public override string GetServerName() { return "localhost"; }
        public override byte[] GetPreloadedEntityBody() { return this.body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            string value;
            // Known headers are stored under their standard names, such as "Content-Type", and a
            // missing one gives null.
            this.headers.TryGetValue(GetKnownRequestHeaderName(index), out value);
            return value;
        }

        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            this.headers.TryGetValue(name, out value);
            return value;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> unknown = new List<string[]>();
            foreach (KeyValuePair<string, string> header in this.headers)
            {
                // Headers with a known index are left out, so SOAPAction is listed here while
                // Content-Type and Content-Length come through GetKnownRequestHeader.
                if (GetKnownRequestHeaderIndex(header.Key) < 0)
                {
                    unknown.Add(new[] { header.Key, header.Value });
                }
            }

            return unknown.ToArray();
        }

        /// <summary>
        /// Tests read Status after a flush, and it stays 200 when no status is sent.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) { this.Status = statusCode; }

        public override void SendKnownResponseHeader(int index, string value)
        {
            // Only Content-Type is kept from the response headers.
            if (index == HeaderContentType)
            {
                this.ContentType = value;
            }
        }

        public override void SendUnknownResponseHeader(string name, string value) { }
        public override void SendResponseFromMemory(byte[] data, int length) { this.output.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length) { }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { }
    }
}
