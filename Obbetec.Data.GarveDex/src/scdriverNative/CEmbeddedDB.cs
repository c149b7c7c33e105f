/*
 * Wraps a native embedded database object so managed code can create a database at a path, open it
 * in process or shared, attach a connection to it, and close or shut it down. The constructor
 * allocates an unmanaged block sized by the native class and constructs the object in it. Create,
 * OpenInProcess and OpenShared each pass the database path together with the library path held by
 * ObbetecDBDLLDependency. All calls are bracketed by a _node_exception handler. Dispose frees the
 * block.
 */
using System;
using System.Runtime.InteropServices;
using Obbetec.Data.GarveDex;


namespace scdriverNative
{
    internal class CEmbeddedDB : IDisposable
    {
        // C++ Native class pointer (real)
        private IntPtr context;



        /// <summary>
        /// Static and StdCall with no this pointer, so it is called before the block exists to size
        /// AllocHGlobal.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?get_class_size@CEmbeddedDB@scdriver@@SGHXZ", CallingConvention = CallingConvention.StdCall)]
        extern private static Int32 CEmbeddedDB_GetSize();

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "??0CEmbeddedDB@scdriver@@QAE@XZ", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CEmbeddedDB_ctor(IntPtr p0);

        /// <summary>
        /// Two string pointers: the embedded database path first, then the library path.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?Create@CEmbeddedDB@scdriver@@QAEXPBD0@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CEmbeddedDB_Create(
            IntPtr p0, IntPtr p1, IntPtr p2);

        /// <summary>
        /// After the two paths come three 4-byte integers in the order maxLocks, memPages, maxConn.
        /// These are passed positionally, so their managed order must stay the same.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?OpenInProcess@CEmbeddedDB@scdriver@@QAEXPBD0HHH@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CEmbeddedDB_OpenInProcess(
            IntPtr p0, IntPtr p1, IntPtr p2, Int32 p3, Int32 p4, Int32 p5);

        /// <summary>
        /// Same layout as the in-process open, with timeout added as a fourth integer at the end.
        /// </summary>
        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?OpenShared@CEmbeddedDB@scdriver@@QAEXPBD0HHHH@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CEmbeddedDB_OpenShared(
            IntPtr p0, IntPtr p1, IntPtr p2, Int32 p3, Int32 p4, Int32 p5, Int32 p6);

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?Close@CEmbeddedDB@scdriver@@QAEXXZ", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CEmbeddedDB_Close(IntPtr p0);

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?Shutdown@CEmbeddedDB@scdriver@@QAEXXZ", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CEmbeddedDB_Shutdown(IntPtr p0);

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?Connect@CEmbeddedDB@scdriver@@QAEXPAVCConnection@2@@Z", CallingConvention = CallingConvention.ThisCall)]
        extern private static void CEmbeddedDB_Connect(
            IntPtr p0, IntPtr p1);



        // Constructor
        public CEmbeddedDB()
        {
            // This class creates and disposes ObbetecDBDLLDependency instead of
            // ScdriverDLLDependency. The same class later supplies the DllPath pointer used by the
            // create and open calls.
            using (new ObbetecDBDLLDependency()) { }

            // Create class
            context = Marshal.AllocHGlobal(CEmbeddedDB_GetSize());

            // Call constructor
            CEmbeddedDB_ctor(context);
        }

        // Destructor
        private void DestroyNative()
        {
            // Delete class, once: context is cleared so a second Dispose finds nothing to free.
            if (context == IntPtr.Zero)
                return;
            Marshal.FreeHGlobal(context);
            context = IntPtr.Zero;
        }

        public void Create(string _embPath)
        {
            using (AnsiString __embPath = new AnsiString(_embPath))
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                // DllPath is a static pointer that this method neither creates nor frees. It goes
                // in the second string slot, after the embedded path.
                CEmbeddedDB_Create(context, __embPath.Value, ObbetecDBDLLDependency.DllPath);
                node_ex.end_handler();
            }
        }

        public void OpenInProcess(
            string _embPath, Int32 maxLocks, Int32 memPages, Int32 maxConn)
        {
            using (AnsiString __embPath = new AnsiString(_embPath))
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                // The integer arguments are forwarded unchanged in the order maxLocks, memPages,
                // maxConn. No range check happens here, so zero or negative values reach the
                // native side as given.
                CEmbeddedDB_OpenInProcess(context, __embPath.Value, ObbetecDBDLLDependency.DllPath,
                    maxLocks, memPages, maxConn);
                node_ex.end_handler();
            }
        }

        public void OpenShared(
            string _embPath, Int32 maxLocks, Int32 memPages, Int32 maxConn, Int32 timeout)
        {
            using (AnsiString __embPath = new AnsiString(_embPath))
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                // timeout is forwarded last, after the three limits shared with the in-process
                // open.
                CEmbeddedDB_OpenShared(context, __embPath.Value, ObbetecDBDLLDependency.DllPath,
                    maxLocks, memPages, maxConn, timeout);
                node_ex.end_handler();
            }
        }

        public void Close()
        {
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                // Close and Shutdown are separate native calls with no arguments besides the this
                // pointer. This wrapper enforces no order between them or with the open calls.
                CEmbeddedDB_Close(context);
                node_ex.end_handler();
            }
        }

        public void Shutdown()
        {
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                CEmbeddedDB_Shutdown(context);
                node_ex.end_handler();
            }
        }

        public void Connect(CConnection conn)
        {
            using (_node_exception node_ex = new _node_exception())
            {
                node_ex.begin_handler();
                // Hands the connection's own context pointer to the embedded database object, so
                // the connection must be constructed and not yet disposed.
                CEmbeddedDB_Connect(context, conn.context);
                node_ex.end_handler();
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            // The unmanaged block is freed only when disposing is true.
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
