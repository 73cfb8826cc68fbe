/*
 * Test fixture that starts the stubs program from the solution's build, listening on TDS port
 * 14331 and HTTP port 18081. It gets a new database file and servers XML in a unique temp folder,
 * and construction blocks until both ports accept connections. xUnit shares one instance across
 * the "StandIns" collection, so those tests see the same database and servers file, and
 * WriteServers can rewrite that file between tests. Scalar and Count query the database over
 * SqlClient, and Dispose kills the process before deleting the temp folder.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MagicFolderCreator.Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ on 127.0.0.1 with a new database made from
    /// MagicFolderCreator/MagicFolder.sql, and a servers file naming that SQL Server stand-in.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string SqlConnectionString = "Data Source=127.0.0.1,14331;Initial Catalog=MagicFolder;User ID=test;Password=test";
        public readonly string ServersFile;
        readonly string work;
        readonly Process stubs;

        public StandIns()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary folder until it reaches a directory that holds
            // MagicFolder.sln, which anchors the stubs and schema paths.
            while (!File.Exists(Path.Combine(root, "MagicFolder.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // A GUID in the folder name keeps separate runs from sharing a database or servers
            // file.
            work = Path.Combine(Path.GetTempPath(), "MagicFolderTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            ServersFile = Path.Combine(work, "servers.xml");
            // Written before the process starts, so the file already exists when its path is
            // passed with --servers.
            WriteServers("SQLServer");
            stubs = Process.Start(new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(root, "stubs/bin/RalvavanStubs.dll") + "\" --tds-port 14331 --database \"" + Path.Combine(work, "MagicFolder.db")
                + "\" --schema \"" + Path.Combine(root, "MagicFolderCreator/MagicFolder.sql") + "\" --http-port 18081 --servers \"" + ServersFile + "\"")
            { UseShellExecute = false });
            // Polls each port every 200 ms; on the 151st failed connect, about 30 s in, the
            // SocketException is rethrown and the fixture fails to build.
            foreach (int port in new int[] { 14331, 18081 })
            {
                for (int i = 0; ; i++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", port).Close();
                        break;
                    }
                    catch (SocketException)
                    {
                        if (i == 150) throw;
                        Thread.Sleep(200);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the servers file: one row a server, for each engine given; SQLServer's connection
        /// string is the stand-in's.
        /// </summary>
        public void WriteServers(params string[] engines)
        {
            DataSet ds = new DataSet("Servers");
            DataTable dt = ds.Tables.Add("Server");
            foreach (string column in new string[] { "Engine", "Prefix", "Connection", "Site" })
            {
                dt.Columns.Add(column);
            }
            foreach (string engine in engines)
            {
                // Every row gets prefix dbo and site local; other engines get only Data Source set
                // to their own name, e.g. "Oracle" yields "Data Source=Oracle".
                dt.Rows.Add(engine, "dbo", engine == "SQLServer" ? SqlConnectionString : "Data Source=" + engine, "local");
            }
            // WriteSchema embeds the column definitions so the file reads back into a DataSet with
            // the same shape; each call overwrites the file.
            ds.WriteXml(ServersFile, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Runs sql on the stand-in with the values as @p0, @p1, ...; returns the first column of
        /// the first row, null when there is none.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(SqlConnectionString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind by position, so Scalar("... WHERE Id = @p0", 5) sends 5 as @p0.
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        public static int Count(string sql, params object[] values)
        {
            // sql is appended after SELECT COUNT(*) FROM, so callers pass a table and an optional
            // WHERE clause, e.g. Count("T WHERE Name = @p0", "x").
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM " + sql, values));
        }

        public static BackgroundWorker Worker()
        {
            BackgroundWorker worker = new BackgroundWorker();
            // Without this, ReportProgress throws InvalidOperationException.
            worker.WorkerReportsProgress = true;
            return worker;
        }

        public void Dispose()
        {
            // The process is stopped and awaited first, because its database file sits inside the
            // folder deleted next.
            stubs.Kill();
            stubs.WaitForExit();
            Directory.Delete(work, true);
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
