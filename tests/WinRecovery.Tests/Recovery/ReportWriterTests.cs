/*
 * Checks that the CSV and HTML report writers emit a header plus one row per result, escaping the
 * same awkward name in each format. The first row has a comma, quotes and angle brackets in its
 * name and path, plus a creation date, a hash and a zeroed count. The second row sets only name,
 * path and size, so it shows the defaults.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using WinRecovery.Core;
using WinRecovery.FileSystems;
using WinRecovery.Recovery;
using Xunit;

namespace WinRecovery.Tests.Recovery
{
    public sealed class ReportWriterTests
    {
        private static readonly RecoveryReportRow[] Rows =
        {
            new RecoveryReportRow
            {
                // Only the first of the three FileTimes values is set, so the other two date
                // columns must come out empty.
                Entry = new FileEntry { Name = "a,\"b\"<c>.txt", Path = @"\d\a,""b""<c>.txt", Size = 1234, Deleted = true, Recovery = RecoveryPriority.Low, Dates = new FileTimes(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero), null, null) },
                Sha256 = "ab12",
                ZeroedSectorCount = 3
            },
            new RecoveryReportRow { Entry = new FileEntry { Name = "b.jpg", Path = @"\b.jpg", Size = 7 } }
        };

        private readonly string _path = Path.GetTempFileName();

        [Fact]
        public void CsvWritesOneQuotedRowPerEntry()
        {
            CsvReportWriter.Write(_path, Rows);

            string[] lines = File.ReadAllLines(_path);
            // Three lines: a header and the two rows.
            Assert.Equal(3, lines.Length);
            // The name and path contain a comma, so each is quoted and its inner quotes are
            // doubled. The date is written as "yyyy-MM-dd HH:mm:ss" with the offset.
            Assert.Equal(@"""a,""""b""""<c>.txt"",""\d\a,""""b""""<c>.txt"",1234,Evet,Low,2024-01-02 03:04:05 +00:00,,,ab12,3", lines[1]);
            // Defaults traced: Deleted false shows Hayır, Recovery shows Medium, the missing hash
            // is an empty field and the zero count is 0.
            Assert.Equal(@"b.jpg,\b.jpg,7,Hayır,Medium,,,,,0", lines[2]);
        }

        [Fact]
        public void HtmlWritesOneEncodedRowPerEntry()
        {
            HtmlReportWriter.Write(_path, Rows);

            string html = File.ReadAllText(_path);
            // Three <tr> means one header row plus two data rows.
            Assert.Equal(3, Regex.Matches(html, "<tr>").Count);
            // In HTML, quotes and angle brackets are entity-encoded while the comma stays as it
            // is.
            Assert.Contains("<td>a,&quot;b&quot;&lt;c&gt;.txt</td><td>\\d\\a,&quot;b&quot;&lt;c&gt;.txt</td><td>1234</td><td>Evet</td><td>Low</td><td>2024-01-02 03:04:05 +00:00</td><td></td><td></td><td>ab12</td><td>3</td>", html);
            Assert.Contains("<td>b.jpg</td><td>\\b.jpg</td><td>7</td><td>Hayır</td><td>Medium</td><td></td><td></td><td></td><td></td><td>0</td>", html);
        }
    }
}
