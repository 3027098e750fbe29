/*
 * Compose writes a Content-Type value and the two readers take one apart. A value is split on ';':
 * the first piece is the media type that IsSoap compares, and each later piece may be a name=value
 * parameter. GetParameter matches those names without regard to case for GetEncoding.
 */
namespace Torretra.SAPIntegration.WebServices
{
    using System;
    using System.Text;

    /// <summary>
    /// Builds and reads HTTP Content-Type values: "type/subtype; charset=name".
    /// </summary>
    internal class ContentType
    {
        //******************************************************************
        internal static string Compose(string contentType, Encoding encoding)
        {
            // "text/xml" with UTF-8 gives "text/xml; charset=utf-8".
            return contentType + "; charset=" + encoding.WebName;
        }

        //******************************************************************
        internal static Encoding GetEncoding(string contentType)
        {
            // The charset parameter's encoding, or null when there is none or it is not known.
            string charset = GetParameter(contentType, "charset");
            // A null Content-Type, a missing charset and an empty one such as "charset=" all end
            // here.
            if (string.IsNullOrEmpty(charset))
            {
                return null;
            }

            // An unknown name such as "charset=bogus" makes Encoding.GetEncoding throw
            // ArgumentException, which becomes the same null.
            try
            {
                return Encoding.GetEncoding(charset);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        //******************************************************************
        internal static bool IsSoap(string contentType)
        {
            // The SOAP 1.1 and 1.2 types, whatever their parameters and case.
            string type = contentType == null ? null : contentType.Split(';')[0].Trim();
            return string.Equals(type, "text/xml", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(type, "application/soap+xml", StringComparison.OrdinalIgnoreCase);
        }

        //******************************************************************
        private static string GetParameter(string contentType, string name)
        {
            if (contentType == null)
            {
                return null;
            }

            string[] parts = contentType.Split(';');
            // Starts at 1 because parts[0] is the media type.
            for (int i = 1; i < parts.Length; i++)
            {
                int index = parts[i].IndexOf('=');
                // index > 0 skips pieces without '=' and pieces that begin with it.
                if (index > 0 &&
                    string.Equals(parts[i].Substring(0, index).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    // The first match wins, and 'charset="UTF-8"' is trimmed and unquoted to
                    // UTF-8.
                    return parts[i].Substring(index + 1).Trim().Trim('"');
                }
            }

            return null;
        }
    }
}
