/*
 * Holds a UTF-16 copy of a managed string in unmanaged memory for native calls and releases it on
 * Dispose; unlike the ANSI wrapper it has no null branch and frees unconditionally.
 */
using System;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
	internal class UnicodeString : IDisposable
	{
		public UnicodeString(string str)
		{
			this.pch = Marshal.StringToHGlobalUni(str);
		}

		private void FreeString()
		{
			Marshal.FreeHGlobal(pch);
			pch = IntPtr.Zero;
			GC.SuppressFinalize(this);
		}

		public IntPtr Value
		{
			get
			{
				return this.pch;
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
