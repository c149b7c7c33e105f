/*
 * Sends a table through ExportData and then ImportData and compares every value, then checks the
 * error cases. Source and target share the column Shape, and the CSV file lives in the test
 * database's own folder.
 */
using System;
using System.IO;
using Obbetec.Data.GarveDex;
using Xunit;

namespace Obbetec.Data.Tests
{
    /// <summary>ExportData and ImportData.</summary>
    public class BulkJobsTests
    {
        const string Shape = "(id int PRIMARY KEY, amount double, note varchar(40), data blob)";

        [Fact]
        public void ExportThenImportKeepsEveryValue()
        {
            using (TestDatabase db = new TestDatabase())
            {
                string file = Path.Combine(db.Folder, "rows.csv");
                ObbetecConnection c = db.Open();
                TestDatabase.Run(c, "CREATE TABLE src " + Shape + "; CREATE TABLE dst " + Shape +
                    "; INSERT INTO src VALUES (1, 2.5, 'comma, and \"quote\"', X'00FF10'), (2, NULL, '', NULL), (3, -1, 'x', X'')");
                c.ExportData("src", file, "CSV");
                Assert.StartsWith("\"id\",\"amount\",\"note\",\"data\"", File.ReadAllText(file));
                // The format is given here in lower case while export used "CSV", so the format
                // name is expected to match regardless of case.
                c.ImportData("dst", file, "csv");
                // Each row turns into id|amount|note|hex(data)|typeof(data), with N for NULL.
                // typeof keeps an empty blob apart from NULL, and the ORDER BY makes both strings
                // comparable.
                const string all = "SELECT group_concat(ifnull(id, 'N') || '|' || ifnull(amount, 'N') || '|' || ifnull(note, 'N') || '|' || ifnull(hex(data), 'N') || '|' || typeof(data), ';') FROM (SELECT * FROM {0} ORDER BY id)";
                Assert.Equal(TestDatabase.Scalar(c, string.Format(all, "src")), TestDatabase.Scalar(c, string.Format(all, "dst")));
            }
        }

        [Fact]
        public void BulkErrors()
        {
            using (TestDatabase db = new TestDatabase())
            {
                string file = Path.Combine(db.Folder, "rows.csv");
                ObbetecConnection c = db.Open();
                TestDatabase.Run(c, "CREATE TABLE t " + Shape);
                Assert.Throws<ServerException>(() => c.ExportData("t", file, "xml"));
                Assert.Throws<ServerException>(() => c.ExportData("missing", file, "csv"));
                Assert.Throws<ServerException>(() => c.ImportData("t", file + ".none", "csv"));
                // After switching to a database that does not exist, exporting the same table name
                // fails with ServerException.
                c.ChangeDatabase("nowhere");
                Assert.Throws<ServerException>(() => c.ExportData("t", file, "csv"));
                c.Close();
                Assert.Throws<InvalidOperationException>(() => c.ImportData("t", file, "csv"));
            }
        }
    }
}
