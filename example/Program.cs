/*
 * Runs each DataAccessSQL operation once and prints what comes back, saving settings from the
 * command-line arguments and then reading them back.
 */
using System;
using System.Data;
using LicenseManager;

// Run from src/ (where VeldeBex.Config is): dotnet run --project ../example -- MACHINE PORT DOMAIN USER PASSWORD
var data = new DataAccessSQL();
Console.WriteLine("Connection string: " + data.ConnectionString());
foreach (DataRow row in data.GetLicenseData().Tables[0].Rows)
    Console.WriteLine("LD: " + row["LD"]);
Console.WriteLine("Data-sync mode: " + data.GetStoreDataSyncMode());
// Arguments that are not given become null.
string Arg(int i) => i < args.Length ? args[i] : null;
data.UpdateServiceConfigurations(Arg(0), Arg(1), Arg(2), Arg(3), Arg(4));
foreach (DataRow row in data.GetServiceConfigurations().Tables[0].Rows)
    Console.WriteLine("Settings: " + string.Join(", ", row.ItemArray));
Console.WriteLine("Hex of {1, 171}: " + DataAccessSQL.byteArrayToHex(new byte[] { 1, 171 }));
// An odd-length string makes the leading 1 its own byte, so this prints 1 171.
Console.WriteLine("Bytes of 1AB: " + string.Join(" ", data.HexStringToByteArray("1AB")));
