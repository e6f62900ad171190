/*
 * Checks that the temp report file is created for each UUT, removed when a new UUT starts, and
 * removed on Dispose.
 */
using System.IO;
using Xunit;

namespace JaltaVia.Tests
{
    public class TempFileTests : ReportTestBase
    {
        [Fact]
        public void NewUUTCreatesTheTempFileAndDeletesThePreviousOne()
        {
            NewUUT();
            Assert.True(File.Exists(TempPath));

            // A different folder and extension show that the temp name keeps the new report's
            // extension.
            string otherReportPath = Path.Combine(Dir, "other", "second.xml");
            E.Generator.NewUUT(E.Context, false, otherReportPath, ref E.ErrorMessage, ref E.ErrorCode, ref E.ErrorOccurred);

            Assert.False(File.Exists(TempPath));
            Assert.True(File.Exists(Path.Combine(Dir, "other", "second_Tmp.xml")));
        }

        [Fact]
        public void DisposeDeletesTheTempFile()
        {
            NewUUT();
            Main(provisional: true);
            Generate();

            // Dispose alone is expected to remove the temp file, with no SaveReport call.
            E.Generator.Dispose();

            Assert.False(File.Exists(TempPath));
        }
    }
}
