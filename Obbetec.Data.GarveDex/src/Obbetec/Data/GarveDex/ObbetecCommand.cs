/*
 * Wraps a native database driver library for managed callers and provides the ADO.NET command type
 * built on it. CTableSynchronize allocates and constructs a native synchronizer in unmanaged
 * memory, runs a table synchronization, and hands out CMergeConflict wrappers for the native
 * conflict objects it reports. TypeConverter boxes and pins .NET values so native code can read
 * them by address. ObbetecCommand runs queries either synchronously or in the background. A
 * background query registers a static native callback; when the query finishes, that callback
 * queues QueryDone on the thread pool, which finishes the work, reopens the connection and posts a
 * done or error message to the caller's window.
 */
using System;
using System.Globalization;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using scdriverNative;
using Obbetec.Data.GarveDex;

namespace scdriverNative 
{
	using System;

	/// <summary>
	/// Thin wrapper over a native merge conflict object. Every native call runs inside a fresh
	/// _node_exception whose begin_handler and end_handler bracket the call, and that object is
	/// disposed in finally whether or not the call throws.
	/// </summary>
	public  class CMergeConflict 
	{
	  
		/// <summary>
		/// The ThisCall entry points take the native object pointer as their first argument, so
		/// every wrapper passes context first.
		/// </summary>
		[System.Runtime.InteropServices.DllImportAttribute("Obbetec.Data.TelsaTo.dll", EntryPoint="?Resolve@CMergeConflict@scdriver@@QAEXW4MERGE_TYPE@2@@Z", CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.ForwardRef)]
		private static extern void CMergeConflict_Resolve(  IntPtr p0,  int  p1) ;
	  
		[System.Runtime.InteropServices.DllImportAttribute("Obbetec.Data.TelsaTo.dll", EntryPoint="?ExecutePublisher@CMergeConflict@scdriver@@QAEXPBD@Z", CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.ForwardRef)]
		private static extern void CMergeConflict_ExecutePublisher(  IntPtr p0,  IntPtr p1) ;
	  
		[System.Runtime.InteropServices.DllImportAttribute("Obbetec.Data.TelsaTo.dll", EntryPoint="?MakeSQL@CMergeConflict@scdriver@@QAEXQADE@Z", CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.ForwardRef)]
		private static extern void CMergeConflict_MakeSQL(  IntPtr p0,  IntPtr p1,  byte p2) ;
	  
	  

	  /// <summary>
	  /// Points to a native conflict object created elsewhere; this class has no Dispose and never
	  /// frees it.
	  /// </summary>
	  private IntPtr context;
	  
	 
		/// <summary>
		/// Stores the pointer without copying or validating it; ReadNextConflict only calls this
		/// with a non-null pointer.
		/// </summary>
		public CMergeConflict(IntPtr _context) 
		{
			context = _context;
		}
 

		/// <summary>
		/// Passes the integer straight through as the native merge type; no range check is done on
		/// the managed side.
		/// </summary>
		public void Resolve(int type) 
		{
			_node_exception currentException = null;  
			try
			{
				currentException = new _node_exception();
				currentException.begin_handler();
				CMergeConflict_Resolve(context, type); 
				currentException.end_handler();
			}
			finally
			{
				if (null != currentException) 
				{
					currentException.Dispose();
				}
			}
		}
 

		/// <summary>
		/// The string is copied into an ANSI buffer by AnsiString, and its pointer is valid only
		/// until ansi_sql is disposed in finally, after the native call has returned.
		/// </summary>
		public void ExecutePublisher(string _sql) 
		{
			_node_exception currentException = null;  
			AnsiString ansi_sql = new AnsiString(_sql);
			try
			{
				currentException = new _node_exception();
				currentException.begin_handler();
				CMergeConflict_ExecutePublisher(context, ansi_sql.Value); 
				currentException.end_handler();
			}
			finally
			{
				if (null != currentException) 
				{
					currentException.Dispose();
				}
				ansi_sql.Dispose();
			}
		}
 

