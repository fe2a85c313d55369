using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WinRecovery.Recovery
{
    /// <summary>
    /// Tarama/kurtarma raporunu virgülle ayrılmış CSV olarak yazar (UTF-8, BOM'lu; Excel Türkçe
    /// karakterleri doğru açar). Virgül, tırnak veya satır sonu içeren hücreler tırnak içine alınır.
    /// </summary>
    public static class CsvReportWriter
    {
        public static void Write(string path, IEnumerable<RecoveryReportRow> rows)
        {
            var sb = new StringBuilder();
            AppendLine(sb, ReportColumns.Headers);
            foreach (RecoveryReportRow row in rows)
            {
                AppendLine(sb, ReportColumns.Cells(row));
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static void AppendLine(StringBuilder sb, string[] cells)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Quote(cells[i]));
            }
            sb.Append("\r\n");
        }

        /// <summary>RFC 4180: içerideki tırnak ikilenir. Örnek: a,"b" -> "a,""b""".</summary>
        private static string Quote(string cell)
        {
            if (cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return cell;
            return "\"" + cell.Replace("\"", "\"\"") + "\"";
        }
    }
}
