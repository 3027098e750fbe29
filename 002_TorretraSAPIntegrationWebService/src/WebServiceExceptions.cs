using System;
using System.Text;
using System.IO;
using System.Net;
using System.Web.Services.Protocols;

namespace Torretra.SAPIntegration.WebServices
{
    class WebServiceExceptions
    {
        internal static string CreateResponseExceptionString(WebResponse response, Stream stream)
        {
            HttpWebResponse httpResponse;
            int status;

            if (response is HttpWebResponse)
            {
                // Usual error handling is by status, except for 500
                // Web methods return 500 for SoapExceptions, but typically with a soap body that contains the SoapException.
                httpResponse = (HttpWebResponse)response;
                status = (int)httpResponse.StatusCode;
                // Statuses below 400 and 500 fall through, so their body is read and returned as
                // the message.
                if (status >= 400 && status != 500)
                {
                    return String.Format("The request failed with HTTP status {0}: {1}.", status, httpResponse.StatusDescription);
                }
            }

            // Non-HTTP responses always reach this point, since the status check applies only to
            // HttpWebResponse.
            string responseString = ReadResponse(response, stream);

            // An empty body gives the fixed empty-response message instead of empty dashed
            // delimiters.
            if (responseString.Length > 0)
            {
                StringBuilder message = new StringBuilder();
                message.Append("The request failed with the error message:");
                message.Append(Environment.NewLine);
                message.Append("--");
                message.Append(Environment.NewLine);
                message.Append(responseString);
                message.Append(Environment.NewLine);
                message.Append("--");
                return message.ToString();
            }

            return "The request failed with an empty response.";
        }

        // This method is used to create an readable error message when a response operation fails due to unexpected content. 
        internal static string CreateResponseOperationExceptionString(WebResponse response, Stream stream)
        {
            string responseString = ReadResponse(response, stream);
            // This yields the SOAP 1.1 content type with a UTF-8 charset, shown for comparison
            // with the actual type.
            string expectedContentType = ContentType.Compose("text/xml", System.Text.Encoding.UTF8);
            StringBuilder message = new StringBuilder();
            message.AppendFormat("Client found response content type of '{0}', but expected '{1}'.", response.ContentType, expectedContentType);
            message.Append(Environment.NewLine);
            message.Append(responseString);

            return message.ToString();
        }

        /// <summary>
        /// Decodes the whole body using the charset from the response content type.
        /// </summary>
        internal static string ReadResponse(WebResponse response, Stream stream)
        {
            // Handle non-unicode response string for better readibility. Fall back to Encoding.Default if content type description does not specify encoding.
            Encoding encoding = ContentType.GetEncoding(response.ContentType);
            if (encoding == null)
                encoding = Encoding.Default;
            string responseString = string.Empty;
            // The reader is disposed here, which also closes the caller's stream, so it cannot be
            // read again afterwards; detecting a byte order mark overrides the chosen encoding.
            using(StreamReader reader = new StreamReader(stream, encoding, true))
        {
                responseString = reader.ReadToEnd();
            }
            return responseString;
        }
    }
}