		/// <summary>
		/// Native code writes a null-terminated ANSI string into a fixed 8192-byte unmanaged
		/// buffer, which is then read back into a managed string; the buffer is freed in finally.
		/// </summary>
		public string MakeSQL(int version) 
		{
			_node_exception currentException = null;  
			IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(8192);
			string sql;
			try
			{
				currentException = new _node_exception();
				currentException.begin_handler();
				// The version is narrowed to a byte with the usual unchecked conversion, so 300
				// arrives as 44 and 256 arrives as 0.
				CMergeConflict_MakeSQL(context, buffer, (byte)version);
				sql = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(buffer); 
				currentException.end_handler();
				return sql;
			}
			finally
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
				if (null != currentException) 
				{
					currentException.Dispose();
				}
			}
		}
	}
	
	/// <summary>
	/// Owns a native synchronizer object held in unmanaged memory. Synchronize fills it, and
	/// ReadNextConflict then yields one CMergeConflict per call until it returns null.
	/// </summary>
	internal  class CTableSynchronize: IDisposable 
	{
	  
		[System.Runtime.InteropServices.DllImportAttribute("Obbetec.Data.TelsaTo.dll", EntryPoint="??0CTableSynchronize@scdriver@@QAE@XZ", CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.ForwardRef)]
		private static extern void CTableSynchronize_ctor(  IntPtr p0) ;
	  
		[System.Runtime.InteropServices.DllImportAttribute("Obbetec.Data.TelsaTo.dll", EntryPoint="??1CTableSynchronize@scdriver@@QAE@XZ", CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.ForwardRef)]
		private static extern void CTableSynchronize_dtor(  IntPtr p0) ;
	  
		[System.Runtime.InteropServices.DllImportAttribute("Obbetec.Data.TelsaTo.dll", EntryPoint="?get_class_size@CTableSynchronize@scdriver@@SGHXZ", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.ForwardRef)]
		private static extern int CTableSynchronize_GetClassSize() ;
	  
		[System.Runtime.InteropServices.DllImportAttribute("Obbetec.Data.TelsaTo.dll", EntryPoint="?Synchronize@CTableSynchronize@scdriver@@QAE_NPAVCConnection@2@PBD111@Z", CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.ForwardRef)]
		[return:System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static extern bool CTableSynchronize_Synchronize(  IntPtr p0,  IntPtr p1,  IntPtr p2,  IntPtr p3,  IntPtr p4,  IntPtr p5) ;
	  
		[System.Runtime.InteropServices.DllImportAttribute("Obbetec.Data.TelsaTo.dll", EntryPoint="?ReadNextConflict@CTableSynchronize@scdriver@@QAEPAVCMergeConflict@2@XZ", CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.ForwardRef)]
		private static extern IntPtr CTableSynchronize_ReadNextConflict(  IntPtr p0) ;
	  
		[System.Runtime.InteropServices.DllImportAttribute("Obbetec.Data.TelsaTo.dll", EntryPoint="?Commit@CTableSynchronize@scdriver@@QAEXXZ", CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.ForwardRef)]
		private static extern void CTableSynchronize_Commit(  IntPtr p0) ;
	  
	  

	  /// <summary>
	  /// Points to unmanaged memory owned by this instance; it is allocated in the constructor and
	  /// released only by DestroyNative.
	  /// </summary>
	  private IntPtr context;
	  
	 
		/// <summary>
		/// A ScdriverDLLDependency is created and disposed before any native call, then native
		/// memory of the size the library reports is allocated and the native constructor runs in
		/// place inside it.
		/// </summary>
		public CTableSynchronize()
		{
			using (new ScdriverDLLDependency()) { }
			context = System.Runtime.InteropServices.Marshal.AllocHGlobal(CTableSynchronize_GetClassSize());  
			// The native constructor runs on the raw block, so the block must already be at least
			// get_class_size bytes.
			CTableSynchronize_ctor(context); 
		}

		/// <summary>
		/// The destructor must run before FreeHGlobal, because it still reads the memory being
		/// released.
		/// </summary>
		private void DestroyNative() 
		{
			// context is cleared afterwards, so a second Dispose finds nothing to release.
			if (context == IntPtr.Zero)
				return;
			CTableSynchronize_dtor(context); 
			System.Runtime.InteropServices.Marshal.FreeHGlobal(context);
			context = IntPtr.Zero;
		}
 

		/// <summary>
		/// The native bool comes back as a single byte, which U1 marshals to a managed bool.
		/// </summary>
		[return:System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public bool Synchronize(CConnection sub_conn, string _pub_conn, string _sub_table, string _pub_table, string _filter) 
		{
			_node_exception currentException = null;  
			AnsiString ansi_pub_conn = new AnsiString(_pub_conn);
			AnsiString ansi_sub_table = new AnsiString(_sub_table);
			AnsiString ansi_pub_table = new AnsiString(_pub_table);
			AnsiString ansi_filter = new AnsiString(_filter);
			try
			{
				currentException = new _node_exception();
				currentException.begin_handler();
				// The subscriber side is passed as the native pointer held by sub_conn, while the
				// publisher connection, both table names and the filter go as ANSI strings that
				// stay alive until the finally block disposes them.
				bool result = CTableSynchronize_Synchronize(context, sub_conn.context, ansi_pub_conn.Value, ansi_sub_table.Value, ansi_pub_table.Value, ansi_filter.Value);
				currentException.end_handler();
				return result;
			}
			finally
			{
				if (null != currentException) 
				{
					currentException.Dispose();
				}
				ansi_filter.Dispose();
				ansi_pub_table.Dispose();
				ansi_sub_table.Dispose();
				ansi_pub_conn.Dispose();
			}
		}
 

		/// <summary>
		/// Returns null when the native side reports no further conflict (a null pointer);
		/// otherwise it returns a new wrapper around the native object, which this method does not
		/// take ownership of.
		/// </summary>
		public unsafe CMergeConflict ReadNextConflict() 
		{
			_node_exception currentException = null;  
			CMergeConflict conflict = null;
			try
			{
				currentException = new _node_exception();
				currentException.begin_handler();
				IntPtr nativeConflict = CTableSynchronize_ReadNextConflict(context);
				if (nativeConflict.ToPointer() != null)
				{
					conflict = new CMergeConflict(nativeConflict);
				}
				currentException.end_handler();
				return conflict;
			}
			finally
			{
				if (null != currentException) 
				{
					currentException.Dispose();
				}
			}
		}
 

		/// <summary>
		/// Forwards to the native commit with the same exception bracketing as the other calls.
		/// </summary>
		public void Commit() 
		{
			_node_exception currentException = null;  
			try
			{
				currentException = new _node_exception();
				currentException.begin_handler();
				CTableSynchronize_Commit(context); 
				currentException.end_handler();
			}
			finally
			{
				if (null != currentException) 
				{
					currentException.Dispose();
				}
			}
		}

		/// <summary>
		/// Public implementation of Dispose pattern callable by consumers. 
		/// </summary>
		public void Dispose()
		{
			// Frees the native object through Dispose(true), and SuppressFinalize skips
			// finalization for this instance.
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Protected implementation of Dispose pattern. 
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] 
		bool disposing)
		{
			// Only the disposing path frees native memory; a call with false does nothing.
			if (disposing) 
			{
				// Free the native object.
				DestroyNative();
			} 
		}
	}
}

namespace Obbetec.Data.GarveDex
{
	/// <summary>
	/// Stateless helpers that turn boxed .NET values into pinned GCHandles. The handle is what
	/// keeps the pinned object alive, so the caller must call Free on it once native code is done
	/// with the address.
	/// </summary>
	public class TypeConverter
	{
	  /// <summary>
	  /// Returns Obbetec defined string representation of type
	  /// </summary>
	  /// <param name="type"> Obbetec type</param>
	  public static string GetObbetecDBType(ObbetecDbType type, int prec, int scale)
	  {
		// A type with prec 10 and scale 2 formats as its enum name followed by (10,2). If only one
		// of the two is nonzero, both are still printed, as in (5,0). Zero for both gives the bare
		// enum name.
		if (prec != 0 || scale != 0)
		  return String.Format("{0}({1},{2})", Enum.GetName(typeof(ObbetecDbType), type), prec, scale);
		else
		  return Enum.GetName(typeof(ObbetecDbType), type);        
	  }
	  
