/*
 * Implements an ADO.NET DbConnection that talks either to a server through the native
 * scdriverNative.CConnection or, when the connection string has a "data source" key, to an
 * embedded ObbetecEmbedded database. The ConnectionString setter restores defaults and parses
 * semicolon-separated key=value pairs into private fields. Open then uses those fields to pick the
 * embedded or server path, connect, and join any ambient System.Transactions transaction. One
 * ref_count is raised by Open, by enlistment, by each local transaction and by AddRef, and lowered
 * by Close and Release; native resources are freed only when it reaches zero. GetSchema answers
 * fixed collections from in-memory tables and catalog collections by SQL over system tables, with
 * ApplyRestrictions turning restriction values into a WHERE clause.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Transactions;
using Obbetec.Data;

namespace Obbetec.Data.GarveDex
{
	/// <summary>
	/// Wraps one native server connection or one embedded database behind DbConnection.
	/// Transactions and enlistments share the same instance through ref_count, so closing it lowers
	/// a count rather than disconnecting at once.
	/// </summary>
	public class ObbetecConnection : System.Data.Common.DbConnection
    {
		/// <summary>
		/// Parses connectionString through Init. A malformed string throws InvalidConnectionString,
		/// or FormatException for a non-numeric embedded tuning key, out of the constructor.
		/// </summary>
		public ObbetecConnection(String connectionString)
		{	
            // Init can throw from the connection string parser; the flag tells the finally block
            // whether construction completed.
            bool initialized = false;
            try {
                Init(connectionString);
                initialized = true;
			} finally {
                if (!initialized) {
                    // On failure only the base Component implementation is disposed. This class's
                    // Dispose override is bypassed, so ref_count is not touched for an object that
                    // never finished building.
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Behaves like the string constructor given an empty string, which the parser accepts
        /// without error. Host stays empty, so Open refuses a server connection until
        /// ConnectionString is set.
        /// </summary>
        public ObbetecConnection()
        {
            bool initialized = false;
            try {
                Init(String.Empty);
                initialized = true;
            } finally {
                if (!initialized) {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Called only from Dispose. It gives up one reference through Release and then disposes
        /// any enlistment.
        /// </summary>
        private void ReleaseResources() {
            Release();
            if (enlistment != null) {
                // The enlistment is disposed only if its type implements IDisposable. The field is
                // cleared either way, so a later EnlistTransaction can create a fresh one.
                System.IDisposable disposable = enlistment as System.IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
                enlistment = null;
            }
        }

        /// <summary>
        /// Lets another object keep this connection alive. Each AddRef needs a matching Release or
        /// Close before the native connection is freed.
        /// </summary>
        public void AddRef() {
            ref_count++;
        }

        /// <summary>
        /// Drops one reference; at zero the native connection is closed, disposed and cleared, and,
        /// as in Close, the embedded engine is closed and the state becomes Closed. Unlike Close, it
        /// does not touch the enlistment. Example: after Open (count 1) and AddRef (2), one Release
        /// leaves 1 and the connection stays open.
        /// </summary>
        public void Release() {
            ref_count--;
            if (ref_count == 0 && sdkConnection != null) {
                sdkConnection.Close();
                sdkConnection.Dispose();
                sdkConnection = null;
            }
            if (ref_count == 0) {
                if (embdb != null) {
                    embdb.Close();
                    embdb = null;
                }
                state = System.Data.ConnectionState.Closed;
            }
        }

        /// <summary>
        /// Creates a native connection object on first use if none exists and asks it for the
        /// version. No Connect call is made here. The object stays in sdkConnection, and a later
        /// Open reuses it.
        /// </summary>
        public override String ServerVersion {
            get {
                if (sdkConnection == null) {
                    sdkConnection = new scdriverNative.CConnection();
                }
                return sdkConnection.GetVersion();
            }
		}

        #region ConnectionString parameters

        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        /// <value>The connection string.</value>
        public override String ConnectionString {
            get { return connectionString; }
            // Allowed only while Closed. Defaults are restored first, so keys missing from the new
            // string fall back to them, and only a string with "data source" is embedded. username
            // and password are not part of that reset and keep earlier values unless the new string
            // sets them.
            set {
                if (State != System.Data.ConnectionState.Closed) {
                    throw new System.InvalidOperationException(String.Format("Setting the ConnectionString property is not allowed while the connection is {0}", State));
                }
                connectionString = value;
                ResetConnectionParameters();
                ParseConnectionString();
            }
        }

        /// <summary>
        /// Reports the host parsed from "host" or "server", not the embedded "data source" path,
        /// which EmbeddedDBPath exposes.
        /// </summary>
        public override String DataSource {
            get { return Host; }
        }

        /// <summary>
        /// ChangeDatabase only stores the name. The native side sees it later, in GetExecutionPlan,
        /// ExportData and ImportData.
        /// </summary>
        public override String Database {
            get { return database; }
        }

        public virtual String Username {
            get { return username; }
            set { username = value; }
        }

        public virtual String Password {
            get { return password; }
            set { password = value; }
        }

        public override System.Data.ConnectionState State {
            get { return state; }
        }

        /// <summary>
        /// Kept for the DbConnection contract. Init sets it to -1, and no connect call in this
        /// class reads it.
        /// </summary>
        public override int ConnectionTimeout {
            get { return timeout; }
        }

        public virtual ConnectionLanguage Language {
            get { return language; }
            // Requires Open. The language is sent to the native connection first and cached only
            // if that call returns, so Language reflects what was accepted.
            set {
                if (State != System.Data.ConnectionState.Open) {
                    throw new InvalidOperationException("The connection must be open.");
                }
                sdkConnection.SetLanguage((scdriverNative.CONNECTION_LANG)value);
                language = value;
            }
        }

        /// <summary>
        /// A connection is embedded exactly when the connection string contained a "data source"
        /// key. Open uses this to choose ObbetecEmbedded over the native server connection.
        /// </summary>
        public virtual bool IsEmbedded {
            get { return embdb_path != null; }
        }

        public virtual String EmbeddedDBPath {
            get { return embdb_path; }
        }

        /// <summary>
        /// Empty after a reset; on the server path Open throws if it is still empty.
        /// </summary>
        public virtual String Host {
            get { return host; }
        }

        /// <summary>
        /// DefaultPort() unless the connection string sets "port".
        /// </summary>
        public virtual int Port {
            get { return port; }
        }

        /// <summary>
        /// Gets the instance binded to the current connection.
        /// </summary>
        /// <value>The instance.</value>
        public virtual int Instance {
            // AutoInstance() unless "instance" is set; it is passed to Connect together with host
            // and port.
            get { return instance; }
        }
        #endregion

        #region Schema

        /// <summary>
        /// Any state except Closed is accepted. Collection names compare ignoring case. The first
        /// five are built in memory and IndexColumns has its own multi-query builder. The rest run
        /// one catalog query each through a ObbetecDataAdapter on this connection, and any other
        /// name throws NotSupportedException. Example: ("Tables", {"main", null}) produces "...
        /// WHERE t.data_provider_id != 3 AND d.name = 'main'".
        /// </summary>
        public override System.Data.DataTable GetSchema(String collectionName, String[] restrictionValues) {
            if (State == System.Data.ConnectionState.Closed) {
                throw new InvalidOperationException("The connection is closed.");
            }
            ObbetecDataAdapter dataAdapter;
            // Named after the requested collection. The in-memory builders replace it with their
            // own unnamed table, so only the query branches return a table that carries the name.
            System.Data.DataTable resultSet = new System.Data.DataTable(collectionName);

            // Created before the name is matched, so it exists in every branch, even where unused.
            // Each query branch replaces its command text before Fill.
            dataAdapter = new ObbetecDataAdapter("", this);

            if(collectionName.Equals(System.Data.Common.DbMetaDataCollectionNames.MetaDataCollections ,
                    StringComparison.OrdinalIgnoreCase))
            {
                resultSet = GetMetaDataCollectionsSchema();
            }
            else if(collectionName.Equals(System.Data.Common.DbMetaDataCollectionNames.DataSourceInformation,
                    StringComparison.OrdinalIgnoreCase))
            {
                resultSet = GetDataSourceInformationSchema();
            }
            else if(collectionName.Equals(System.Data.Common.DbMetaDataCollectionNames.ReservedWords,
                StringComparison.OrdinalIgnoreCase))
            {
                resultSet = GetReservedWordsSchema();
            }
            else if(collectionName.Equals(System.Data.Common.DbMetaDataCollectionNames.DataTypes,
                StringComparison.OrdinalIgnoreCase))
            {              
                resultSet = GetDataTypesSchema();
            }
            else if(collectionName.Equals(System.Data.Common.DbMetaDataCollectionNames.Restrictions,
                    StringComparison.OrdinalIgnoreCase))
            {
                resultSet = GetRestrictionsSchema();
            }

                else if(collectionName.Equals("Databases",
                StringComparison.OrdinalIgnoreCase))
            {
                // Lists catalogs; the only restriction, Name, is compared with d.name.
                String commandText =
                    "SELECT"
                    + "   d.name AS [DATABASE_NAME],"
                    + "   d.id AS [DBID]"
                    + " FROM system.syscatalogs d";
                ApplyRestrictions("Databases", restrictionValues, "", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill(resultSet);
            }
            else if(collectionName.Equals("Tables",
                StringComparison.OrdinalIgnoreCase))
            {
                // Catalog and Name restrictions map to d.name and t.name. The fixed
                // data_provider_id condition is always placed ahead of them with AND.
                String commandText =
                    "SELECT"
                    + "   d.name AS [TABLE_CATALOG],"
                    + "   t.name AS [TABLE_NAME]"
                    + " FROM system.systables t"
                    + "   JOIN system.syscatalogs d ON d.id = t.catalog_id";
                ApplyRestrictions("Tables", restrictionValues, "t.data_provider_id != 3", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill(resultSet);
            }
            else if(collectionName.Equals("Columns",
                StringComparison.OrdinalIgnoreCase))
            {
                // Joins columns to their table and catalog. ORDINAL_POSITION adds 1 to the stored
                // position, so position 0 is reported as 1. The CASE maps the numeric type code to
                // the same names and codes listed in GetDataTypesSchema; an unlisted code yields
                // NULL. The length, precision and character-set columns are constants, not catalog
                // data.
                String commandText =
                    "SELECT"
                    + "   d.name AS [TABLE_CATALOG],"
                    + "   '' AS [TABLE_SCHEMA],"
                    + "   t.name AS [TABLE_NAME],"
                    + "   c.name AS [COLUMN_NAME],"
                    + "   CONVERT(c.position, INT) + 1 AS [ORDINAL_POSITION],"
                    + "   c.default AS [COLUMN_DEFAULT],"
                    + "   CASE c.type WHEN 2 THEN 'smallint' WHEN 3 THEN 'int' WHEN 32769 THEN 'bigint' WHEN 32768 THEN 'uniqueidentifier' WHEN 5 THEN 'double' WHEN 4 THEN 'float' WHEN 7 THEN 'datetime' WHEN 8 THEN 'varchar' WHEN 32770 THEN 'text' WHEN 25 THEN 'nvarchar' WHEN 32772 THEN 'ntext' WHEN 32771 THEN 'blob' WHEN 72 THEN 'guid' WHEN 1 THEN 'null' WHEN 2048 THEN 'decimal' WHEN 100 THEN 'smallmoney' WHEN 101 THEN 'money' WHEN 102 THEN 'bit' END AS [DATA_TYPE],"
                    + "   CASE c.nullable WHEN 0 THEN 'NO' WHEN 1 THEN 'YES' END AS [IS_NULLABLE],"
                    + "   c.comment AS [COLUMN_COMMENT],"
                    + "   0 AS [CHARACTER_MAXIMUM_LENGTH],"
                    + "   0 AS [CHARACTER_OCTET_LENGTH],"
                    + "   0 AS [NUMERIC_PRECISION],"
                    + "   0 AS [NUMERIC_PRECISION_RADIX],"
                    + "   0 AS [NUMERIC_SCALE],"
                    + "   0 AS [DATETIME_PRECISION],"
                    + "   '' AS [CARACTER_SET_CATALOG],"
                    + "   '' AS [CARACTER_SET_SCHEMA],"
                    + "   '' AS [CARACTER_SET_NAME],"
                    + "   '' AS [COLLATION_CATALOG]"
                    + " FROM system.syscolumns c"
                    + "   JOIN system.systables t ON t.id = c.table_id"
                    + "   JOIN system.syscatalogs d ON d.id = t.catalog_id";
                ApplyRestrictions("Columns", restrictionValues, "t.data_provider_id != 3", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill(resultSet);
            }
            else if(collectionName.Equals("Indexes",
                StringComparison.OrdinalIgnoreCase))
            {
                // Each index appears once, with its name as both CONSTRAINT_NAME and INDEX_NAME.
                // IS_PRIMARY is 'True' only for the index whose id is 0, and indexes named
                // HEAP_TABLE_TYPE are excluded.
                String commandText =
                    "SELECT"
                    + "   d.name AS [TABLE_CATALOG],"
                    + "   '' AS [TABLE_SCHEMA],"
                    + "   t.name AS [TABLE_NAME],"
                    + "   d.name AS [CONSTRAINT_CATALOG],"
                    + "   '' AS [CONSTRAINT_SCHEMA],"
                    + "   i.name AS [CONSTRAINT_NAME],"
                    + "   i.name AS [INDEX_NAME],"
                    + "   CASE i.unique WHEN 1 THEN 'True' WHEN 0 THEN 'False' END AS [IS_UNIQUE],"
                    + "   CASE i.id WHEN 0 THEN 'True' ELSE 'False' END AS [IS_PRIMARY]"
                    + " FROM system.sysindexes i"
                    + "   JOIN system.systables t ON i.table_id = t.id"
                    + "   JOIN system.syscatalogs d ON t.catalog_id = d.id";
                ApplyRestrictions("Indexes", restrictionValues, "i.name != 'HEAP_TABLE_TYPE'", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill(resultSet);
            }
            else if(collectionName.Equals("IndexColumns",
                    StringComparison.OrdinalIgnoreCase))
            {
                // IndexColumns needs one query for the indexes plus one per key column, so it is
                // built separately.
                resultSet = GetIndexColumnsSchema(restrictionValues);
            }
            else if(collectionName.Equals("ForeignKeys",
                StringComparison.OrdinalIgnoreCase))
            {
                // Only indexes with a ref_table_id other than -1 are listed. The referenced table
                // is found by matching its creation_stamp_id, not its id, to that value.
                String commandText =
                    "SELECT"
                    + "   d.name AS [CATALOG_NAME],"
                    + "   t.name AS [TABLE_NAME],"
                    + "   i.name AS [CONSTRAINT_NAME],"
                    + "   rt.name AS [REFERENCED_TABLE]"
                    + " FROM system.sysindexes i"
                    + "   JOIN system.systables t ON t.id = i.table_id"
                    + "   JOIN system.syscatalogs d ON t.catalog_id = d.id"
                    + "   JOIN system.systables rt ON rt.creation_stamp_id = i.ref_table_id";
                ApplyRestrictions("ForeignKeys", restrictionValues, "i.ref_table_id != -1", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill(resultSet);
            }
            else if(collectionName.Equals("Procedures",
                StringComparison.OrdinalIgnoreCase))
            {
                // Catalog and Name restrictions filter on d.name and p.name.
                String commandText =
                    "SELECT"
                    + "   d.name AS [ROUTINE_CATALOG],"
                    + "   p.name AS [ROUTINE_NAME]"
                    + " FROM system.sysprocedures p"
                    + "   JOIN system.syscatalogs d ON p.catalog_id = d.id";
                ApplyRestrictions("Procedures", restrictionValues, "", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill(resultSet);
            }
            else if(collectionName.Equals("ProcedureParameters",
                StringComparison.OrdinalIgnoreCase))
            {
                // Parameters are read from syscolumns rows whose table_id equals the procedure's
                // proc_id. They use the same position offset and type-code mapping as the Columns
                // collection.
                String commandText =
                    "SELECT"
                    + "   d.name AS [PROCEDURE_CATALOG],"
                    + "   '' AS [PROCEDURE_SCHEMA],"
                    + "   p.name AS [PROCEDURE_NAME],"
                    + "   c.name AS [PARAMETER_NAME],"
                    + "   CONVERT(c.position, INT) + 1 AS [ORDINAL_POSITION],"
                    + "   CASE c.type WHEN 2 THEN 'smallint' WHEN 3 THEN 'int' WHEN 32769 THEN 'bigint' WHEN 32768 THEN 'uniqueidentifier' WHEN 5 THEN 'double' WHEN 4 THEN 'float' WHEN 7 THEN 'datetime' WHEN 8 THEN 'varchar' WHEN 32770 THEN 'text' WHEN 25 THEN 'nvarchar' WHEN 32772 THEN 'ntext' WHEN 32771 THEN 'blob' WHEN 72 THEN 'guid' WHEN 1 THEN 'null' WHEN 2048 THEN 'decimal' WHEN 100 THEN 'smallmoney' WHEN 101 THEN 'money' WHEN 102 THEN 'bit' END AS [DATA_TYPE]"
                    + " FROM system.syscolumns c"
                    + "   JOIN system.sysprocedures p ON p.proc_id = c.table_id"
                    + "   JOIN system.syscatalogs d ON d.id = p.catalog_id";
                ApplyRestrictions("ProcedureParameters", restrictionValues, "", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill(resultSet);
            }
            else
            {
                throw new NotSupportedException(String.Format("Unsupported collection name: {0}.", collectionName));
            }
            // Disposing the adapter gives back the connection reference its command holds.
            dataAdapter.Dispose();
            return resultSet;
        }

        /// <summary>
        /// Passes null restrictions, so ApplyRestrictions adds only each collection's fixed
        /// condition.
        /// </summary>
        public override System.Data.DataTable GetSchema(String collectionName) {
            return GetSchema(collectionName, null);
        }

        /// <summary>
        /// Returns the MetaDataCollections table, which lists the collection names the other
        /// overloads accept.
        /// </summary>
        public override System.Data.DataTable GetSchema() {
            return GetSchema("MetaDataCollections");
        }

        #endregion

        /// <summary>
        /// Three cases by state. Already Open does nothing. Any other state except Closed only
        /// tries to join the ambient transaction. Closed actually connects, and each successful
        /// connect raises ref_count by one, to be matched by one Close.
        /// </summary>
        public override void Open() {
            if (state == System.Data.ConnectionState.Open) {
                // Do nothing if connection is already open.
            } else if (State != System.Data.ConnectionState.Closed) {
                EnlistTransaction();
            } else {
                if (IsEmbedded) {
                    // A fresh embedded engine is created per Open. Tuning values are applied only
                    // when non-zero, so a zero Max Locks leaves the engine's own value.
                    embdb = new ObbetecEmbedded();
                    if (embdb_conn != 0) embdb.MaxConnections = embdb_conn;
                    if (embdb_pages != 0) embdb.MemoryPages = embdb_pages;
                    if (embdb_locks != 0) embdb.MaxLocks = embdb_locks;
                    // Raised before opening, as on the server path, so that the Close in the catch
                    // brings the count back down.
                    ref_count++;
                    try {
                        // embdb_mode is 1 only when "Open Mode" was "exclusive", which selects
                        // in-process opening; any other mode uses Open.
                        if (embdb_mode == 1)
                            embdb.OpenInProcess(embdb_path);
                        else
                            embdb.Open(embdb_path);
                        // The engine is handed this connection object. This branch does not assign
                        // state itself.
                        embdb.Connect(this);
                    } catch (ServerException e) {
                        // Close runs before the server exception is rethrown.
                        this.Close();
                        throw e;
                    }
                } else {
                    // The server path needs a host. The check runs before any native object is
                    // created or the count is raised.
                    if (String.Compare(Host, String.Empty) == 0) {
                        throw new InvalidOperationException("Host is not defined. Unable to connect.");
                    }
                    // Reuses a native object created earlier, for example by ServerVersion.
                    if (sdkConnection == null) {
                        sdkConnection = new scdriverNative.CConnection();
                    }
                    // Raised before Connect so that the Close in the catch brings the count back
                    // down. Example: count 0 becomes 1, Connect fails, Close makes it 0 and
                    // disposes the native object.
                    ++ref_count;
                    try {
                        sdkConnection.Connect(host, Port, Instance);
                        // State becomes Open before enlisting. An ambient transaction joined here
                        // adds a second reference.
                        state = System.Data.ConnectionState.Open;
                        EnlistTransaction();
                    } catch (ServerException e) {
                        this.Close();
                        throw e;
                    }
                }
            }
        }

        /// <summary>
        /// Lowers ref_count and does real work only at zero. At zero it disposes the enlistment,
        /// closes the embedded engine, closes the native connection, marks the connection Closed
        /// and disposes the native object. Above zero the connection stays Open. Example: Open (1)
        /// plus BeginTransaction (2), then Close leaves 1 and state Open.
        /// </summary>
        public override void Close() {
            ref_count--;
            if (ref_count == 0) {
                try {
                    if (enlistment != null) {
                        System.IDisposable disposable = enlistment as System.IDisposable;
                        if (disposable != null) {
                            disposable.Dispose();
                        }
                        enlistment = null;
                    }
                    if (embdb != null) {
                        embdb.Close();
                        embdb = null;
                    }
                    if (sdkConnection != null) {
                        sdkConnection.Close();
                    }
                } catch (ServerException) {}
                // ServerExceptions from the close steps above are swallowed, so the state change
                // and the native disposal still happen.
                state = System.Data.ConnectionState.Closed;
                if (sdkConnection != null) {
                    sdkConnection.Dispose();
                }
                sdkConnection = null;
            }
        }

        /// <summary>
        /// Returns a command with empty text bound to this connection, the same kind
        /// CreateDbCommand returns to base-typed callers.
        /// </summary>
        public ObbetecCommand CreateCommand() {
            return new ObbetecCommand("", this);
        }

        public virtual ObbetecTransaction BeginTransaction() {
            // Uses DefaultIsolationLevel, which is ReadCommitted.
            return BeginTransaction(DefaultIsolationLevel());
        }

        public virtual ObbetecTransaction BeginTransaction(System.Data.IsolationLevel iso) {
            // Delegates to CreateTransaction, which checks the level and that the connection is
            // open.
            return CreateTransaction(iso);
        }

        /// <summary>
        /// Any state except Closed is allowed. The current Database, Username and Password are sent
        /// to the native connection before the plan request. value is then filled by the native
        /// call through ref and returned as is.
        /// </summary>
        public virtual string GetExecutionPlan(string commandText) {
            if (State == System.Data.ConnectionState.Closed) {
                throw new InvalidOperationException("Connection must be open.");
            }
            string value = null;

            sdkConnection.SetDatabase(Database, Username, Password);
            sdkConnection.ShowDQL(commandText, ref value, 8192);
            return value;
        }

        /// <summary>
        /// Requires Open. When Database is not empty, a "use" statement with the name formatted
        /// into its text is executed, and GetCompletionStatus is called before the export starts.
        /// </summary>
        public virtual void ExportData(string tableName, string fileName, string format) {
            if (State != System.Data.ConnectionState.Open) {
                throw new InvalidOperationException("The connection must be open.");
            }
            if (String.Compare(Database, String.Empty) != 0) {
                sdkConnection.Execute(String.Format("use {0}", Database));
                sdkConnection.GetCompletionStatus();
            }
            // The exporter is disposed in finally, whether Export succeeds or throws. Table name,
            // file name and format go to the native call unchanged.
            scdriverNative.CBulkExportFile bulkExport = new scdriverNative.CBulkExportFile();
            try {
                bulkExport.Export(sdkConnection, tableName, fileName, format, null);
            } finally {
                if (bulkExport != null) {
                    bulkExport.Dispose();
                }
            }
        }

        /// <summary>
        /// Same precondition and database switch as ExportData, followed by a native bulk import
        /// into tableName.
        /// </summary>
        public virtual void ImportData(string tableName, string fileName, string format) {
            if (State != System.Data.ConnectionState.Open) {
                throw new InvalidOperationException("The connection must be open.");
            }
            if (String.Compare(Database, String.Empty) != 0) {
                sdkConnection.Execute(String.Format("use {0}", Database));
                sdkConnection.GetCompletionStatus();
            }
            // Disposed in finally, as in ExportData.
            scdriverNative.CBulkImportFile bulkImport = new scdriverNative.CBulkImportFile();
            try {
                bulkImport.Import(sdkConnection, tableName, fileName, format, null);
            } finally {
                if (bulkImport != null) {
                    bulkImport.Dispose();
                }
            }
        }

        /// <summary>
        /// Only records the name; no statement runs now and neither state nor the name is checked.
        /// It takes effect at the next GetExecutionPlan, ExportData or ImportData.
        /// </summary>
        public override void ChangeDatabase(string databaseName) {
            database = databaseName;
        }

        // Static methods

        public static int DefaultPort() {
            // Default port used by ResetConnectionParameters when the string has no "port" key.
            return 999;
        }

        public static int AutoInstance() {
            // Default instance value used when no "instance" key is given.
            return -1;
        }

        public static System.Data.IsolationLevel DefaultIsolationLevel() {
            // Used when BeginTransaction gets no level and when CreateTransaction receives
            // Unspecified.
            return System.Data.IsolationLevel.ReadCommitted;
        }

        public static ConnectionLanguage DefaultLanguage() {
            // Initial Language, assigned by Init.
            return ConnectionLanguage.SQL;
        }

        /// <summary>
        /// Entry point behind DbConnection.CreateCommand; it builds the same command as the public
        /// CreateCommand.
        /// </summary>
        protected override DbCommand CreateDbCommand() {
            return new ObbetecCommand("", this);
        }

        protected override DbTransaction BeginDbTransaction(System.Data.IsolationLevel iso) {
            // Routes base-class BeginTransaction calls through the same isolation-level checks.
            return BeginTransaction(iso);
        }

        /// <summary>
        /// Builds the MetaDataCollections table. Each restriction count here should match the
        /// number of rows that collection has in GetRestrictionsSchema, which ApplyRestrictions
        /// uses to validate callers. For example, IndexColumns lists 4 here and has 4 rows there.
        /// </summary>
        private System.Data.DataTable GetMetaDataCollectionsSchema() {
            MetaDataCollectionsRecord[] metaData;

            System.Data.DataTable result = new System.Data.DataTable();

            result.Columns.Add(DbMetaDataColumnNames.CollectionName, typeof(string));
            result.Columns.Add(DbMetaDataColumnNames.NumberOfRestrictions, typeof(Int32));
            result.Columns.Add(DbMetaDataColumnNames.NumberOfIdentifierParts, typeof(Int32));

            // The array size must equal the number of entries filled below.
            metaData = new MetaDataCollectionsRecord[13];

            metaData[0] = new MetaDataCollectionsRecord(DbMetaDataCollectionNames.MetaDataCollections, 0, 0);
            metaData[1] = new MetaDataCollectionsRecord(DbMetaDataCollectionNames.DataSourceInformation, 0, 0);
            metaData[2] = new MetaDataCollectionsRecord(DbMetaDataCollectionNames.ReservedWords, 0, 0);
            metaData[3] = new MetaDataCollectionsRecord(DbMetaDataCollectionNames.DataTypes, 0, 0);
            metaData[4] = new MetaDataCollectionsRecord(DbMetaDataCollectionNames.Restrictions, 0, 0);
            metaData[5] = new MetaDataCollectionsRecord("Databases", 1, 1);
            metaData[6] = new MetaDataCollectionsRecord("Tables", 2, 2);
            metaData[7] = new MetaDataCollectionsRecord("Columns", 3, 3);
            metaData[8] = new MetaDataCollectionsRecord("Indexes", 3, 3);
            metaData[9] = new MetaDataCollectionsRecord("IndexColumns", 4, 4);
            metaData[10] = new MetaDataCollectionsRecord("ForeignKeys", 3, 3);
            metaData[11] = new MetaDataCollectionsRecord("Procedures", 2, 2);
            metaData[12] = new MetaDataCollectionsRecord("ProcedureParameters", 3, 3);

            // Cells are set by column name, so the order of the Columns.Add calls does not matter
            // to this loop.
            for (int num = 0; num < metaData.Length; ++num) {
                System.Data.DataRow rowtoInclude = result.NewRow();
                rowtoInclude[DbMetaDataColumnNames.CollectionName] = metaData[num].collectionName;
                rowtoInclude[DbMetaDataColumnNames.NumberOfIdentifierParts] = metaData[num].numberOfIdentifierParts;
                rowtoInclude[DbMetaDataColumnNames.NumberOfRestrictions] = metaData[num].numberOfRestrictions;
                result.Rows.Add(rowtoInclude);
            }

            return result;
        }

        /// <summary>
        /// Builds a one-row table that describes syntax rules to generic ADO.NET tools. Its pattern
        /// strings are regular expressions those tools use to recognize identifiers, parameters,
        /// literals and separators.
        /// </summary>
        private System.Data.DataTable GetDataSourceInformationSchema()
        {
            System.Data.DataTable resultToReturn = new System.Data.DataTable();

            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.DataSourceProductName,                   typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IdentifierCase,                          typeof(System.Data.Common.IdentifierCase));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.QuotedIdentifierCase,                    typeof(System.Data.Common.IdentifierCase));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.StatementSeparatorPattern,               typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.ParameterNamePattern,                    typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.ParameterMarkerFormat,                   typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.ParameterNameMaxLength,                  typeof(int));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.CompositeIdentifierSeparatorPattern,     typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.DataSourceProductVersion,                typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.DataSourceProductVersionNormalized,      typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.GroupByBehavior,                         typeof(System.Data.Common.GroupByBehavior));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IdentifierPattern,                       typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.OrderByColumnsInSelect,                  typeof(bool));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.ParameterMarkerPattern,                  typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.QuotedIdentifierPattern,                 typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.StringLiteralPattern,                    typeof(string));
            resultToReturn.Columns.Add(System.Data.Common.DbMetaDataColumnNames.SupportedJoinOperators,                   typeof(System.Data.Common.SupportedJoinOperators));

            System.Data.DataRow rowToInclude = resultToReturn.NewRow();
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.DataSourceProductName]                = "ObbetecDB";
            // The product version is a fixed string, independent of ServerVersion, which asks the
            // native connection.
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.DataSourceProductVersion]             = "2.5";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.DataSourceProductVersionNormalized]   = "2.5";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.IdentifierCase]                       = System.Data.Common.IdentifierCase.Insensitive;
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.IdentifierPattern]                    = "(^\\[\\p{Lo}\\p{Lu}\\p{Ll}_@#][\\p{Lo}\\p{Lu}\\p{Ll}\\p{Nd}@$#_]*$)|(^\\[[^\\]\\0]|\\]\\]+\\]$)|(^\\\"[^\\\"\\0]|\\\"\\\"+\\\"$)";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.QuotedIdentifierCase]                 = System.Data.Common.IdentifierCase.Insensitive;
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.QuotedIdentifierPattern]              = "\"^(([^\"]|\"\")*)$\"";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.CompositeIdentifierSeparatorPattern]  = "\\.";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.StatementSeparatorPattern]            = ";";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.StringLiteralPattern]                 = "'(([^']|'')*)'";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.ParameterNamePattern]                 = "^[\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}_@#][\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}\\p{Nd}\\uff3f_@#\\$]*(?=\\s+|$)";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.ParameterMarkerFormat]                = "{0}";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.ParameterNameMaxLength]               = "64";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.ParameterMarkerPattern]               = "@[\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}_@#][\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}\\p{Nd}\\uff3f_@#\\$]*(?=\\s+|$)";
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.GroupByBehavior]                      = System.Data.Common.GroupByBehavior.Unrelated;
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.OrderByColumnsInSelect]               = false;
            // The flags are combined with bitwise OR, declaring inner joins and all three outer
            // joins.
            rowToInclude[System.Data.Common.DbMetaDataColumnNames.SupportedJoinOperators]               = System.Data.Common.SupportedJoinOperators.Inner|System.Data.Common.SupportedJoinOperators.LeftOuter|System.Data.Common.SupportedJoinOperators.RightOuter|System.Data.Common.SupportedJoinOperators.FullOuter;
            resultToReturn.Rows.Add(rowToInclude);

            return resultToReturn;
        }

        private System.Data.DataTable GetReservedWordsSchema()
        {
            // A fixed five-word list; nothing is read from the server.
            string[] reservedWords =
                  {
                    "SELECT",
                        "PROTOCOL",
                        "SQL",
                        "COMMENT",
                        "ENDPOINT"
                  };

            System.Data.DataTable result = new System.Data.DataTable();

            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.ReservedWord, typeof(string));

            for(int i = 0; i < reservedWords.Length; i++)
            {
                System.Data.DataRow rowToInclude  = result.NewRow();
                rowToInclude[System.Data.Common.DbMetaDataColumnNames.ReservedWord] = reservedWords[i];
                result.Rows.Add(rowToInclude);
            }

            return result;
        }

        /// <summary>
        /// Builds the DataTypes collection from a fixed table. The ProviderDbType values are the
        /// same numeric codes that the Columns and ProcedureParameters queries map in their CASE
        /// expressions, so a change to one list belongs in the others too.
        /// </summary>
        private System.Data.DataTable GetDataTypesSchema()
        {
            System.Data.DataTable result = new System.Data.DataTable();
            DataTypesRecord[] recordsMetdata;
            System.Data.DataRow rowToInclude;

            //Add the set of columns that are expected to part of the schema table.
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.TypeName                       , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.ProviderDbType                 , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.DataType                       , typeof(Type));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.ColumnSize                     , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.CreateFormat                   , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.CreateParameters               , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsAutoIncrementable            , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsBestMatch                    , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsCaseSensitive                , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsConcurrencyType              , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsFixedLength                  , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsFixedPrecisionScale           , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsLiteralSupported              , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsLong                         , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsNullable                     , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsSearchable                   , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.IsSearchableWithLike           , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.LiteralPrefix                  , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.LiteralSuffix                  , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.MaximumScale                   , typeof(string));
            result.Columns.Add(System.Data.Common.DbMetaDataColumnNames.MinimumScale                   , typeof(string));

            // The array size must match the 18 entries filled below.
            recordsMetdata = new DataTypesRecord[18];

            recordsMetdata[0] = new DataTypesRecord("smallint", (int)ObbetecDbType.SmallInt, "System.Int16", "2", "smallint", "False", "True", "True", "True", "False");
            recordsMetdata[1] = new DataTypesRecord("int", (int)ObbetecDbType.Int, "System.Int32", "4", "int", "False", "True", "True", "True", "False");
            recordsMetdata[2] = new DataTypesRecord("bigint", (int)ObbetecDbType.BigInt, "System.Int64", "8", "bigint", "False", "True", "True", "True", "False");
            recordsMetdata[3] = new DataTypesRecord("uniqueidentifier", (int)ObbetecDbType.UniqueIdentifier, "System.Int64", "8", "uniqueidentifier", "True", "True", "True", "True", "False");
            recordsMetdata[4] = new DataTypesRecord("double", (int)ObbetecDbType.Double, "System.Double", "8", "double", "False", "True", "True", "False", "False");
            recordsMetdata[5] = new DataTypesRecord("float", (int)ObbetecDbType.Float, "System.Double", "8", "float", "False", "True", "True", "False", "False");
            recordsMetdata[6] = new DataTypesRecord("datetime", (int)ObbetecDbType.DateTime, "System.DateTime", "8", "datetime", "False", "True", "True", "True", "False");
            recordsMetdata[7] = new DataTypesRecord("varchar", (int)ObbetecDbType.VarChar, "System.String", "32767", "varchar", "False", "True", "False", "False", "False");
            recordsMetdata[8] = new DataTypesRecord("text", (int)ObbetecDbType.Text, "System.String", "2147483647", "text", "False", "True", "False", "False", "True");
            recordsMetdata[9] = new DataTypesRecord("nvarchar", (int)ObbetecDbType.NVarChar, "System.String", "32767", "nvarchar", "False", "True", "False", "False", "False");
            recordsMetdata[10] = new DataTypesRecord("ntext", (int)ObbetecDbType.NText, "System.String", "2147483647", "ntext", "False", "True", "False", "False", "True");
            recordsMetdata[11] = new DataTypesRecord("blob", (int)ObbetecDbType.Blob, "System.Byte[]", "2147483647", "blob", "False", "True", "False", "False", "True");
            recordsMetdata[12] = new DataTypesRecord("guid", (int)ObbetecDbType.Guid, "System.Guid", "16", "guid", "False", "True", "True", "True", "False");
            recordsMetdata[13] = new DataTypesRecord("null", (int)ObbetecDbType.Null, "System.DBNull", "4", "null", "False", "True", "True", "True", "False");
            recordsMetdata[14] = new DataTypesRecord("decimal", (int)ObbetecDbType.Decimal, "System.Decimal", "4", "decimal", "False", "True", "True", "True", "False");
            recordsMetdata[15] = new DataTypesRecord("smallmoney", (int)ObbetecDbType.SmallMoney, "System.Decimal", "4", "smallmoney", "False", "True", "True", "True", "False");
            recordsMetdata[16] = new DataTypesRecord("money", (int)ObbetecDbType.Money, "System.Decimal", "4", "money", "False", "True", "True", "True", "False");
            recordsMetdata[17] = new DataTypesRecord("bit", (int)ObbetecDbType.Bit, "System.Boolean", "4", "bit", "False", "True", "True", "True", "False");

            for(int i = 0; i < recordsMetdata.Length; i++)
            {
                rowToInclude = result.NewRow();
                rowToInclude[DbMetaDataColumnNames.TypeName]                  = recordsMetdata[i].typeName;
                rowToInclude[DbMetaDataColumnNames.ProviderDbType]            = recordsMetdata[i].providerDbType;
                // Resolves the .NET type from its name at run time. All names here are core System
                // types, which Type.GetType finds without an assembly name.
                rowToInclude[DbMetaDataColumnNames.DataType]                  = Type.GetType(recordsMetdata[i].dataType);
                rowToInclude[DbMetaDataColumnNames.ColumnSize]                = recordsMetdata[i].columnSize;
                rowToInclude[DbMetaDataColumnNames.CreateFormat]              = recordsMetdata[i].createFormat;
                // Columns not kept per record get the same constant for every type.
                rowToInclude[DbMetaDataColumnNames.CreateParameters]          = "";
                rowToInclude[DbMetaDataColumnNames.IsAutoIncrementable]       = recordsMetdata[i].isAutoIncrementable;
                rowToInclude[DbMetaDataColumnNames.IsBestMatch]               = recordsMetdata[i].isBestMatch;
                rowToInclude[DbMetaDataColumnNames.IsCaseSensitive]           = "False";
                rowToInclude[DbMetaDataColumnNames.IsConcurrencyType]         = "False";
                rowToInclude[DbMetaDataColumnNames.IsFixedLength]             = recordsMetdata[i].isFixedLength;
                rowToInclude[DbMetaDataColumnNames.IsFixedPrecisionScale]     = recordsMetdata[i].isFixedPrecisionScale;
                rowToInclude[DbMetaDataColumnNames.IsLiteralSupported]        = "False";
                rowToInclude[DbMetaDataColumnNames.IsLong]                    = recordsMetdata[i].isLong;
                rowToInclude[DbMetaDataColumnNames.IsNullable]                = "True";
                rowToInclude[DbMetaDataColumnNames.IsSearchable]              = "True";
                rowToInclude[DbMetaDataColumnNames.IsSearchableWithLike]      = "True";
                rowToInclude[DbMetaDataColumnNames.LiteralPrefix]             = "";
                rowToInclude[DbMetaDataColumnNames.LiteralSuffix]             = "";
                rowToInclude[DbMetaDataColumnNames.MaximumScale]              = "";
                rowToInclude[DbMetaDataColumnNames.MinimumScale]              = "";
                result.Rows.Add(rowToInclude);
            }

            return result;
        }

        /// <summary>
        /// Builds the Restrictions collection, which ApplyRestrictions also reads to turn
        /// positional restriction values into SQL. RestrictionDefault holds the column expression
        /// to compare, and RestrictionNumber orders the rows that values are matched to.
        /// </summary>
        private System.Data.DataTable GetRestrictionsSchema()
        {
            RestrictionsRecord[] restrictionsMetdata;

            System.Data.DataTable result = new System.Data.DataTable();

            result.Columns.Add(DbMetaDataColumnNames.CollectionName    , typeof(string));
            result.Columns.Add("RestrictionName"                        , typeof(string));
            result.Columns.Add("ParameterName"                          , typeof(string));
            result.Columns.Add("RestrictionDefault"                     , typeof(string));
            result.Columns.Add("RestrictionNumber"                      , typeof(string));

            // The array size must match the 21 entries filled below.
            restrictionsMetdata = new RestrictionsRecord[21];

            restrictionsMetdata[0] = new RestrictionsRecord("Databases", "Name", "@Name", "d.name", "1");
            restrictionsMetdata[1] = new RestrictionsRecord("Tables", "Catalog", "@Catalog", "d.name", "1");
            restrictionsMetdata[2] = new RestrictionsRecord("Tables", "Name", "@Name", "t.name", "2");
            restrictionsMetdata[3] = new RestrictionsRecord("Columns", "Catalog", "@Catalog", "d.name", "1");
            restrictionsMetdata[4] = new RestrictionsRecord("Columns", "Table", "@Table", "t.name", "2");
            restrictionsMetdata[5] = new RestrictionsRecord("Columns", "Name", "@Name", "c.name", "3");
            restrictionsMetdata[6] = new RestrictionsRecord("Indexes", "Catalog", "@Catalog", "d.name", "1");
            restrictionsMetdata[7] = new RestrictionsRecord("Indexes", "Table", "@Table", "t.name", "2");
            restrictionsMetdata[8] = new RestrictionsRecord("Indexes", "Name", "@Name", "i.name", "3");
            restrictionsMetdata[9] = new RestrictionsRecord("IndexColumns", "Catalog", "@Catalog", "d.name", "1");
            restrictionsMetdata[10] = new RestrictionsRecord("IndexColumns", "Table", "@Table", "t.name", "2");
            restrictionsMetdata[11] = new RestrictionsRecord("IndexColumns", "Index", "@Index", "i.name", "3");
            // Shares RestrictionNumber "3" with the Index entry above. ApplyRestrictions matches
            // values to rows in the order its sort returns them.
            restrictionsMetdata[12] = new RestrictionsRecord("IndexColumns", "Name", "@Name", "c.name", "3");
            restrictionsMetdata[13] = new RestrictionsRecord("ForeignKeys", "Catalog", "@Catalog", "d.name", "1");
            restrictionsMetdata[14] = new RestrictionsRecord("ForeignKeys", "Table", "@Table", "t.name", "2");
            restrictionsMetdata[15] = new RestrictionsRecord("ForeignKeys", "Name", "@Name", "i.name", "3");
            restrictionsMetdata[16] = new RestrictionsRecord("Procedures", "Catalog", "@Catalog", "d.name", "1");
            restrictionsMetdata[17] = new RestrictionsRecord("Procedures", "Name", "@Name", "p.name", "2");
            restrictionsMetdata[18] = new RestrictionsRecord("ProcedureParameters", "Catalog", "@Catalog", "d.name", "1");
            restrictionsMetdata[19] = new RestrictionsRecord("ProcedureParameters", "Procedure", "@Procedure", "p.name", "2");
            restrictionsMetdata[20] = new RestrictionsRecord("ProcedureParameters", "Name", "@Name", "c.name", "3");

            for(int i = 0; i < restrictionsMetdata.Length; i++)
            {
                System.Data.DataRow rowtoAdd = result.NewRow();
                // Cells are filled by position, so the order of the Columns.Add calls above must
                // stay as it is.
                rowtoAdd[0] = restrictionsMetdata[i].collectionName;
                rowtoAdd[1] = restrictionsMetdata[i].restrictionName;
                rowtoAdd[2] = restrictionsMetdata[i].parameterName;
                rowtoAdd[3] = restrictionsMetdata[i].restrictionDefault;
                rowtoAdd[4] = restrictionsMetdata[i].restrictionNumber;
                result.Rows.Add(rowtoAdd);
            }
            return result;
        }

        /// <summary>
        /// Returns one row per column of each matching index. The first three restriction values
        /// filter the index query, and the fourth filters column names in each per-key query. An
        /// index whose keys field is empty is skipped.
        /// </summary>
        private System.Data.DataTable GetIndexColumnsSchema(string[] restrictionValues)
        {
            System.Data.DataTable result = new System.Data.DataTable();
            result.Columns.Add("TABLE_CATALOG"                   , typeof(string));
            result.Columns.Add("TABLE_NAME"                      , typeof(string));
            result.Columns.Add("INDEX_NAME"                      , typeof(string));
            result.Columns.Add("COLUMN_NAME"                     , typeof(string));
            result.Columns.Add("ORDINAL_POSITION"                , typeof(string));

            System.Data.DataTable indexList;
            System.Data.DataRow rowToAdd;
            int i;
            int j;

            // Copies the caller's values into a fixed four-slot array so slots 0 to 3 can be read
            // even when fewer were given. A fifth value would throw IndexOutOfRangeException here.
            string[] values = new string[4];

            if (restrictionValues != null) {
                for (j = 0; j < restrictionValues.Length; j++) {
                    values[j] = restrictionValues[j];
                }
            }            

            {
                // Only the first three values go to the index query. Slot 3 stays null there and
                // is used only by the per-column query.
                string[] newValues = new string[4];
                newValues[0] = values[0];
                newValues[1] = values[1];
                newValues[2] = values[2];

                string[] keyIds;

                ObbetecDataAdapter dataAdapter = new ObbetecDataAdapter("", this);

                String commandText =
                    "SELECT"
                    + "   d.name AS [TABLE_CATALOG],"
                    + "   t.name AS [TABLE_NAME],"
                    + "   i.name AS [INDEX_NAME],"
                    + "   i.keys AS [KEYS],"
                    + "   t.id AS [TABLE_ID]"
                    + " FROM system.sysindexes i"
                    + "   JOIN system.systables t ON t.id = i.table_id"
                    + "   JOIN system.syscatalogs d ON d.id = t.catalog_id";
                // The fixed condition drops indexes with an empty keys string.
                ApplyRestrictions("IndexColumns", newValues, "i.keys != ''", ref commandText);

                indexList = new System.Data.DataTable();
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill(indexList);
                for (i = 0; i < indexList.Rows.Count; ++i) {
                    // keys holds column ids separated by '|'. Example: "4|7" gives ids 4 and 7,
                    // reported with ORDINAL_POSITION 1 and 2. j counts every segment, so an empty
                    // segment still uses up a position.
                    keyIds = System.Convert.ToString(indexList.Rows[i][3]).Split(new char[]{'|'});
                    for (j = 0; j < keyIds.Length; ++j) {
                        string keyValue = keyIds[j];
                        if (keyValue.Length > 0) {
                            System.Data.DataTable column;
                            // Only the fourth slot is set, so ApplyRestrictions adds a single
                            // condition from the fourth IndexColumns restriction row, on top of
                            // the table id and column id match.
                            string[] filterValues = new string[4];
                            filterValues[3] = values[3];
                            string commandText2 =
                                "SELECT"
                                + "   c.name AS [COLUMN_NAME]"
                                + " FROM system.syscolumns c";
                            // The table id comes from the index query's TABLE_ID column, and the
                            // column id comes from the keys string.
                            ApplyRestrictions("IndexColumns", filterValues, String.Format("c.table_id = {0} AND c.id = {1}", indexList.Rows[i][4], keyValue), ref commandText2);

                            column = new System.Data.DataTable();
                            dataAdapter.SelectCommand.CommandText = commandText2;
                            dataAdapter.Fill(column);
                            // A key with no matching column, or one filtered out by the name
                            // restriction, adds no row.
                            if (column.Rows.Count != 0) {
                                rowToAdd = result.NewRow();
                                rowToAdd[0] = indexList.Rows[i][0];
                                rowToAdd[1] = indexList.Rows[i][1];
                                rowToAdd[2] = indexList.Rows[i][2];
                                rowToAdd[3] = column.Rows[0][0];
                                rowToAdd[4] = j + 1;
                                result.Rows.Add(rowToAdd);
                            }
                        }
                    }
                }
                dataAdapter.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Appends a WHERE clause to commandText. Each non-null value at position i becomes
        /// "&lt;RestrictionDefault&gt; = '&lt;value&gt;'", using the i-th restriction row of the
        /// collection sorted by RestrictionNumber; null values are skipped. whereString comes
        /// first, and all parts are joined with AND. Example: Databases with {"a'b"} and an empty
        /// whereString appends " WHERE d.name = 'a''b'".
        /// </summary>
        private void ApplyRestrictions(string collectionName, string[] restrictionValues, string whereString, ref string commandText) {
            string filter = "";

            if (restrictionValues != null) {

                System.Data.DataTable restrictionTable = GetRestrictionsSchema();
                string DbFilter = String.Format("CollectionName = '{0}'", collectionName);
                string DbSort = "RestrictionNumber";
                // The sort is on RestrictionNumber stored as a string, which orders correctly only
                // while the numbers stay single-digit.
                System.Data.DataRow[] collectionRestrictions = restrictionTable.Select(DbFilter, DbSort);

                // Passing more values than the collection has restrictions is an
                // ArgumentException. Fewer values are allowed, and the missing ones are treated as
                // absent.
                if (collectionRestrictions.Length < restrictionValues.Length) {
                    throw new ArgumentException();
                }

                for (int i = 0; i < restrictionValues.Length; i++) {
                    if (restrictionValues[i] != null) {
                        // Single quotes in the value are doubled so it stays one SQL string
                        // literal.
                        string restrictionFilter = String.Format("{0} = '{1}'", collectionRestrictions[i]["RestrictionDefault"], restrictionValues[i].Replace("'", "''"));
                        if (filter.Length > 0) {
                            filter = filter + " AND ";
                        }
                        filter = filter + restrictionFilter;
                    }
                }
            }

            string whereClauseString = whereString;
            if (filter.Length > 0) {
                if (whereClauseString.Length > 0) {
                    whereClauseString = whereClauseString + " AND ";
                }
                whereClauseString = whereClauseString + filter;
            }
            // No WHERE is added when both the fixed condition and the filter are empty, as for
            // Databases with null restrictions.
            if (whereClauseString.Length > 0) {
                commandText = commandText + " WHERE ";
                commandText = commandText + whereClauseString;
            }
        }

        #region ConnectionString parser

        /// <summary>
        /// Thrown, with no message, for unknown keys, for non-numeric port, instance or protocol
        /// values, and for a non-empty string with no recognized pair.
        /// </summary>
        public class InvalidConnectionString : System.Exception
        {
            public InvalidConnectionString()
            {
            }
        }
        
        /// <summary>
        /// Splits on ';', tries each segment that contains '=' and adds up the recognized pairs.
        /// Segments without '=' are ignored, but a non-empty trimmed string with nothing recognized
        /// throws. Example: "host=db1;foo" recognizes 1 and succeeds, while "foo" recognizes 0 and
        /// throws.
        /// </summary>
        private void ParseConnectionString() {
            int recognizedParameters = 0;

            foreach(String parameter in SplitString(connectionString, ";")) {
                if(SupposeToBeParameter(parameter))
                    recognizedParameters += RecognizeParameter(parameter);
            }

            if (String.Compare(connectionString.Trim(), String.Empty) != 0 && recognizedParameters == 0)
                throw new InvalidConnectionString();
        }

        private String[] SplitString(String str, String delimiters)
        {
            // Each character of delimiters acts as a separate separator, and empty entries are
            // kept.
            return str.Split(delimiters.ToCharArray());
        }

        private bool SupposeToBeParameter(String str)
        {
            // Empty segments and segments without '=' are not treated as pairs.
            return String.Compare(str, "") != 0 && str.IndexOf("=") != -1;
        }

        private int RecognizeParameter(String parameter)
        {
            int result;
            // A segment must split into exactly two parts. "Password=a=b" splits into three and is
            // ignored with result 0, so a value cannot contain '=' or ';'.
            String[] arr = SplitString(parameter, "=");
            if (arr.Length == 2)
            {
                result = RecognizeKeyValuePair(arr[0], arr[1]);
            } else
                result =  0;
            return result;
        }

        private int RecognizeKeyValuePair(String key, String value)
        {
            // Maps one trimmed key to its field and returns 1; an unknown key throws rather than
            // returning 0. IsKey compares without regard to case, so the lower-cased key still
            // matches mixed-case names like "Max Buffer Size".
            String lowKey = key.Trim().ToLower();
            String val = value.Trim();

            if (IsKey(lowKey, "host") || IsKey(lowKey, "server")) {
                host = val;
            } else
                if (IsKey(lowKey, "port")) {
                port = GetIntParameterValue(val);
            } else
                if (IsKey(lowKey, "instance")) {
                instance = GetIntParameterValue(val);
            } else
                if (IsKey(lowKey, "database") || IsKey(lowKey, "initial catalog")) {
                database = val;
            } else 
                if (IsKey(lowKey, "protocol")) {
                SetProtocol(GetIntParameterValue(val));
            } else 
                if (IsKey(lowKey, "data source")) {
                // Setting any path makes the connection embedded; Open then ignores host, port and
                // instance.
                embdb_path = val;
            } else 
                if (IsKey(lowKey, "Max Buffer Size")) {
                // The value is divided by 8 with integer division and raised to at least 3000
                // pages. Example: 80000 gives 10000, while 8000 gives 1000, so 3000 is used.
                // Non-numeric input throws FormatException from Convert, not
                // InvalidConnectionString.
                embdb_pages = (Convert.ToInt32(val) / 8 > 3000) ? Convert.ToInt32(val) / 8 : 3000;
            } else 
                if (IsKey(lowKey, "Max Connections")) {
                // Zero becomes 1; any other value is kept as given.
                embdb_conn = (Convert.ToInt32(val) == 0) ? 1 : Convert.ToInt32(val);
            } else 
                if (IsKey(lowKey, "Max Locks")) {
                embdb_locks = Convert.ToInt32(val);
            } else 
                if (IsKey(lowKey, "Open Mode")) {
                // Only "exclusive", in any letter case, gives mode 1; any other text gives 0.
                embdb_mode = (String.Compare(val, "exclusive", true) == 0) ? 1 : 0;
            } else
                if (IsKey(lowKey, "UserName")) {
                username = val;
            } else
                if (IsKey(lowKey, "Password")) {
                password = val;
            } else {
                throw new InvalidConnectionString();
            }
            return 1;
        }

        private bool IsKey(String key, String keyName)
        {
            // String.Compare with ignoreCase true makes the match case-insensitive.
            return String.Compare(key, keyName, true) == 0;
        }

        private void ResetConnectionParameters()
        {
            // Restores server and embedded tuning defaults and clears the embedded path before a new
            // string is parsed. username, password and timeout are left as they were.
            embdb_path = null;
            embdb_pages = 3000;
            embdb_conn = 8;
            embdb_locks = 1000000;
            embdb_mode = 0;
            host = String.Empty;
            port = DefaultPort();
            instance = AutoInstance();
            database = String.Empty;
            protocol = 1;
        }

        private int GetIntParameterValue(String value)
        {
            int result;
            try {
                // A FormatException becomes InvalidConnectionString. A number outside the int
                // range raises OverflowException, which passes through unchanged.
                result = System.Convert.ToInt32(value);
            } catch (System.FormatException) {
                throw new InvalidConnectionString();
            }
            return result;
        }
        #endregion

        #region Private methods

        private void Init(String connectionString)
        {
            // Sets counters and embedded defaults and clears embdb_path, so IsEmbedded is false
            // unless "data source" is given. Only then is ConnectionString assigned. Its setter
            // requires Closed, which holds because a new object's state field is zero, the Closed
            // value. Parsing may throw; the constructors handle that.
            ref_count = 0;
            embdb_pages = 3000;
            embdb_conn = 8;    
            embdb_locks = 1000000;
            embdb_mode = 0;
            embdb_path = null;
            timeout = -1;

            ConnectionString = connectionString;
            
            sdkConnection = null;
            embdb = null;

            language = DefaultLanguage();
        }
 
        private void SetProtocol(int value) {
            // Only 2 is kept; every other value, including 0 and negatives, becomes 1.
            if (value != 2) {
                protocol = 1;
            } else {
                protocol = value;
            }
        }

        private ObbetecTransaction CreateTransaction(System.Data.IsolationLevel isoLevel) {
            // Unspecified is treated as ReadCommitted. Only ReadCommitted, RepeatableRead and
            // Serializable are accepted; any other level, such as Snapshot, throws
            // ArgumentException showing its numeric value. The connection must be Open. On success
            // the native transaction starts at the mapped level and ref_count rises, so a Close
            // before the transaction finishes leaves the connection open.
            System.Data.IsolationLevel iso = (isoLevel == System.Data.IsolationLevel.Unspecified) ? DefaultIsolationLevel() : isoLevel;

            switch (iso) {
                case System.Data.IsolationLevel.ReadCommitted:
                case System.Data.IsolationLevel.RepeatableRead:
                case System.Data.IsolationLevel.Serializable:
                    ObbetecTransaction transaction = new ObbetecTransaction(iso, this);
                    scdriverNative.TRAN_ISOLATION_LEVEL level = default(scdriverNative.TRAN_ISOLATION_LEVEL);
                    
                    if (State != System.Data.ConnectionState.Open) {
                        throw new InvalidOperationException("Connection must be open.");
                    }
                    switch (iso) {
                        case System.Data.IsolationLevel.ReadCommitted:
                            level = scdriverNative.TRAN_ISOLATION_LEVEL.READ_COMMIT;
                            break;
                        case System.Data.IsolationLevel.RepeatableRead:
                            level = scdriverNative.TRAN_ISOLATION_LEVEL.REPEAT_READ;
                            break;
                        case System.Data.IsolationLevel.Serializable:
                            level = scdriverNative.TRAN_ISOLATION_LEVEL.SERIALIZE;
                            break;
                        default:
                            break;
                    }
                    // The inner default branch is never taken, because the outer switch lets only
                    // three levels through.
                    sdkConnection.BeginTransaction(level);
                    ref_count++;
                    return transaction;
                default:
                    throw new ArgumentException(String.Format("Isolation level {0} is not supported.", (int) iso));
            }
        }

        internal void EnlistTransaction() {
            // Joins the ambient System.Transactions transaction, if one exists; with none, nothing
            // happens. If already enlisted in the same transaction it returns. If enlisted in a
            // different one it throws ArgumentException. A new enlistment adds one to ref_count.
            Transaction ambient = Transaction.Current;
            if (ambient != null) {
                if (Enlistment != null && ambient != null) {
                    if (Enlistment.scope == ambient) {
                        return;
                    } else {
                        throw new System.ArgumentException("Unable to enlist in transaction, a local transaction already exists");
                    }
                }
                ref_count++;
                enlistment = new ObbetecEnlistment(this, ambient);
            }
        }

        internal void ChangeState(System.Data.ConnectionState newState) {
            // The only way for code outside this class to change State; Open and Close assign the
            // field directly.
            state = newState;
        }

        #endregion

        #region Internal properties

        /// <summary>
        /// Stored for other types in the assembly; this class never reads or changes it.
        /// </summary>
        internal int NestedTransactions {
            get { return nested_tran; }
            set { nested_tran = value; }
        }

        /// <summary>
        /// Exposes the enlistment to other types in the assembly. EnlistTransaction reads it to
        /// detect an existing enlistment, and Close and ReleaseResources clear the field.
        /// </summary>
        internal ObbetecEnlistment Enlistment {
            get { return enlistment; }
            set { enlistment = value; }
        }

        #endregion

        /// <summary>
        /// On explicit dispose, one reference is released and the enlistment disposed before base
        /// disposal, which runs even if that step throws. The finalizer path, where disposing is
        /// false, touches no managed members.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                try {
                    ReleaseResources();
                } finally {
                    base.Dispose(true);
                }
            } else {
                base.Dispose(false);
            }
        }

         
        #region Fields

        /// <summary>
        /// Public fields back Database, Username and Password; code that writes them directly
        /// bypasses the properties.
        /// </summary>
        public String database;
        public String username;
        public String password;
        /// <summary>
        /// The raw string as last assigned; the parsed values live in the fields below.
        /// </summary>
        private String connectionString;
        private String host;
        private int port;
        private int instance;
        /// <summary>
        /// Set from "protocol" through SetProtocol but not otherwise used in this class.
        /// </summary>
        private int protocol;
        private int timeout;
        /// <summary>
        /// Shared lifetime count. It is raised by a successful server or embedded Open, each
        /// enlistment, each local transaction and AddRef, and lowered by Close, Release and
        /// Dispose. Native resources are freed when it reaches zero.
        /// </summary>
        private int ref_count;
        private ObbetecEmbedded embdb;
        /// <summary>
        /// Null means server mode; any value, even an empty one, makes IsEmbedded true.
        /// </summary>
        private String embdb_path;
        private int embdb_pages;
        private int embdb_conn;
        private int embdb_locks;
        /// <summary>
        /// 1 selects in-process opening in Open; 0 selects the normal open.
        /// </summary>
        private int embdb_mode;
        private int nested_tran;
        private ObbetecEnlistment enlistment;
        /// <summary>
        /// Starts as Closed, the enum's zero value. It is set by Open, Close and ChangeState.
        /// </summary>
        private System.Data.ConnectionState state;
        private ConnectionLanguage language;

        #endregion

        #region Internal fields

        /// <summary>
        /// Created lazily by ServerVersion or Open, and set back to null after disposal in Release
        /// and Close.
        /// </summary>
        internal scdriverNative.CConnection sdkConnection;

        #endregion
 
    }
}
