/*
 * Exercises the provider rules that need no database: parsing and resetting connection strings,
 * mapping and inferring parameter types, looking up parameters by name, and converting values to
 * native handles. Each test builds its objects directly and checks properties or expected
 * exceptions, so no test depends on another or on shared state.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using Obbetec.Data.GarveDex;
using Xunit;

namespace Obbetec.Data.Tests
{
    /// <summary>The rules that run without a database: connection strings, parameters, conversions.</summary>
    public class ProviderRulesTests
    {
        [Fact]
        public void ConnectionStringKeysAndDefaults()
        {
            // Keys are matched regardless of case and surrounding spaces, Server and Initial
            // Catalog name the host and database, and the trailing segment without '=' is skipped
            // because other keys are recognized.
            ObbetecConnection c = new ObbetecConnection(" Server = db1 ;Port=1234;Instance=2;Initial Catalog=cat;UserName=u;Password=p;junk");
            Assert.Equal("db1", c.Host);
            Assert.Equal(1234, c.Port);
            Assert.Equal(2, c.Instance);
            Assert.Equal("cat", c.Database);
            Assert.Equal("u", c.Username);
            Assert.False(c.IsEmbedded);

            // Assigning a new string resets every setting it does not name, so Port returns to
            // 999, Instance to -1 and Database to empty.
            c.ConnectionString = "host=other";
            Assert.Equal(999, c.Port);
            Assert.Equal(-1, c.Instance);
            Assert.Equal(string.Empty, c.Database);

            // A Data Source key switches the connection to embedded mode, and the later host-only
            // string turns it off again.
            ObbetecConnection e = new ObbetecConnection("Data Source=/some/folder;Open Mode=Exclusive;Max Connections=0");
            Assert.True(e.IsEmbedded);
            Assert.Equal("/some/folder", e.EmbeddedDBPath);
            e.ConnectionString = "host=other";
            Assert.False(e.IsEmbedded);
        }

        [Fact]
        public void ConnectionStringErrors()
        {
            // Each string here has no recognized key or a port that is not a number, so
            // construction fails with the provider's own exception type.
            Assert.Throws<ObbetecConnection.InvalidConnectionString>(() => new ObbetecConnection("colour=blue"));
            Assert.Throws<ObbetecConnection.InvalidConnectionString>(() => new ObbetecConnection("port=abc"));
            Assert.Throws<ObbetecConnection.InvalidConnectionString>(() => new ObbetecConnection("just text"));
            // A value holding '=' is not a pair, so nothing is recognized.
            Assert.Throws<ObbetecConnection.InvalidConnectionString>(() => new ObbetecConnection("Password=a=b"));
            // An unparsable embedded option fails with FormatException instead of
            // InvalidConnectionString.
            Assert.Throws<FormatException>(() => new ObbetecConnection("Data Source=x;Max Buffer Size=lots"));
            // GetSchema needs an open connection, and the empty string passes the constructor but
            // is refused by Open.
            Assert.Throws<InvalidOperationException>(() => new ObbetecConnection("host=x").GetSchema("Tables"));
            Assert.Throws<InvalidOperationException>(() => new ObbetecConnection("").Open());
        }

        [Fact]
        public void ParameterDbTypeMapping()
        {
            // The leading '@' is dropped from the stored name, as the next assertion shows.
            ObbetecParameter p = new ObbetecParameter("@id", ObbetecDbType.Null);
            Assert.Equal("id", p.ParameterName);
            // Each DbType maps to one provider type, for example UInt32 becomes Int.
            p.DbType = DbType.AnsiString;
            Assert.Equal(ObbetecDbType.Char, p.ObbetecType);
            p.DbType = DbType.String;
            Assert.Equal(ObbetecDbType.NVarChar, p.ObbetecType);
            p.DbType = DbType.Byte;
            Assert.Equal(ObbetecDbType.Blob, p.ObbetecType);
            p.DbType = DbType.UInt32;
            Assert.Equal(ObbetecDbType.Int, p.ObbetecType);
            // Decimal has no mapping: the setter throws and the type stays Int from the previous
            // assignment.
            Assert.Throws<ServerException>(() => p.DbType = DbType.Decimal);
            Assert.Equal(ObbetecDbType.Int, p.ObbetecType);
            // Direction keeps its default, Input.
            Assert.Equal(ParameterDirection.Input, p._Direction);
        }

        [Fact]
        public void ParameterValueInference()
        {
            // The type is inferred from the value at construction; a decimal gets no inferred
            // type, so it stays Null.
            Assert.Equal(ObbetecDbType.Char, new ObbetecParameter("a", "text").ObbetecType);
            Assert.Equal(ObbetecDbType.Blob, new ObbetecParameter("a", new byte[] { 1 }).ObbetecType);
            Assert.Equal(ObbetecDbType.Guid, new ObbetecParameter("a", Guid.NewGuid()).ObbetecType);
            Assert.Equal(ObbetecDbType.Null, new ObbetecParameter("a", 1.5m).ObbetecType);
            ObbetecParameter p = new ObbetecParameter("a", 5);
            // Setting Value later does not infer again, so the type stays Int from the
            // constructor's 5.
            p.Value = "later";
            Assert.Equal(ObbetecDbType.Int, p.ObbetecType);
        }

        [Fact]
        public void ParameterCollectionNames()
        {
            ObbetecParameterCollection c = new ObbetecParameterCollection();
            // A parameter added without a name is named after its position, here "0".
            c.Add(new ObbetecParameter());
            c.Add(new ObbetecParameter("p1", 1));
            Assert.Equal("0", c[0].ParameterName);
            // Lookups ignore a leading '@' but are case-sensitive, so "P1" is not found.
            Assert.Equal(1, c.IndexOf("@p1"));
            Assert.True(c.Contains("p1"));
            Assert.Equal(-1, c.IndexOf("P1"));
            // A missing name throws different exception types from the indexer and from RemoveAt.
            Assert.Throws<ArgumentOutOfRangeException>(() => c["nope"]);
            Assert.Throws<IndexOutOfRangeException>(() => c.RemoveAt("nope"));
            Assert.Throws<ArgumentException>(() => c.Add((ObbetecParameter)null));
        }

        [Fact]
        public void TypeConverterTakesExactTypes()
        {
            // uint.MaxValue has all 32 bits set, so read back as an int it is -1.
            GCHandle h = TypeConverter.ObjectToNativeInt(uint.MaxValue, "p");
            Assert.Equal(-1, (int)h.Target);
            h.Free();
            // Dates become days counted from 1899-12-30 midnight, so one day and twelve hours
            // later gives 1.5.
            h = TypeConverter.ObjectToNativeDouble(new DateTime(1899, 12, 31, 12, 0, 0));
            Assert.Equal(1.5, (double)h.Target);
            h.Free();
            // The converters take exact types only: a short for Int, an int for BigInt and a
            // double for Float are all refused.
            Assert.Throws<ArgumentException>(() => TypeConverter.ObjectToNativeInt((short)5, "p"));
            Assert.Throws<ArgumentException>(() => TypeConverter.ObjectToNativeBigInt(5));
            Assert.Throws<ArgumentException>(() => TypeConverter.ObjectToNativeFloat(1.0));
            // Precision and scale appear only for types that take them; Int ignores the 0, 0.
            Assert.Equal("Decimal(10,2)", TypeConverter.GetObbetecDBType(ObbetecDbType.Decimal, 10, 2));
            Assert.Equal("Int", TypeConverter.GetObbetecDBType(ObbetecDbType.Int, 0, 0));
        }
    }
}
