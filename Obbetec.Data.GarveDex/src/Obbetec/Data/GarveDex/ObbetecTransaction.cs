/*
 * Wraps a native transaction on a ObbetecConnection. The constructor records the connection's
 * state, Commit and Rollback end the transaction through the connection's sdkConnection, and then
 * the connection is closed only if it was closed when the transaction was created. Dispose(true)
 * rolls back a transaction that was neither committed nor rolled back, then always closes the
 * connection, which gives back the reference the transaction took.
 */
using System.Data.Common;
namespace Obbetec.Data.GarveDex
{
/// <summary>
/// ObbetecTransaction
/// </summary>
public class ObbetecTransaction: DbTransaction
{
	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="iso"> Isolation Level required</param>
	/// <param name="connection"> Connection on which to transaction is being executed.</param>
	public ObbetecTransaction( System.Data.IsolationLevel		iso,
                                   ObbetecConnection	connection)
	{
		this.iso = iso;
		this.connection = connection;
		bool succeeded = false;
		try
		{
			// If reading the state throws, the finally block disposes the base object before the
			// exception propagates.
			originalState = this.Connection.State;
			succeeded = true;
		}
		finally
		{
			if (!succeeded)
			{
				base.Dispose(true);
			}
		}
		
	}

	
	private void CloseConnection()
	{
		connection.Close();
	}

	/// <summary>
	/// Specifies the System.Data.IsolationLevel for this transaction.
	/// </summary>
	public override System.Data.IsolationLevel IsolationLevel
	{
		get
		{
			return this.iso;
		}

	}

	/// <summary>
	/// Commits the database transaction.
	/// </summary>
	public override void Commit()
	{
		this.connection.sdkConnection.CommitTransaction();
		completed = true;
		// This runs only after the native commit returns, so if CommitTransaction throws, the
		// connection's state is left unchanged.
		this.RestoreConnectionState();

	}

	/// <summary>
	/// Rolls back a transaction from a pending state.
	/// </summary>
	public override void Rollback()
	{
		this.connection.sdkConnection.AbortTransaction();
		completed = true;
		this.RestoreConnectionState();
	}

	/// <summary>
	/// Specifies the DbConnection object associated with the transaction.
	/// </summary>

	protected override System.Data.Common.DbConnection DbConnection
	{
		get
		{
			return this.connection;
		}
	}

	private void RestoreConnectionState()
	{
		// For example, a transaction created while the connection was Closed closes it again after
		// Commit or Rollback, and one created on an Open connection leaves it open.
		if (originalState == System.Data.ConnectionState.Closed)
		{
			this.connection.Close();
		}
	}


	/// <protected>
	/// <summary>
	/// Releases the unmanaged resources used by the ObbetecTransaction and optionally 
	/// releases the managed resources.
	/// </summary>
	/// <param name="disposing">
	/// <para>
	/// True to release both managed and unmanaged resources and close the connection; false to release only unmanaged 
	/// resources.
	/// </para>
	/// </param>
	/// </protected>

protected override void Dispose([System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				// The finally block ensures base disposal runs even if the rollback or closing the
				// connection throws.
				if (!completed)
				{
					this.Rollback();
				}
				this.CloseConnection();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			base.Dispose(false);
		}
	}

	private  System.Data.IsolationLevel iso;
	/// <summary>
	/// Captured once in the constructor and never updated.
	/// </summary>
	private System.Data.ConnectionState originalState;
	/// <summary>
	/// Set once Commit or Rollback has ended the native transaction.
	/// </summary>
	private bool completed;
	private ObbetecConnection connection;
}

}