	  /// <summary>
	  /// Converts .NET object to native short pointer.
	  /// </summary>
	  /// <param name="value"> Instance of .NET object holding Int16 or UInt16 value </param>
	  public static GCHandle ObjectToNativeShort(object value, string parName)
	  {
		// The value must be non-null, since GetType on null throws NullReferenceException before
		// any type check runs.
		short tmp;        

		// Matching uses the exact runtime type, so a boxed Int32 holding a small number is
		// rejected instead of being narrowed.
		if (value.GetType() == typeof(Int16))
		  tmp = (Int16)value;
		else if (value.GetType() == typeof(UInt16))
		  tmp = (short)(UInt16)value;
		else 
		  throw new ArgumentException(String.Format("Invalid parameter:{0} type. Expected System::Int64, got {1}", 
			parName,
			value.GetType().FullName));

		// Alloc boxes the local copy and pins that box, so native code sees a snapshot and never
		// the caller's variable.
		return GCHandle.Alloc(tmp, GCHandleType.Pinned);
	  }
	  /// <summary>
	  /// Converts .NET object to native int pointer.
	  /// </summary>
	  /// <param name="value"> Instance of .NET object holding Int32 or UInt32 value </param>
	  public static GCHandle ObjectToNativeInt(object value, string parName)
	  {                    
		int tmp;
		
		// Same exact-type rule as the short version; UInt32 4294967295 reinterprets as -1.
		if (value.GetType() == typeof(Int32))
		  tmp = (Int32)value;        
		else if (value.GetType() == typeof(UInt32))
		  tmp = (int)((UInt32)value);        
		else 
		  throw new ArgumentException(
			String.Format("Invalid parameter: {0} type. Expected System::Int32, got {1}", 
			parName,
			value.GetType().FullName));

		return GCHandle.Alloc(tmp, GCHandleType.Pinned);                   
	  }

	  /// <summary>
	  /// Converts .NET object to native int64 pointer.
	  /// </summary>
	  /// <param name="value"> Instance of .NET object holding Int64 or UInt64 value </param>
	  public static GCHandle ObjectToNativeBigInt(object value)
	  {
		long tmp;
        
		// Only Int64 or UInt64 are accepted; UInt64 values above Int64.MaxValue wrap to negative
		// numbers with the same bits.
		if (value.GetType() == typeof(Int64))
		  tmp = (Int64)value;        
		else if (value.GetType() == typeof(UInt64))
		  tmp = (long)((UInt64)value);        
		else 
		  throw new ArgumentException(
			String.Format("Invalid type. Expected System::Int64, got {0}",             
			value.GetType().FullName));

		return GCHandle.Alloc(tmp, GCHandleType.Pinned);
	  }
	  
	  /// <summary>
	  /// Converts .NET object to native double pointer.
	  /// </summary>
	  /// <param name="value"> Instance of .NET object holding Double or DateTime value </param>
	  public static GCHandle ObjectToNativeDouble(object value)
	  {
		// Double and DateTime are both accepted because a DateTime is sent as an OLE Automation
		// date.
		if (value.GetType() != typeof(Double) && value.GetType() != typeof(DateTime))
		  throw new ArgumentException(
			String.Format("Invalid type. Expected System::Double|System::DateTime, got {0}", 
			value.GetType().FullName));

		double tmp;
        
		if (value.GetType() == typeof(Double))
		  tmp = (Double)value;        
		else
		{
		  DateTime dateTimeValue = (DateTime)value;
		  // ToOADate counts days from 1899-12-30 midnight, with the time of day as the fraction,
		  // so noon on 1899-12-31 becomes 1.5.
		  tmp = dateTimeValue.ToOADate();        
		}

		return GCHandle.Alloc(tmp, GCHandleType.Pinned);
	  }

	  /// <summary>
	  /// Converts .NET object to native float pointer.
	  /// </summary>
	  /// <param name="value"> Instance of .NET object holding Float value </param>
	  public static GCHandle ObjectToNativeFloat(object value)
	  {
		if (value.GetType() != typeof(float))
		  throw new ArgumentException(
			String.Format("Invalid type. Expected System::Single, got {0}", 
			value.GetType().FullName));

		// Only Single is accepted; a boxed Double is rejected rather than narrowed.
		float tmp = (float)value;
		return GCHandle.Alloc(tmp, GCHandleType.Pinned);
	  }

	  /// <summary>
	  /// Converts .NET object to native boolean pointer.
	  /// </summary>
	  /// <param name="value"> Instance of .NET object holding Boolean value </param>
	  public static GCHandle ObjectToNativeBoolean(object value)
	  {
		sbyte tmp;
        
		if (value.GetType() == typeof(Boolean))
		  tmp = value.Equals(true) ? (sbyte)1 : (sbyte)0;        
		else 
		  throw new ArgumentException(
			String.Format("Invalid type. Expected System::Boolean, got {0}", 
			value.GetType().FullName));

		return GCHandle.Alloc(tmp, GCHandleType.Pinned);
	  }

	  /// <summary>
	  /// Converts .NET obejct to native array(buffer) object.
	  /// </summary>
	  /// <param name="value">Source object. Should hold Byte[] object.</param>
	  /// <param name="size">Returns the length of buffer in bytes.</param>
	  /// <returns></returns>
	  public static GCHandle ObjectToNativeArray(object value, ref int size)
	  {
		if (value.GetType() != typeof(byte[]))
		  throw new ArgumentException(
			String.Format(CultureInfo.CurrentCulture, 
			"Convertion error. Expected System::Byte[], got {0}", 
			value.GetType().FullName));

		byte[] tmpArray = (byte[])value;                        
		// size receives the element count, which for a byte array equals the byte count; an empty
		// array pins with size 0.
		size = tmpArray.GetLength(0);

		// The array itself is pinned rather than a copy, so native code reads and writes the
		// caller's bytes directly.
		return GCHandle.Alloc(tmpArray, GCHandleType.Pinned);
	  }
        
