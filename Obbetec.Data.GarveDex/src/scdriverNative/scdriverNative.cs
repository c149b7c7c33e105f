/*
 * Wraps a native recordset and its native field descriptors in managed classes that call into the
 * driver DLL. CRecordset allocates unmanaged memory sized by the native class and builds the
 * native object in it. It keeps that pointer in context, and every import receives it as the this
 * argument. GetFieldInfo hands back FIELD_INFO wrappers around descriptor pointers returned by the
 * native recordset, and those wrappers read column metadata and values through the same kind of
 * pointer. Most wrappers bracket the native call with begin_handler and end_handler on a fresh
 * _node_exception, which a finally block disposes.
 */
using System;
using System.Runtime.InteropServices;
using Obbetec.Data.GarveDex;

namespace scdriverNative
{
    /// <summary>
    /// Member order fixes the numeric values 0 to 22 that the native GetType import returns, so
    /// inserting or reordering members changes how every returned code maps to a name.
    /// </summary>
    public enum DATA_TYPE { DATA_TYPE_STRING, DATA_TYPE_DATETIME, DATA_TYPE_SMALLSTRING, DATA_TYPE_INTEGER, DATA_TYPE_BINARY, DATA_TYPE_DATE, DATA_TYPE_FLOAT, DATA_TYPE_CURRENCY, DATA_TYPE_LARGEINT, DATA_TYPE_MEMO, DATA_TYPE_CHAR, DATA_TYPE_BOOL, DATA_TYPE_BYTE, DATA_TYPE_SMALLINT, DATA_TYPE_STRINGLIST, DATA_TYPE_BLOB, DATA_TYPE_REFLIST, DATA_TYPE_STATICREFERENCE, DATA_TYPE_DYNAMICREFERENCE, DATA_TYPE_ARRAY, DATA_TYPE_INT64, DATA_TYPE_WSTRING, CTRZ_DATA_TYPE}

    public enum TRAN_ISOLATION_LEVEL { READ_COMMIT, REPEAT_READ, SERIALIZE }

    public enum CONNECTION_EVENT { CONNECTION_EVENT_QUERY_DONE }

    public enum CONNECTION_LANG { DQL = 0, SQL = 1 }

    public enum DBPARAMETER_DIRECTION { INPUT = 1, OUTPUT = 2, INPUTOUTPUT = 3, RETURNVALUE = 6 }

