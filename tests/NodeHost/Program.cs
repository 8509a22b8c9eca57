using System.Text;
using GARDAFEN;

// One headless node for the two-node tests: started as Form1 starts it, then one StorageService job per stdin line.
// Without LANG, Mono would write the Russian log in a non-UTF-8 console encoding.
Console.OutputEncoding = new UTF8Encoding(false);
void Log(string s) { lock (Console.Out) Console.WriteLine(s); }
using var node = new StorageService(Log);
await node.Db.CheckSqliteAsync();
await node.Db.InitializeAsync();
var server = new TcpServer(node, Log);
node.Proxy.IncomingSession = server.ServeProxiedAsync;
server.Start();
if ((await node.Db.GetSettingsAsync()).Settings == null) await node.RegisterAsync(args[0], "node password", long.Parse(args[1]));
else await node.LoginAsync(args[0], "node password");
await node.ReserveSpaceAsync();
Log("ready");
while (Console.ReadLine() is { } line)
{
    string[] w = line.Split(' ');
    await (w[0] switch
    {
        "addhost" => node.AddHostAsync(w[1]),
        "ping" => node.PingAsync(w[1]),
        "etalon" => node.EtalonAsync(w[1]),
        "reputation" => node.CalculateReputationAsync(),
        "regular" => node.RegularCheckAsync(),
        "uptime" => node.AnalyzeUptimeAsync(),
        "exchange" => node.HostExchangeAsync(),
        "placement" => node.PlacementAsync(),
        "search" => node.SearchAsync(),
        "restore" => node.RestoreAsync(),
        "verify" => node.VerificationAsync(),
        "delete" => node.DeleteFilesAsync(w.Skip(1).ToArray()),
        "retry" => node.RetryDeleteQueriesAsync(),
        "control" => node.ControlAsync(),
        "reserve" => node.ReserveSpaceAsync(),
        _ => Task.CompletedTask,
    });
    Log("done " + w[0]);
}
await server.StopAsync();
