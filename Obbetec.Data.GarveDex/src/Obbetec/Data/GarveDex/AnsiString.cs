/*
 * Copies a managed string into unmanaged memory as zero-terminated ANSI text so that native calls
 * can take it as a char pointer, and frees that memory on Dispose. A null string gives a null
 * pointer and leaves nothing to free.
 */
using System;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
	internal class AnsiString : IDisposable
	{
		public AnsiString(string str)
		{
			if (str != null)
			{
				pch = Marshal.StringToHGlobalAnsi(str);
			}
			else
			{
				pch = IntPtr.Zero;
			}
		}

		private void FreeString()
		{
			if (pch != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pch);
				pch = IntPtr.Zero;
			}
			GC.SuppressFinalize(this);
		}

		public IntPtr Value
		{
			get
			{
				return pch;
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				FreeString();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private IntPtr pch;
	}
}