	  /// <summary>
	  /// The private constructor leaves only the static members usable.
	  /// </summary>
	  private TypeConverter()
	  {
		// do not allow to create class instances        
	  }
	}
}



namespace Obbetec.Data.GarveDex
{        
  /// <summary>
  /// Small wrapper class used to store a reference to a ObbetecCommand instance.
  /// </summary>
  internal class ConnectionWrapper
  {    
	/// <summary>
	/// A normal (not pinned) handle, which keeps the command reachable until someone frees it.
	/// </summary>
	public GCHandle command;    
	
	public ConnectionWrapper(ObbetecCommand _command)
	{
	  this.command = GCHandle.Alloc(_command);
	}

  }


  public partial class ObbetecCommand : DbCommand, ICloneable
  {
    /// <summary>
    /// When calling ObbetecCommand.ExecuteAsynchronous() method, a reference to the window handle
    /// must be provided. When the query execution is complete, the user will receive this message.   
    /// </summary>
    public static int WM_ASYNC_EXECUTE_DONE = 0x464;

    /// <summary>
    /// When calling ObbetecCommand.ExecuteAsynchronous() method, a reference to the window handle
    /// must be provided. When query execution fails, the user will receive this message.
    /// </summary>
    public static int WM_ASYNC_EXECUTE_ERROR = 0x465;

    /// <summary>
    /// Holds a reference to reader created either by ExecuteReader or ExecuteAsynchronous method.
    /// </summary>
    private ObbetecDataReader activeReader;
    /// <summary>
    /// Refers to command builder object associated with this command.Default is null.
    /// </summary>
    private ObbetecCommandBuilder builder;
    /// <summary>
    /// This holds the text in this ObbetecCommand.
    /// </summary>
    private string commandText;
    /// <summary>
    /// Holds a reference to the connection object in this ObbetecCommand.    
    /// </summary>
    private ObbetecConnection connection;
    /// <summary>
    /// Holds a reference to the transaction object in this ObbetecCommand.
    /// </summary>
    private ObbetecTransaction transaction;
    /// <summary>
    /// This specifies how the CommandText is interpreted. The default is CommandType.Text.
    /// </summary>
    private CommandType commandType;    
    /// <summary>
    /// A collection of parameters relevant to a SQL statement or a stored procedure
    /// </summary>
    private ObbetecParameterCollection parameters;
    /// <summary>
	/// Error message received on ASYNC query execution.
    /// </summary>
    string asyncErrorMessage;
    /// <summary>
    /// Window handle where to notify the outcome of ASYNC query execution.
    /// </summary>
    private int windowHandle;

    /// <summary>
    /// Handle to the query done callback delegate.
    /// </summary>
    static private GCHandle scdriver_callback;
    
    /// <summary>
    /// Used only to tell the window from ExecuteAsynchronous that a background query has finished;
    /// wParam and lParam are always 0, so the receiver reads AsyncErrorMessage to get the details.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool PostMessage(int hWnd, int Msg, int wParam, int lParam);

    /// <summary>
    /// Static ObbetecCommand constructor.
    /// </summary>
    static ObbetecCommand()
    {
      // The static handle keeps the callback delegate reachable for as long as native code may
      // still call through its function pointer.
      scdriver_callback = GCHandle.Alloc(new CONNECTION_STATE_CALLBACK(ScdriverQueryDoneCallback));
    }

    /// <summary>
    /// Initializes a new instance of the ObbetecCommand class with the text of the query, a connection and transaction
    /// </summary>
    /// <param name="commandText">The text of the query.</param>
    /// <param name="connection">A connection to use for this command, which must lifetime of the command.</param>
    /// <param name="transaction">A transaction to use for this command, which must lifetime of the command.</param>
    public ObbetecCommand(string commandText, ObbetecConnection connection, ObbetecTransaction transaction) 
      : base() 
    {
      // If Init throws, the base command is disposed before the exception propagates, so a
      // half-built command does not stay alive.
      bool success = false;
      try
      {
        Init(commandText, connection, transaction);
        success = true;
      }        
      finally
      {
        if (false == success)
          base.Dispose(true);
      }
	}

	/// <summary>
	/// Initializes a new instance of the ObbetecCommand class with the text of the query and a connection.
	/// </summary>
	/// <param name="commandText">The text of the query</param>
	/// <param name="connection">A connection to use for this command which must lifetime of the command </param>
	public ObbetecCommand(string commandText, ObbetecConnection connection) 
      : base() 
    {
      bool success = false;
      try
      {
        Init(commandText, connection, null);
        success = true;
      }        
      finally
      {
        if (false == success)
          base.Dispose(true);
      }      
    }

    /// <summary>
    /// Initializes a new instance of the ObbetecCommand class with the text of the query.
    /// </summary>
    /// <param name="commandText">The text of the query</param>
    public ObbetecCommand(string commandText) 
      : base()  
    {
      bool success = false;
      try
      {
        Init(commandText, null, null);
        success = true;
      }        
      finally
      {
        if (false == success)
          base.Dispose(true);
      }
    }

    /// <summary>
    /// Initializes a new instance of the ObbetecCommand class.
    /// </summary>
    public ObbetecCommand() 
      : base() 
    {
      bool success = false;
      try
      {
        this.activeReader = null;
        // Init runs with an empty command text, which CheckConnectionAndCommandText rejects until
        // CommandText is set.
        this.Init(string.Empty, null, null);
        success = true;
      }        
      finally
      {
        if (false == success)
          base.Dispose(true);
      }
	}

	/// <summary>
	/// Releases allocated resources.
	/// </summary>
	private void ReleaseConnection()
	{
	  // Undoes the AddRef made by the Connection setter, and clears the field so a later call does
	  // nothing.
	  if (connection != null) 
	  {               
		connection.Release();
		connection = null;
	  }
	}

