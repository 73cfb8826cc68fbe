// Stand-ins for the hosts this project can't have here, on 127.0.0.1 only:
//   --tds-port P --database FILE --schema FILE   SQL Server (TdsServer on SQLite); a new database
//                                                 file gets the schema first
//   --http-port P --servers FILE                  the RALVAVAN server-list web service
using RalvavanStubs;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];

if (options.TryGetValue("tds-port", out string? tdsPort))
{
    string database = options["database"];
    if (!File.Exists(database))
    {
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + database);
        conn.Open();
        new TSqlRunner(conn).Run(File.ReadAllText(options["schema"]), new Dictionary<string, object?>(), _ => { });
    }
    new TdsServer(database).Start(int.Parse(tdsPort));
    Console.WriteLine("SQL Server stand-in on 127.0.0.1," + tdsPort + ", database " + database);
}
if (options.TryGetValue("http-port", out string? httpPort))
{
    new ServerListService(options["servers"]).Start(int.Parse(httpPort));
    Console.WriteLine("Server-list web service stand-in on http://127.0.0.1:" + httpPort + "/");
}
Thread.Sleep(Timeout.Infinite);
