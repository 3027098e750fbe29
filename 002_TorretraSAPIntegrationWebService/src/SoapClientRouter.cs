/*
 * Sends one outgoing SOAP call for a contract and returns the markup found inside the reply's
 * Body. SendRequestAndRouteReply gets the endpoint, action, timeout, credentials and optional
 * proxy from the exchange service held by the base class. It builds a POST request through the
 * nested protocol wrapper, writes the message into a new envelope, then parses the reply with the
 * base class reader. Each step is logged, and any exception is logged once and rethrown to the
 * caller.
 */
namespace Torretra.SAPIntegration.WebServices
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Web;
    using System.Xml;

    using Torretra.MWS.Common.Interfaces;
    using Torretra.SAPIntegration.Interfaces;

    /// <summary>
    /// Client-side router. WebServicesHelper.RequestRemouteAsmx creates one per call and disposes
    /// it once the reply string has been returned.
    /// </summary>
    internal class SoapClientRouter : SoapRouterBase
    {
        public SoapClientRouter(IAppServerGlobal appServer, ISAPDataExchangeService sapService)
            : base(appServer, sapService)
        {
        }

        //******************************************************************
        protected override bool CanProcessContract(string contractID)
        {
            return this.SAPService.IsContractClient(contractID);
        }

        //******************************************************************
        public override string SendRequestAndRouteReply(
                            string contractID, 
                            string operation, 
                            string message)
        {
            // The protocol object is only used as a factory that turns its timeout, credentials
            // and proxy into a configured request and response. Disposing it ends its part in this
            // one call.
            using (SoapClientProtocol proto = new SoapClientProtocol())
            {
                this.LogMsg("Start to process send message");

                WebRequest request = null;
                string response = string.Empty;
                try
                {
                    string soapLoc = 
                        this.SAPService.GetContractLocation(contractID, operation);

                    // The stored location is HTML-decoded first, so "&amp;" in a query becomes
                    // "&". The result must be an absolute URI.
                    soapLoc = HttpUtility.HtmlDecode(soapLoc);

                    this.LogMsg("Remote WebService location - " + soapLoc);

                    // A relative or malformed location throws UriFormatException here, which the
                    // outer catch logs and rethrows.
                    Uri uri = new Uri(soapLoc);

                    // Timeout, credentials and proxy are properties of the protocol object, so
                    // they are assigned before GetWebRequest below builds the request from them.
                    proto.Timeout = this.SAPService.GetRequestTimeout();
                    this.LogMsg("Timeout of response (in milliseconds) - " + proto.Timeout);

                    proto.Credentials = this.SAPService.GetSAPCredentials();
                    this.LogMsg("Credentials of response - " + proto.Credentials.ToString());

                    // Allows a request to be sent via a proxy server
                    string proxy = this.SAPService.GetProxyServerAddress();
                    this.LogMsg("Proxy server - " + proxy);

                    // A null or empty address leaves the protocol's default proxy alone. The true
                    // argument makes local addresses bypass the configured proxy.
                    if (!string.IsNullOrEmpty(proxy))
                    {
                        proto.Proxy = new WebProxy(proxy, true);
                    }

                    request = proto.GetWebRequest(uri);
                    this.LogMsg("WebRequest was created");

                    string soapAction = this.SAPService.GetContractAction(contractID, operation);
                    this.LogMsg("SoapAction for request is " + soapAction);

                    // The action is escaped first; InitRequest then wraps the escaped text in
                    // quotes for the header.
                    InitRequest(
                        request,
                        UrlEncoder.EscapeString(soapAction, System.Text.Encoding.UTF8));
                    this.LogMsg("WebRequest was initialized");                  

                    // The body has to be fully written and the stream closed before GetWebResponse
                    // sends the request. The finally block still closes it when writing the
                    // envelope fails.
                    Stream requestStream = request.GetRequestStream();
                    this.LogMsg("WebRequest stream was initialized");
                    try
                    {
                        this.WriteRequestMessageData(requestStream, message);
                    }
                    finally
                    {
                        requestStream.Close();
                    }
                    this.LogMsg("Message has been written into WebRequest");

                    // Returns a web response using a synchronous request for the specified web request
                    WebResponse resp = proto.GetWebResponse(request);
                    this.LogMsg("WebResponse was initialized");

                    Stream responseStream = null;
                    try
                    {
                        // An XmlException from parsing the reply is wrapped in an
                        // InvalidOperationException, with the parser error kept as the inner
                        // exception.
                        try
                        {
                            responseStream = resp.GetResponseStream();
                            this.LogMsg("WebResponse stream was initialized");

                            // Deserialize
                            response = this.ReadResponseMessageData(resp, responseStream);
                            this.LogMsg("Response message was read");
                        }
                        catch (XmlException ex)
                        {
                            throw new InvalidOperationException("Response is not well-formed XML.", ex);
                        }
                    }
                    finally
                    {
                        // The stream is still null if GetResponseStream itself threw.
                        if (responseStream != null)
                        {
                            responseStream.Close();
                        }
                    }
                    this.LogMsg(string.Format("Messaging for action {0} is over", soapAction));
                }
                catch (Exception exception)
                {
                    // The exception goes to the service log here and then propagates to the
                    // caller, which gets no reply string.
                    this.LogException(exception);
                    throw exception;
                }

                return response;
            }
        }

        //******************************************************************
        private void InitRequest(WebRequest request, string soapAction)
        {
            // Marks the body as UTF-8 XML sent by POST, then sets the SOAPAction header to the
            // action wrapped in double quotes. For example, urn:x:Op is sent as "urn:x:Op". The
            // builder capacity of Length + 2 leaves room for exactly the two quotes.
            request.ContentType = ContentType.Compose("text/xml", Encoding.UTF8);
            request.Method = "POST";

            // The header is added only when absent, so Headers.Add never appends a second value to
            // one already present.
            if (request.Headers["SOAPAction"] == null)
            {
                StringBuilder builder = new StringBuilder(soapAction.Length + 2);
                builder.Append("\"");
                builder.Append(soapAction);
                builder.Append("\"");

                request.Headers.Add("SOAPAction", builder.ToString());
            }
        }
    }
}