	/// <summary>
	/// Gets or sets the ObbetecConnection used by this instance of the ObbetecCommand
	/// </summary>
	public new ObbetecConnection Connection 
	{
	  get 
	  {
		return connection;
	  }
	  set 
	  {
		// Swapping connections releases the old one and adds a reference to the new one, so each
		// command holds exactly one reference; assigning null only releases.
		if(connection != null) 
		{
		  connection.Release();          
		}

		connection = value;          

		if(connection != null) 
		{
		  connection.AddRef();          
		}
	  }
	}

	/// <summary>
	/// Gets or sets the ObbetecTransaction within which this ObbetecCommand object executes
	/// </summary>
	public new ObbetecTransaction Transaction 
	{
	  get 
	  {
		return transaction;
	  }
	  set 
	  {
		transaction = value;
	  }
	}

	/// <summary>
	/// Gets or sets the wait time before terminating the attempt to execute a command and generating an error.
	/// </summary>
	public override int CommandTimeout 
	{
	  get 
	  {
		// Always reports 0, and the setter ignores its value.
		return 0;
	  }
	  set 
	  {
		// do nothing
	  }
	}

	/// <summary>
	/// Gets or sets a value indicating how the ObbetecCommand.CommandText property is to be interpreted.
	/// </summary>
	public override CommandType CommandType
	{
	  get 
	  {
		return commandType;
	  }
	  set 
	  {
		commandType = value;
	  }
	}
    
	/// <summary>
	/// Gets or sets a value indicating whether the command object should be visible in a control such as Windows Forms Designer.
	/// </summary>
	public override bool DesignTimeVisible
	{
	  get 
	  {        
		return false;
	  }
	  set 
	  {
		// not used
	  }
	}

	/// <summary>
	/// Gets or sets the Transact-SQL query to execute at the data source.
	/// </summary>
	public override string CommandText
	{
	  get 
	  {
		return commandText;
	  }
	  set 
	  {
		commandText = value;
	  }
	}

	/// <summary>
	/// Asynchronous query execution error.
	/// </summary>
	public string AsyncErrorMessage
	{
	  get 
	  {
		return this.asyncErrorMessage;
	  }
	}

	/// <summary>
	/// Gets the ObbetecParameterCollection.
	/// </summary>
	public ObbetecParameterCollection Parameters
	{
	  get 
	  {
		return this.parameters;
	  }
	}
	
	/// <summary>
	/// Gets or sets how command results are applied to the System.Data.DataRow when
	/// used by the System.Data.Common.DbDataAdapter.Update method of a System.Data.Common.DbDataAdapter.
	/// </summary>
	public override UpdateRowSource UpdatedRowSource
	{
	  get 
	  { 
		return UpdateRowSource.None;
	  }
	  set 
	  {
		//not used    
	  }
	}

	/// <summary>
	/// Gets or sets reference to created reader.
	/// </summary>
	public ObbetecDataReader ActiveReader
	{
	  set 
	  {
		this.activeReader = value;
	  }
	  get 
	  {
		return this.activeReader;
	  }
	}

	/// <summary>
	/// Creates a prepared (or compiled) version of the command on the data source.
	/// Not supported for STQL.
	/// </summary>
	public override void Prepare () 
	{
	  // bc.Not supported for STQL.
	}

	/// <summary>
	/// Attempts to cancel the execution of a command.
	/// </summary>
	public override void Cancel()
	{
	  // Cancels only while the connection is in the Executing state; a ServerException from the
	  // native cancel is swallowed, so the call is best-effort and never reports failure.
	  if (connection.State != ConnectionState.Executing)
	  {
		// Unable to cancel since nothing is being executed.
		return;
	  }

	  try
	  {
		connection.sdkConnection.Cancel();
	  }
	  catch (ServerException)
	  {
	  }
	}  

	/// <summary>
	/// Creates a new instance of a ObbetecParameter object.
	/// </summary>        
	public virtual ObbetecParameter CreateParameter()
	{
	  return new ObbetecParameter();
	}
	
	/// <summary>
	/// Executes a statement against the Connection object of a .NET Data Provider, 
	/// and returns the number of rows affected.
	/// </summary>
	public override int ExecuteNonQuery() 
	{
	  // _Execute(false) runs the query synchronously; RecordsAffected is read before CloseReader
	  // closes and clears activeReader.
	  ObbetecDataReader reader = _Execute(false);

	  int recordsAffected = reader.RecordsAffected;
	  this.CloseReader();

	  return recordsAffected;
	}

	/// <summary>
	/// Executes the query and returns the first column of the first row in the result set 
	/// returned by the query. Extra columns or rows are ignored.
	/// </summary>
	public override object ExecuteScalar() 
	{
	  ObbetecDataReader reader =_Execute(false);

	  object ret = null;
	  // An empty result set gives null, not DBNull; only column 0 of the first row is read.
	  if (reader.Read())
		ret = reader.GetValue(0);
	  reader.Close();
	    
	  return ret;
	}

	/// <summary>
	/// Sends the CommandText to the Connection object, and builds a ObbetecDataReader.
	/// </summary>  
	public virtual ObbetecDataReader ExecuteReader() 
	{
	  return ExecuteReader(CommandBehavior.Default);
	}	
	
	/// <summary>
	/// Sends the CommandText to the Connection object, and builds a ObbetecDataReader.
	/// </summary>
	/// <returns>A data reader object</returns>        
	public virtual ObbetecDataReader ExecuteReader(CommandBehavior behavior) 
	{	 
	  // Same synchronous path as ExecuteNonQuery; the reader stays open for the caller.
	  return _Execute(false);
	}

