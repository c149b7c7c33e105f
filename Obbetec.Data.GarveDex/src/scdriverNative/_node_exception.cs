/*
 * Turns native error reports into managed exceptions. Each instance owns a 1024-byte message
 * buffer: begin_handler hands it to the native library before a call, and end_handler afterwards
 * throws ServerException if the native side wrote text into it. Callers use it in a using block,
 * so the buffer is freed even when end_handler throws.
 */
using System;
using System.Runtime.InteropServices;

using Obbetec.Data.GarveDex;

namespace scdriverNative
{
    internal class _node_exception : IDisposable
    {
        public IntPtr msg;

        [DllImport("Obbetec.Data.TelsaTo.dll", EntryPoint = "?SetExceptionHandler@@YGXPAD@Z", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetExceptionHandler(IntPtr p0);

        public _node_exception()
        {
            this.msg = Marshal.AllocHGlobal(1024);
            // A leading zero byte makes the buffer an empty string, which end_handler reads as no
            // error.
            Marshal.WriteByte(this.msg, 0);
        }

        private void FreeMessage()
        {
            Marshal.FreeHGlobal(this.msg);
        }

        public void begin_handler()
        {
            _node_exception.SetExceptionHandler(this.msg);
        }

        public void end_handler()
        {
            if (Marshal.ReadByte(this.msg) != 0)
            {
                throw new ServerException(Marshal.PtrToStringAnsi(this.msg));
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                FreeMessage();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
