/*
 * Wraps a native connection object that lives in unmanaged memory. The constructor allocates as
 * many bytes as the native side reports and runs the native constructor in place. Every method
 * then passes that block as the object pointer, and Dispose runs the native destructor and frees
 * the block. Almost every call is wrapped in a fresh _node_exception, so an error the native code
 * reports during the call surfaces as a ServerException once it returns. String arguments are
 * copied into ANSI buffers that outlive the call, and outputs are read from unmanaged buffers that
 * are freed before the method returns.
 */
using System;
using System.Runtime.InteropServices;

using Obbetec.Data.GarveDex;

namespace scdriverNative
{
    internal class CConnection : IDisposable
	{
		/// <summary>
		/// ThisCall imports take the address of the native object as their first argument, which in
		/// every wrapper below is the context field.
		/// </summary>
		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0CConnection@scdriver@@QAE@XZ")]
		public static extern void ctor(IntPtr p0);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??1CConnection@scdriver@@QAE@XZ")]
		public static extern void dtor(IntPtr p0);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Version@CConnection@scdriver@@QAEXPADH@Z")]
		public static extern void _Version(IntPtr p0, IntPtr p1, int p2);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Connect@CConnection@scdriver@@QAEXPBDHJ@Z")]
		public static extern void _Connect(IntPtr p0, IntPtr p1, int p2, int p3);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?SetDatabase@CConnection@scdriver@@QAEXPBD00@Z")]
		public static extern void _SetDatabase(IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?GetDatabase@CConnection@scdriver@@QAEXPAD0@Z")]
		public static extern void _GetDatabase(IntPtr p0, IntPtr p1, IntPtr p2);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Cancel@CConnection@scdriver@@QAEXXZ")]
		public static extern void _Cancel(IntPtr p0);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Close@CConnection@scdriver@@QAEXXZ")]
		public static extern void _Close(IntPtr p0);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?GetCompletionStatus@CConnection@scdriver@@QAEXXZ")]
		public static extern void _GetCompletionStatus(IntPtr p0);

		/// <summary>
		/// The enum goes to native code as its numeric value, so the TRAN_ISOLATION_LEVEL members
		/// must match the native enumeration's values; the same holds for CONNECTION_EVENT and
		/// CONNECTION_LANG.
		/// </summary>
		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?BeginTransaction@CConnection@scdriver@@QAEXW4TRAN_ISOLATION_LEVEL@2@@Z")]
		public static extern void _BeginTransaction(IntPtr p0, TRAN_ISOLATION_LEVEL p1);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?AbortTransaction@CConnection@scdriver@@QAEXXZ")]
		public static extern void _AbortTransaction(IntPtr p0);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?CommitTransaction@CConnection@scdriver@@QAEXXZ")]
		public static extern void _CommitTransaction(IntPtr p0);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?Execute@CConnection@scdriver@@QAEXPBDPAEH@Z")]
		public static extern void _Execute(IntPtr p0, IntPtr p1, IntPtr p2, int p3);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?ShowDQL@CConnection@scdriver@@QAEXPBDPADH@Z")]
		public static extern void _ShowDQL(IntPtr p0, IntPtr p1, IntPtr p2, int p3);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?SetConnectionStateCallback@CConnection@scdriver@@QAEXW4CONNECTION_EVENT@2@P6GXPAV12@PAX@Z2@Z")]
		public static extern void _SetConnectionStateCallback(IntPtr p0, CONNECTION_EVENT p1, CONNECTION_STATE_CALLBACK p2, IntPtr p3);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?ResetConnectionStateCallback@CConnection@scdriver@@QAEXW4CONNECTION_EVENT@2@@Z")]
		public static extern void _ResetConnectionStateCallback(IntPtr p0, CONNECTION_EVENT p1);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?SetLanguage@CConnection@scdriver@@QAEXW4CONNECTION_LANG@2@@Z")]
		public static extern void _SetLanguage(IntPtr p0, CONNECTION_LANG p1);

		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?SetTimeout@CConnection@scdriver@@QAEXJ@Z")]
		public static extern void _SetTimeout(IntPtr p0, int p1);

		/// <summary>
		/// A static native member, so it uses StdCall and takes no object pointer; its result sizes
		/// the block that the native constructor builds into.
		/// </summary>
		[DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "?get_class_size@CConnection@scdriver@@SGHXZ")]
		public static extern int CConnection_GetSize();

		public CConnection()
		{
            // The empty using block runs ScdriverDLLDependency's static constructor, which loads
            // the library from TelsaTo.GetPath() before the first native call below.
            using (new ScdriverDLLDependency()) { }
            // AllocHGlobal returns uninitialised memory; ctor must run on it before any other
            // import touches the object.
            context = Marshal.AllocHGlobal(CConnection_GetSize());
			ctor(context);
		}

		private void Destroy()
		{
			// The destructor must run while the block is still allocated. context is cleared
			// afterwards, so a second Dispose finds nothing to release.
			if (context == IntPtr.Zero)
				return;
			CConnection.dtor(context);
			Marshal.FreeHGlobal(context);
			context = IntPtr.Zero;
		}

