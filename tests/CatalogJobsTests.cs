/*
 * Exercises the catalog through GetSchema collections with positional restriction arrays, a
 * reader's schema table, the column styles that Fill sets, adapter updates that use the provider's
 * own commands and those of ObbetecDbCommandBuilder, and stored procedures with an output
 * parameter. Most tests first run Schema, which gives parent a two-column primary key and a unique
 * index, and gives child a foreign key over both of those columns. Each test uses a fresh
 * TestDatabase.
 */
using System;
using System.Data;
using Obbetec.Data.GarveDex;
using Xunit;

namespace Obbetec.Data.Tests
{
    /// <summary>The catalog behind schema collections, schema tables, adapters, builders and procedures.</summary>
    public class CatalogJobsTests
    {
        /// <summary>
        /// The composite key (a, b) is why pk_parent has two index columns, and the one foreign key
        /// is why ForeignKeys returns a single row.
        /// </summary>
        const string Schema =
            "CREATE TABLE parent (a int NOT NULL, b varchar(10) NOT NULL, note text, PRIMARY KEY (a, b));" +
            "CREATE UNIQUE INDEX ix_note ON parent (note);" +
            "CREATE TABLE child (id INTEGER PRIMARY KEY, pa int, pb varchar(10), qty int NOT NULL DEFAULT 5, FOREIGN KEY (pa, pb) REFERENCES parent (a, b))";

        /// <summary>
        /// The filter uses DataTable expression syntax; when no row matches, the result is an empty
        /// array.
        /// </summary>
        static DataRow[] Rows(DataTable t, string filter) { return t.Select(filter); }

        /// <summary>Fills the rows 'one' and 'two', renames the first, deletes the second and adds 'three'.</summary>
        static DataRow FillAndChange(ObbetecDataAdapter adapter, DataTable table)
        {
            // The query must return a name column and at least two rows. Row 0 becomes Modified,
            // row 1 Deleted and the new row Added, so Update has three changes to write.
            adapter.Fill(table);
            table.Rows[0]["name"] = "first";
            table.Rows[1].Delete();
            DataRow added = table.NewRow();
            added["name"] = "three";
            table.Rows.Add(added);
            return added;
        }

        [Fact]
        public void SchemaCollections()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                TestDatabase.Run(c, Schema);
                // These counts are fixed: 13 collections, 5 reserved words, 18 data types and 21
                // restriction rows, so any change to the catalog's lists changes them.
                Assert.Equal(13, c.GetSchema().Rows.Count);
                Assert.Equal("ObbetecDB", c.GetSchema("DataSourceInformation").Rows[0]["DataSourceProductName"]);
                Assert.Equal(5, c.GetSchema("ReservedWords").Rows.Count);
                Assert.Equal(18, c.GetSchema("DataTypes").Rows.Count);
                Assert.Equal(21, c.GetSchema("Restrictions").Rows.Count);
                // Restrictions are matched by position, with the database first and the table name
                // second, and null leaves that position open; main holds two tables, parent and
                // child.
                Assert.Single(c.GetSchema("Databases", new[] { "main" }).Rows);
                Assert.Equal(2, c.GetSchema("Tables", new[] { "main", null }).Rows.Count);
                Assert.Single(c.GetSchema("Tables", new[] { null, "child" }).Rows);

                DataTable columns = c.GetSchema("Columns", new[] { null, "child" });
                Assert.Equal(4, columns.Rows.Count);
                DataRow qty = Rows(columns, "COLUMN_NAME = 'qty'")[0];
                Assert.Equal("5", qty["COLUMN_DEFAULT"]);
                Assert.Equal("NO", qty["IS_NULLABLE"]);
                // The ordinal is 1-based, since qty is the fourth column, and comes back as a
                // long; the default is reported as the text "5".
                Assert.Equal(4L, qty["ORDINAL_POSITION"]);
                // The INTEGER PRIMARY KEY column id is reported with the type name
                // uniqueidentifier.
                Assert.Equal("uniqueidentifier", Rows(columns, "COLUMN_NAME = 'id'")[0]["DATA_TYPE"]);
                Assert.Equal("YES", Rows(columns, "COLUMN_NAME = 'pa'")[0]["IS_NULLABLE"]);

                DataTable indexes = c.GetSchema("Indexes", new[] { null, "parent" });
                Assert.Equal(2, indexes.Rows.Count);
                // The primary key index is named pk_ plus the table name, and its flags come back
                // as the strings "True" and "False", not as booleans.
                Assert.Equal("True", Rows(indexes, "INDEX_NAME = 'pk_parent'")[0]["IS_PRIMARY"]);
                Assert.Equal("True", Rows(indexes, "INDEX_NAME = 'ix_note'")[0]["IS_UNIQUE"]);
                Assert.Empty(c.GetSchema("Indexes", new[] { null, "child" }).Select("INDEX_NAME = 'HEAP_TABLE_TYPE'"));

