/*
 * Binds a native engine entry point, reports the directory this assembly was loaded from, and
 * marks embedded mode by storing a value in mode and printing a console notice.
 */
using System;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;

namespace Obbetec.Data
{
    public class SynoBex
    {
        internal int mode;

        [DllImport("Obbetec.Data.SynoBex.dll")]
        internal static extern IntPtr Start(IntPtr stmt, out int len);

        public SynoBex()
        {
        }

        public string GetPath()
        {
            Assembly assembly = Assembly.GetAssembly(typeof(SynoBex));
            // Location is the path of the loaded assembly file, and DirectoryName drops the file
            // name from it.
            FileInfo location = new FileInfo(assembly.Location);
            return location.DirectoryName;
        }

        internal void UseEmbeddedDatabase()
        {
            mode = 100;

            Console.WriteLine("using obbetecdb embedded");
        }
    }
}
