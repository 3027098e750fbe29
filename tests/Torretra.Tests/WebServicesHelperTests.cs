/*
 * Drives the server-side helpers through TestWorkerRequest and a fresh TestAppServer per test,
 * where "Orders" is the only server contract. The tests cover the WSDL check and reply, a SOAP
 * import answered in an envelope, an envelope without Body, and a call for another contract that
 * is left alone.
 */
namespace Torretra.Tests
{
    using System.Collections.Generic;
    using System.Xml;

    using Torretra.SAPIntegration.WebServices;
    using Xunit;

    /// <summary>
    /// The server side, called as the application server's pipeline calls it.
    /// </summary>
    public class WebServicesHelperTests
    {
        private const string EnvelopeNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly TestAppServer appServer = new TestAppServer();

        private bool IsWsdlRequest(string verb, string pathAndQuery)
        {
            return WebServicesHelper.IsCanWsdlRequestHandled(
                        this.appServer, new TestWorkerRequest(verb, pathAndQuery).Context.Request);
        }

        private static TestWorkerRequest SoapCall(string contract, string envelopeContent)
        {
            // A SOAP 1.1 call: an XML declaration, an envelope in the SOAP 1.1 namespace, UTF-8
            // text/xml and a quoted SOAPAction, with the given content inside the envelope.
            return new TestWorkerRequest(
                        "POST",
                        contract,
                        "<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"" + EnvelopeNs + "\">" + envelopeContent + "</soap:Envelope>",
                        new Dictionary<string, string>
                        {
                            { "Content-Type", "text/xml; charset=utf-8" },
                            { "SOAPAction", "\"http://tempuri.org/Orders/Import\"" },
                        });
        }

        [Fact]
        public void OnlyAGetOfWsdlForAServerContractIsAWsdlRequest()
        {
            // Together these cases fix the rule: GET only, a query of exactly "wsdl" in any case
            // with no value or other parameter, and a path naming a server contract.
            Assert.True(this.IsWsdlRequest("GET", "Orders?wsdl"));
            Assert.True(this.IsWsdlRequest("GET", "Orders?WSDL"));
            Assert.False(this.IsWsdlRequest("GET", "Orders?wsdl=1"));
            Assert.False(this.IsWsdlRequest("GET", "Orders?x&wsdl"));
            Assert.False(this.IsWsdlRequest("GET", "Orders"));
            Assert.False(this.IsWsdlRequest("POST", "Orders?wsdl"));
            Assert.False(this.IsWsdlRequest("GET", "Other?wsdl"));
        }

        [Fact]
        public void WsdlRequestGetsTheDescriptionWithTheServiceAddress()
        {
            TestWorkerRequest request = new TestWorkerRequest("GET", "Orders?wsdl");

            Assert.True(WebServicesHelper.HandleWsdlRequest(this.appServer, request.Context));

            // %ServiceObjectURL% becomes the request's own URL without the query, built from the
            // worker's server name and path.
            Assert.Equal("<address location=\"http://localhost/svc/Orders\"/>", request.Body);
            Assert.StartsWith("text/xml", request.ContentType);
        }

        [Fact]
        public void SoapCallIsImportedAndAnsweredInAnEnvelope()
        {
            TestWorkerRequest request = SoapCall("Orders", "<soap:Header><h/></soap:Header><soap:Body><Order n=\"1\"/></soap:Body>");

            Assert.True(WebServicesHelper.IsCanAsmxRequestHandled(this.appServer, request.Context.Request));
            Assert.True(WebServicesHelper.HandleAsmxRequest(this.appServer, request.Context));
            // The response is buffered, and flushing pushes it into the worker, whose fields are
            // read next.
            request.Context.Response.Flush();

            // The action is "Import", the last segment of the quoted SOAPAction. The message is
            // the Body's inner XML reserialized, hence "<Order n="1" />".
            Assert.Equal("Orders|Import|<Order n=\"1\" />", this.appServer.Imported);
            Assert.Equal("text/xml; charset=utf-8", request.ContentType);
            XmlDocument reply = new XmlDocument();
            reply.LoadXml(request.Body);
            // The reply envelope declares the xsd prefix, and its Body holds what ImportDocument
            // returned.
            Assert.Equal("http://www.w3.org/2001/XMLSchema", reply.DocumentElement.GetAttribute("xmlns:xsd"));
            Assert.Equal("<Imported />", reply.DocumentElement["Body", EnvelopeNs].InnerXml);
        }

        [Fact]
        public void EnvelopeWithoutBodyGetsAPlainTextFault()
        {
            TestWorkerRequest request = SoapCall("Orders", "<soap:Header/>");

            Assert.True(WebServicesHelper.HandleAsmxRequest(this.appServer, request.Context));
            request.Context.Response.Flush();

            // A missing Body is answered before any import, with status 500 and plain text rather
            // than a SOAP fault.
            Assert.Null(this.appServer.Imported);
            Assert.Equal(500, request.Status);
            Assert.Equal("text/plain; charset=utf-8", request.ContentType);
            Assert.Contains("Missing required soap:Body element", request.Body);
        }

        [Fact]
        public void CallForAContractThatIsNotAServerContractIsLeftUnhandled()
        {
            TestWorkerRequest request = SoapCall("Other", "<soap:Body><Order/></soap:Body>");

            // None of the three helpers claims the call and nothing is written, so the response
            // keeps its default 200 and empty body.
            Assert.False(WebServicesHelper.IsCanAsmxRequestHandled(this.appServer, request.Context.Request));
            Assert.False(WebServicesHelper.HandleAsmxRequest(this.appServer, request.Context));
            Assert.False(WebServicesHelper.HandleWsdlRequest(this.appServer, request.Context));
            request.Context.Response.Flush();

            Assert.Null(this.appServer.Imported);
            Assert.Equal(200, request.Status);
            Assert.Equal(string.Empty, request.Body);
        }
    }
}