	/// <summary>
	/// Executes an asynchronous query.
	/// </summary>
	/// <param name="windowHandle">The window handle of the main application's window.</param>        
	public virtual ObbetecDataReader ExecuteAsynchronous(int windowHandle) 
	{
	  ObbetecDataReader reader;
	  IntPtr user_data;
	  
	  // clear error message
	  this.asyncErrorMessage= string.Empty;

	  // Validation runs before any handle is allocated or callback is registered, so a closed
	  // connection or empty text throws without leaving either behind.
	  CheckConnectionAndCommandText();	  	  
	  
	  // Gets the window handle and connection object
	  this.windowHandle = windowHandle;
	  // Stores reference to command    
	  user_data = (IntPtr)GCHandle.Alloc(this);

	  // Sets a special connection callback		  
	  connection.sdkConnection.SetConnectionStateCallback(
		CONNECTION_EVENT.CONNECTION_EVENT_QUERY_DONE,
		(CONNECTION_STATE_CALLBACK)(scdriver_callback.Target),		
		user_data);

	  // Executes _Execute function. If it throws, no query runs, so the callback is reset and the
	  // handle freed here.
	  try
	  {
		reader = _Execute(true);
	  }
	  catch
	  {
		connection.sdkConnection.ResetConnectionStateCallback(CONNECTION_EVENT.CONNECTION_EVENT_QUERY_DONE);
		GCHandle.FromIntPtr(user_data).Free();
		throw;
	  }
	  return reader;
	}

	/// <summary>
	/// Closes active reader (if any exists).
	/// </summary>
	public void CloseReader()
	{   
	  // Safe to call repeatedly; once activeReader is null, later calls do nothing.
	  if(activeReader != null)
	  {
		activeReader.Close();
		activeReader = null;  
	  }
	}

	/// <summary>
	/// Updates DataRow with query parameters values.
	/// </summary>
	/// <param name="row">DataRow to be updated.</param>
	public void UpdateRow(DataRow row)
	{
	  // Copies the values of Output and InputOutput parameters into the row column named by each
	  // parameter's SourceColumn, skipping parameters whose value is null or DBNull.
	  for(int i =0; i < this.parameters.Count; ++i)
	  {
		if(parameters[i].Direction == ParameterDirection.Output
		  || parameters[i].Direction == ParameterDirection.InputOutput)
		{	
		  if(!(parameters[i].Value is DBNull) && 
			parameters[i].Value != null)
		  {		  
			//set DataRow field value
			row[parameters[i].SourceColumn] = parameters[i].Value;
		  }
		}
	  }
	}

	/// <summary>
	/// Resets all defined parameters' values to null.
	/// </summary>
	public void ResetParameters()
	{
	  for (int i = 0; i < this.parameters.Count; ++i)
	  {
		// Sets each parameter to DBNull.Value, so it reads as a database null rather than a
		// missing value.
		parameters[i].Value = DBNull.Value;
	  }
	}

	/// <summary>
	/// Sets command builder
	/// </summary>
	/// <param name="_builder">command builder</param>
	public void SetBuilder(ObbetecCommandBuilder _builder)
	{
	  this.builder = _builder;
	}

	/// <summary>
	/// Provides default command type.
	/// </summary>
	/// <returns>Default command type</returns>
	public static CommandType DefaultCommandType()
	{
	  return CommandType.Text;
	}

	/// <summary>
	/// Provides default command mapping
	/// </summary>
	/// <returns>Default command mapping</returns>
	public static UpdateRowSource DefaultUpdatedRowSource()
	{
	  return UpdateRowSource.None;
	}

	/// <summary>
	/// Initializes class fields.
	/// </summary>
	/// <param name="commandText">The text of the query.</param>
	/// <param name="connection">A connection to use for this command, which must lifetime of the command.</param>
	/// <param name="transaction">A transaction to use for this command, which must lifetime of the command.</param>
	private void Init(string commandText, ObbetecConnection connection, ObbetecTransaction transaction) 
	{
	  asyncErrorMessage = string.Empty;

	  this.parameters = new ObbetecParameterCollection();      
	  this.CommandText = commandText;
	  // Goes through the Connection property rather than the field, so the new connection gets its
	  // AddRef.
	  this.Connection = connection;
	  this.transaction = transaction;
	  this.commandType = DefaultCommandType();     
	  this.builder = null;
	}

  /// <summary>
  /// Checks whether Connection and CommandText fields are set.
  /// </summary>
  private void CheckConnectionAndCommandText()
  {
    // Only the Open state passes, so a connection that is still Executing a previous query is
    // rejected too.
    if ((null == this.connection) || (ConnectionState.Open != this.connection.State))
        throw new InvalidOperationException("Cannot execute, connection must be valid and open.");    
    
    if (0 == string.Compare(this.commandText, string.Empty))
      throw new InvalidOperationException("Cannot execute, command text is not defined.");
  }
  
  delegate void QueryDoneDelegate();

	/// <summary>
	/// Gets called when query is done and where command is in ASYNC state.
	/// </summary>
  private void QueryDone()
	{
	  // Runs on a thread-pool thread after the native query-done event. The message chosen here
	  // tells the window whether to read the results or AsyncErrorMessage.
	  int msg;
	  
	  try
	  {
		// Check if execution is complete
		connection.sdkConnection.GetCompletionStatus();
		// Update database name .. If USE statement is used
		connection.sdkConnection.GetDatabase(ref connection.database, ref connection.username);

		// The active reader created by _Execute(true) loads its field metadata only now that the
		// query has completed.
		this.ActiveReader.ReadFields();

		msg = WM_ASYNC_EXECUTE_DONE;
	  }
	  catch(ServerException srvErr)
	  {      
		// The error text is stored before PostMessage, so the window can read AsyncErrorMessage as
		// soon as the message arrives.
		msg = WM_ASYNC_EXECUTE_ERROR;
		// store async. error error
		this.asyncErrorMessage = srvErr.Message;
	  }
	  catch (UnsupportedDataType udtErr)
	  {
      msg = WM_ASYNC_EXECUTE_ERROR;
      // store async. error
      this.asyncErrorMessage = udtErr.Message;		
	  }
    
	  // Change the state to "Open" and no matter what error occurs we send a message
	  // to command owner instance that execution is done.

	  connection.ChangeState(ConnectionState.Open);
	  // The connection is set back to Open before posting, so the window can run another command
	  // while handling the message. An exception other than the two caught types leaves this
	  // method before both steps.
	  PostMessage(this.windowHandle, msg, 0, 0);
	}

