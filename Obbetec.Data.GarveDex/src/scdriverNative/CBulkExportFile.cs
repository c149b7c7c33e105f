/*
 * Runs a native bulk export that writes a table out to a file over an existing connection. It
 * mirrors the import wrapper: it allocates a block sized by the native class and constructs the
 * native object in it. Export then passes the block, the connection context, the table, filename
 * and format as ANSI pointers, and a BULK_TRANSFER_CALLBACK delegate. Dispose destroys the native
 * object and frees the block.
 */
using System;
using System.Runtime.InteropServices;
using Obbetec.Data.GarveDex;


namespace scdriverNative
{
    internal class CBulkExportFile : IDisposable
    {
        // C++ Native class pointer (real)
        private IntPtr context;


        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "??0CBulkExportFile@scdriver@@QAE@XZ", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CBulkExportFile_ctor(IntPtr p0);

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "??1CBulkExportFile@scdriver@@QAE@XZ", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CBulkExportFile_dtor(IntPtr p0);

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?get_class_size@CBulkExportFile@scdriver@@SGHXZ", CallingConvention = CallingConvention.StdCall)]
        extern private static Int32 CBulkExportFile_GetSize();

        /// <summary>
        /// The argument layout matches the import entry point: this pointer, connection, table,
        /// filename, format, then the callback.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?Export@CBulkExportFile@scdriver@@QAEXPAVCConnection@2@PBD11P6GXABH2@Z@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CBulkExportFile_Export(
            IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3, IntPtr p4, BULK_TRANSFER_CALLBACK p5);



        // Constructor
        public CBulkExportFile()
        {
            // The dependency object is created and disposed before any native export call, so that
            // step always comes first.
            using (new ScdriverDLLDependency()) { }

            // Create class
            context = Marshal.AllocHGlobal(CBulkExportFile_GetSize());

            // Call constructor
            CBulkExportFile_ctor(context);
        }

        // Destructor
        private void DestroyNative()
        {
            // Call destructor
            CBulkExportFile_dtor(context);

            // Delete class
            Marshal.FreeHGlobal(context);
        }

        public void Export(
            CConnection conn,
            string _table, string _filename, string _format,
            BULK_TRANSFER_CALLBACK callback)
        {
            // The three string wrappers must outlive the native call, which the nested using
            // blocks guarantee. They are freed only after Export returns or throws.
            using (AnsiString __table = new AnsiString(_table))
            using (AnsiString __filename = new AnsiString(_filename))
            using (AnsiString __format = new AnsiString(_format))
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                CBulkExportFile_Export(context,
                    conn.context,
                    __table.Value, __filename.Value, __format.Value,
                    callback);
                // Runs only on a normal return from the native export.
                node_ex.end_handler();
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            // The native export object is torn down only when disposing is true.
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
