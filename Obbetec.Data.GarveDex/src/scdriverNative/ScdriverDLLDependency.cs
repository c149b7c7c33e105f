/*
 * The static constructor loads the native library from the path TelsaTo.GetPath() returns,
 * and it runs once per process. Creating any instance, even in an empty using block, makes sure
 * that library is loaded before code that depends on it runs.
 */
using System;
using System.Runtime.InteropServices;

using Obbetec.Data;

namespace scdriverNative
{
	internal class ScdriverDLLDependency : IDisposable
	{
		[DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
		private static extern IntPtr LoadLibrary(string dllFilePath);

		public ScdriverDLLDependency()
		{
		}

		private void ReleaseDependency()
		{
		}

		static ScdriverDLLDependency()
        {
			LoadLibrary(new TelsaTo().GetPath());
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
	}
}
