/*
 * Synchronizes an item table between a subscriber and a publisher database with
 * ObbetecTableSynchronize, checking that rows flow both ways, how each merge rule settles a
 * conflicting update, and that an uncommitted or failed run leaves the subscriber unchanged. The
 * subscriber is passed as an open connection, while the publisher is reached through a Data Source
 * string built from its folder. Names reduces a table to one string so each outcome is checked in
 * a single assertion.
 */
using Obbetec.Data.GarveDex;
using Xunit;

namespace Obbetec.Data.Tests
{
    /// <summary>Table synchronization between two embedded databases, with merge conflicts.</summary>
    public class SyncJobsTests
    {
        /// <summary>
        /// item has a primary key on id; the heap tables created later have none.
        /// </summary>
        const string Table = "CREATE TABLE item (id int PRIMARY KEY, name varchar(20))";

        /// <summary>
        /// Joins id and name per row in id order, so rows (1,'a') and (2,'b') give "1a,2b"; an
        /// empty table gives null from group_concat.
        /// </summary>
        static string Names(ObbetecConnection c)
        {
            return (string)TestDatabase.Scalar(c, "SELECT group_concat(id || name, ',') FROM (SELECT * FROM item ORDER BY id)");
        }

        /// <summary>
        /// Synchronizes the whole item table with an empty filter and commits only when asked,
        /// ending the session on dispose; returns whether the run finished without conflicts.
        /// </summary>
        static bool Sync(ObbetecConnection sub, TestDatabase pub, bool commit)
        {
            using (ObbetecTableSynchronize sync = new ObbetecTableSynchronize())
            {
                bool clean = sync.Synchronize(sub, "Data Source=" + pub.Folder, "item", "item", "");
                if (commit)
                    sync.Commit();
                return clean;
            }
        }

        [Fact]
        public void RowsTravelBothWays()
        {
            using (TestDatabase pubDb = new TestDatabase())
            using (TestDatabase subDb = new TestDatabase())
            {
                ObbetecConnection pub = pubDb.Open(), sub = subDb.Open();
                TestDatabase.Run(pub, Table + "; INSERT INTO item VALUES (1, 'a'), (2, 'b')");
                TestDatabase.Run(sub, Table + "; INSERT INTO item VALUES (3, 'c')");
                // The first run merges both sides, so each ends with all three rows.
                Assert.True(Sync(sub, pubDb, true));
                Assert.Equal("1a,2b,3c", Names(sub));
                Assert.Equal("1a,2b,3c", Names(pub));

                TestDatabase.Run(pub, "UPDATE item SET name = 'A' WHERE id = 1; DELETE FROM item WHERE id = 3");
                TestDatabase.Run(sub, "UPDATE item SET name = 'B' WHERE id = 2; INSERT INTO item VALUES (4, 'd')");
                // Without Commit the subscriber keeps its own edits and gains nothing: row 1 is
                // still "a" and row 3 is still there.
                Assert.True(Sync(sub, pubDb, false));
                Assert.Equal("1a,2B,3c,4d", Names(sub));
                // Committing applies the publisher's update and delete to the subscriber and the
                // subscriber's update and insert to the publisher.
                Assert.True(Sync(sub, pubDb, true));
                Assert.Equal("1A,2B,4d", Names(sub));
                Assert.Equal("1A,2B,4d", Names(pub));
            }
        }