	/// <summary>
	/// Query Done callback placed in unmanaged code.
	/// </summary>
	/// <param name="conn">Connection from which the event was fired.</param>
	/// <param name="userData">Connection specific data.</param>
	private static void ScdriverQueryDoneCallback(IntPtr conn, GCHandle userData)
	{
	  // Reset this callback
	  CConnection._ResetConnectionStateCallback(conn, CONNECTION_EVENT.CONNECTION_EVENT_QUERY_DONE);  

	  // Handle query done event.		
	  ObbetecCommand cmd = (ObbetecCommand)userData.Target;
	  // Resets the callback first, so each registration fires only once, then queues QueryDone.
	  // The queued delegate holds its own reference to the command, so freeing the handle
	  // afterwards does not let the command be collected before QueryDone runs.
	  cmd.Fire_QueryDone();
	  userData.Free();	  	  
	}

	private void Fire_QueryDone()
	{
	  // BeginInvoke runs QueryDone on the thread pool, so the native callback returns at once
	  // without waiting for ReadFields or PostMessage.
	  new QueryDoneDelegate(this.QueryDone).BeginInvoke(null, null);
	}

	/// <summary>
	/// Gets called when the results of async QueryDone delegate is ready to be analyzed.
	/// </summary>
	/// <param name="ar">Async result</param>
	private void QueryDoneAsyncCallback(IAsyncResult ar)
	{      
	  // Written as an AsyncCallback: an empty AsyncErrorMessage selects the done message and any
	  // text selects the error message. After posting, it ends the asynchronous delegate call
	  // unless EndInvoke has already been called.
	  int msg;

	  if(0 == string.Compare(this.asyncErrorMessage, string.Empty))
		msg = WM_ASYNC_EXECUTE_DONE;
	  else
		msg = WM_ASYNC_EXECUTE_ERROR;

	  // Change the state to "Open" and no matter what error occurs we send a message
	  // to command owner instance that execution is done.
	  connection.ChangeState(ConnectionState.Open);
	  PostMessage(this.windowHandle, msg, 0, 0);

	  System.Runtime.Remoting.Messaging.AsyncResult localResults = ar as System.Runtime.Remoting.Messaging.AsyncResult;

	  QueryDoneDelegate lDelg = localResults.AsyncDelegate as QueryDoneDelegate;

	  // The query processing is already done
	  // callback has to call EndInvoke to complete the call
	  if (!localResults.EndInvokeCalled)
		lDelg.EndInvoke(ar);
	}

	/// <summary>
	/// Runs the command through a native CCommand and returns a reader over a native recordset.
	/// Synchronously the reader comes back with its fields read and the output parameters filled;
	/// asynchronously the connection is Executing and QueryDone finishes the reader.
	/// </summary>
	private ObbetecDataReader _Execute(bool async)
	{
	  // A command from PrepareInsertCommand writes this row's INSERT text first; it has none before.
	  if (builder != null)
		builder.MakeInsert(this);
	  CheckConnectionAndCommandText();

	  CCommand sdkCommand = new CCommand();
	  System.Collections.Generic.List<GCHandle> handles = new System.Collections.Generic.List<GCHandle>();
	  System.Collections.Generic.List<IDisposable> strings = new System.Collections.Generic.List<IDisposable>();
	  try
	  {
		if (commandType == CommandType.StoredProcedure)
		  sdkCommand.PrepareProcedure(connection.sdkConnection, commandText);
		else
		  sdkCommand.PrepareText(connection.sdkConnection, commandText);

		foreach (ObbetecParameter p in parameters)
		{
		  DBPARAMETER_DIRECTION direction = (DBPARAMETER_DIRECTION)p._Direction;
		  DATA_TYPE type = (DATA_TYPE)p.ObbetecType;
		  object value = p.Value;
		  if (value == null || value is DBNull || p._Direction == ParameterDirection.Output
			|| p._Direction == ParameterDirection.ReturnValue || p.ObbetecType == ObbetecDbType.Null)
		  {
			sdkCommand.AddParameter(p.ParameterName, direction, type);
			continue;
		  }

		  GCHandle handle;
		  int size = 0;
		  switch (p.ObbetecType)
		  {
			case ObbetecDbType.SmallInt: handle = TypeConverter.ObjectToNativeShort(value, p.ParameterName); size = 2; break;
			case ObbetecDbType.Int: handle = TypeConverter.ObjectToNativeInt(value, p.ParameterName); size = 4; break;
			case ObbetecDbType.BigInt:
			case ObbetecDbType.UniqueIdentifier: handle = TypeConverter.ObjectToNativeBigInt(value); size = 8; break;
			case ObbetecDbType.Double:
			case ObbetecDbType.DateTime: handle = TypeConverter.ObjectToNativeDouble(value); size = 8; break;
			case ObbetecDbType.Float: handle = TypeConverter.ObjectToNativeFloat(value); size = 4; break;
			case ObbetecDbType.Bit: handle = TypeConverter.ObjectToNativeBoolean(value); size = 1; break;
			case ObbetecDbType.Blob: handle = TypeConverter.ObjectToNativeArray(value, ref size); break;
			case ObbetecDbType.Guid: handle = TypeConverter.ObjectToNativeArray(((Guid)value).ToByteArray(), ref size); break;
			case ObbetecDbType.Decimal:
			case ObbetecDbType.Money:
			case ObbetecDbType.SmallMoney: handle = TypeConverter.ObjectToNativeDouble(Convert.ToDouble(value)); size = 8; break;
			case ObbetecDbType.Char:
			case ObbetecDbType.Text:
			{
			  string text = Convert.ToString(value);
			  AnsiString ansi = new AnsiString(text);
			  strings.Add(ansi);
			  sdkCommand.AddParameter(p.ParameterName, direction, type, ansi.Value, System.Text.Encoding.Default.GetByteCount(text) + 1);
			  continue;
			}
			case ObbetecDbType.NVarChar:
			case ObbetecDbType.NText:
			{
			  string text = Convert.ToString(value);
			  UnicodeString unicode = new UnicodeString(text);
			  strings.Add(unicode);
			  sdkCommand.AddParameter(p.ParameterName, direction, type, unicode.Value, (text.Length + 1) * 2);
			  continue;
			}
			default:
			  sdkCommand.AddParameter(p.ParameterName, direction, type);
			  continue;
		  }
		  handles.Add(handle);
		  sdkCommand.AddParameter(p.ParameterName, direction, type, handle.AddrOfPinnedObject(), size);
		}

		// QueryDone reads ActiveReader the moment an asynchronous query ends.
		CRecordset recordset = new CRecordset();
		ObbetecDataReader reader = new ObbetecDataReader(recordset, this);
		ActiveReader = reader;
		if (async)
		  connection.ChangeState(ConnectionState.Executing);
		try
		{
		  sdkCommand.Open(recordset);
		}
		catch
		{
		  if (async)
			connection.ChangeState(ConnectionState.Open);
		  reader.Close();
		  throw;
		}
		if (async)
		  return reader;

		foreach (ObbetecParameter p in parameters)
		{
		  if (p._Direction == ParameterDirection.Output || p._Direction == ParameterDirection.InputOutput
			|| p._Direction == ParameterDirection.ReturnValue)
			p.Value = ReadParameter(sdkCommand, p.ParameterName);
		}
		connection.sdkConnection.GetDatabase(ref connection.database, ref connection.username);
		reader.ReadFields();
		return reader;
	  }
	  finally
	  {
		foreach (GCHandle handle in handles)
		  handle.Free();
		foreach (IDisposable str in strings)
		  str.Dispose();
		sdkCommand.Dispose();
	  }
	}

