/*
 * Event data for the RowUpdating event. It passes every constructor argument to
 * RowUpdatingEventArgs and exposes the command typed as ObbetecCommand.
 */
using System.Data;
using System.Data.Common;

namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// Provides data for the RowUpdating event.
    /// </summary>
    public class ObbetecRowUpdatingEventArgs : RowUpdatingEventArgs
    {
	/// <summary>
	/// Initializes a new instance of the ObbetecRowUpdatingEventArgs class.
	/// </summary>
	/// <param name="dataRow">The DataRow sent through an Update.</param>
	/// <param name="command">The SQL command used for an update.</param>
	/// <param name="statementType">A value indicating the SQL statement type.</param>
	/// <param name="tableMapping">The table mapping of the Update.</param>
	public ObbetecRowUpdatingEventArgs( DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
	    : base(dataRow, command, statementType, tableMapping)
	{
	}

	/// <summary>
	/// Gets or sets the ObbetecCommand to execute when performing the Update.
	/// </summary>
	public new virtual ObbetecCommand Command
	{
	    get
	    {
		// The cast throws InvalidCastException if the base holds some other IDbCommand. A null
		// command is returned as null.
		return (ObbetecCommand) base.Command;
	    }
	    set
	    {
		// The setter accepts only a ObbetecCommand, so the getter's cast cannot fail after this
		// setter runs.
		base.Command = value;
	    }
	}
    }
}
