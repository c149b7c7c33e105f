/*
 * Plugs the provider into ADO.NET's DbCommandBuilder so it can generate insert, update and delete
 * commands for a ObbetecDataAdapter. Construction sets the adapter, bracket quote characters and
 * the OverwriteChanges conflict option. Identifiers pass through unquoted, and parameters are
 * named @name or @p plus an ordinal, with the same text used as the placeholder. When the base
 * class attaches to an adapter, this builder subscribes to the adapter's RowUpdating event and
 * forwards each event to the base handler.
 */
using System;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.Common;
using scdriverNative;

namespace Obbetec.Data.GarveDex
{
  public class ObbetecDbCommandBuilder : DbCommandBuilder 
  {
    private ObbetecRowUpdatingEventHandler rowUpdatingHandler;

    public ObbetecDbCommandBuilder (ObbetecDataAdapter adapter)
    {
      try
      {
        InternalConstruction(adapter);
      }
      catch
      {
        // A failure during setup disposes the builder before rethrowing, which releases any
        // adapter subscription already made.
        this.Dispose(true);
        throw;
      }
    }

    public ObbetecDbCommandBuilder ()
    {
      try
      {
        InternalConstruction(null);
      }
      catch
      {
        this.Dispose(true);
        throw;
      }
    }

    public ObbetecDataAdapter DataAdapter {
      get {
        return (ObbetecDataAdapter)base.DataAdapter;
      }
      set {
        base.DataAdapter = value;
      }
    }

    public override string QuotePrefix {
      get {
        return base.QuotePrefix;
      }
      set {
        base.QuotePrefix = value;
      }
    }

    public override string QuoteSuffix {
      get {
        return base.QuoteSuffix;
      }
      set {
        base.QuoteSuffix = value;
      }
    }

    public new ObbetecCommand GetInsertCommand (bool useColumnsForParameterNames) {
      return (ObbetecCommand)base.GetInsertCommand (useColumnsForParameterNames);
    }

    public new ObbetecCommand GetInsertCommand () {
      return (ObbetecCommand)base.GetInsertCommand ();
    }

    public new ObbetecCommand GetUpdateCommand (bool useColumnsForParameterNames) {
      return (ObbetecCommand)base.GetUpdateCommand (useColumnsForParameterNames);
    }
    
    public new ObbetecCommand GetUpdateCommand () {
      return (ObbetecCommand)base.GetUpdateCommand ();
    }

    public new ObbetecCommand GetDeleteCommand (bool useColumnsForParameterNames) {
      return (ObbetecCommand)base.GetDeleteCommand (useColumnsForParameterNames);
    }
    
    public new ObbetecCommand GetDeleteCommand () {
      return (ObbetecCommand)base.GetDeleteCommand ();
    }

    /// <summary>
    /// Although the quote characters are set to brackets, names are returned unchanged, so
    /// generated SQL uses identifiers as they are given.
    /// </summary>
    public override string QuoteIdentifier (string unquotedIdentifier) {
      return unquotedIdentifier;
    }

    public override string UnquoteIdentifier (string quotedIdentifier) {
      return quotedIdentifier;
    }

    /// <summary>
    /// Left empty, so no provider-specific type or size is copied onto generated parameters.
    /// </summary>
    protected override void ApplyParameterInfo (DbParameter parameter, DataRow row, StatementType statementType, [MarshalAs(UnmanagedType.U1)] bool whereClause) {
    }

    protected override string GetParameterName (string parameterName) {
      // Example: "Price" becomes "@Price".
      return String.Format ("@{0}", parameterName);
    }

    protected override string GetParameterName (int parameterOrdinal) {
      // Example: ordinal 3 becomes "@p3".
      return String.Format ("@p{0}", parameterOrdinal);
    }

    protected override string GetParameterPlaceholder (int parameterOrdinal) {
      // The placeholder and the parameter name are the same text, so "@p3" appears both in the SQL
      // and on the parameter.
      return GetParameterName (parameterOrdinal);
    }

    protected override void SetRowUpdatingHandler (DbDataAdapter adapter) {
      // The base class passes the current adapter to unsubscribe from it and a new one to subscribe.
      // The delegate is kept in a field so the same instance is available to unsubscribe.
      if (adapter == base.DataAdapter) {
        ((ObbetecDataAdapter)adapter).RowUpdating -= rowUpdatingHandler;
      } else {
        rowUpdatingHandler = new ObbetecRowUpdatingEventHandler(this.RowUpdatingHandler);
        ((ObbetecDataAdapter)adapter).RowUpdating += rowUpdatingHandler;
      }
    }

    // Internal functions
    private void InternalConstruction (ObbetecDataAdapter adapter) {
      DataAdapter = adapter;
      QuotePrefix = "[";
      QuoteSuffix = "]";
      // OverwriteChanges makes generated update and delete statements match rows by primary key
      // columns only.
      base.ConflictOption = System.Data.ConflictOption.OverwriteChanges;
    }

    private void RowUpdatingHandler(object sender, ObbetecRowUpdatingEventArgs e) {
      base.RowUpdatingHandler(e);
    }
  };
}