	/// <summary>
	/// Reads an output parameter after the run, decoded by the type the driver returns; a NULL
	/// or unknown parameter gives DBNull. Decimal types carry their default scale: decimal 0,
	/// money and smallmoney 4.
	/// </summary>
	private static object ReadParameter(CCommand sdkCommand, string name)
	{
	  DATA_TYPE type = 0;
	  IntPtr data = Marshal.AllocHGlobal(8192);
	  try
	  {
		if (!sdkCommand.GetParameter(name, ref type, data, 8192))
		  return DBNull.Value;
		switch ((ObbetecDbType)type)
		{
		  case ObbetecDbType.SmallInt: return Marshal.ReadInt16(data);
		  case ObbetecDbType.Int: return Marshal.ReadInt32(data);
		  case ObbetecDbType.BigInt:
		  case ObbetecDbType.UniqueIdentifier: return Marshal.ReadInt64(data);
		  case ObbetecDbType.Double: return Marshal.PtrToStructure(data, typeof(double));
		  case ObbetecDbType.Float: return Marshal.PtrToStructure(data, typeof(float));
		  case ObbetecDbType.DateTime: return DateTime.FromOADate((double)Marshal.PtrToStructure(data, typeof(double)));
		  case ObbetecDbType.Char:
		  case ObbetecDbType.Text: return Marshal.PtrToStringAnsi(data);
		  case ObbetecDbType.NVarChar:
		  case ObbetecDbType.NText: return Marshal.PtrToStringUni(data);
		  case ObbetecDbType.Bit: return Marshal.ReadByte(data) != 0;
		  case ObbetecDbType.Guid:
			byte[] bytes = new byte[16];
			Marshal.Copy(data, bytes, 0, 16);
			return new Guid(bytes);
		  case ObbetecDbType.Decimal: return new decimal(Marshal.ReadInt64(data));
		  case ObbetecDbType.Money: return new decimal(Marshal.ReadInt64(data)) / 10000;
		  case ObbetecDbType.SmallMoney: return new decimal(Marshal.ReadInt32(data)) / 10000;
		  default: return DBNull.Value;
		}
	  }
	  finally
	  {
		Marshal.FreeHGlobal(data);
	  }
	}

	/// <summary>
	/// The DbCommand.ExecuteReader overloads route here and run the same synchronous
	/// _Execute(false) path.
	/// </summary>
	protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
	{
	  return this._Execute(false);
	}

	protected override DbParameter CreateDbParameter()
	{
	  return new ObbetecParameter();
	}

	protected override DbConnection DbConnection
	{	 
	  get
	  {
		return this.connection;
	  }
	  set 
	  {
		// Goes through the typed Connection property so reference counting still applies; a
		// connection of another provider type fails the cast with InvalidCastException.
		this.Connection = (ObbetecConnection)value;        
	  }
	}

	protected override DbParameterCollection DbParameterCollection
	{
	  get
	  {
		return this.Parameters;		
	  }
	}

	protected override DbTransaction DbTransaction
	{
	  get
	  {
		return this.transaction;
	  }
	  set
	  {      
		// Any transaction of another type fails the cast with InvalidCastException.
		this.transaction = (ObbetecTransaction)value;
	  }
	}
	
	/// <summary>
	/// Creates a new object that is a copy of the current command object.
	/// </summary>
	private ObbetecCommand Clone(ObbetecCommand obj) 
	{
		// MemberwiseClone makes a shallow copy, so the clone shares the same parameter collection,
		// connection, transaction and active reader objects. It adds its own reference to the
		// connection, which its Dispose releases.
		ObbetecCommand clone = (ObbetecCommand) obj.MemberwiseClone();
		if (clone.connection != null)
		  clone.connection.AddRef();
		return clone;
	}
	
	/// <summary>
	/// Creates a new object that is a copy of the current command object.
	/// </summary>
	public virtual object Clone() 
	{
	  return this.Clone(this);
	}
	
	/// <summary>
	/// Releases the unmanaged resources used by the ObbetecCommand and optionally releases the managed resources
	/// </summary>
	/// <param name="disposing">If true, this method releases all resources held by any managed objects that this ObbetecCommand references.We set this argument to true.</param>
	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
	{
	  // The connection reference is released only when disposing; base.Dispose(true) sits in
	  // finally so it still runs if Release throws.
	  if (disposing) 
	  {		
		try
		{
		  // release the connection reference
		  this.ReleaseConnection();
		}  
		finally
		{
		  base.Dispose(true);
		}
	  }
	  else
	  {
		// The finalizer path leaves the connection alone, since that managed object may already
		// have been finalized.
		base.Dispose(false);
	  }
	}
  }
}
