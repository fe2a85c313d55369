/*
 * Writes report rows as a standalone HTML page with a fixed head and inline styles, one header row
 * from ReportColumns.Headers and one data row per entry. The whole page is built in memory and
 * written in one call.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace WinRecovery.Recovery
{
    /// <summary>
    /// Tarama/kurtarma raporunu tek tablolu bir HTML sayfası olarak yazar. Tüm hücreler HTML
    /// kodlanır, böylece dosya adındaki &lt; veya &amp; sayfayı bozmaz.
    /// </summary>
    public static class HtmlReportWriter
    {
        public static void Write(string path, IEnumerable<RecoveryReportRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"tr\">");
            // The declared utf-8 charset matches the encoding used when writing, so the file needs
            // no byte order mark.
            sb.AppendLine("<head><meta charset=\"utf-8\"><title>Kurtarma Raporu</title>");
            sb.AppendLine("<style>body{font-family:Segoe UI,sans-serif}table{border-collapse:collapse}th,td{border:1px solid #999;padding:2px 6px}th{background:#eee}</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<h1>Kurtarma Raporu</h1>");
            sb.AppendLine("<table>");
            AppendRow(sb, "th", ReportColumns.Headers);
            foreach (RecoveryReportRow row in rows)
            {
                AppendRow(sb, "td", ReportColumns.Cells(row));
            }
            sb.AppendLine("</table>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            // WriteAllText replaces any file that already exists at path.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static void AppendRow(StringBuilder sb, string tag, string[] cells)
        {
            sb.Append("<tr>");
            foreach (string cell in cells)
            {
                // Each cell is encoded on its own, so a<b&c becomes a&lt;b&amp;c and a file name
                // cannot open a tag.
                sb.Append('<').Append(tag).Append('>').Append(WebUtility.HtmlEncode(cell)).Append("</").Append(tag).Append('>');
            }
            sb.AppendLine("</tr>");
        }
    }
}
