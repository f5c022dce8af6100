using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Amazon.DynamoDBv2.Model;

namespace Renmelor.Agent.Instrumentation.AWS.DynamoDB
{
    /// <summary>
    /// Text forms of DynamoDB attributes. The same text is hashed by the writer (the DynamoDB
    /// processor, from the request it sends) and by the reader (the DynamoDB trigger, from the
    /// stream record), so it depends only on the attribute values, never on their order or on how
    /// the values were built.
    /// </summary>
    public static class DynamoDBUtils
    {
        /// <summary>
        /// A JSON-like text of the attributes, sorted by name (ordinal), each value written by its
        /// type: {"id":{"S":"1"},"n":{"N":"1.5"}}. Numbers are written the way DynamoDB stores
        /// them (no leading or trailing zeros, no exponent), sets are sorted, maps are sorted by
        /// key and lists keep their order. An empty map, an empty list and a value with no type
        /// set are all written as {}, because an empty collection read back from a stream record
        /// cannot tell which of them it was. A null dictionary gives null.
        /// </summary>
        public static string AttributesToString(Dictionary<string, AttributeValue> attributes)
        {
            if (attributes == null)
            {
                return null;
            }
            var sb = new StringBuilder(64);
            AppendMap(sb, attributes);
            return sb.ToString();
        }

        private static void AppendMap(StringBuilder sb, Dictionary<string, AttributeValue> map)
        {
            var names = new List<string>(map.Keys);
            names.Sort(StringComparer.Ordinal);
            sb.Append('{');
            for (int i = 0; i < names.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendString(sb, names[i]);
                sb.Append(':');
                AppendValue(sb, map[names[i]]);
            }
            sb.Append('}');
        }

        private static void AppendValue(StringBuilder sb, AttributeValue value)
        {
            if (value == null)
            {
                sb.Append("{}");
                return;
            }
            if (value.S != null)
            {
                sb.Append("{\"S\":");
                AppendString(sb, value.S);
                sb.Append('}');
            }
            else if (value.N != null)
            {
                sb.Append("{\"N\":");
                AppendString(sb, NormalizeNumber(value.N));
                sb.Append('}');
            }
            else if (value.B != null)
            {
                sb.Append("{\"B\":");
                AppendString(sb, ToBase64(value.B));
                sb.Append('}');
            }
            else if (value.IsBOOLSet)
            {
                sb.Append("{\"BOOL\":").Append(value.BOOL ? "true" : "false").Append('}');
            }
            else if (value.NULL)
            {
                sb.Append("{\"NULL\":true}");
            }
            else if (value.SS != null && value.SS.Count > 0)
            {
                AppendSet(sb, "SS", value.SS);
            }
            else if (value.NS != null && value.NS.Count > 0)
            {
                var numbers = new List<string>(value.NS.Count);
                foreach (string n in value.NS)
                {
                    numbers.Add(NormalizeNumber(n));
                }
                AppendSet(sb, "NS", numbers);
            }
            else if (value.BS != null && value.BS.Count > 0)
            {
                var blobs = new List<string>(value.BS.Count);
                foreach (MemoryStream b in value.BS)
                {
                    blobs.Add(ToBase64(b));
                }
                AppendSet(sb, "BS", blobs);
            }
            else if (value.M != null && value.M.Count > 0)
            {
                sb.Append("{\"M\":");
                AppendMap(sb, value.M);
                sb.Append('}');
            }
            else if (value.L != null && value.L.Count > 0)
            {
                sb.Append("{\"L\":[");
                for (int i = 0; i < value.L.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    AppendValue(sb, value.L[i]);
                }
                sb.Append("]}");
            }
            else
            {
                sb.Append("{}");
            }
        }

        private static void AppendSet(StringBuilder sb, string type, List<string> members)
        {
            var sorted = new List<string>(members.Count);
            foreach (string member in members)
            {
                sorted.Add(member ?? "");
            }
            sorted.Sort(StringComparer.Ordinal);
            sb.Append("{\"").Append(type).Append("\":[");
            for (int i = 0; i < sorted.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                AppendString(sb, sorted[i]);
            }
            sb.Append("]}");
        }

        private static string ToBase64(MemoryStream stream)
        {
            // ToArray takes the whole buffer whatever the stream position, as the SDK's marshaller
            // does when it sends the blob.
            return stream == null ? "" : Convert.ToBase64String(stream.ToArray());
        }

        private static void AppendString(StringBuilder sb, string text)
        {
            sb.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Writes a DynamoDB number the way the service gives it back: "+007.50" and "7.5E0" both
        /// give "7.5", "-0.0" gives "0", "1e2" gives "100". Text that is not a number is returned
        /// trimmed but otherwise unchanged.
        /// </summary>
        internal static string NormalizeNumber(string number)
        {
            string text = number.Trim();
            int pos = 0;
            bool negative = false;
            if (pos < text.Length && (text[pos] == '+' || text[pos] == '-'))
            {
                negative = text[pos] == '-';
                pos++;
            }

            var digits = new StringBuilder(text.Length);
            int integerDigits = 0;
            bool seenPoint = false;
            bool seenDigit = false;
            for (; pos < text.Length; pos++)
            {
                char c = text[pos];
                if (c >= '0' && c <= '9')
                {
                    digits.Append(c);
                    if (!seenPoint)
                    {
                        integerDigits++;
                    }
                    seenDigit = true;
                }
                else if (c == '.' && !seenPoint)
                {
                    seenPoint = true;
                }
                else
                {
                    break;
                }
            }
            if (!seenDigit)
            {
                return text;
            }

            long exponent = 0;
            if (pos < text.Length)
            {
                if ((text[pos] != 'e' && text[pos] != 'E')
                    || !long.TryParse(text.Substring(pos + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent)
                    || Math.Abs(exponent) > 1000)
                {
                    return text;
                }
            }

            // The value is 0.<digits> * 10^pointPosition once the leading zeros are gone.
            long pointPosition = integerDigits + exponent;
            string all = digits.ToString();
            int firstNonZero = 0;
            while (firstNonZero < all.Length && all[firstNonZero] == '0')
            {
                firstNonZero++;
            }
            if (firstNonZero == all.Length)
            {
                return "0";
            }
            pointPosition -= firstNonZero;
            string significant = all.Substring(firstNonZero).TrimEnd('0');

            var result = new StringBuilder(significant.Length + 8);
            if (negative)
            {
                result.Append('-');
            }
            if (pointPosition <= 0)
            {
                result.Append("0.").Append('0', (int)(-pointPosition)).Append(significant);
            }
            else if (pointPosition >= significant.Length)
            {
                result.Append(significant).Append('0', (int)(pointPosition - significant.Length));
            }
            else
            {
                result.Append(significant, 0, (int)pointPosition).Append('.').Append(significant, (int)pointPosition, significant.Length - (int)pointPosition);
            }
            return result.ToString();
        }
    }
}
