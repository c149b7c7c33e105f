/*
 * Runs queries against database folders supplied by the TestDatabase helper, covering the embedded
 * engine's open and close cycle, embedded and server connection strings, value round trips through
 * parameters and the reader, output parameters, explicit and ambient transactions, the provider
 * factory and error paths. Most tests open connections through TestDatabase inside a using block
 * and run statements through its Run and Scalar helpers. The server test instead points an
 * environment variable at a temporary folder and removes both in finally.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Transactions;
using Obbetec.Data.GarveDex;
using Xunit;

namespace Obbetec.Data.Tests
{
    /// <summary>Databases, connections, commands, readers, parameters and transactions.</summary>
    public class QueryJobsTests
    {
        [Fact]
        public void EmbeddedDatabaseLifecycle()
        {
            using (TestDatabase db = new TestDatabase())
            using (ObbetecEmbedded embedded = new ObbetecEmbedded())
            {
                // Connections can only be created while the engine is open; before Open this
                // throws.
                Assert.Throws<ServerException>(() => embedded.CreateConnection());
                embedded.Open(db.Folder);
                ObbetecConnection a = embedded.CreateConnection();
                // A connection created with a string is still returned open, and both connections
                // share one database, so b can insert into the table a created.
                ObbetecConnection b = embedded.CreateConnection("Database=main");
                Assert.Equal(ConnectionState.Open, b.State);
                TestDatabase.Run(a, "CREATE TABLE t (x int)");
                Assert.Equal(1, TestDatabase.Run(b, "INSERT INTO t VALUES (1)"));
                embedded.Close();
                // Closing the engine also breaks connections it handed out earlier.
                Assert.Throws<ServerException>(() => TestDatabase.Scalar(a, "SELECT count(*) FROM t"));

                // Reopening the same folder in process finds the row inserted before Close, so the
                // data outlives the engine session.
                embedded.OpenInProcess(db.Folder);
                Assert.Equal(1L, TestDatabase.Scalar(embedded.CreateConnection(), "SELECT count(*) FROM t"));
                // After Shutdown new connections are refused as before Open; the explicit Dispose
                // is followed by a second one from using, which the test expects to pass quietly.
                embedded.Shutdown();
                Assert.Throws<ServerException>(() => embedded.CreateConnection());
                embedded.Dispose();
            }
        }

        [Fact]
        public void EmbeddedConnectionString()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // An exclusive open holds the folder, so a second exclusive open fails until the
                // first connection is closed.
                ObbetecConnection c = db.Open(";Open Mode=exclusive;Max Connections=2;Max Buffer Size=80000");
                Assert.Equal(ConnectionState.Open, c.State);
                Assert.Throws<ServerException>(() => db.Open(";Open Mode=exclusive"));
                c.Close();
                Assert.Equal(ConnectionState.Closed, c.State);
                // This succeeds only because Close released the folder.
                db.Open(";Open Mode=exclusive").Close();

                // Disposing without Close, and a failed Open, both leave the database free.
                db.Open(";Open Mode=exclusive").Dispose();
                // The folder with "-missing" appended does not exist, so Open fails; the same
                // object is then reused with a working string.
                ObbetecConnection f = new ObbetecConnection("Data Source=" + db.Folder + "-missing");
                Assert.Throws<ServerException>(() => f.Open());
                f.ConnectionString = "Data Source=" + db.Folder + ";Open Mode=exclusive";
                f.Open();
                f.Close();
                Assert.Equal(ConnectionState.Closed, f.State);
                // The last exclusive open checks that the reused connection released the folder on
                // Close.
                db.Open(";Open Mode=exclusive").Close();
            }
        }

        [Fact]
        public void ServerConnection()
        {
            // A unique folder per run keeps server data from earlier runs out of the test.
            string folder = Path.Combine(Path.GetTempPath(), "obbetec-server-" + Guid.NewGuid().ToString("N"));
            // The test expects server mode to keep its data in the folder named by this variable,
            // since main.db appears there after the table is created.
            Environment.SetEnvironmentVariable("OBBETEC_SERVER_DATA", folder);
            try
            {
                ObbetecConnection c = new ObbetecConnection("host=localhost;port=999");
                // ServerVersion is readable before Open and names SQLite as the engine.
                Assert.Contains("SQLite", c.ServerVersion);
                c.Open();
                TestDatabase.Run(c, "CREATE TABLE s (x int)");
                c.Close();
                Assert.True(File.Exists(Path.Combine(folder, "main.db")));
                // An unresolvable host fails at Open, not at construction.
                Assert.Throws<ServerException>(() => new ObbetecConnection("host=no-such-host.invalid").Open());
            }
            finally
            {
                // Done in finally so a failed assertion leaves no variable or folder behind.
                Environment.SetEnvironmentVariable("OBBETEC_SERVER_DATA", null);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void EveryTypeRoundTripsThroughParametersAndReader()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                // One column per provider type, plus an INTEGER PRIMARY KEY that numbers the
                // single row 1.
                TestDatabase.Run(c, "CREATE TABLE v (id INTEGER PRIMARY KEY, s smallint, i int, b bigint, d double, f float, dt datetime, " +
                    "vc varchar(20), tx text, nv nvarchar(20), nt ntext, bl blob, g guid, de decimal(10,2), sm smallmoney, mo money, bt bit)");
                Guid guid = Guid.NewGuid();
                DateTime when = new DateTime(2024, 2, 29, 13, 45, 30);
                // Short, int, long, double, float, date, string, byte array and Guid values infer
                // their types; text, national, decimal, money and bit types are named explicitly
                // because a string would infer Char and a decimal infers nothing.
                ObbetecCommand insert = new ObbetecCommand("INSERT INTO v (s, i, b, d, f, dt, vc, tx, nv, nt, bl, g, de, sm, mo, bt) " +
                    "VALUES (@s, @i, @b, @d, @f, @dt, @vc, @tx, @nv, @nt, @bl, @g, @de, @sm, @mo, @bt)", c);
                insert.Parameters.Add(new ObbetecParameter("s", (short)-7));
                insert.Parameters.Add(new ObbetecParameter("i", 123456));
                insert.Parameters.Add(new ObbetecParameter("b", 1L << 40));
                insert.Parameters.Add(new ObbetecParameter("d", 2.5));
                insert.Parameters.Add(new ObbetecParameter("f", 1.25f));
                insert.Parameters.Add(new ObbetecParameter("dt", when));
                insert.Parameters.Add(new ObbetecParameter("vc", "plain"));
                // Add returns the parameter it was given, so Value can be set in the same
                // statement.
                insert.Parameters.Add(new ObbetecParameter("tx", ObbetecDbType.Text)).Value = "long text";
                insert.Parameters.Add(new ObbetecParameter("nv", ObbetecDbType.NVarChar)).Value = "żółw";
                insert.Parameters.Add(new ObbetecParameter("nt", ObbetecDbType.NText)).Value = "日本";
                insert.Parameters.Add(new ObbetecParameter("bl", new byte[] { 0, 1, 255 }));
                insert.Parameters.Add(new ObbetecParameter("g", guid));
                insert.Parameters.Add(new ObbetecParameter("de", ObbetecDbType.Decimal)).Value = 12.34m;
                insert.Parameters.Add(new ObbetecParameter("sm", ObbetecDbType.SmallMoney)).Value = 5.5m;
                insert.Parameters.Add(new ObbetecParameter("mo", ObbetecDbType.Money)).Value = 1234.5678m;
                insert.Parameters.Add(new ObbetecParameter("bt", ObbetecDbType.Bit)).Value = true;
                Assert.Equal(1, insert.ExecuteNonQuery());

                // The extra NULL column n makes 18 fields: the 17 table columns plus one holding
                // no typed value.
                ObbetecDataReader r = new ObbetecCommand("SELECT *, NULL AS n FROM v", c).ExecuteReader();
                Assert.True(r.HasRows);
                Assert.Equal(18, r.FieldCount);
                Assert.True(r.Read());
                // GetOrdinal finds "id" from "ID", so column lookup ignores case, and the INTEGER
                // PRIMARY KEY reads as long.
                Assert.Equal(typeof(long), r.GetFieldType(r.GetOrdinal("ID")));
                Assert.Equal(1L, r.GetInt64(0));
                // A smallint column comes back from GetValue as short, not widened.
                Assert.Equal((short)-7, r.GetValue(1));
                Assert.Equal(123456, r.GetInt32(2));
                Assert.Equal(1L << 40, r.GetInt64(3));
                Assert.Equal(2.5, r.GetDouble(4));
                Assert.Equal(1.25f, r.GetFloat(5));
                Assert.Equal(when, r.GetDateTime(6));
                Assert.Equal("plain", r.GetString(7));
                Assert.Equal("long text", r.GetString(8));
                Assert.Equal("żółw", r.GetString(9));
                Assert.Equal("日本", r.GetString(10));
                Assert.Equal(new byte[] { 0, 1, 255 }, (byte[])r.GetValue(11));
                Assert.Equal(guid, r.GetGuid(12));
                // Decimal and both money columns return exact decimals: 12.34, 5.5 and 1234.5678.
                Assert.Equal(12.34m, r.GetDecimal(13));
                Assert.Equal(5.5m, r.GetDecimal(14));
                Assert.Equal(1234.5678m, r.GetDecimal(15));
                Assert.True(r.GetBoolean(16));
                Assert.True((bool)r.GetValue(16));
                char[] chars = new char[4];
                // Starting at offset 5 of "long text" skips "long " and copies the four characters
                // "text".
                Assert.Equal(4L, r.GetChars(8, 5, chars, 0, 4));
                Assert.Equal("text", new string(chars));
                Assert.Equal("n", r.GetName(17));
                // A column holding only NULL reports DBNull as its field type.
                Assert.Equal(typeof(DBNull), r.GetFieldType(17));
                Assert.True(r.IsDBNull(17));
                Assert.False(r.Read());
                r.Close();
                Assert.Equal(1L, TestDatabase.Scalar(c, "SELECT count(*) FROM v"));
                // With no matching row the test expects null from Scalar, not DBNull.
                Assert.Null(TestDatabase.Scalar(c, "SELECT id FROM v WHERE id = 99"));
                TestDatabase.Run(c, "CREATE TABLE w (de decimal(20,2)); INSERT INTO w VALUES (123456789.25)");
                // A decimal(20,2) value with nine integer digits also reads back exactly.
                Assert.Equal(123456789.25m, TestDatabase.Scalar(c, "SELECT de FROM w"));

                // A clone holds its own reference, so disposing both leaves the connection working.
                ObbetecConnection fresh = db.Open();
                ObbetecCommand original = new ObbetecCommand("SELECT 1", fresh);
                ((ObbetecCommand)original.Clone()).Dispose();
                original.Dispose();
                Assert.Equal(1L, TestDatabase.Scalar(fresh, "SELECT count(*) FROM v"));
            }
        }

        [Fact]
        public void OutputParametersFromTheBatch()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // The batch reads @a and @io and assigns @x, @io and @s; with a = 21 it sets x to
                // 42, and io goes from 5 to 6.
                ObbetecCommand cmd = new ObbetecCommand("DECLARE @x int SET @x = CASE WHEN @a > 0 THEN @a * 2 ELSE 0 END SET @io = @io + 1; SET @s = 'done'", db.Open());
                cmd.Parameters.Add(new ObbetecParameter("a", 21));
                ObbetecParameter x = cmd.Parameters.Add(new ObbetecParameter("x", ObbetecDbType.Int) { Direction = ParameterDirection.Output });
                ObbetecParameter io = cmd.Parameters.Add(new ObbetecParameter("io", ObbetecDbType.Int) { Direction = ParameterDirection.InputOutput, Value = 5 });
                ObbetecParameter s = cmd.Parameters.Add(new ObbetecParameter("s", ObbetecDbType.NVarChar) { Direction = ParameterDirection.Output });
                // @none is never assigned in the batch, so it comes back as DBNull.
                ObbetecParameter none = cmd.Parameters.Add(new ObbetecParameter("none", ObbetecDbType.Int) { Direction = ParameterDirection.Output });
                cmd.ExecuteNonQuery();
                Assert.Equal(42, x.Value);
                Assert.Equal(6, io.Value);
                Assert.Equal("done", s.Value);
                Assert.Equal(DBNull.Value, none.Value);
            }
        }

        [Fact]
        public void TransactionsCommitAndRollBack()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                TestDatabase.Run(c, "CREATE TABLE t (x int)");
                // Value 1 is rolled back and 2 and 3 are committed, each under a different
                // isolation level.
                using (ObbetecTransaction tx = c.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    TestDatabase.Run(c, "INSERT INTO t VALUES (1)");
                    tx.Rollback();
                }
                using (ObbetecTransaction tx = c.BeginTransaction(System.Data.IsolationLevel.RepeatableRead))
                {
                    TestDatabase.Run(c, "INSERT INTO t VALUES (2)");
                    tx.Commit();
                }
                using (ObbetecTransaction tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    TestDatabase.Run(c, "INSERT INTO t VALUES (3)");
                    tx.Commit();
                }
                // Disposing a transaction without Commit rolls it back, so 4 is not kept.
                using (c.BeginTransaction())
                    TestDatabase.Run(c, "INSERT INTO t VALUES (4)");
                Assert.Equal(ConnectionState.Open, c.State);
                // Only 2 and 3 remain, so the sum is 5, and the connection stays open after all
                // four transactions.
                Assert.Equal(5L, TestDatabase.Scalar(c, "SELECT sum(x) FROM t"));
                // Snapshot is not among the isolation levels the connection accepts.
                Assert.Throws<ArgumentException>(() => c.BeginTransaction(System.Data.IsolationLevel.Snapshot));
            }
        }

        [Fact]
        public void TransactionScopeEnlists()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection setup = db.Open();
                TestDatabase.Run(setup, "CREATE TABLE t (x int)");
                // The table is created outside any scope, so no scope rollback can remove it.
                setup.Close();
                using (TransactionScope scope = new TransactionScope())
                {
                    // A connection opened inside the scope enlists in it, and Complete keeps the
                    // insert.
                    TestDatabase.Run(db.Open(), "INSERT INTO t VALUES (1)");
                    scope.Complete();
                }
                // Leaving this scope without Complete rolls back its insert, so the sum stays 1.
                using (new TransactionScope())
                    TestDatabase.Run(db.Open(), "INSERT INTO t VALUES (2)");
                Assert.Equal(1L, TestDatabase.Scalar(db.Open(), "SELECT sum(x) FROM t"));
            }
        }

        [Fact]
        public void UseAndTheFactory()
        {
            using (TestDatabase db = new TestDatabase())
            {
                DbProviderFactory factory = GarveDexFactory.Instance;
                DbConnectionStringBuilder builder = factory.CreateConnectionStringBuilder();
                // The factory's builder takes the embedded Data Source key, so the connection
                // opens the test folder.
                builder["Data Source"] = db.Folder;
                DbConnection c = factory.CreateConnection();
                c.ConnectionString = builder.ConnectionString;
                c.Open();
                DbCommand cmd = factory.CreateCommand();
                cmd.Connection = c;
                // The leading use statement switches the connection to main, which Database then
                // reports, and @v comes back unchanged.
                cmd.CommandText = "use main SELECT @v";
                DbParameter p = factory.CreateParameter();
                p.ParameterName = "v";
                p.Value = "seen";
                cmd.Parameters.Add(p);
                Assert.Equal("seen", cmd.ExecuteScalar());
                Assert.Equal("main", c.Database);
                Assert.IsType<ObbetecDataAdapter>(factory.CreateDataAdapter());
                cmd.CommandText = "use elsewhere";
                // Switching to a database that does not exist fails with ServerException.
                Assert.Throws<ServerException>(() => cmd.ExecuteNonQuery());
            }
        }

        [Fact]
        public void Errors()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                // Engine errors surface as ServerException carrying the engine's message text.
                ServerException e = Assert.Throws<ServerException>(() => TestDatabase.Run(c, "SELEC 1"));
                Assert.Contains("syntax error", e.Message);
                Assert.Throws<ServerException>(() => new ObbetecConnection("Data Source=" + db.Folder + "-missing").Open());
                c.Close();
                // A closed connection and an empty command text are usage errors, so they throw
                // InvalidOperationException rather than ServerException.
                Assert.Throws<InvalidOperationException>(() => TestDatabase.Run(c, "SELECT 1"));
                Assert.Throws<InvalidOperationException>(() => TestDatabase.Run(db.Open(), ""));

                using (ObbetecEmbedded embedded = new ObbetecEmbedded())
                {
                    // With MaxConnections set to 1 before Open, the second CreateConnection
                    // exceeds the limit.
                    embedded.MaxConnections = 1;
                    embedded.Open(db.Folder);
                    embedded.CreateConnection();
                    Assert.Throws<ServerException>(() => embedded.CreateConnection());
                    embedded.Close();
                }
            }
        }
    }
}
