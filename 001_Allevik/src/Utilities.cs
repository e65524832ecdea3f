using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Allevik
{
    /// <summary>
    /// Provides utility related helper methods.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Returns the params array itself, without copying it. Casting the result back to an array
        /// allows the caller's elements to be changed.
        /// </summary>
        public static IEnumerable<T> CreateEnumerable<T>(params T[] elements)
        {
            return elements;
        }

        /// <summary>
        /// A default implementation for <see cref="JsonSerializer"/>.
        /// </summary>
        public static Lazy<JsonSerializer> DefaultJsonSerializer = new Lazy<JsonSerializer>(() =>
        {
            // Dates are written and read as UTC. Defaults and nulls are omitted, unknown JSON
            // members are ignored, and reference loops are skipped rather than raising an error.
            // Created once, on first use of Value.
            return new JsonSerializer
            {
                DateFormatString = @"yyyy-MM-dd'T'HH:mm:ss'Z'",
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateParseHandling = DateParseHandling.DateTime,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                FloatParseHandling = FloatParseHandling.Double,
                Formatting = Formatting.None,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
        });

        /// <summary>
        /// Converts a table of rows from columns from objects to Comma-Separated Values (RFC 4180).
        /// </summary>
        /// <param name="table">The data.</param>
        /// <returns>Comma-Separated Value data.</returns>
        public static string ConvertToCsv(IEnumerable<IEnumerable<object>> table)
        {
            var sb = new StringBuilder();
            var firstRow = true;
            foreach (var row in table)
            {
                // The CRLF goes between rows only, so no line ending follows the last row. An
                // empty table gives an empty string.
                if (!firstRow)
                    sb.Append("\r\n");
                var firstCell = true;
                foreach (var cell in row)
                {
                    if (!firstCell)
                        sb.Append(",");
                    // Convert.ToString returns an empty string for a null cell, so nulls become
                    // empty fields.
                    var s = Convert.ToString(cell);
                    // Only fields containing CR, LF, comma or a double quote are quoted. For
                    // example, a"b,c becomes "a""b,c" once inner quotes are doubled.
                    if (ContainsCsvReserved.IsMatch(s))
                    {
                        sb.Append("\"");
                        sb.Append(s.Replace("\"", "\"\""));
                        sb.Append("\"");
                    }
                    else
                        sb.Append(s);
                    firstCell = false;
                }
                firstRow = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shared static Regex. Regex matching may be called from several threads at once.
        /// </summary>
        private static Regex ContainsCsvReserved = new Regex(@"[\r\n,""]");

        /// <summary>
        /// Converts a table of rows from columns from objects to <see cref="WebUtility.HtmlEncode"/>d HyperText Markup
        /// Language.
        /// </summary>
        /// <param name="table">The data.</param>
        /// <param name="headerRow">Whether the web browser should indicate the first row as the header.</param>
        /// <returns>HyperText Markup Language data.</returns>
        public static string ConvertToHtml(IEnumerable<IEnumerable<object>> table, bool headerRow = false)
        {
            var sb = new StringBuilder("<table>");
            // With no rows, the output is just an empty table element, even if headerRow is true.
            // Line breaks in a data cell become <br>.
            if (table.Any())
            {
                if (headerRow)
                    sb.Append("<thead><tr>" +
                            string.Join(string.Empty, table.First().Select(o => "<th>" + WebUtility.HtmlEncode(Convert.ToString(o)) + "</th>")) +
                        "</tr></thead>");
                sb.Append("<tbody>" +
                        string.Join(string.Empty, table.Skip(headerRow ? 1 : 0).Select(r =>
                            "<tr>" + string.Join(string.Empty, r.Select(o => "<td>" + NewLine.Replace(WebUtility.HtmlEncode(Convert.ToString(o)), "<br>") + "</td>")) + "</tr>")) +
                    "</tbody>");
            }
            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Converts a table of rows from columns from objects to American National Standards Institute Rich Text
        /// Format.
        /// </summary>
        /// <param name="table">The data.</param>
        /// <returns>American National Standards Institute Rich Text Format data.</returns>
        public static string ConvertToRtf(IEnumerable<IEnumerable<object>> table)
        {
            // Each row gives its cell boundaries (2000 twips apart) before its cells. Backslashes and
            // braces are escaped and other than ASCII written as \u before newlines are replaced, so
            // the inserted \line control words are not escaped themselves.
            return "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Calibri;}}\r\n" +
                string.Join(Environment.NewLine, table.Select(row =>
                    "\\trowd" + string.Concat(row.Select((cell, i) => "\\cellx" + (i + 1) * 2000)) + "\r\n" +
                    string.Join(Environment.NewLine, row.Select(cell =>
                        "\\pard\\intbl " + NewLine.Replace(RtfReserved.Replace(Convert.ToString(cell), m => m.Value[0] > 127 ? "\\u" + (short)m.Value[0] + "?" : "\\" + m.Value), "\\line ") + "\\cell")) +
                    "\r\n\\row")) +
            "\r\n}";
        }

        /// <summary>
        /// Matches what RTF text must escape: backslashes, braces and characters beyond ASCII.
        /// </summary>
        private static Regex RtfReserved = new Regex(@"[\\{}]|[^\x00-\x7f]");

        /// <summary>
        /// Converts a table of rows from columns from objects to Tab-Separated Values (IANA).
        /// </summary>
        /// <param name="table">The data.</param>
        /// <returns>Tab-Separated Value data.</returns>
        public static string ConvertToTsv(IEnumerable<IEnumerable<object>> table)
        {
            // Cells are written without escaping. A tab or line break inside a cell changes the
            // column or row structure of the output.
            var sb = new StringBuilder();
            var firstRow = true;
            foreach (var row in table)
            {
                if (!firstRow)
                    sb.Append("\r\n");
                var firstCell = true;
                foreach (var cell in row)
                {
                    if (!firstCell)
                        sb.Append("\t");
                    sb.Append(Convert.ToString(cell));
                    firstCell = false;
                }
                firstRow = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// A regular expression to match any variation of the newline sequence.
        /// </summary>
        private static Regex NewLine = new Regex(@"\r\n|\n|\r");

        /// <summary>
        /// Gets the name of the calling method.
        /// </summary>
        /// <param name="methodName">The name of the method calling this method.</param>
        public static string GetMethodName([CallerMemberName] string methodName = null)
        {
            // The compiler fills methodName at the call site. An explicit argument overrides it.
            return methodName;
        }

        public static Task WhenAll(IEnumerable<Task> tasks)
        {
            // A null sequence is treated as empty, which gives an already completed task instead
            // of an ArgumentNullException.
            return Task.WhenAll(tasks ?? Enumerable.Empty<Task>());
        }

        public static Task<T[]> WhenAll<T>(IEnumerable<Task<T>> tasks)
        {
            // A null sequence gives a completed task whose result is an empty array.
            return Task.WhenAll<T>(tasks ?? Enumerable.Empty<Task<T>>());
        }
    }
}
