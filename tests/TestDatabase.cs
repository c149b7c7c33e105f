/*
 * Creates an embedded database in a temp folder unique to each instance, opens connections to it,
 * runs SQL through short-lived commands, and deletes the folder on dispose. Callers own and must
 * close the connections they get.
 */
using System;
using System.IO;
using Obbetec.Data.GarveDex;

namespace Obbetec.Data.Tests
{
    /// <summary>A new embedded database in a folder of its own, removed afterwards.</summary>
    public sealed class TestDatabase : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so parallel tests never share a
        /// folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "obbetec-test-" + Guid.NewGuid().ToString("N"));

        public TestDatabase()
        {
            using (ObbetecEmbedded embedded = new ObbetecEmbedded())
                embedded.Create(Folder);
        }

        public ObbetecConnection Open(string extra = "")
        {
            // The extra text is appended right after the path, so it must start with its own
            // separator, for example ";key=value".
            ObbetecConnection connection = new ObbetecConnection("Data Source=" + Folder + extra);
            connection.Open();
            return connection;
        }

        public static int Run(ObbetecConnection connection, string sql)
        {
            using (ObbetecCommand command = new ObbetecCommand(sql, connection))
                return command.ExecuteNonQuery();
        }

        public static object Scalar(ObbetecConnection connection, string sql)
        {
            using (ObbetecCommand command = new ObbetecCommand(sql, connection))
                return command.ExecuteScalar();
        }

        public void Dispose()
        {
            // An IOException, including a folder that is already gone, is swallowed so that
            // disposal never throws.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
