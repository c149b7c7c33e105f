/*
 * Gives ADO.NET code that works through DbProviderFactory one shared entry point to the Obbetec
 * types. Each call returns a new connection, command, parameter, adapter, command builder or
 * connection-string builder with no settings applied.
 */
namespace Obbetec.Data.GarveDex
{
    using System.Data.Common;

    public class GarveDexFactory : DbProviderFactory
    {
        /// <summary>
        /// Created when the type initializes. The protected constructor stops other code from
        /// making instances, though subclasses still can.
        /// </summary>
        public static GarveDexFactory Instance = new GarveDexFactory();

        public override DbConnection CreateConnection()
        {
            return new ObbetecConnection();
        }

        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return new ObbetecConnectionStringBuilder();
        }

        public override DbCommand CreateCommand()
        {
            return new ObbetecCommand();
        }

        public override DbCommandBuilder CreateCommandBuilder()
        {
            return new ObbetecDbCommandBuilder();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new ObbetecDataAdapter();
        }

        public override DbParameter CreateParameter()
        {
            return new ObbetecParameter();
        }

        // This is a singleton.
        protected GarveDexFactory()
            : base()
        {

        }
    }
}
