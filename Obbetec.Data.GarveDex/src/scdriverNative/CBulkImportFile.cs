/*
 * Runs a native bulk import that loads a table from a file over an existing connection. The
 * constructor sizes and allocates an unmanaged block, then runs the native constructor on it.
 * Import passes that block as the this pointer, together with the connection's context, three ANSI
 * strings and a BULK_TRANSFER_CALLBACK delegate. Dispose runs the native destructor and frees the
 * block.
 */
using System;
using System.Runtime.InteropServices;
using Obbetec.Data.GarveDex;


namespace scdriverNative
{
    internal class CBulkImportFile : IDisposable
    {
        // C++ Native class pointer (real)
        private IntPtr context;


        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "??0CBulkImportFile@scdriver@@QAE@XZ", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CBulkImportFile_ctor(IntPtr p0);

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "??1CBulkImportFile@scdriver@@QAE@XZ", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CBulkImportFile_dtor(IntPtr p0);

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?get_class_size@CBulkImportFile@scdriver@@SGHXZ", CallingConvention = CallingConvention.StdCall)]
        extern private static Int32 CBulkImportFile_GetSize();

        /// <summary>
        /// The strings go in the order table, filename, format, and all three are pointers.
        /// Swapping them still compiles, so the managed call must keep this order.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?Import@CBulkImportFile@scdriver@@QAEXPAVCConnection@2@PBD11P6GXABH2@Z@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CBulkImportFile_Import(
            IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3, IntPtr p4, BULK_TRANSFER_CALLBACK p5);



        // Constructor
        public CBulkImportFile()
        {
            // Creating and disposing the dependency object at once is the first step, before the
            // size query and the native constructor.
            using (new ScdriverDLLDependency()) { }

            // Create class
            context = Marshal.AllocHGlobal(CBulkImportFile_GetSize());

            // Call constructor
            CBulkImportFile_ctor(context);
        }

        // Destructor
        private void DestroyNative()
        {
            // Call destructor
            CBulkImportFile_dtor(context);

            // Delete class
            Marshal.FreeHGlobal(context);
        }

        public void Import(
            CConnection conn,
            string _table, string _filename, string _format,
            BULK_TRANSFER_CALLBACK callback)
        {
            // Each string gets its own wrapper. All four using objects are disposed in reverse
            // order once the block ends, after the native import has returned.
            using (AnsiString __table = new AnsiString(_table))
            using (AnsiString __filename = new AnsiString(_filename))
            using (AnsiString __format = new AnsiString(_format))
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                CBulkImportFile_Import(context,
                    conn.context,
                    __table.Value, __filename.Value, __format.Value,
                    callback);
                // Skipped if the native import throws; the handler is then only disposed.
                node_ex.end_handler();
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            // Only Dispose(true) releases the native object.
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