    /// <summary>
    /// Holds a pointer to a native field descriptor and forwards each query to it. The wrapper
    /// never allocates or frees that pointer, so its lifetime follows whatever produced it, such as
    /// CRecordset.GetFieldInfo.
    /// </summary>
    public class FIELD_INFO
    {
        /// <summary>
        /// With ThisCall the first IntPtr is the native object pointer. Here the second is the
        /// buffer that native code writes the name into.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetName@FIELD_INFO@scdriver@@QAEXPAD@Z")]
        private static extern void FIELD_INFO_GetName(IntPtr p0,  IntPtr p1);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetId@FIELD_INFO@scdriver@@QBEHXZ")]
        private static extern int FIELD_INFO_GetId(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetType@FIELD_INFO@scdriver@@QBE?AW4DATA_TYPE@2@XZ")]
        private static extern DATA_TYPE FIELD_INFO_GetType(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetPrecision@FIELD_INFO@scdriver@@QBEEXZ")]
        private static extern byte FIELD_INFO_GetPrecision(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetScale@FIELD_INFO@scdriver@@QBEEXZ")]
        private static extern byte FIELD_INFO_GetScale(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetTableId@FIELD_INFO@scdriver@@QBE_KXZ")]
        private static extern ulong FIELD_INFO_GetTableId(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetFieldSize@FIELD_INFO@scdriver@@QBEHXZ")]
        private static extern int FIELD_INFO_GetFieldSize(IntPtr p0);
        /// <summary>
        /// Declared as sbyte rather than bool, so the raw byte reaches the caller unchanged.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?IsNull@FIELD_INFO@scdriver@@QAEDXZ")]
        private static extern sbyte FIELD_INFO_IsNull(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetVisibilityMask@FIELD_INFO@scdriver@@QAEEXZ")]
        private static extern byte FIELD_INFO_GetVisibilityMask(IntPtr p0);
        /// <summary>
        /// The size goes in and out as a 32-bit int, so native code can read the caller's value and
        /// leave a new one. The data pointer passes through untouched.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?ReadField@FIELD_INFO@scdriver@@QAE_NPAXPAH@Z")]
        private static extern sbyte FIELD_INFO_ReadField(IntPtr p0,  IntPtr data, [In, Out, MarshalAs(UnmanagedType.I4)] ref int size);

        /// <summary>
        /// Pointer to the native descriptor, passed as the this argument to every import in this
        /// class.
        /// </summary>
        private IntPtr context;

        public FIELD_INFO(IntPtr _context) 
        {

            context = _context;
        }

        /// <summary>
        /// Gets the name by letting native code write an ANSI string into a 128-byte unmanaged
        /// buffer and copying it into a managed string; the buffer is freed in finally.
        /// </summary>
        public System.String GetName()
        {
            // Each wrapper creates its own handler and calls begin_handler before the native call
            // and end_handler after it. Disposal sits in finally so it happens even when the call
            // throws, while end_handler is reached only on success.
            _node_exception handler = new _node_exception();
            IntPtr buffer = IntPtr.Zero;
            try
            {
                handler.begin_handler();
        
                buffer = Marshal.AllocHGlobal(128);
                FIELD_INFO_GetName(context,buffer);
                // PtrToStringAnsi copies up to the first null byte. The buffer may be freed only
                // after this copy, or the string would be read from released memory.
                System.String result = Marshal.PtrToStringAnsi(buffer);
                handler.end_handler();
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                handler.Dispose();
            }
        }
        public System.Int32 GetId()
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                System.Int32 result = FIELD_INFO_GetId(context);
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
        /// <summary>
        /// This hides object.GetType. Through a FIELD_INFO reference it returns the column's
        /// DATA_TYPE, but through an object reference it still returns System.Type.
        /// </summary>
        public DATA_TYPE GetType()
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                // A code outside 0 to 22 comes back without error as an unnamed DATA_TYPE value.
                DATA_TYPE result = FIELD_INFO_GetType(context);
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
        public System.Byte GetPrecision()
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                System.Byte result = FIELD_INFO_GetPrecision(context);
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
        public System.Byte GetScale()
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                System.Byte result = FIELD_INFO_GetScale(context);
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
        /// <summary>
        /// The 64-bit table id is returned exactly as native code reports it.
        /// </summary>
        public System.UInt64 GetTableId()
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                System.UInt64 result = FIELD_INFO_GetTableId(context);
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
        public System.Int32 GetFieldSize()
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                System.Int32 result = FIELD_INFO_GetFieldSize(context);
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
        /// <summary>
        /// Returns the native byte as is, and callers compare it against zero themselves.
        /// </summary>
        public System.SByte IsNull()
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                System.SByte result = FIELD_INFO_IsNull(context);
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
        public System.Byte GetVisibilityMask()
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                System.Byte result = FIELD_INFO_GetVisibilityMask(context);
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
        /// <summary>
        /// Passes the caller's buffer and size straight to native code. The caller owns data, and
        /// after the call size holds whatever value native code left in it. The sbyte result is
        /// returned raw.
        /// </summary>
        public System.SByte ReadField(IntPtr data, ref int size)
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                System.SByte result = FIELD_INFO_ReadField(context, data, ref size);
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
    }





    /// <summary>
    /// Unlike FIELD_INFO, this class owns its native object and the unmanaged block it lives in. No
    /// finalizer is declared, so only an explicit Dispose runs the native destructor and frees the
    /// block.
    /// </summary>
    internal class CRecordset : System.IDisposable
    {
	     /// <summary>
	     /// Public, like the CConnection.context that Open reads from another wrapper.
	     /// </summary>
	     public IntPtr context;

        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CRecordset@scdriver@@QAE@XZ")]
        private static extern void CRecordset_ctor(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CRecordset@scdriver@@QAE@XZ")]
        private static extern void CRecordset_dtor(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Open@CRecordset@scdriver@@QAEXPAVCConnection@2@PBD@Z")]
        private static extern void CRecordset_Open(IntPtr p0,  IntPtr p1,  IntPtr p2);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Next@CRecordset@scdriver@@QAEXXZ")]
        private static extern void CRecordset_Next(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetFieldCount@CRecordset@scdriver@@QAEHXZ")]
        private static extern System.Int32 CRecordset_GetFieldCount(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetFieldInfo@CRecordset@scdriver@@QAEPAUFIELD_INFO@2@PBD@Z")]
        private static extern IntPtr CRecordset_GetFieldInfo(IntPtr p0,  IntPtr p1);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetFieldInfo@CRecordset@scdriver@@QAEPAUFIELD_INFO@2@H@Z")]
        private static extern IntPtr CRecordset_GetFieldInfo(IntPtr p0,  System.Int32 p1);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?IsEOF@CRecordset@scdriver@@QAE_NXZ")]
        private static extern System.SByte CRecordset_IsEOF(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetSchemaInfo@CRecordset@scdriver@@QAEXPAHPA_KPA_N22@Z")]
        private static extern void CRecordset_GetSchemaInfo(IntPtr p0, [In, Out, MarshalAs(UnmanagedType.I4)] ref int recordset, [In, Out, MarshalAs(UnmanagedType.I8)] ref long affected_rows, [In, Out, MarshalAs(UnmanagedType.I1)] ref sbyte allow_add, [In, Out, MarshalAs(UnmanagedType.I1)] ref sbyte allow_edit, [In, Out, MarshalAs(UnmanagedType.I1)] ref sbyte allow_delete);
        /// <summary>
        /// Static native member, so it uses StdCall with no object pointer. It returns the byte
        /// count that the constructor allocates.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CRecordset@scdriver@@SGHXZ")]
        private static extern System.Int32 CRecordset_GetSize();

        /// <summary>
        /// Sizes the block from the native class size, stores it in context, then runs the native
        /// constructor in place. context must be set first because that pointer is the object being
        /// built.
        /// </summary>
        public CRecordset() 
        {
            // A ScdriverDLLDependency is created and disposed before any import in this class is
            // called.
            using (new ScdriverDLLDependency()) { }
            
            // AllocHGlobal returns uninitialized memory, and the native constructor on the next
            // steps is what fills it.
            context = Marshal.AllocHGlobal(CRecordset_GetSize());
            
            CRecordset_ctor(context);
        }

        /// <summary>
        /// The native destructor runs before FreeHGlobal because it still works on the memory being
        /// freed. Swapping the two would run native cleanup on released memory. context is then
        /// cleared, so a second Dispose finds nothing to release.
        /// </summary>
        private void ReleaseNative() 
        {
            if (context == IntPtr.Zero)
                return;
            CRecordset_dtor(context);
            Marshal.FreeHGlobal(context);
            context = IntPtr.Zero;
        }

        /// <summary>
        /// Converts the command text to an ANSI buffer held by AnsiString and passes it along with
        /// the connection's native pointer. The buffer is disposed in the outer finally, after the
        /// handler, so it outlives the native call.
        /// </summary>
        public void Open(CConnection conn, System.String _cmd)
        {
            
            AnsiString _cmd_with_nulls =  new AnsiString( _cmd );
            try
            {
                _node_exception handler = new _node_exception();
                try
                {
                    handler.begin_handler();
                    CRecordset_Open(context,conn.context,_cmd_with_nulls.Value);
                    handler.end_handler();
                }
                finally
                {
                    handler.Dispose();
                }
            }
            finally
            {
            _cmd_with_nulls.Dispose();
            }
        }
        /// <summary>
        /// Returns nothing, so reaching the end of the rows is seen only by calling IsEOF
        /// afterwards.
        /// </summary>
        public void Next()
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                CRecordset_Next(context);
                handler.end_handler();
            }
            finally
            {
                handler.Dispose();
            }
        }
        /// <summary>
        /// The count comes straight from the native recordset and bounds the positions passed to
        /// GetFieldInfo(int).
        /// </summary>
        public System.Int32 GetFieldCount()
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                System.Int32 result = CRecordset_GetFieldCount(context);
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
        /// <summary>
        /// Looks up a column by name through a temporary ANSI buffer and wraps the native pointer
        /// that comes back. The buffer is freed when this method returns, so the wrapper never
        /// refers to it.
        /// </summary>
        public FIELD_INFO GetFieldInfo(System.String _name)
        {
            
            AnsiString _name_with_nulls =  new AnsiString( _name );
            try
            {
                _node_exception handler = new _node_exception();
                try
                {
                    handler.begin_handler();
                    FIELD_INFO result = new FIELD_INFO(CRecordset_GetFieldInfo(context,_name_with_nulls.Value));
                    handler.end_handler();
                    return result;
                }
                finally
                {
                    handler.Dispose();
                }
            }
            finally
            {
            _name_with_nulls.Dispose();
            }
        }
        /// <summary>
        /// Looks up a column by position. The index goes to native code as is, and GetFieldCount
        /// gives the number of columns.
        /// </summary>
        public FIELD_INFO GetFieldInfo(System.Int32 iCol)
        {
            _node_exception handler = new _node_exception();
            try
            {
                handler.begin_handler();
                FIELD_INFO result = new FIELD_INFO(CRecordset_GetFieldInfo(context,iCol));
                handler.end_handler();
                return result;
            }
            finally
            {
                handler.Dispose();
            }
        }
        [return:MarshalAs(UnmanagedType.U1)]
        public bool IsEOF()
        {
            
            
            
            // Unlike the other wrappers, this calls native code without the handler scope. Any
            // nonzero byte counts as true, so both 1 and 255 give true.
            return CRecordset_IsEOF(context) != 0;
        }
        /// <summary>
        /// Passes all five references through so native code can fill them in one call. The three
        /// flags come back as raw sbyte values, and like IsEOF this runs outside the handler scope.
        /// </summary>
        public void GetSchemaInfo(ref System.Int32 recordset, ref long affected_rows, ref sbyte allow_add, ref sbyte allow_edit, ref sbyte allow_delete)
        {
            
            
            CRecordset_GetSchemaInfo(context,ref recordset,ref affected_rows, ref allow_add, ref allow_edit, ref allow_delete);
            
        }

        /// <summary>
        /// Only the disposing path releases the native object. With disposing false, nothing
        /// happens.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
        {
	   if (disposing)
              ReleaseNative();
        }
        /// <summary>
        /// Releases through Dispose(true), then tells the garbage collector to skip finalization
        /// for this object.
        /// </summary>
        public void Dispose() 
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
} // namespace scdriverNative
