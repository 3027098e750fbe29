/*
 * Supplies the fixed namespace URIs of the SOAP 1.1 envelope and encoding and of XML Schema and
 * XML Schema instance. The routers use the envelope namespace to find and build soap:Envelope and
 * soap:Body, and the schema ones to declare the xsi and xsd prefixes.
 */
namespace Torretra.SAPIntegration.WebServices
{
    internal class UriNamespaces
    {
        /// <summary>
        /// Gets the envelope namespace URI.
        /// </summary>
        /// <value>The envelope namespace URI.</value>
        internal static string EnvelopeNs
        {
            get { return "http://schemas.xmlsoap.org/soap/envelope/"; }
        }

        internal static string EncodingNs
        {
            get { return "http://schemas.xmlsoap.org/soap/encoding/"; }
        }

        internal static string XMLSchemaNs
        {
            get { return "http://www.w3.org/2001/XMLSchema"; }
        }

        internal static string XMLSchemaInstanceNs
        {
            get { return "http://www.w3.org/2001/XMLSchema-instance"; }
        }
    }
}
