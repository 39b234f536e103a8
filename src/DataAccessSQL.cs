/*
 * Reads a database connection string from a separately named configuration file when constructed,
 * and every query method uses that string to open its own connection. The public methods read
 * license, store sync-mode and service-setting rows, and replace the service-setting row. Private
 * helpers write bytes to a zip file, extract a zip, save an XML string as an indented file and
 * delete a directory tree. Static and instance helpers convert between byte arrays and hex text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Configuration;
using Ionic.Zip;

namespace LicenseManager
{
    public class DataAccessSQL
    {
        /// <summary>
        /// Set once in the constructor; the query methods never change it.
        /// </summary>
        private string POSDBConnection;
        System.Configuration.Configuration config;
        public DataAccessSQL()
        {
            // Opens the named file instead of the executable's own config; the connection-string
            // indexer yields null for a missing name, so a missing entry throws here and no
            // instance is created.
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = "VeldeBex.Config";
            config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            POSDBConnection = config.ConnectionStrings.ConnectionStrings["POSLiteSQL"].ConnectionString;
        }

        public string ConnectionString() {
            return POSDBConnection;
        }

        /// <summary>
        /// BitConverter yields text like "0A-FF"; removing the dashes leaves uppercase "0AFF".
        /// </summary>
        public static string byteArrayToHex(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            hex = hex.Replace("-", "");
            return hex;
        }

        public byte[] HexStringToByteArray(string hexString)
        {
            // Odd-length input gets a leading zero, so "ABC" becomes "0ABC" and decodes to {0x0A,
            // 0xBC}; non-hex characters make Convert.FromHexString throw.
            return Convert.FromHexString(hexString.Length % 2 == 0 ? hexString : "0" + hexString);
        }
        
        /// <summary>
        /// Any failure returns null rather than an empty DataSet, so callers must check for null;
        /// Fill opens and closes the connection itself.
        /// </summary>
        public DataSet GetLicenseData()
        {
            SqlDataAdapter adapterObj;
            string connectionString =  POSDBConnection;
            try
            {
                DataSet dataSet = new DataSet();
                string selectStatement = "Select LD from StoreParent"; 
                adapterObj = new SqlDataAdapter(selectStatement, connectionString);
                adapterObj.Fill(dataSet);
                adapterObj.Dispose();
                return dataSet;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the other readers, this method lets exceptions propagate. It reads only the first
        /// row, and returns an empty string when STORE has no rows or the value is DBNull.
        /// </summary>
        public string GetStoreDataSyncMode()
        {
            string dataSyncMode = string.Empty;
            string connectionString = POSDBConnection;
            SqlDataAdapter adapterObj;
            DataSet dataSet = new DataSet();
            string selectStatement = "SELECT DATASYNCMODE FROM STORE";   
            adapterObj = new SqlDataAdapter(selectStatement, connectionString);
            adapterObj.Fill(dataSet);
            adapterObj.Dispose();
            if (dataSet.Tables[0].Rows.Count > 0)
                dataSyncMode = Convert.ToString(dataSet.Tables[0].Rows[0]["DATASYNCMODE"]);
            dataSet.Dispose();
            return dataSyncMode;
        }


        /// <summary>
        /// Clears attributes depth-first so read-only children do not block the final recursive
        /// Delete.
        /// </summary>
        private void DeleteFolderRecursive(DirectoryInfo baseDir)
        {
            baseDir.Attributes = FileAttributes.Normal;
            foreach (var childDir in baseDir.GetDirectories())
                DeleteFolderRecursive(childDir);

            foreach (var fileInfo in baseDir.GetFiles())
                fileInfo.IsReadOnly = false;

            baseDir.Delete(true);
        }

        private void WriteToZipFile(byte[] bytes, string zipFileName) {
            // FileMode.Create truncates any existing file of that name.
            FileStream f = new FileStream(zipFileName, FileMode.Create, FileAccess.Write);
            BinaryWriter writer = new BinaryWriter(f);
            writer.Write(bytes);
            writer.Close();
        }

        private void ExtractZipFile(string zipFile, string extractLocation) {
            // The zip is looked up in the parent of extractLocation: "C:\\data\\out" with "a.zip"
            // reads "C:\\data\\a.zip". With no backslash, LastIndexOf returns -1 and Substring
            // throws.
            var baseDir = extractLocation.Substring(0,extractLocation.LastIndexOf("\\"));
            var path = Path.Combine(baseDir, zipFile);
            using (ZipFile zip = ZipFile.Read(path))
            {
                zip.ExtractAll(extractLocation, ExtractExistingFileAction.OverwriteSilently);
            }
        }

        private void GetXMLFromString(string data, string filePath)
        {
            XmlDocument doc = new XmlDocument();
            // Malformed XML throws here, before the output file is created.
            doc.LoadXml(data);

            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.Indent = true;
            XmlWriter writer = XmlWriter.Create(filePath, writerSettings);
            doc.Save(writer);
            writer.Close();
        }

        public DataSet GetServiceConfigurations()
        {
            SqlDataAdapter adapterObj;
            string connectionString = POSDBConnection;
            DataSet dataSet = new DataSet();
            try
            {
                string selectStatement = "Select * from LICSSetting";
                adapterObj = new SqlDataAdapter(selectStatement, connectionString);
                adapterObj.Fill(dataSet);
                adapterObj.Dispose();
                return dataSet;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// The delete and insert share one transaction, so the table is only ever committed with
        /// exactly the new row. If the insert fails, Commit is skipped and disposing the connection
        /// discards the delete.
        /// </summary>
        public void UpdateServiceConfigurations(string machineName, string port, string domain, string domainUserName, string domainUserPassword)
        {
            SqlCommand cmd = null;
            using SqlConnection conn = new SqlConnection(POSDBConnection);
            conn.Open();
            SqlTransaction tran = conn.BeginTransaction();
            cmd = new SqlCommand("Delete from LICSSetting", conn, tran);
            cmd.ExecuteNonQuery();
            // Values are positional, so the table's column order must match these five parameters;
            // nulls are stored as empty strings.
            string insertQuery = "Insert into LICSSetting values(@machineName,@port,@domain,@domainUserName,@domainUserPassword)";
            cmd = new SqlCommand(insertQuery, conn, tran);
            cmd.Parameters.AddWithValue("@machineName", machineName ?? string.Empty);
            cmd.Parameters.AddWithValue("@port", port ?? string.Empty);
            cmd.Parameters.AddWithValue("@domain", domain ?? string.Empty);
            cmd.Parameters.AddWithValue("@domainUserName", domainUserName ?? string.Empty);
            cmd.Parameters.AddWithValue("@domainUserPassword", domainUserPassword ?? string.Empty);
            cmd.ExecuteNonQuery();
            tran.Commit();
            conn.Close();
        }
    }
}
