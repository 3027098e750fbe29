/*
 * xUnit builds the class anew for each test, so each test gets its own free loopback port and
 * listener, with the test server's client contract pointed there. Call serves one request on the
 * thread pool while RequestRemouteAsmx posts the message on the test thread. It returns what the
 * listener saw.
 */
namespace Torretra.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml;

    using Torretra.SAPIntegration.WebServices;
    using Xunit;

    /// <summary>
    /// The outgoing call, against a remote service of the test's own on 127.0.0.1.
    /// </summary>
    public class RequestRemouteAsmxTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly TestAppServer appServer = new TestAppServer();

        public RequestRemouteAsmxTests()
        {
            // Port 0 makes the system choose a free port, and stopping the TcpListener at once
            // frees that number for HttpListener.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            this.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.listener.Start();
            this.appServer.Location = "http://127.0.0.1:" + port + "/Orders";
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        /// <summary>
        /// Sends the message, answers it with the given reply, and returns the request as the remote
        /// service saw it: method, Content-Type, SOAPAction and body.
        /// </summary>
        private string[] Call(int status, string contentType, string reply, out string result)
        {
            Task<string[]> remote = Task.Run(() =>
            {
                // GetContext blocks until the call under test arrives, which is why this runs
                // apart from the calling thread.
                HttpListenerContext context = this.listener.GetContext();
                HttpListenerRequest request = context.Request;
                string[] seen =
                {
                    request.HttpMethod,
                    request.ContentType,
                    request.Headers["SOAPAction"],
                    new StreamReader(request.InputStream).ReadToEnd(),
                };

                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                return seen;
            });

            try
            {
                // The test server acts as both the application server and its data-exchange
                // service, and "Send" is its client contract.
                result = WebServicesHelper.RequestRemouteAsmx(this.appServer, this.appServer, "Send", "Import", "<Order n=\"1\"/>");
            }
            finally
            {
                // Waiting in finally lets the reply be written before an exception from the call
                // leaves the method. The wait is capped at ten seconds.
                remote.Wait(10000);
            }

            return remote.Result;
        }

        [Fact]
        public void MessageIsPostedInAnEnvelopeAndTheReplyBodyComesBack()
        {
            // The assertion on seen[2] expects this action quoted, with the space and the
            // non-ASCII letters as %XX escapes of their UTF-8 bytes.
            this.appServer.Action = "http://tempuri.org/Send/Importar ação";
            string result;

            string[] seen = this.Call(
                                200,
                                "text/xml; charset=utf-8",
                                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header/><s:Body><Done/></s:Body></s:Envelope>",
                                out result);

            // The result is the reply Body's content reserialized, hence the space in "<Done />".
            Assert.Equal("<Done />", result);
            Assert.Equal("POST", seen[0]);
            Assert.Equal("text/xml; charset=utf-8", seen[1]);
            Assert.Equal("\"http://tempuri.org/Send/Importar%20a%C3%A7%C3%A3o\"", seen[2]);
            XmlDocument request = new XmlDocument();
            request.LoadXml(seen[3]);
            Assert.Equal("<Order n=\"1\" />", request.DocumentElement["Body", "http://schemas.xmlsoap.org/soap/envelope/"].InnerXml);
        }

        [Fact]
        public void ReplyThatIsNotASoapAnswerIsReported()
        {
            string result;

            // A 404 HTML page surfaces as a WebException naming the status, while the 500 below
            // with a SOAP type gives an empty result instead.
            WebException notFound = Assert.Throws<WebException>(() => this.Call(404, "text/html", "missing", out result));
            Assert.Contains("404", notFound.Message);

            this.Call(500, "text/xml; charset=utf-8", "<fault/>", out result);
            Assert.Equal(string.Empty, result);

            // A 200 reply of a non-SOAP type throws, naming both the type received and the one
            // expected.
            InvalidOperationException wrongType = Assert.Throws<InvalidOperationException>(
                                                    () => this.Call(200, "text/html", "<p>hello</p>", out result));
            Assert.Contains("'text/html'", wrongType.Message);
            Assert.Contains("'text/xml; charset=utf-8'", wrongType.Message);
        }
    }
}
