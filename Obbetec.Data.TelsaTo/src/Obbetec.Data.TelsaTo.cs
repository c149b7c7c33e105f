/*
 * Declares a native start entry point, returns the folder of the assembly that defines TelsaTo,
 * and records embedded mode in an internal field.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;


namespace Obbetec.Data {

public class TelsaTo
{
	internal int mode;
	[DllImport("Obbetec.Data.TelsaTo.dll")]
	internal static extern IntPtr Start (IntPtr stmt, out int len);

	public TelsaTo() {
	}

	public string GetPath() {
	    // Uses the assembly that defines TelsaTo, not the caller's.
	    Assembly assembly = Assembly.GetAssembly(typeof(TelsaTo));
 	    FileInfo fileInfo = new FileInfo(assembly.Location);
	    return fileInfo.DirectoryName;
	}

	public void UseEmbeddedDatabase() {
		mode = 100;
		Console.WriteLine("using obbetecdb connector");
	}

}

}
