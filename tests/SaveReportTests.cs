/*
 * Tests how SaveReport moves a finished temp report into place, how it appends to an existing
 * report, and how a failed append leaves the file as it was. RunUUT runs a single UUT with one
 * step and returns the temp text.
 */
using System;
using System.IO;
using Xunit;

namespace JaltaVia.Tests
{
    public class SaveReportTests : ReportTestBase
    {
        private string RunUUT(string stepName)
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            Step(2, stepName, MainId);
            Generate();
            // Adding Main as final closes the UUT in the report.
            Main(provisional: false);
            Generate();
            return ReadShared(TempPath);
        }

        [Fact]
        public void NewReportIsMovedIntoPlaceWithEveryResult()
        {
            RunUUT("A");

            string text = SaveReport(append: false);

            // The expected text has CRLF line ends even though the snippets use "\n".
            Assert.Equal("<html>\r\n[header]\r\n<bq>(Main)<list 0><table>A</step></table></list>(/Main)</bq>[footer]\r\n</html>\r\n", text);
            Assert.Equal(ReportPath, E.Context.Report.Location);
            Assert.False(File.Exists(TempPath));
        }

        [Fact]
        public void AppendReplacesTheReportEndWithTheNewUUT()
        {
            string first = RunUUT("A");
            SaveReport(append: false);
            string second = RunUUT("B");

            string text = SaveReport(append: true);

            // When appending, the old closing html line is dropped along with the new UUT's
            // opening one.
            Assert.Equal(first.Replace("</html>\r\n", "") + second.Replace("<html>\r\n", ""), text);
            Assert.False(File.Exists(TempPath));
        }

        [Fact]
        public void WithoutAppendALongerReportIsOverwrittenAndTruncated()
        {
            string uut = RunUUT("A");
            // A 500-character file is longer than the report, so leftover bytes would show if it
            // were not truncated.
            File.WriteAllText(ReportPath, new string('x', 500));

            Assert.Equal(uut, SaveReport(append: false));
        }

        [Fact]
        public void AppendToAReportWithoutTheReportEndFailsAndLeavesItUnchanged()
        {
            RunUUT("A");
            File.WriteAllText(ReportPath, "<html>\r\nsomething else\r\n");

            Assert.Throws<InvalidOperationException>(() => SaveReport(append: true));

            // Error code -17500 is recorded and the existing file is left untouched.
            Assert.Equal(-17500, E.ErrorCode);
            Assert.True(E.ErrorOccurred);
            Assert.Equal("<html>\r\nsomething else\r\n", File.ReadAllText(ReportPath));
        }
    }
}
