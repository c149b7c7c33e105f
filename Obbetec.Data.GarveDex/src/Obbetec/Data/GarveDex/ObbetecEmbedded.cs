/*
 * Wraps a native embedded-database object. Callers set the limits through properties, then Create
 * the database or open it with Open or OpenInProcess, then ask for connections, which are returned
 * already open and with EnlistTransaction called. The isDbOpen flag enforces this order. A second
 * open is ignored, and CreateConnection and Connect throw ServerException until an open succeeds.
 * Close and Shutdown both clear the flag so the database can be opened again. The limit values are
 * read only when opening, so later changes take effect only at the next open.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Security;
using System.IO;

namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// Manages an embedded database server and creates connections to it.
    /// </summary>
    public class ObbetecEmbedded:
		IDisposable
    {
		/// <summary>
		/// Created in the constructor and used by every method, and released by Dispose.
		/// </summary>
		private scdriverNative.CEmbeddedDB sdkEmbedded = null;

		private int maxLocks = 65536;		// Maximum number of concurrent locks.
		private int memPages = 3000;		// Number of memory pages.
		private int maxConnections = 8;		// Maximum number of connections, default 8.
		/// <summary>
		/// Set only after a native open returns, so an open that throws leaves it false and a retry
		/// is still possible.
		/// </summary>
		private bool isDbOpen = false;

		/// <summary>
		/// Initializes a new instance of the ObbetecEmbedded class.
		/// </summary>
		public ObbetecEmbedded()
		{
			sdkEmbedded = new scdriverNative.CEmbeddedDB();
		}

		/// <summary>
		/// Releases the resources used.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{	
			if (disposing)
			{
				if (sdkEmbedded != null)
				{
					sdkEmbedded.Dispose();
				}
			}
		}

		/// <summary>
		/// Releases the resources used.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		//----------------------------------------
		//
		//		Some accessors
		//
		//----------------------------------------
		/// <summary>
		/// Gets or sets the Maximum number of concurrent locks.
		/// </summary>
		/// <value>The maximum num.</value>
		public int MaxLocks
		{
			get
			{
				return maxLocks;
			}
			set
			{
				maxLocks = value;
			}
		}

		/// <summary>
		/// Gets or sets the amount of memory.
		/// </summary>
		/// <value>The memory pages.</value>
		public int MemoryPages
		{
			get
			{
				return memPages;
			}
			set
			{
				memPages = value;
			}
		}

		/// <summary>
		/// Gets or sets the number of available connections.
		/// </summary>
		/// <value>The maximum connections.</value>
		public int MaxConnections
		{
			get
			{
				return maxConnections;
			}
			set
			{
				maxConnections = value;
			}
		}

		//----------------------------------------
		//
		//		Embedded database management
		//
		//----------------------------------------

		/// <summary>
		/// Create new embedded database
		/// </summary>
		/// <param name="embeddedDB">The embeddd database.</param>
		public void Create(String embeddedDB)
		{
			sdkEmbedded.Create(embeddedDB);
		}

		/// <summary>
		/// Opens an embedded database server
		/// </summary>
		/// <param name="embeddedDB">The embeddd database.</param>
		public void Open(String embeddedDB)
		{
			// A repeat call is ignored even when another database name is given.
			if (isDbOpen) return;

			// The limits are passed in the order locks, memory pages, connections. The last
			// argument is passed as it stands.
			sdkEmbedded.OpenShared(embeddedDB, maxLocks, memPages,
									maxConnections, 60);
			isDbOpen = true;
		}

		/// <summary>
		/// Opens an inprocess database
		/// </summary>
		/// <param name="embeddedDB">The embeddd database.</param>
		public void OpenInProcess(String embeddedDB)
		{
			if (isDbOpen) return;

			sdkEmbedded.OpenInProcess(embeddedDB, maxLocks, memPages,
										maxConnections);
			isDbOpen = true;
		}		

		/// <summary>
        /// Creates a connection with the database server
        /// </summary>
		/// <param name="connectionString">String for connection</param>
		/// <returns>ObbetecConnection</returns>
		public ObbetecConnection CreateConnection(String connectionString)
		{
			// ThrowServerException always throws, so nothing below runs on a closed database.
			if(isDbOpen == false)
				ThrowServerException("Connection could not be created on a closed database.");

			ObbetecConnection connection = 
				new ObbetecConnection(connectionString);

			connection.sdkConnection = new scdriverNative.CConnection();
			// CreateConnection calls AddRef on the connection before connecting it. The internal
			// Connect does not.
			connection.AddRef();
			sdkEmbedded.Connect(connection.sdkConnection);
			// The connection is marked open only after the native Connect returns, so a failed
			// connect never reports Open.
			connection.ChangeState(ConnectionState.Open);
			connection.EnlistTransaction();
			return connection;
		}

		/// <summary>
        /// Creates a connection with the database server
        /// </summary>
		/// <returns>ObbetecConnection</returns>
		public ObbetecConnection CreateConnection()
		{
			if(isDbOpen == false)
				ThrowServerException("Connection could not be created on a closed database.");

			ObbetecConnection connection = new ObbetecConnection();

			connection.sdkConnection = new scdriverNative.CConnection();
			connection.AddRef();
			sdkEmbedded.Connect(connection.sdkConnection);
			connection.ChangeState(ConnectionState.Open);
			connection.EnlistTransaction();
			return connection;
		}


		/// <summary>
		/// Closes all database connections and database connection (releases memory)
		/// </summary>
		public void Close()
		{
			sdkEmbedded.Close();
			// The flag is cleared only if the native Close returns without throwing.
			isDbOpen = false;
		}

		/// <summary>
		/// Closes all database connections and Database Server
		/// </summary>
		public void Shutdown()
		{
			sdkEmbedded.Shutdown();
			isDbOpen = false;
		}

		/// <summary>
		/// Connect a database on embedded server
		/// </summary>
		/// <param name="connection"> ObbetecConnection</param>
		internal void Connect(ObbetecConnection connection)
		{
			// Reconnects an existing connection object by replacing its native connection, then
			// marks it open and enlists it.
			if (isDbOpen == false)
				ThrowServerException("Connection could not be created on a closed database.");

			connection.sdkConnection = new scdriverNative.CConnection();
			sdkEmbedded.Connect(connection.sdkConnection);
			connection.ChangeState(ConnectionState.Open);
			connection.EnlistTransaction();
		}

		/// <summary>
        /// Throws a ServerException with the given message
        /// </summary>
		/// <param name="msg">message error</param>
		private void ThrowServerException(string msg)
		{
			// Centralizes the exception type thrown for use of a closed database.
			throw new ServerException(msg);
		}
		
    }
}
