/*
 * Adapts a native driver to ADO.NET. The data adapter fills tables through a ObbetecCommand, then
 * copies the reader's hidden-column, read-only and add/edit/delete flags onto the table and its
 * default view. On Update it first builds any missing insert, delete and update commands from the
 * select command's active reader. After each non-delete row it lets the command write back into
 * the row. A volatile enlistment begins a database transaction when an ambient System.Transactions
 * transaction is joined, finishes it with that transaction and closes the connection. Plain record
 * classes carry schema rows, and a connection-string builder exposes typed keys.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Transactions;
using scdriverNative;

namespace Obbetec.Data.GarveDex
{
  public class ObbetecDataAdapter : DbDataAdapter
  {
    /// <summary>
    /// If the command cannot be built, the half-made adapter is disposed before the exception is
    /// rethrown, so the caller never receives an instance to clean up.
    /// </summary>
    public ObbetecDataAdapter(string selectCommandText, ObbetecConnection connection) {
      try
      {
        SelectCommand = new ObbetecCommand(selectCommandText, connection);
      }
      catch
      {
        base.Dispose(true);
        throw;
      }
    }

    /// <summary>
    /// The adapter keeps no field for the connection it creates here; it is handed only to the new
    /// select command.
    /// </summary>
    public ObbetecDataAdapter(string selectCommandText, string connectionString) {
      try
      {
        ObbetecConnection _connection = new ObbetecConnection(connectionString);
        SelectCommand = new ObbetecCommand(selectCommandText, _connection);
      }
      catch
      {
        base.Dispose(true);
        throw;
      }
    }

    public ObbetecDataAdapter(ObbetecCommand selectCommand) {
      try
      {
        // Assigning through the SelectCommand property also disposes any cached builder, which is
        // always null at this point.
        SelectCommand = selectCommand;
      }
      catch
      {
        base.Dispose(true);
        throw;
      }
    }

    public ObbetecDataAdapter() {
    }

#region Statement sources

    /// <summary>
    /// Builder created lazily by InitializeCommandBuilder and shared by all generated commands; the
    /// SelectCommand setter disposes it and sets it back to null.
    /// </summary>
    private ObbetecCommandBuilder builder = null;

#endregion

#region Public interface

    /// <summary>
    /// Called only from Dispose(true); disposes the select, insert, delete and update commands and
    /// the cached builder, skipping any that are unset.
    /// </summary>
    private void DisposeStatements() {
      if ((SelectCommand != null)) {
        SelectCommand.Dispose();
      }

      if ((InsertCommand != null)) {
        InsertCommand.Dispose();
      }

      if ((DeleteCommand != null)) {
        DeleteCommand.Dispose();
      }

      if ((UpdateCommand != null)) {
        UpdateCommand.Dispose();
      }

      if ((builder != null)) {
        builder.Dispose();
      }

    }

#endregion

    /// <summary>
    /// Column flags can only be applied after the base fill has created the columns. The reader
    /// must be a ObbetecDataReader, or the cast throws InvalidCastException.
    /// </summary>
    protected override int Fill (DataTable dataTable, IDataReader reader)
    {
      int ret = base.Fill(dataTable, reader);

      SetColumnStyle(dataTable, (ObbetecDataReader)reader);

      return ret;
    }

    /// <summary>
    /// The flags are taken from the select command's ActiveReader and applied, after the base fill,
    /// to the table of the set that srcTable maps to.
    /// </summary>
    public virtual new int Fill(DataSet dataSet, int startRecord, int maxRecords, string srcTable)
    {
      int ret = base.Fill (dataSet, startRecord, maxRecords, srcTable);
      SetColumnStyle (FilledTable (dataSet, srcTable), SelectCommand.ActiveReader);
      return ret;
    }

    public virtual new int Fill(DataSet dataSet, string srcTable)
    {
      int ret = base.Fill (dataSet, srcTable);
      SetColumnStyle (FilledTable (dataSet, srcTable), SelectCommand.ActiveReader);
      return ret;
    }

    public virtual int Fill(DataTable dataTable)
    {
      int ret = base.Fill(dataTable);
      SetColumnStyle (dataTable, SelectCommand.ActiveReader);
      return ret;
    }

    /// <summary>
    /// Same pattern as the other Fill overloads: base fill first, then reader flags onto the table
    /// that the default source table maps to.
    /// </summary>
    public override int Fill(DataSet dataSet)
    {
      int ret = base.Fill (dataSet);
      SetColumnStyle (FilledTable (dataSet, DefaultSourceTableName), SelectCommand.ActiveReader);
      return ret;
    }

    protected override int Update(DataRow[] dataRows, DataTableMapping tableMapping)
    {
      // Commands must exist before base.Update runs, because the base class sends each changed row
      // through the matching command.
      InitializeCommandBuilder();
      
      return base.Update (dataRows, tableMapping);
    }

    //
    //  Properties
    //
    public ObbetecCommand SelectCommand {
      get {
        return (ObbetecCommand)base.SelectCommand;
      }
      // The cached builder was made from the previous select command, so it is disposed and
      // dropped when a new one is assigned.
      set {
        if (builder != null) {
          builder.Dispose ();
          builder = null; 
        }
        base.SelectCommand = value;
      }
    }

    public ObbetecCommand DeleteCommand {
      get {
        return (ObbetecCommand)base.DeleteCommand;
      }
      set {
        base.DeleteCommand = value;
      }
    }

    public ObbetecCommand InsertCommand {
      get {
        return (ObbetecCommand)base.InsertCommand;
      }
      set {
        base.InsertCommand = value;
      }
    }

    /// <summary>
    /// The table of the set that a fill from srcTable wrote into, found through TableMappings.
    /// </summary>
    private DataTable FilledTable (DataSet dataSet, string srcTable) {
      return dataSet.Tables[DataTableMappingCollection.GetTableMappingBySchemaAction(TableMappings, srcTable, srcTable, MissingMappingAction).DataSetTable];
    }

    /// <summary>
    /// Assumes table columns are in the same order as the reader's fields.
    /// </summary>
    private void SetColumnStyle (DataTable dataTable, ObbetecDataReader reader) {
      int i;
      for(i=0;i<reader.FieldCount;i++)
      {
        // Example: FieldCount 5 and VisibleFieldCount 3 make columns 3 and 4 Hidden. Only columns
        // 0 to 2 are tested for the all-ones TableOrdinal, which makes them read-only. Hidden
        // columns are never marked read-only.
        if (i >= reader.VisibleFieldCount)
          dataTable.Columns[i].ColumnMapping = MappingType.Hidden;
        else 
        if (reader.Fields[i].TableOrdinal == ulong.MaxValue)
          dataTable.Columns[i].ReadOnly = true;
      }
      // The view's add, edit and delete permissions follow the reader, so bound controls offer
      // only the operations the result set allows.
      dataTable.DefaultView.AllowNew=reader.AllowAdd;
      dataTable.DefaultView.AllowEdit=reader.AllowEdit;
      dataTable.DefaultView.AllowDelete=reader.AllowDelete;
    }

    /// <summary>
    /// Runs its body only while no builder exists and the select has an active reader. Commands the
    /// caller already set are kept. Example: AllowAdd and AllowEdit true, AllowDelete false, no
    /// commands set. The builder is created for the insert, reused for the update, and
    /// DeleteCommand stays null.
    /// </summary>
    private void InitializeCommandBuilder()
    {
      if (builder == null && SelectCommand.ActiveReader != null)
      {
        if (SelectCommand.ActiveReader.AllowAdd)
        {
          if (InsertCommand == null) 
          {
            if (builder == null) builder=new ObbetecCommandBuilder(SelectCommand);
            InsertCommand = builder.PrepareInsertCommand ();
          }
        }
        if (SelectCommand.ActiveReader.AllowDelete)
        {
          if (DeleteCommand == null) 
          {
            if (builder == null) builder=new ObbetecCommandBuilder(SelectCommand);
            DeleteCommand = builder.MakeDeleteCommand ();
          }
        }
        if (SelectCommand.ActiveReader.AllowEdit)
        {
          if (UpdateCommand == null) 
          {
            if (builder == null) builder=new ObbetecCommandBuilder(SelectCommand);
            UpdateCommand = builder.MakeUpdateCommand ();
          }
        }
      }
    }

    /// <summary>
    /// Deletes return at once. For inserts and updates the command first writes results back into
    /// the row with UpdateRow, then its parameters are reset, in that order.
    /// </summary>
    protected override void OnRowUpdated(System.Data.Common.RowUpdatedEventArgs args) {
      if (args.StatementType == StatementType.Delete)
        return;

      DataRow row = args.Row;
      ObbetecCommand command = (ObbetecCommand)args.Command;

      command.UpdateRow (row);
      command.ResetParameters ();
    }

    protected override void OnRowUpdating(System.Data.Common.RowUpdatingEventArgs args) {
    }

    /// <summary>
    /// Wraps the arguments in the provider's type, whose Command property returns a
    /// ObbetecCommand.
    /// </summary>
    protected override System.Data.Common.RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) {
      return new ObbetecRowUpdatedEventArgs (dataRow, command, statementType, tableMapping);
    }

    protected override System.Data.Common.RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) {
      return new ObbetecRowUpdatingEventArgs (dataRow, command, statementType, tableMapping);
    }

    /// <summary>
    /// Private key under which RowUpdating handlers are stored in the component's Events list;
    /// removing a handler needs the same delegate instance.
    /// </summary>
    private static object EventRowUpdating = new object();
    public event ObbetecRowUpdatingEventHandler RowUpdating {
      add {
        Events.AddHandler (EventRowUpdating, value);
      }
      remove {
        Events.RemoveHandler (EventRowUpdating, value);
      }
    }

    /// <summary>
    /// Commands are disposed first. The base Dispose sits in finally, so it still runs if a
    /// command's Dispose throws. The finalizer path only calls the base.
    /// </summary>
    protected override void Dispose (bool disposing) {
      if (disposing) {
        try {
          DisposeStatements ();
        } finally {
          base.Dispose (disposing);
        }
      }
      else base.Dispose(disposing);
    }
  };

  internal class ObbetecEnlistment : System.Transactions.IEnlistmentNotification {
    private ObbetecTransaction db_tran;

    public Transaction scope;

    /// <summary>
    /// The database transaction begins as soon as the enlistment is created, so the connection must
    /// be open and free of another transaction. Enlisting as volatile means the outcome is not
    /// recovered after a process failure.
    /// </summary>
    public ObbetecEnlistment(ObbetecConnection _cnn, Transaction _scope) {
      scope = _scope;
      db_tran = _cnn.BeginTransaction();
      scope.EnlistVolatile(this, System.Transactions.EnlistmentOptions.None);
    }

    /// <summary>
    /// Runs on the commit, rollback and in-doubt paths, even when they throw. It clears and disposes the
    /// connection's enlistment, closes the connection and then disposes the database transaction.
    /// </summary>
    public void Cleanup(ObbetecConnection conn) {
      if (conn.Enlistment is IDisposable) {
        (conn.Enlistment as IDisposable).Dispose();
      }

      conn.Enlistment = null;
      conn.Close();

      if ((db_tran != null)) {
        db_tran.Dispose();
      }
    }

    public virtual void Commit(System.Transactions.Enlistment enlistment) {
      // The connection is read before Commit so Cleanup receives it whatever Commit does. If
      // Commit throws, Done is skipped but Cleanup still runs.
      ObbetecConnection conn = (ObbetecConnection)db_tran.Connection;

      try {
        db_tran.Commit();
        enlistment.Done();
      } finally {
        Cleanup(conn);
      }
    }

    public virtual void InDoubt(System.Transactions.Enlistment enlistment) {
      // No commit or rollback is sent; the enlistment reports that it is done and, as on the other
      // paths, Cleanup releases the connection and the database transaction.
      ObbetecConnection conn = (ObbetecConnection)db_tran.Connection;

      try {
        enlistment.Done();
      } finally {
        Cleanup(conn);
      }
    }

    public virtual void Prepare(System.Transactions.PreparingEnlistment preparingEnlistment) {
      // Always votes prepared without any database work, so the real commit or rollback happens
      // only in the second phase.
      preparingEnlistment.Prepared();
    }

    public virtual void Rollback(System.Transactions.Enlistment enlistment) {
      ObbetecConnection conn = (ObbetecConnection)db_tran.Connection;

      try {
        db_tran.Rollback();
        enlistment.Done();
      } finally {
        Cleanup(conn);
      }
    }
  };
}

/// <summary>
/// One row of the metadata collections list: a collection name with its restriction and
/// identifier-part counts.
/// </summary>
internal class MetaDataCollectionsRecord
{
  public string collectionName;
  public int numberOfRestrictions;
  public int numberOfIdentifierParts;
  public MetaDataCollectionsRecord(string collectionName, int numberOfRestrictions, int numberOfIdentifierParts)
  {
    this.collectionName = collectionName;
    this.numberOfRestrictions = numberOfRestrictions;
    this.numberOfIdentifierParts = numberOfIdentifierParts;
  }
}

/// <summary>
/// One row of the data types schema. Size and all the yes/no flags are kept as strings, exactly as
/// passed to the constructor.
/// </summary>
internal class DataTypesRecord
{
  public string typeName;
  public int providerDbType;
  public string dataType;
  public string columnSize;
  public string createFormat;
  public string isAutoIncrementable;
  public string isBestMatch;
  public string isFixedLength;
  public string isFixedPrecisionScale;
  public string isLong;
  public DataTypesRecord(string typeName, int providerDbType, string dataType, string columnSize, string createFormat, string isAutoIncrementable, string isBestMatch, string isFixedLength, string isFixedPrecisionScale, string isLong)
  {
    this.typeName = typeName;
    this.providerDbType = providerDbType;
    this.dataType = dataType;
    this.columnSize = columnSize;
    this.createFormat = createFormat;
    this.isAutoIncrementable = isAutoIncrementable;
    this.isBestMatch = isBestMatch;
    this.isFixedLength = isFixedLength;
    this.isFixedPrecisionScale = isFixedPrecisionScale;
    this.isLong = isLong;
  }
}

/// <summary>
/// One restriction row; the restriction number is held as a string.
/// </summary>
internal class RestrictionsRecord
{
  public string collectionName;
  public string restrictionName;
  public string parameterName;
  public string restrictionDefault;
  public string restrictionNumber;
  public RestrictionsRecord(string collectionName, string restrictionName, string parameterName, string restrictionDefault, string restrictionNumber)
  {
    this.collectionName = collectionName;
    this.restrictionName = restrictionName;
    this.parameterName = parameterName;
    this.restrictionDefault = restrictionDefault;
    this.restrictionNumber = restrictionNumber;
  }
}

namespace Obbetec.Data.GarveDex
{
  [System.Reflection.DefaultMember("Item")]
  internal class ObbetecConnectionStringBuilder : System.Data.Common.DbConnectionStringBuilder
  {
    private Hashtable _properties;
    /// <summary>
    /// GetProperties fills the table with property descriptors for this builder's public
    /// properties.
    /// </summary>
    public ObbetecConnectionStringBuilder()
    {
      _properties = new Hashtable();
      GetProperties(_properties);
    }

    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Browsable(true)]
    [System.ComponentModel.DisplayName("Data Source")]
    public string DataSource
    {
      get 
      {
        object objValue;
        // A key that was never set leaves objValue null, which Convert.ToString turns into "".
        TryGetValue("Data Source", out objValue);
        return Convert.ToString(objValue);
      }
      set { base["Data Source"] = value; }
    }

    [System.ComponentModel.Browsable(true)]
    [System.ComponentModel.DisplayName("Port")]
    [System.ComponentModel.DefaultValue(999)]
    public int Port
    {
      get 
      {
        object objValue;
        TryGetValue("Port", out objValue);
        return objValue == null ? ObbetecConnection.DefaultPort() : Convert.ToInt32(objValue);
      }
      // Setters write through the base indexer, so each value is stored under its spaced key such
      // as "Initial Catalog".
      set { base["Port"] = value; }
    }

    [System.ComponentModel.DisplayName("Initial Catalog")]
    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Browsable(true)]
    public string InitialCatalog
    {
      get 
      {
        object objValue;
        TryGetValue("Initial Catalog", out objValue);
        return Convert.ToString(objValue);
      }
      set { base["Initial Catalog"] = value; }
    }

    [System.ComponentModel.DisplayName("Username")]
    [System.ComponentModel.Browsable(true)]
    [System.ComponentModel.DefaultValue("")]
    public string Username
    {
      get 
      {
        object objValue;
        TryGetValue("Username", out objValue);
        return Convert.ToString(objValue);
      }
      set { base["Username"] = value; }
    }

    [System.ComponentModel.Browsable(true)]
    [System.ComponentModel.DisplayName("Password")]
    [System.ComponentModel.DefaultValue("")]
    public string Password
    {
      get 
      {
        object objValue;
        TryGetValue("Password", out objValue);
        return Convert.ToString(objValue);
      }
      set { base["Password"] = value; }
    }

  }

  public class ObbetecRowUpdatedEventArgs : System.Data.Common.RowUpdatedEventArgs
  {
    public ObbetecRowUpdatedEventArgs(DataRow dataRow, IDbCommand command, System.Data.StatementType statementType, DataTableMapping tableMapping) : base (dataRow,  command,  statementType,  tableMapping)
    {
    }

    /// <summary>
    /// Hides the base Command with a cast, so a command that is not a ObbetecCommand throws
    /// InvalidCastException here.
    /// </summary>
    public virtual new ObbetecCommand Command {
      get {
        return (ObbetecCommand)base.Command;
      }
    }
  }
}

/// <summary>
/// Two int halves, both zero after construction.
/// </summary>
internal class LONG64
{
  public int high;
  public int low;
  public LONG64()
  {
  }
}
