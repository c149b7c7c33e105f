// The library's start: creates an embedded database, stores a few rows with parameters and
// reads them back.
using System;
using System.IO;
using Obbetec.Data.GarveDex;

class Program
{
    static void Main(string[] args)
    {
        // With no argument, the folder name ends in a new GUID in "N" form, 32 hex digits without
        // dashes, so each run writes to a new temporary folder.
        string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "obbetec-example-" + Guid.NewGuid().ToString("N"));
        // The embedded object is disposed right after Create and before any connection opens; the
        // connection string then names the same folder as its data source.
        using (ObbetecEmbedded embedded = new ObbetecEmbedded())
            embedded.Create(folder);

        using (ObbetecConnection connection = new ObbetecConnection("Data Source=" + folder))
        {
            connection.Open();
            new ObbetecCommand("CREATE TABLE fruit (id INTEGER PRIMARY KEY, name varchar(40), price money)", connection).ExecuteNonQuery();

            string[] names = { "apple", "pear", "plum" };
            for (int i = 0; i < names.Length; i++)
            {
                ObbetecCommand insert = new ObbetecCommand("INSERT INTO fruit (name, price) VALUES (@name, @price)", connection);
                insert.Parameters.Add(new ObbetecParameter("name", names[i]));
                // Add returns the parameter, so its Value can be set in the same statement; the
                // price is 1.25 times (i + 1), giving 1.25, 2.5 and 3.75.
                insert.Parameters.Add(new ObbetecParameter("price", ObbetecDbType.Double)).Value = 1.25 * (i + 1);
                insert.ExecuteNonQuery();
            }

            ObbetecDataReader reader = new ObbetecCommand("SELECT id, name, price FROM fruit ORDER BY id", connection).ExecuteReader();
            // Columns are read by position in SELECT order: id as Int64, name as string, price as
            // decimal.
            while (reader.Read())
                Console.WriteLine("{0} {1} {2}", reader.GetInt64(0), reader.GetString(1), reader.GetDecimal(2));
            reader.Close();
            connection.Close();
        }
        Console.WriteLine("Database folder: " + folder);
    }
}
