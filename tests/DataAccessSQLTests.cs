/*
 * Integration tests for DataAccessSQL. Each test starts a python3 server process on port 1433
 * loaded from schema.sql. It seeds or changes tables through Exec, then checks what the data
 * methods return. Dispose clears connection pools and kills the process, so each test starts from
 * a fresh schema.
 */
using System.Data.SqlClient;
using System.Diagnostics;
using LicenseManager;
using Xunit;

// Each test gets a fresh SQL Server stand-in (stubs/sqlserver.py) on the port VeldeBex.Config names.
public class DataAccessSQLTests : System.IDisposable
{
    readonly Process server;
    readonly DataAccessSQL data = new DataAccessSQL();

    public DataAccessSQLTests()
    {
        var start = new ProcessStartInfo("python3", "sqlserver.py 1433 schema.sql") { RedirectStandardOutput = true };
        server = Process.Start(start);
        // Blocks until the server writes its first line, so no test connects before then.
        server.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        // Pooled connections would still point at the killed process; clearing them first stops
        // the next test reusing one against its new server on the same port.
        SqlConnection.ClearAllPools();
        server.Kill();
        server.WaitForExit();
    }

    /// <summary>
    /// Runs setup SQL on its own connection, built from the same connection string the tested class
    /// uses.
    /// </summary>
    void Exec(string sql)
    {
        using var conn = new SqlConnection(data.ConnectionString());
        conn.Open();
        new SqlCommand(sql, conn).ExecuteNonQuery();
    }

    [Fact]
    public void GetLicenseDataReturnsLDRows()
    {
        Exec("INSERT INTO StoreParent VALUES ('4C4943')");
        Assert.Equal("4C4943", data.GetLicenseData().Tables[0].Rows[0]["LD"]);
    }

    [Fact]
    public void GetStoreDataSyncModeIsEmptyWithoutRow()
    {
        // With no STORE row the mode is an empty string, not null.
        Assert.Equal("", data.GetStoreDataSyncMode());
        Exec("INSERT INTO STORE VALUES ('2')");
        Assert.Equal("2", data.GetStoreDataSyncMode());
    }

    [Fact]
    public void SavedSettingsAreReadBack()
    {
        data.UpdateServiceConfigurations("pos1", "8080", "shop", "admin", "secret");
        Assert.Equal(new object[] { "pos1", "8080", "shop", "admin", "secret" }, data.GetServiceConfigurations().Tables[0].Rows[0].ItemArray);
    }

    [Fact]
    public void SecondSaveReplacesFirstAndNullIsEmpty()
    {
        data.UpdateServiceConfigurations("pos1", "8080", "shop", "admin", "secret");
        // Null arguments are stored as empty strings, and the second save leaves exactly one row.
        data.UpdateServiceConfigurations("pos2", null, null, null, null);
        var rows = data.GetServiceConfigurations().Tables[0].Rows;
        Assert.Single(rows);
        Assert.Equal(new object[] { "pos2", "", "", "", "" }, rows[0].ItemArray);
    }

    [Fact]
    public void FailingQueryGivesNull()
    {
        // With both tables dropped, each reader returns null instead of throwing.
        Exec("DROP TABLE StoreParent");
        Exec("DROP TABLE LICSSetting");
        Assert.Null(data.GetLicenseData());
        Assert.Null(data.GetServiceConfigurations());
    }

    [Fact]
    public void HexConversions()
    {
        Assert.Equal("01AB", DataAccessSQL.byteArrayToHex(new byte[] { 1, 171 }));
        var bytes = new byte[] { 1, 171, 2, 3, 4, 5, 6, 7, 8, 9 };
        Assert.Equal(bytes, data.HexStringToByteArray(DataAccessSQL.byteArrayToHex(bytes)));
        // Odd-length input makes the leading 1 its own byte, then AB gives 171.
        Assert.Equal(new byte[] { 1, 171 }, data.HexStringToByteArray("1AB"));
    }
}
