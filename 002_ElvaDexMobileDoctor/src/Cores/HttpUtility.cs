/*
 * Parses a URL query string into a name-to-value dictionary. The two-argument overload rejects
 * null arguments, returns an empty HttpQSCollection for "" or a lone "?", strips one leading '?'
 * and hands a new collection to the three-argument overload. That overload HTML-decodes the text,
 * walks it one '&'-separated segment at a time and URL-decodes each name and value into the
 * dictionary it is given. The object returned is an HttpQSCollection, whose ToString joins the
 * stored pairs back into "name=value" form.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace ElvaDex.Mobile.Doctor.Cores
{
    public sealed class HttpUtility
    {
        /// <summary>
        /// Dictionary whose ToString writes the stored, already decoded names and values in
        /// enumeration order, without URL-encoding them again.
        /// </summary>
        private sealed class HttpQSCollection : Dictionary<string, string>
        {
            public override string ToString()
            {
                if (Count == 0)
                {
                    return "";
                }

                var sb = new StringBuilder();
                var keys = Keys;
                foreach (var key in keys)
                {
                    sb.AppendFormat("{0}={1}&", key, this[key]);
                }

                // Removes the '&' appended after the last pair, so {a:1, b:2} gives "a=1&b=2"
                // rather than "a=1&b=2&".
                if (sb.Length > 0)
                {
                    sb.Length--;
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Defaults the encoding to UTF-8.
        /// </summary>
        public static Dictionary<string, string> ParseQueryString(string query)
        {
            return ParseQueryString(query, Encoding.UTF8);
        }

        public static Dictionary<string, string> ParseQueryString(string query, Encoding encoding)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }

            // Default url-decoding ignore '?' char
            if (query.Length == 0 || (query.Length == 1 && query[0] == '?'))
            {
                return new HttpQSCollection();
            }

            if (query[0] == '?')
            {
                query = query.Substring(1);
            }

            var result = new HttpQSCollection();
            ParseQueryString(query, encoding, result);

            return result;
        }

        /// <summary>
        /// Fills the caller's dictionary instead of creating one, so parsed pairs are added to any
        /// entries it already holds.
        /// </summary>
        public static void ParseQueryString(string query, Encoding encoding, Dictionary<string, string> result)
        {
            // Returning here keeps the decoded[namePos] read on the first pass inside the string.
            if (query.Length == 0)
            {
                return;
            }

            // HTML entities are decoded before splitting, so "&amp;" acts as a pair separator.
            string decoded = WebUtility.HtmlDecode(query);
            int decodedLength = decoded.Length;
            int namePos = 0;
            bool first = true;
            // Each pass consumes one segment; namePos becomes -1 when the last segment has been
            // read.
            while (namePos <= decodedLength)
            {
                int valuePos = -1, valueEnd = -1;
                // Only the first '=' before the next '&' splits name from value, and a later '='
                // stays in the value, so "a=b=c" yields name "a" and value "b=c".
                for (int q = namePos; q < decodedLength; q++)
                {
                    if (valuePos == -1 && decoded[q] == '=')
                    {
                        valuePos = q + 1;
                    }
                    else
                    {
                        if (decoded[q] == '&')
                        {
                            valueEnd = q;
                            break;
                        }
                    }
                }

                // On the first pass only, a '?' still at the start of the decoded text is skipped
                // so it does not become part of the first name.
                if (first)
                {
                    first = false;

                    if (decoded[namePos] == '?')
                    {
                        namePos++;
                    }
                }

                string name;
                // With no '=', valuePos falls back to the segment start so the Substring below
                // still gets a valid range.
                if (valuePos == -1)
                {
                    name = null;
                    valuePos = namePos;
                }
                else
                {
                    // The length valuePos - namePos - 1 leaves out the '=' itself: "a=1" gives
                    // Substring(0, 1), which is "a".
                    name = WebUtility.UrlDecode(decoded.Substring(namePos, valuePos - namePos - 1));
                }

                // For "a=1&b=2", the first pass finds '=' at 1 and '&' at 3, which gives "a", "1"
                // and a next namePos of 4. The second pass finds no '&', so namePos becomes -1,
                // valueEnd becomes 7, the value is "2" and the loop ends.
                if (valueEnd < 0)
                {
                    namePos = -1;
                    valueEnd = decoded.Length;
                }
                else
                {
                    namePos = valueEnd + 1;
                }

                // UrlDecode turns %XX sequences and '+' into characters; this runs after the HTML
                // decoding, on each segment separately.
                string value = WebUtility.UrlDecode(decoded.Substring(valuePos, valueEnd - valuePos));

                // A pair without '=' (or the empty one after a trailing '&') has no name and is
                // skipped. Add throws ArgumentException when a name repeats.
                if (name != null)
                {
                    result.Add(name, value);
                }
                if (namePos == -1)
                {
                    break;
                }
            }
        }

    }
}
