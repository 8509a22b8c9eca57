/*
 * Runs a relay in-process with a node behind it. The node registers, starts its TcpServer, points
 * ProxyService at the relay in manual mode and waits for the status saying it works through the
 * proxy. A second connection then asks the relay for the node by HWID and, once joined, carries
 * the node's ordinary hello and bye through it.
 */
extern alias relay;
using System.Net;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GARDAFEN.Tests;

public class RelayTests
{
    [Fact]
    public async Task NodeRegistersAtTheRelayAndServesASessionGluedThroughIt()
    {
        var log = new List<string>();
        void Log(string s) { lock (log) log.Add(s); }
        // relay:: takes Relay from the assembly under the extern alias, apart from the node's own
        // GARDAFEN types.
        var proxy = new relay::GARDAFEN.Relay(IPAddress.Loopback, Log);
        proxy.Start();
        SqliteConnection.ClearAllPools();
        using var node = new StorageService(Log);
        foreach (var f in new[] { node.Db.FilePath, node.Db.FilePath + "-wal", node.Db.FilePath + "-shm" }) File.Delete(f);
        Assert.True(await node.Db.InitializeAsync());
        Assert.Null(await node.RegisterAsync("relayuser", "relaypassword", 1024));
        var server = new TcpServer(node, Log);
        // Sessions handed over by the relay reach the same TcpServer that serves direct
        // connections.
        node.Proxy.IncomingSession = server.ServeProxiedAsync;
        server.Start();
        Assert.True(await node.Db.SetProxySettingsAsync("127.0.0.1", (int)ProxyService.Mode.Manual));
        var registered = new TaskCompletionSource<string>();
        node.Proxy.StatusChanged += s => { if (s.StartsWith("работает через прокси")) registered.TrySetResult(s); };
        await node.Proxy.StartAsync();
        try
        {
            // Fails if the registration status does not arrive within Protocol.Timeout.
            Assert.Same(registered.Task, await Task.WhenAny(registered.Task, Task.Delay(Protocol.Timeout)));
            // Another node reaches this one through the relay; the glued pipe then carries the node's own handshake.
            var other = new string('f', 64);
            await using var c = await Protocol.Connection.ConnectAsync("127.0.0.1", default, 45002);
            await c.WriteLineAsync(Protocol.ProxyConnect(node.Hwid!, other), default, false);
            Assert.Equal("011 connected", await c.ReadLineAsync(default));
            await c.WriteLineAsync(Protocol.Hello(false, other, "a2V5"), default, false);
            Assert.Equal(node.Hwid, Protocol.ParseHello((await c.ReadLineAsync(default))!, true)?.hwid);
            await c.SendByeAsync(null);
            Assert.Equal("bye", await c.ReadLineAsync(default));
        }
        finally
        {
            // Stopped in reverse order of start: the node's proxy link, then its server, then the
            // relay.
            await node.Proxy.StopAsync();
            await server.StopAsync();
            proxy.Stop();
        }
    }
}