        [Fact]
        public void ConflictsAreResolvedByTheirRule()
        {
            using (TestDatabase pubDb = new TestDatabase())
            using (TestDatabase subDb = new TestDatabase())
            {
                ObbetecConnection pub = pubDb.Open(), sub = subDb.Open();
                TestDatabase.Run(pub, Table + "; INSERT INTO item VALUES (1, 'old')");
                TestDatabase.Run(sub, Table);
                Assert.True(Sync(sub, pubDb, true));

                // old holds the name left in row 1 by the previous round, which OLD_SUB_ROW
                // reports; expected lists the outcomes of AUTO, REVERT and CUSTOM in turn.
                string[] expected = { "1pub0", "1sub1", "1custom" }, old = { "old", "pub0", "sub1" };
                ObbetecMergeType[] rules = { ObbetecMergeType.AUTO, ObbetecMergeType.REVERT, ObbetecMergeType.CUSTOM };
                for (int i = 0; i < rules.Length; i++)
                {
                    // Both sides rename row 1 differently, which makes a conflict in every round.
                    TestDatabase.Run(pub, "UPDATE item SET name = 'pub" + i + "'");
                    TestDatabase.Run(sub, "UPDATE item SET name = 'sub" + i + "'");
                    using (ObbetecTableSynchronize sync = new ObbetecTableSynchronize())
                    {
                        // The filter id > 0 still covers row 1, and the conflict makes Synchronize
                        // return false.
                        Assert.False(sync.Synchronize(sub, "Data Source=" + pubDb.Folder, "item", "item", "id > 0"));
                        MergeConflict conflict = sync.ReadNextConflict();
                        // NEW_PUB_ROW renders the publisher's row as an UPDATE keyed on the
                        // primary key, with quoted identifiers and literal values.
                        Assert.Equal("UPDATE \"item\" SET \"id\" = 1, \"name\" = 'pub" + i + "' WHERE \"id\" = 1", conflict.MakeSQL(ObbetecMergeDataVersion.NEW_PUB_ROW));
                        Assert.Contains("'sub" + i + "'", conflict.MakeSQL(ObbetecMergeDataVersion.NEW_SUB_ROW));
                        Assert.Contains("'" + old[i] + "'", conflict.MakeSQL(ObbetecMergeDataVersion.OLD_SUB_ROW));
                        // For CUSTOM the test writes its own value on the publisher before
                        // resolving, and both sides end with it.
                        if (rules[i] == ObbetecMergeType.CUSTOM)
                            conflict.ExecutePublisher("UPDATE item SET name = 'custom' WHERE id = 1");
                        conflict.Resolve(rules[i]);
                        // Row 1 is the only conflict, so the next read returns null.
                        Assert.Null(sync.ReadNextConflict());
                        sync.Commit();
                    }
                    Assert.Equal(expected[i], Names(sub));
                    Assert.Equal(expected[i], Names(pub));
                }
            }
        }

        [Fact]
        public void NothingStaysWithoutCommitAndErrors()
        {
            using (TestDatabase pubDb = new TestDatabase())
            using (TestDatabase subDb = new TestDatabase())
            {
                ObbetecConnection pub = pubDb.Open(), sub = subDb.Open();
                TestDatabase.Run(pub, Table + "; INSERT INTO item VALUES (1, 'a'); CREATE TABLE heap (x int)");
                TestDatabase.Run(sub, Table + "; CREATE TABLE heap (x int)");
                // Without Commit the subscriber's item table stays empty and no item$sync table is
                // left in it.
                Assert.True(Sync(sub, pubDb, false));
                Assert.Null(Names(sub));
                Assert.Equal(0L, TestDatabase.Scalar(sub, "SELECT count(*) FROM main.sqlite_master WHERE name = 'item$sync'"));

                using (ObbetecTableSynchronize sync = new ObbetecTableSynchronize())
                {
                    // A missing publisher folder, a publisher given by port only, and the heap
                    // table, which unlike item has no primary key, each fail with ServerException.
                    Assert.Throws<ServerException>(() => sync.Synchronize(sub, "Data Source=" + pubDb.Folder + "-none", "item", "item", ""));
                    Assert.Throws<ServerException>(() => sync.Synchronize(sub, "Port=1", "item", "item", ""));
                    Assert.Throws<ServerException>(() => sync.Synchronize(sub, "Data Source=" + pubDb.Folder, "heap", "heap", ""));
                }
            }
        }
    }
}
