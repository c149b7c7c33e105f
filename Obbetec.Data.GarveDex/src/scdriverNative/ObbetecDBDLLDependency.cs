/*
 * The static constructor first creates a throwaway ScdriverDLLDependency, which forces the other
 * native library to load. Only after that does it store an unmanaged, zero-terminated ANSI copy of
 * SynoBex.GetPath() in the shared _DllPath, for callers that need the path as a
 * char pointer.
 */
using System;
using System.Runtime.InteropServices;

using Obbetec.Data;

namespace scdriverNative
{
	internal class ObbetecDBDLLDependency : IDisposable
	{
		public ObbetecDBDLLDependency()
		{
		}

		private void ReleaseDependency()
		{
		}

		static ObbetecDBDLLDependency()
		{
            using(new ScdriverDLLDependency()) {}
			_DllPath = Marshal.StringToHGlobalAnsi(new SynoBex().GetPath());
		}

		public static IntPtr DllPath
		{
			get
			{
				return _DllPath;
			}
			set
			{
				_DllPath = value;
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseDependency();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public static IntPtr _DllPath;
	}
}
