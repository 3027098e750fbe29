namespace Torretra.SAPIntegration.WebServices
{
    using System.Text;

    /// <summary>
    /// Escapes a string for use as a URI, such as a SOAPAction.
    /// </summary>
    internal class UrlEncoder
    {
        // Printable ASCII characters that can't stand in a URI.
        private const string UnsafeChars = "\"<>\\^`{|}";

        //******************************************************************
        internal static string EscapeString(string s, Encoding e)
        {
            // Control characters, spaces, non-ASCII letters and the unsafe characters become the
            // %XX escapes of their bytes in e; the rest, "%" included, is kept as it is.
            if (s == null)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c > ' ' && c < 0x7f && UnsafeChars.IndexOf(c) < 0)
                {
                    builder.Append(c);
                    continue;
                }

                // A surrogate pair is one character of two chars.
                int count = char.IsHighSurrogate(c) && i + 1 < s.Length ? 2 : 1;
                foreach (byte b in e.GetBytes(s.Substring(i, count)))
                {
                    builder.AppendFormat("%{0:X2}", b);
                }

                i += count - 1;
            }

            return builder.ToString();
        }
    }
}