                DataTable keyColumns = c.GetSchema("IndexColumns", new[] { null, "parent", "pk_parent" });
                Assert.Equal(2, keyColumns.Rows.Count);
                // A third restriction selects the index. ORDINAL_POSITION is filtered as the
                // string '2', which picks b, the second key column.
                Assert.Equal("b", Rows(keyColumns, "ORDINAL_POSITION = '2'")[0]["COLUMN_NAME"]);

                DataTable foreign = c.GetSchema("ForeignKeys");
                Assert.Single(foreign.Rows);
                Assert.Equal("child", foreign.Rows[0]["TABLE_NAME"]);
                Assert.Equal("parent", foreign.Rows[0]["REFERENCED_TABLE"]);
                // Closing and reopening here checks that the connection works again before the
                // error cases run.
                c.Close();
                Assert.Equal(ConnectionState.Closed, c.State);
                c.Open();

                // Two restrictions are more than Databases accepts, which gives ArgumentException;
                // Views is not a known collection and gives NotSupportedException.
                Assert.Throws<ArgumentException>(() => c.GetSchema("Databases", new[] { "a", "b" }));
                Assert.Throws<NotSupportedException>(() => c.GetSchema("Views"));
            }
        }

        [Fact]
        public void SchemaTableOfAReader()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                TestDatabase.Run(c, Schema);
                using (ObbetecCommand cmd = new ObbetecCommand("SELECT a, b, note AS remark, 1 AS one FROM parent", c))
                {
                    ObbetecDataReader r = cmd.ExecuteReader();
                    // The schema table is taken before the reader closes, and its rows follow the
                    // SELECT order: a, b, remark, one.
                    DataTable schema = r.GetSchemaTable();
                    r.Close();
                    Assert.Equal("parent", schema.Rows[0]["BaseTableName"]);
                    // b counts as a key because it belongs to the composite primary key, while
                    // note is not part of it.
                    Assert.Equal("True", schema.Rows[1]["IsKey"]);
                    Assert.Equal("False", schema.Rows[2]["IsKey"]);
                    Assert.Equal("note", schema.Rows[2]["BaseColumnName"]);
                    // The alias remark keeps note as its base column and is flagged as aliased.
                    Assert.Equal("True", schema.Rows[2]["IsAliased"]);
                    // For the int column a, DataType holds System.Int32.
                    Assert.Equal(typeof(int), schema.Rows[0]["DataType"]);
                    // The constant 1 AS one has no base table, so that cell is DBNull.
                    Assert.Equal(DBNull.Value, schema.Rows[3]["BaseTableName"]);
                }
                c.Close();
                Assert.Equal(ConnectionState.Closed, c.State);
            }
        }

        [Fact]
        public void FillSetsColumnStyles()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                TestDatabase.Run(c, Schema + "; INSERT INTO child (qty) VALUES (3)");
                DataTable table = new DataTable();
                new ObbetecDataAdapter("SELECT id, qty, qty * 2 AS twice FROM child", c).Fill(table);
                // twice is computed as qty 3 times 2, which gives 6 read as a long. The computed
                // column is read-only, while qty stays writable.
                Assert.Equal(6L, table.Rows[0]["twice"]);
                Assert.True(table.Columns["twice"].ReadOnly);
                Assert.False(table.Columns["qty"].ReadOnly);
                Assert.True(table.DefaultView.AllowNew);

                DataSet set = new DataSet();
                new ObbetecDataAdapter("SELECT name FROM system.systables", c).Fill(set);
                // system.systables has at least five rows, and its view does not allow edits.
                Assert.True(set.Tables[0].Rows.Count >= 5);
                Assert.False(set.Tables[0].DefaultView.AllowEdit);
                // Filling with the name "child" makes that the table's name, so it can be looked
                // up under it.
                new ObbetecDataAdapter("SELECT id, qty, qty * 2 AS twice FROM child", c).Fill(set, "child");
                Assert.True(set.Tables["child"].Columns["twice"].ReadOnly);
            }
        }

        [Fact]
        public void AdapterUpdateWithTheProvidersBuilder()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                TestDatabase.Run(c, "CREATE TABLE item (id INTEGER PRIMARY KEY, name varchar(20), pic blob, qty int NOT NULL DEFAULT 5);" +
                    "INSERT INTO item (name, qty) VALUES ('one', 1); INSERT INTO item (name, qty) VALUES ('two', 2)");
                ObbetecDataAdapter adapter = new ObbetecDataAdapter("SELECT id, name, pic, qty FROM item", c);
                DataTable table = new DataTable();
                DataRow added = FillAndChange(adapter, table);
                // No insert, update or delete commands are set, so the adapter is expected to
                // write all three changes on its own.
                adapter.Update(table);

                // After Update, the added row holds the id the database assigned. It also holds
                // qty 5 from the column default, although the row never set qty; that value is
                // compared as an int.
                Assert.Equal(TestDatabase.Scalar(c, "SELECT id FROM item WHERE name = 'three'"), added["id"]);
                Assert.Equal(5, added["qty"]);
                Assert.Equal("first", TestDatabase.Scalar(c, "SELECT name FROM item WHERE id = 1"));
                Assert.Equal(0L, TestDatabase.Scalar(c, "SELECT count(*) FROM item WHERE name = 'two'"));
                Assert.Equal(5, TestDatabase.Scalar(c, "SELECT qty FROM item WHERE name = 'three'"));

                // A joined table without its key in the result is read-only; the other still takes changes.
                TestDatabase.Run(c, "CREATE TABLE tag (k INTEGER PRIMARY KEY, label varchar(10)); INSERT INTO tag (label) VALUES ('x')");
                // Each entry holds the query, the table expected to take the changes and the
                // column to edit: item.name in the first join and tag.label in the second.
                foreach (string[] run in new[] {
                    new[] { "SELECT item.id, item.name, tag.label FROM item JOIN tag ON item.id = tag.k", "item", "name" },
                    new[] { "SELECT tag.k, tag.label, item.name FROM item JOIN tag ON item.id = tag.k", "tag", "label" } })
                {
                    // The previous adapter is disposed before being replaced; on the first pass
                    // this is the one from the earlier part of the test.
                    adapter.Dispose();
                    adapter = new ObbetecDataAdapter(run[0], c);
                    table = new DataTable();
                    adapter.Fill(table);
                    table.Rows[0][run[2]] = "changed";
                    added = table.NewRow();
                    added[run[2]] = "added";
                    table.Rows.Add(added);
                    adapter.Update(table);
                    // The edited column, limited to 'changed' and 'added', must read exactly
                    // "changed,added", which shows that one update and one insert reached the
                    // table.
                    Assert.Equal("changed,added", TestDatabase.Scalar(c, string.Format("SELECT group_concat({1}) FROM {0} WHERE {1} IN ('changed', 'added')", run[1], run[2])));
                }
                adapter.Dispose();
                c.Close();
                Assert.Equal(ConnectionState.Closed, c.State);
            }
        }

        [Fact]
        public void AdapterUpdateWithTheDbCommandBuilder()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                TestDatabase.Run(c, "CREATE TABLE item (id INTEGER PRIMARY KEY, name varchar(20)); INSERT INTO item (name) VALUES ('one'); INSERT INTO item (name) VALUES ('two')");
                ObbetecDataAdapter adapter = new ObbetecDataAdapter("SELECT id, name FROM item", c);
                // The builder works from the adapter's select text, and its commands are assigned
                // explicitly before Update. The insert names the table in brackets, and the delete
                // has a WHERE clause.
                ObbetecDbCommandBuilder builder = new ObbetecDbCommandBuilder(adapter);
                adapter.InsertCommand = builder.GetInsertCommand();
                adapter.UpdateCommand = builder.GetUpdateCommand();
                adapter.DeleteCommand = builder.GetDeleteCommand();
                Assert.StartsWith("INSERT INTO [item]", adapter.InsertCommand.CommandText);
                Assert.Contains("WHERE", adapter.DeleteCommand.CommandText);

                DataTable table = new DataTable();
                FillAndChange(adapter, table);
                // Update returns 3 for one update, one delete and one insert, which leaves first
                // and three when ordered by id.
                Assert.Equal(3, adapter.Update(table));
                Assert.Equal("first,three", TestDatabase.Scalar(c, "SELECT group_concat(name) FROM (SELECT name FROM item ORDER BY id)"));
            }
        }

        [Fact]
        public void StoredProcedures()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                // The procedure sets the output @b to @a + 1 and selects @a.
                TestDatabase.Run(c, "CREATE PROCEDURE addone (@a int, @b int OUTPUT) AS SET @b = @a + 1 SELECT @a AS a");
                using (ObbetecCommand cmd = new ObbetecCommand("addone", c))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new ObbetecParameter("a", 41));
                    ObbetecParameter b = cmd.Parameters.Add(new ObbetecParameter("b", ObbetecDbType.Int) { Direction = ParameterDirection.Output });
                    // ExecuteScalar returns 41 as a long from the SELECT, while the output
                    // parameter comes back as the int 42 once execution is done.
                    Assert.Equal(41L, cmd.ExecuteScalar());
                    Assert.Equal(42, b.Value);
                    cmd.CommandText = "nothing";
                    // An unknown procedure name gives ServerException.
                    Assert.Throws<ServerException>(() => cmd.ExecuteNonQuery());
                }
                Assert.Equal("addone", c.GetSchema("Procedures", new[] { "main", "addone" }).Rows[0]["ROUTINE_NAME"]);
                DataTable parameters = c.GetSchema("ProcedureParameters", new[] { null, "addone" });
                Assert.Equal(2, parameters.Rows.Count);
                // The second parameter row describes @b, with the type int; after DROP PROCEDURE,
                // the Procedures collection is empty.
                Assert.Equal("int", parameters.Rows[1]["DATA_TYPE"]);
                TestDatabase.Run(c, "DROP PROCEDURE addone");
                Assert.Empty(c.GetSchema("Procedures").Rows);
            }
        }
    }
}