        /// <summary>
        /// Closes the native connection but keeps the native object; only Dispose destroys it and
        /// frees its memory.
        /// </summary>
        public void Close()
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                _Close(this.context);
                _node_exception.end_handler();
            }
        }

        public void Cancel()
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                _Cancel(this.context);
                _node_exception.end_handler();
            }
        }

        /// <summary>
        /// Not wrapped in an error buffer, so a native failure here never becomes an exception. The
        /// 128-byte buffer goes in together with its length, and the text is read up to the first
        /// zero byte.
        /// </summary>
        public string GetVersion()
        {
            IntPtr buffer = Marshal.AllocHGlobal(128);
            _Version(context, buffer, 128);
            string result = Marshal.PtrToStringAnsi(buffer);
            Marshal.FreeHGlobal(buffer);
            return result;
        }

        public void Connect(string _host, int port, int inst)
        {
            // The host buffer is created outside the error handler, so it is disposed last and
            // stays valid for the whole native call; a null host reaches native code as a null
            // pointer.
            using (AnsiString ansiString = new AnsiString(_host))
            {
                using (_node_exception _node_exception = new _node_exception())
                {
                    _node_exception.begin_handler();
                    // port and inst are passed through unchanged.
                    _Connect(this.context, ansiString.Value, port, inst);
                    _node_exception.end_handler();
                }
            }

        }

        public void Execute(string _cmd)
        {
            using (AnsiString ansiString = new AnsiString(_cmd))
            {
                using (_node_exception _node_exception = new _node_exception())
                {
                    _node_exception.begin_handler();
                    // No output is requested: a null pointer and a length of zero go along with
                    // the command text.
                    _Execute(this.context, ansiString.Value, IntPtr.Zero, 0);
                    _node_exception.end_handler();
                }
            }
        }

        public void BeginTransaction(TRAN_ISOLATION_LEVEL iso)
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                _BeginTransaction(this.context, iso);
                _node_exception.end_handler();
            }
        }

        public void AbortTransaction()
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                _AbortTransaction(this.context);
                _node_exception.end_handler();
            }
        }

        public void CommitTransaction()
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                _CommitTransaction(this.context);
                _node_exception.end_handler();
            }
        }

        /// <summary>
        /// Uses the same begin/call/end pattern: any error the native side records while fetching
        /// the status is thrown as a ServerException.
        /// </summary>
        public void GetCompletionStatus()
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                _GetCompletionStatus(this.context);
                _node_exception.end_handler();
            }
        }

        public void ShowDQL(string _sql, ref string _dql, int idql)
        {
            using (AnsiString ansiString = new AnsiString(_sql))
            {
                // The output buffer is exactly idql bytes, and that same count is passed to native
                // code as its size.
                IntPtr buffer = Marshal.AllocHGlobal(idql);
                using (_node_exception _node_exception = new _node_exception())
                {
                    _node_exception.begin_handler();
                    _ShowDQL(this.context, ansiString.Value, buffer, idql);
                    // The text is copied and the buffer freed before end_handler runs, so if the
                    // native side reported an error, _dql has already been overwritten when the
                    // ServerException is thrown.
                    _dql = Marshal.PtrToStringAnsi(buffer);
                    Marshal.FreeHGlobal(buffer);
                    _node_exception.end_handler();
                }
            }
        }

        public void SetDatabase(string _database, string _username, string _password)
        {
            // Three nested ANSI copies, one per argument, all alive until the native call and the
            // error check have finished.
            using (AnsiString ansiDatabase = new AnsiString(_database))
            {
                using (AnsiString ansiUsername = new AnsiString(_username))
                {
                    using (AnsiString ansiPassword = new AnsiString(_password))
                    {
                        using (_node_exception _node_exception = new _node_exception())
                        {
                            _node_exception.begin_handler();
                            // The native argument order is database, user, password.
                            _SetDatabase(this.context, ansiDatabase.Value, ansiUsername.Value, ansiPassword.Value);
                            _node_exception.end_handler();
                        }
                    }
                }
            }
        }

        public void GetDatabase(ref string database, ref string username)
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                // Two 128-byte buffers are passed with no length; after the native call both are
                // read as ANSI strings and freed before the error check.
                IntPtr databaseBuffer = Marshal.AllocHGlobal(128);
                IntPtr usernameBuffer = Marshal.AllocHGlobal(128);
                _GetDatabase(this.context, databaseBuffer, usernameBuffer);
                database = Marshal.PtrToStringAnsi(databaseBuffer);
                username = Marshal.PtrToStringAnsi(usernameBuffer);
                Marshal.FreeHGlobal(databaseBuffer);
                Marshal.FreeHGlobal(usernameBuffer);
                _node_exception.end_handler();
            }
        }

        public void SetLanguage(CONNECTION_LANG tlang)
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                _SetLanguage(this.context, tlang);
                _node_exception.end_handler();
            }
        }

        public void SetTimeout(int timeout)
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                _SetTimeout(this.context, timeout);
                _node_exception.end_handler();
            }
        }

        /// <summary>
        /// The delegate is marshalled to a native function pointer that stays valid only while the
        /// delegate object is alive, so the caller must keep _func referenced for as long as native
        /// code may call it; _data is passed through untouched.
        /// </summary>
        public void SetConnectionStateCallback(CONNECTION_EVENT _event, CONNECTION_STATE_CALLBACK _func, IntPtr _data)
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                _SetConnectionStateCallback(this.context, _event, _func, _data);
                _node_exception.end_handler();
            }
        }

        /// <summary>
        /// Clears the callback for the one given event only.
        /// </summary>
        public void ResetConnectionStateCallback(CONNECTION_EVENT _event)
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                _ResetConnectionStateCallback(this.context, _event);
                _node_exception.end_handler();
            }
        }

		/// <summary>
		/// Dispose(false) does nothing and the class has no finalizer, so a connection that is
		/// never disposed keeps its native object and its memory.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				Destroy();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Address of the native object: set once in the constructor, passed as the first argument
		/// of every instance import, and zero after Dispose.
		/// </summary>
		public IntPtr context;
	}
}
