/*
 * Wraps a native command object that lives in unmanaged memory, so managed code can prepare SQL
 * text or a stored procedure on a connection, bind parameters, run the command and read parameter
 * values back. The constructor asks the native library for the object's size, allocates a block of
 * that size and runs the native constructor on it. Every later call passes that block as the
 * native this pointer. Each wrapper method turns its strings into AnsiString pointers and brackets
 * the native call with a _node_exception handler. Dispose runs the native destructor and then
 * frees the block.
 */
using System;
using System.Runtime.InteropServices;
using Obbetec.Data.GarveDex;


namespace scdriverNative
{
    /// <summary>
    /// The context field holds the address of the unmanaged block for the native object, and it is
    /// valid from the end of the constructor until Dispose. Unlike the bulk and embedded wrappers,
    /// it is public, and it is the only state shared by the methods below.
    /// </summary>
    internal class CCommand : IDisposable
    {
        // C++ Native class pointer (real)
        public IntPtr context;



        /// <summary>
        /// With ThisCall, the first argument (context) is passed as the native this pointer. The
        /// native constructor runs on memory this wrapper has already allocated.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "??0CCommand@scdriver@@QAE@XZ", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CCommand_ctor(IntPtr p0);

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "??1CCommand@scdriver@@QAE@XZ", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CCommand_dtor(IntPtr p0);

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?PrepareText@CCommand@scdriver@@QAEXPAVCConnection@2@PBD@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CCommand_PrepareText(
            IntPtr p0, IntPtr p1, IntPtr p2);
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?PrepareProcedure@CCommand@scdriver@@QAEXPAVCConnection@2@PBD@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CCommand_PrepareProcedure(
            IntPtr p0, IntPtr p1, IntPtr p2);
        /// <summary>
        /// Both AddParameter imports have the same managed name but bind to different entry points.
        /// This one takes no data buffer, while the next one also takes a buffer pointer and its
        /// size.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?AddParameter@CCommand@scdriver@@QAEXPBDW4DBPARAMETER_DIRECTION@2@W4DATA_TYPE@2@@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CCommand_AddParameter(
            IntPtr p0, IntPtr p1, DBPARAMETER_DIRECTION p2, DATA_TYPE p3);
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?AddParameter@CCommand@scdriver@@QAEXPBDW4DBPARAMETER_DIRECTION@2@W4DATA_TYPE@2@PAXH@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CCommand_AddParameter(
            IntPtr p0, IntPtr p1, DBPARAMETER_DIRECTION p2, DATA_TYPE p3, IntPtr p4, Int32 size);
        /// <summary>
        /// The native result is a single byte, read as sbyte. The data type is marshaled as a
        /// 4-byte integer by reference, so the native side can write a type back into the caller's
        /// variable.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?GetParameter@CCommand@scdriver@@QAE_NPBDPAW4DATA_TYPE@2@PAXH@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static sbyte CCommand_GetParameter(
            IntPtr p0, IntPtr p1, [MarshalAs(UnmanagedType.I4)] ref DATA_TYPE p2, IntPtr p3, Int32 p4);
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?Execute@CCommand@scdriver@@QAEXXZ", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CCommand_Execute(IntPtr p0);
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?Open@CCommand@scdriver@@QAEXPAVCRecordset@2@@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CCommand_Open(
            IntPtr p0, IntPtr p1);

        /// <summary>
        /// Static and StdCall with no this pointer, so it can run before any block exists. Its
        /// result is the byte count passed to AllocHGlobal.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?get_class_size@CCommand@scdriver@@SGHXZ", CallingConvention = CallingConvention.StdCall)]
        extern private static Int32 CCommand_GetSize();



        // Constructor
        public CCommand()
        {
            // The dependency object is created and disposed at once, before the first native call
            // in the constructor. Nothing inside the block uses it, so only its construction and
            // disposal matter here.
            using (new ScdriverDLLDependency()) { }

            // Create class
            context = Marshal.AllocHGlobal(CCommand_GetSize());

            // Call constructor
            CCommand_ctor(context);
        }

        // Destructor
        private void DestroyNative()
        {
            // Call destructor
            CCommand_dtor(context);

            // Delete class
            Marshal.FreeHGlobal(context);
        }

        public void PrepareText(CConnection conn, string _cmd)
        {
            // The AnsiString wrapper supplies the pointer handed to the native method. It and the
            // handler are disposed when the block ends, which is after the native call has
            // returned.
            using (AnsiString __cmd = new AnsiString(_cmd))
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                CCommand_PrepareText(context, conn.context, __cmd.Value);
                // end_handler is reached only when the native call returns normally. If it throws,
                // only the using blocks' disposal runs.
                node_ex.end_handler();
            }
        }

        public void PrepareProcedure(CConnection conn, string _proc)
        {
            using (AnsiString __proc = new AnsiString(_proc))
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                CCommand_PrepareProcedure(context, conn.context, __proc.Value);
                node_ex.end_handler();
            }
        }

        public void AddParameter(
            string _name,
            DBPARAMETER_DIRECTION direction,
            DATA_TYPE type,
            IntPtr data,
            Int32 size)
        {
            using (AnsiString __name = new AnsiString(_name))
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                // The data pointer and size are passed through unchanged. The caller owns the
                // buffer, and this method neither allocates nor frees it.
                CCommand_AddParameter(context, __name.Value, direction, type, data, size);
                node_ex.end_handler();
            }
        }

        public void AddParameter(
            string name,
            DBPARAMETER_DIRECTION direction,
            DATA_TYPE type)
        {
            using (AnsiString __name = new AnsiString(name))
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                // This overload passes only name, direction and type, with no value buffer.
                CCommand_AddParameter(context, __name.Value, direction, type);
                node_ex.end_handler();
            }
        }

        public bool GetParameter(string _name, ref DATA_TYPE dbtype, IntPtr data, Int32 size)
        {
            using (AnsiString __name = new AnsiString(_name))
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                // Any nonzero byte counts as true. For example, a native result of 1 yields true
                // and 0 yields false. The type written back through dbtype is visible to the
                // caller even when the result is false.
                bool ret = (CCommand_GetParameter(context, __name.Value, ref dbtype, data, size) != 0);
                node_ex.end_handler();
                // Returning inside the using block still disposes the name wrapper and the
                // handler, after end_handler has run.
                return ret;
            }
        }

        public void Execute()
        {
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                CCommand_Execute(context);
                node_ex.end_handler();
            }
        }

        public void Open(CRecordset rec)
        {
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                // Passes the recordset's own context pointer, so the recordset must already be
                // constructed and not yet disposed.
                CCommand_Open(context, rec.context);
                node_ex.end_handler();
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            // Dispose(false) does nothing, and the class declares no finalizer, so the native
            // object and its memory are released only through Dispose().
            if (disposing)
                DestroyNative();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
