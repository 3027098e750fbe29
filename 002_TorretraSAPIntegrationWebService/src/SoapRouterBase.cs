/*
 * Shared machinery for SOAP routing. It extracts the markup inside the Body of an incoming request
 * or an HTTP reply, wraps a string in a new envelope for a request stream or a response, and
 * writes plain XML or exception text to the HTTP response. Subclasses override CanProcessContract
 * and either RouteRequestAndSendReply for the server side or SendRequestAndRouteReply for the
 * client side; the base versions answer false or an empty string. The constructor requires an
 * application server and resolves the exchange service from it when none is passed. Dispose drops
 * both references, after which the logging helpers do nothing. Readers for incoming requests carry
 * a read deadline, while readers for replies have none.
 */
namespace Torretra.SAPIntegration.WebServices
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Web;
    using System.Web.Services.Configuration;
    using System.Web.Services.Protocols;
    using System.Xml;

    using Torretra.MWS.Common.Interfaces;
    using Torretra.SAPIntegration.Interfaces;

    internal abstract class SoapRouterBase : IDisposable
    {
        /// <summary>
        /// Buffer size requested for the writers that produce outgoing envelopes.
        /// </summary>
        private const int TransmitBufferSize = 1024;
        /// <summary>
        /// Floor applied to every reader and writer buffer. For example, a 100-byte ContentLength
        /// still gets a 512-character buffer.
        /// </summary>
        private const int MinBufferSize = 512;
        /// <summary>
        /// Reader buffer used when the content length is unknown, which is reported as -1.
        /// </summary>
        private const int DefaultWorkingBufferSize = 8000;
        /// <summary>
        /// Cap on the reader buffer. A 40000-byte body is read through a 16000-character buffer.
        /// </summary>
        private const int MaxWorkingBufferSize = 16000;
        /// <summary>
        /// Message of the exception thrown when a writer factory returns null.
        /// </summary>
        private const string WebNullXmlWriter = "WebNullXmlWriter";

        private IAppServerGlobal _appServer;
        private ISAPDataExchangeService _sapService;

        /// <summary>
        /// Makes the protected GetWebRequest and GetWebResponse of HttpWebClientProtocol callable
        /// from the client router. That router can then write its own envelope between creating the
        /// request and fetching the response.
        /// </summary>
        internal class SoapClientProtocol : System.Web.Services.Protocols.HttpWebClientProtocol
        {
            internal new WebRequest GetWebRequest(Uri uri)
            {
                return base.GetWebRequest(uri);
            }

            internal new WebResponse GetWebResponse(WebRequest request)
            {
                return base.GetWebResponse(request);
            }
        }

        //******************************************************************
        internal class SoapEnvelopeReader : XmlTextReader
        {
            /// <summary>
            /// Absolute deadline in UTC ticks, not a duration. GetXmlReader(HttpRequest) computes
            /// it as the current time plus the configured read timeout.
            /// </summary>
            private long readerDeadline;

            internal SoapEnvelopeReader(TextReader input, long timeout) : base(input)
            {
                this.readerDeadline = timeout;
            }

            internal SoapEnvelopeReader(Stream input, long timeout) : base(input)
            {
                this.readerDeadline = timeout;
            }

            /// <summary>
            /// Each overridden entry point checks the deadline before delegating. A slow or large
            /// envelope therefore fails with InvalidOperationException at the next read after the
            /// deadline, not in the middle of a read already under way.
            /// </summary>
            public override bool Read()
            {
                this.CheckTimeout();
                return base.Read();
            }

            public override bool MoveToNextAttribute()
            {
                this.CheckTimeout();
                return base.MoveToNextAttribute();
            }

            public override System.Xml.XmlNodeType MoveToContent()
            {
                this.CheckTimeout();
                return base.MoveToContent();
            }

            public override string ReadInnerXml()
            {
                this.CheckTimeout();
                return base.ReadInnerXml();
            }

            private void CheckTimeout()
            {
                // Compares the current UTC tick count with the stored deadline. With a zero read
                // timeout, the deadline equals the creation time, so the first read after any
                // elapsed tick throws.
                if (DateTime.UtcNow.Ticks > this.readerDeadline)
                {
                    throw new InvalidOperationException("WebTimeout");
                }
            }   
        }

        //******************************************************************
        public SoapRouterBase(IAppServerGlobal appServer)
            : this(appServer, null)
        {
        }

        /// <summary>
        /// A null appServer is rejected. A null sapService is replaced by the service the
        /// application server returns for SAPServiceType, and if that is also null the constructor
        /// throws ArgumentException.
        /// </summary>
        public SoapRouterBase(IAppServerGlobal appServer, ISAPDataExchangeService sapService)
        {
            if (object.Equals(appServer, null))
            {
                throw new ArgumentException("Application server is null", "SoapServerRouter.ctor");
            }

            this._appServer = appServer;
            this._sapService = sapService;

            if (object.Equals(this._sapService, null))
            {
                this._sapService = (ISAPDataExchangeService)appServer.GetRemoteService(WebServicesHelper.SAPServiceType);
                if (object.Equals(this._sapService, null))
                {
                    throw new ArgumentException("SAP DataExchange service is null", "SoapServerRouter.ctor");
                }
            }
        }

        //******************************************************************
        internal IAppServerGlobal AppServer
        {
            get { return this._appServer; }
        }

        internal ISAPDataExchangeService SAPService
        {
            get { return this._sapService; }
        }

        //******************************************************************
        public virtual bool RouteRequestAndSendReply(HttpContext context)
        {
            // Base behavior reports the request as not handled.
            return false;
        }

        public virtual string SendRequestAndRouteReply(
                                        string contractID, 
                                        string operation, 
                                        string message)
        {
            return string.Empty;
        }

        //******************************************************************
        public virtual void Dispose()
        {
            // Clears both references. Afterwards the Log methods skip their work, and any direct
            // use of SAPService would throw NullReferenceException.
            this._appServer = null;
            this._sapService = null;
        }

        //******************************************************************
        // Common
        //******************************************************************
        protected string GetServiceObjectURL(Uri uri)
        {
            return uri.GetLeftPart(System.UriPartial.Path);
        }

        //******************************************************************
        protected virtual bool CanProcessContract(string contractID)
        {
            // By default no contract is accepted.
            return false;
        }

        //******************************************************************
        protected string GetSoapAction(HttpRequest request)
        {
            string soapAction = request.Headers["SOAPAction"];
            this.LogMsg(" (1) Request.Headers[\"SOAPAction\"] - " + soapAction);     
            
            if (!string.IsNullOrEmpty(soapAction))
            {
                // This decoded URI is built only for the log line; the ID below comes from the
                // undecoded text.
                Uri uri = new Uri(HttpUtility.UrlDecode(soapAction.Replace("\"", string.Empty)));
                this.LogMsg(string.Format(" (2) AbsoluteUri - {0}; AbsolutePath - {1}",
                                            uri.AbsoluteUri,
                                            uri.AbsolutePath));

                soapAction = WebServicesHelper.GetContractID(new Uri(soapAction.Replace("\"", string.Empty)));
                this.LogMsg(" (3) ContractID - " + soapAction);
            }

            return soapAction;
        }

        //******************************************************************
        protected string ReadRequestMessageData(HttpRequest request)
        {
            // Returns the markup inside the request's soap:Body, or an empty string for an empty
            // Body. The input stream position is saved before parsing and restored afterwards, so
            // the stream is left where it started for any later reader.
            string namespaceURI = UriNamespaces.EnvelopeNs;            
            long position = request.InputStream.Position;
            this.LogMsg(string.Format("HttpRequest.InputStream.Length - {0}; Position - {1}",
                                        request.InputStream.Length,
                                        position));

            XmlReader reader = this.GetXmlReader(request);
            if (object.Equals(reader, null))
            {
                throw new InvalidOperationException("Request message cannot be read: Message reader is null.");
            }

            // Skips the XML declaration, comments and whitespace so the check below sees the root
            // element.
            reader.MoveToContent();
            this.LogMsg(string.Format("HttpRequest message start element is {0}", reader.Name));

            //Cursor should be on the document element
            if (!reader.IsStartElement("Envelope", namespaceURI))
            {
                throw new InvalidOperationException("Request format is invalid: Missing required soap:Envelope element.");
            }

            // A self-closing <soap:Envelope/> cannot contain a Body.
            if (reader.IsEmptyElement)
            {
                throw new InvalidOperationException("Request format is invalid: Missing required soap:Body element.");
            }

            reader.ReadStartElement("Envelope", namespaceURI);
            // Each Skip consumes one whole element, for example a soap:Header with all its
            // children, until the Body start tag or the end of input is reached.
            reader.MoveToContent();

            // the reader may be at the Body element or there may be a Header element
            while (!reader.EOF && !reader.IsStartElement("Body", namespaceURI))
            {
                reader.Skip();
            }

            // Reaching the end of input means no child of the envelope was a Body.
            if (reader.EOF)
            {
                throw new InvalidOperationException("Request format is invalid: Missing required soap:Body element.");
            }

            this.LogMsg(string.Format("HttpRequest message element for reading is {0}", reader.Name));

            string message = string.Empty;
            // ReadInnerXml returns the children's markup without the Body tags themselves; a
            // self-closing Body keeps the empty string.
            if (!reader.IsEmptyElement)
            {
                message = reader.ReadInnerXml();
            }

            this.LogMsg(string.Format("HttpRequest message data is {0}", message));
            // Restores the saved position so the request stream reads the same after this call as
            // before it.
            request.InputStream.Position = position;

            return message;
        }

        //******************************************************************
        protected void WriteResponseMessageData(HttpResponse response, string message)
        {
            // Sets the content type before anything is written, then builds a soap:Envelope
            // declaring the soap, xsi and xsd prefixes. The message is parsed as its own XML
            // document and copied node by node into the Body, with default attributes included.
            response.ContentType = ContentType.Compose("text/xml", Encoding.UTF8);

            XmlWriter writer = this.GetXmlWriter(response, TransmitBufferSize);
            if (object.Equals(writer, null))
            {
                throw new InvalidOperationException(WebNullXmlWriter);
            }

            writer.WriteStartDocument();
            writer.WriteStartElement("soap", "Envelope", UriNamespaces.EnvelopeNs);
            // The explicit declarations put the xsi and xsd prefixes on the envelope, so copied
            // content can use them without declaring them itself.
            writer.WriteAttributeString("xmlns", "soap", null, UriNamespaces.EnvelopeNs);
            writer.WriteAttributeString("xmlns", "xsi", null, UriNamespaces.XMLSchemaInstanceNs);
            writer.WriteAttributeString("xmlns", "xsd", null, UriNamespaces.XMLSchemaNs);

            writer.WriteStartElement("Body", UriNamespaces.EnvelopeNs);

            using (StringReader stringReader = new StringReader(message))
            {
                using (XmlReader reader = XmlReader.Create(stringReader))
                {
                    writer.WriteNode(reader, true);
                }
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
            // Close Body, then Envelope, then push buffered text to the stream. The writer is
            // flushed but not closed, so the response stream stays open for the caller.
            writer.Flush();
        }

        //******************************************************************
        protected void WriteRequestMessageData(Stream stream, string message)
        {
            // Builds the same envelope as WriteResponseMessageData, but writes it to a raw request
            // stream. The caller closes that stream.
            XmlWriter writer = this.GetXmlWriter(stream, TransmitBufferSize);
            if (object.Equals(writer, null))
            {
                throw new InvalidOperationException(WebNullXmlWriter);
            }

            writer.WriteStartDocument();
            writer.WriteStartElement("soap", "Envelope", UriNamespaces.EnvelopeNs);
            writer.WriteAttributeString("xmlns", "soap", null, UriNamespaces.EnvelopeNs);
            writer.WriteAttributeString("xmlns", "xsi", null, UriNamespaces.XMLSchemaInstanceNs);
            writer.WriteAttributeString("xmlns", "xsd", null, UriNamespaces.XMLSchemaNs);

            writer.WriteStartElement("Body", UriNamespaces.EnvelopeNs);

            using (StringReader stringReader = new StringReader(message))
            {
                using (XmlReader reader = XmlReader.Create(stringReader))
                {
                    writer.WriteNode(reader, true);
                }
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Flush();
        }

        //******************************************************************
        protected string ReadResponseMessageData(WebResponse response, Stream responseStream)
        {
            // A response that is not an HttpWebResponse gets status -1, which passes the first
            // check and returns an empty string below.
            HttpWebResponse httpResponse = response as HttpWebResponse;

            int status = httpResponse != null ? (int)httpResponse.StatusCode : -1;
            this.LogMsg(string.Format("HttpWebResponse.StatusCode - {0}", status));

            // Any status from 300 up is rejected here except 400 and 500. For example, 302 or 404
            // throws a protocol-error WebException carrying a text description of the reply.
            if (status >= 300 && status != 500 && status != 400)
            {
                throw new WebException(
                        WebServiceExceptions.CreateResponseExceptionString(response, responseStream),
                        null,
                        System.Net.WebExceptionStatus.ProtocolError, 
                        httpResponse);
            }

            // For a 500 reply the body is not read at all.
            if (httpResponse == null || httpResponse.StatusCode == System.Net.HttpStatusCode.InternalServerError)
            {
                // Operation isn't OneWay but the reply message is empty
                return string.Empty;
            }

            // Only 2xx and 400 replies get this far. Non-SOAP content or a zero ContentLength
            // throws WebException for a 400 and InvalidOperationException otherwise. An unknown
            // length of -1 is not zero, so it continues to parsing. A 400 with a SOAP body is
            // parsed like a success.
            bool isSoap = ContentType.IsSoap(httpResponse.ContentType);
            if (!isSoap || isSoap && httpResponse != null && httpResponse.ContentLength.Equals(0))
            {
                // non-soap or empty ContentLength
                if (status == 400)
                {
                    throw new WebException(
                        WebServiceExceptions.CreateResponseExceptionString(httpResponse, responseStream), 
                        null, 
                        System.Net.WebExceptionStatus.ProtocolError, 
                        httpResponse);
                }
                else
                {
                    throw new InvalidOperationException(
                        WebServiceExceptions.CreateResponseOperationExceptionString(response, responseStream));
                }
            }

            // Built with no read deadline, so it is a plain XmlTextReader.
            XmlReader reader = this.GetXmlReader(httpResponse, responseStream);
            if (object.Equals(reader, null))
            {
                throw new InvalidOperationException("Response message cannot be read: Message reader is null.");
            }

            string namespaceURI = UriNamespaces.EnvelopeNs;

            reader.MoveToContent();

            //Cursor should be on the document element
            if (!reader.IsStartElement("Envelope", namespaceURI))
            {
                throw new InvalidOperationException("Response format is invalid: Missing required soap:Envelope element.");
            }

            // Unlike the request path, a self-closing envelope is not checked first. It simply
            // leads to the missing-Body error after the loop.
            reader.ReadStartElement("Envelope", namespaceURI);
            reader.MoveToContent();

            // the reader may be at the Body element or there may be a Header element
            while (!reader.EOF && !reader.IsStartElement("Body", namespaceURI))
            {
                reader.Skip();
            }

            if (reader.EOF)
            {
                throw new InvalidOperationException("Response format is invalid: Missing required soap:Body element.");
            }

            string message = string.Empty;
            if (!reader.IsEmptyElement)
            {
                message = reader.ReadInnerXml();
            }

            return message;
        }

        //******************************************************************
        protected virtual XmlReader GetXmlReader(HttpRequest request)
        {
            // Prepares a reader for an incoming request: encoding from the content type, buffer
            // size from ContentLength, and a deadline taken from the ReadTimeout setting of the
            // web services configuration section.
            Stream stream = request.InputStream;
            Encoding encoding = ContentType.GetEncoding(request.ContentType);
            int bufferSize = this.GetBufferSize(request.ContentLength);

            int readTimeout = WebServicesSection.Current.SoapEnvelopeProcessing.ReadTimeout;
            // ReadTimeout is in seconds. A negative setting counts as 0, which puts the deadline
            // at the current time.
            long readTimeoutTicks = (readTimeout < 0) ? 0L : (readTimeout * TimeSpan.TicksPerSecond);
            long utcNow = DateTime.UtcNow.Ticks;
            // Guards the addition against overflow. If now plus the timeout would exceed
            // long.MaxValue, the deadline becomes long.MaxValue, which also selects a plain reader
            // without timeout checks. For example, 30 seconds gives 300,000,000 ticks after now.
            long timeout = (long.MaxValue - readTimeoutTicks) <= utcNow ? long.MaxValue : (utcNow + readTimeoutTicks);

            return this.GetXmlReader(stream, encoding, bufferSize, timeout);
        }

        //******************************************************************
        protected virtual XmlReader GetXmlReader(WebResponse response, Stream responseStream)
        {
            Encoding encoding = ContentType.GetEncoding(response.ContentType);
            // ContentLength is a long; -1 (unknown) maps to the 8000 default.
            int bufferSize = this.GetBufferSize((int)response.ContentLength);

            // long.MaxValue means no deadline, so no timeout checks take place.
            return this.GetXmlReader(responseStream, encoding, bufferSize, long.MaxValue);
        }

        //******************************************************************
        protected virtual XmlWriter GetXmlWriter(HttpResponse response, int bufferSize)
        {
            return this.GetXmlWriter(response.OutputStream, bufferSize);
        }

        //******************************************************************
        protected virtual XmlWriter GetXmlWriter(Stream stream, int bufferSize)
        {
            // Writers always emit UTF-8 without a byte-order mark; requested sizes below 512 are
            // raised to 512.
            if (bufferSize < MinBufferSize)
            {
                bufferSize = MinBufferSize;
            }

            return new XmlTextWriter(new StreamWriter(stream, new UTF8Encoding(false), bufferSize));
        }

        //******************************************************************
        protected void WriteUtf8XmlString(HttpResponse response, string xml)
        {
            // Clear drops any body already buffered but keeps headers. The string is written
            // as-is, so it must already be the complete XML document.
            response.Clear();
            response.ContentType = "text/xml";

            // http://support.microsoft.com/kb/320829
            response.ContentEncoding = System.Text.Encoding.UTF8;

            response.Write(xml);
            try
            {
                // Response pipe may be closed if the client went away
                response.Flush();
            }
            catch (HttpException)
            {
            }
        }

        //******************************************************************
        // Protocol
        //******************************************************************
        protected void WriteException(HttpResponse response, Exception exception)
        {
            // Replaces any partial body and all headers with a plain-text 500 reply.
            response.Clear();
            response.ClearHeaders();
            response.ContentType = ContentType.Compose("text/plain", Encoding.UTF8);

            // Asks IIS to send this body as-is instead of substituting its own custom error page.
            response.TrySkipIisCustomErrors = true;
            response.StatusCode = 500;
            response.StatusDescription = HttpWorkerRequest.GetStatusDescription(response.StatusCode);

            // UTF-8 without a byte-order mark, matching the declared content type.
            using (StreamWriter writer = new StreamWriter(response.OutputStream, new UTF8Encoding(false)))
            {
                StringBuilder exceptionString = new StringBuilder();
                this.GenerateFaultString(exception, exceptionString);
                writer.WriteLine(exceptionString.ToString());
                writer.Flush();
            }
        }

        //******************************************************************
        // Logging methods
        //******************************************************************
        internal void LogException(Exception exception)
        {
            // All three log helpers do nothing once the service reference is gone or when there is
            // nothing to log. Text messages get a fixed prefix.
            if (!object.Equals(this.SAPService, null) && !object.Equals(exception, null))
            {
                this.SAPService.LogException(exception);
            }
        }

        internal void LogError(string msg)
        {
            if (!object.Equals(this.SAPService, null) && !string.IsNullOrEmpty(msg))
            {
                this.SAPService.LogError("SOAP-SAPIntegration: " + msg);
            }
        }

        internal void LogMsg(string msg)
        {
            if (!object.Equals(this.SAPService, null) && !string.IsNullOrEmpty(msg))
            {
                this.SAPService.LogMessage("SOAP-SAPIntegration: " + msg);
            }
        }

        //******************************************************************
        // Private methods
        //******************************************************************
        private XmlReader GetXmlReader(
            Stream stream, 
            Encoding encoding, 
            int bufferSize, 
            long timeout)
        {
            // Same 512-character floor as the writers. It applies only when a StreamReader is
            // created below.
            if (bufferSize < MinBufferSize)
            {
                bufferSize = MinBufferSize;
            }

            XmlTextReader reader;

            // With a known encoding, a StreamReader decodes the stream, though a byte-order mark
            // still takes precedence. Without one, XmlTextReader reads raw bytes and determines
            // the encoding itself, and bufferSize goes unused. A deadline other than long.MaxValue
            // selects SoapEnvelopeReader in either branch.
            if (encoding != null)
            {
                if (timeout == long.MaxValue)
                {
                    reader = new XmlTextReader(new StreamReader(stream, encoding, true, bufferSize));
                }
                else
                {
                    reader = new SoapEnvelopeReader(new StreamReader(stream, encoding, true, bufferSize), timeout);
                }
            }
            else
            {
                if (timeout == long.MaxValue)
                {
                    reader = new XmlTextReader(stream);
                }
                else
                {
                    reader = new SoapEnvelopeReader(stream, timeout);
                }
            }

            // A DTD in the input raises XmlException. With no resolver, no external resource is
            // fetched. Normalization makes attribute values and line endings follow XML
            // normalization rules.
            reader.ProhibitDtd = true;
            reader.Normalization = true;
            reader.XmlResolver = null; // prevent default System.Xml.XmlUrlResolver        

            return reader;
        }

        //******************************************************************
        private int GetBufferSize(int contentLength)
        {
            int bufferSize;
            // Maps a content length to a buffer size: -1 gives 8000, 3000 gives 3000, and 20000
            // gives 16000. Small values such as 0 are raised to 512 later by GetXmlReader.
            if (contentLength == -1)
            {
                bufferSize = SoapRouterBase.DefaultWorkingBufferSize;
            }
            else if (contentLength <= MaxWorkingBufferSize)
            {
                bufferSize = contentLength;
            }
            else
            {
                bufferSize = MaxWorkingBufferSize;
            }

            return bufferSize;
        }

        //******************************************************************
        private void GenerateFaultString(Exception e, StringBuilder builder)
        {
            // Appends the type name and HTML-encoded message, then recurses into the inner
            // exception after " ---> ", then the stack trace. An outer exception wrapping an
            // XmlException produces the outer text, the inner text with the inner stack, a
            // StackTraceEnd line, and finally the outer stack. A "<" in a message appears as
            // "&lt;".
            builder.Append(e.GetType().FullName);
            if (e.Message != null && e.Message.Length > 0)
            {
                builder.Append(": ");
                builder.Append(HttpUtility.HtmlEncode(e.Message));
            }

            if (e.InnerException != null)
            {
                builder.Append(" ---> ");
                this.GenerateFaultString(e.InnerException, builder);
                builder.Append(Environment.NewLine);
                builder.Append("   ");
                builder.Append("StackTraceEnd");
            }

            if (e.StackTrace != null)
            {
                builder.Append(Environment.NewLine);
                builder.Append(e.StackTrace);
            }
        }
    }
}
