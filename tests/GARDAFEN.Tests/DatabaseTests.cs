/*
 * Exercises the Database class against a real topo.db that each test rebuilds from nothing.
 * NewDbAsync deletes the file and its -wal and -shm companions, checks SQLite and initializes the
 * schema, and only then subscribes to TableChanged. Every failing call is expected to write to the
 * logger passed to the constructor, so an empty _log at the end of a test means no SQL error
 * occurred. The last test puts plain text in place of the database to show that each call returns
 * its own failure value instead of throwing.
 */
using Microsoft.Data.Sqlite;
using Xunit;
using static GARDAFEN.Database;

namespace GARDAFEN.Tests;

public class DatabaseTests
{
    /// <summary>
    /// Collects every line the database logs; xUnit builds a new instance per test, so the list
    /// starts empty each time.
    /// </summary>
    readonly List<string> _log = new();
    readonly List<string> _changed = new();

    /// <summary>
    /// Format "x64" pads to 64 lowercase hex digits, so Hwid(1) is 63 zeros followed by a 1.
    /// </summary>
    static string Hwid(int i) => i.ToString("x64");

    /// <summary>A new topo.db next to the program, as at the first start.</summary>
    async Task<Database> NewDbAsync()
    {
        // Pooled connections keep the file open; clearing them first lets the deletes below
        // succeed and stops a stale connection from reaching the old file.
        SqliteConnection.ClearAllPools();
        var db = new Database(_log.Add);
        // The -wal and -shm files go too, so no journal left by an earlier test sits beside the
        // new file.
        foreach (var f in new[] { db.FilePath, db.FilePath + "-wal", db.FilePath + "-shm" }) File.Delete(f);
        Assert.NotNull(await db.CheckSqliteAsync());
        Assert.True(await db.InitializeAsync());
        // Subscribed after InitializeAsync, so schema creation adds nothing to _changed; the lock
        // guards the list if the event fires on several threads at once.
        db.TableChanged += t => { lock (_changed) _changed.Add(t); };
        return db;
    }

    [Fact]
    public async Task NewDatabaseHasTheFiveTables()
    {
        var db = await NewDbAsync();
        foreach (var table in Database.Tables)
            Assert.NotNull(await db.LoadTableAsync(table));
        await db.UpsertPeerAsync("203.0.113.1", Hwid(1), "k");
        await db.SetLanAsync(Hwid(1), 2);
        // The «Подробности» tab and the manual ping read these cells by name.
        var topo = (await db.LoadTableAsync("topo"))!.Rows[0];
        // IPint is DBNull because the only address given was white, and LAN comes back as long
        // because SQLite returns integers as 64-bit.
        Assert.Equal((Hwid(1), "203.0.113.1", DBNull.Value, 2L), (topo["HWID"], topo["IPex"], topo["IPint"], topo["LAN"]));
        // A name outside Database.Tables is refused with null and exactly one log line, the one
        // Assert.Single checks.
        Assert.Null(await db.LoadTableAsync("topo; DROP TABLE topo"));
        Assert.Contains("неизвестная таблица", Assert.Single(_log));
    }

    [Fact]
    public async Task NodeIsAddedMovedAndRefusedPastTheLimits()
    {
        var db = await NewDbAsync();
        Assert.Equal((PeerResult.Added, "k1"), await db.UpsertPeerAsync("203.0.113.1", Hwid(1), "k1"));
        // The first key stays pinned whatever a later handshake offers.
        Assert.Equal((PeerResult.Updated, "k1"), await db.UpsertPeerAsync("203.0.113.1", Hwid(1), "other"));
        Assert.Equal((PeerResult.Moved, "k1"), await db.UpsertPeerAsync("203.0.113.2", Hwid(1), "k1"));
        // A grey address goes to IPint and moves to the node that answers on it now.
        await db.UpsertPeerAsync("192.168.1.5", Hwid(1), "k1");
        Assert.Equal(PeerResult.Added, (await db.UpsertPeerAsync("192.168.1.5", Hwid(2), "k2")).Result);
        var nodes = (await db.GetTopoNodesAsync())!.ToDictionary(n => n.Key);
        Assert.Equal(("203.0.113.2", null), (nodes[Hwid(1)].Ip, nodes[Hwid(1)].Fallback));
        Assert.Equal("192.168.1.5", nodes[Hwid(2)].Ip);
        // With 1 as the third argument, Route puts the grey address first and the white one
        // second.
        Assert.Equal(("192.168.1.5", "203.0.113.2"), Database.Route("203.0.113.2", "192.168.1.5", 1));

        // 1024 nodes per white IP, 1 per grey IP, 2048 in all.
        var hosts = Enumerable.Range(100, 1025).Select(i => new Protocol.HostInfo(Hwid(i), "198.51.100.7", null)).ToList();
        hosts.Add(new Protocol.HostInfo(Hwid(99), null, "192.168.1.5"));
        Assert.Equal((1024, 2), await db.AddTopoHostsAsync(hosts.Prepend(hosts[0]).ToList()));
        Assert.Equal((PeerResult.IpLimitReached, null), await db.UpsertPeerAsync("198.51.100.7", Hwid(3), "k3"));
        Assert.Equal(ViaProxyResult.IpLimitReached, await db.SetPeerProxyAddressAsync(Hwid(1), "198.51.100.7"));
        var more = Enumerable.Range(5000, 1100).Select(i => new Protocol.HostInfo(Hwid(i), "198.51.100." + i % 200, null)).ToList();
        // 1026 nodes are stored (Hwid(1), Hwid(2) and the 1024), so 2048 - 1026 = 1022 of the 1100
        // fit and the second count is the other 78.
        Assert.Equal((2048 - 1026, 1100 - 1022), await db.AddTopoHostsAsync(more));
        Assert.Equal((PeerResult.LimitReached, null), await db.UpsertPeerAsync("203.0.113.9", Hwid(4), "k4"));
        Assert.Empty(_log);
    }

    [Fact]
    public async Task UptimeAnalysisMovesMonthlyUptime()
    {
        var db = await NewDbAsync();
        DateTime today = DateTime.Today, yesterday = today.AddDays(-1);
        await db.UpsertPeerAsync("203.0.113.1", Hwid(1), "k");
        await db.UpsertPeerAsync("203.0.113.2", Hwid(2), "k");
        // Seven rows fall on the two days before today and two on today itself.
        foreach (var (node, day, ok) in new[] { (1, yesterday, true), (1, yesterday, false), (1, yesterday.AddDays(-1), true),
                                                 (1, yesterday.AddDays(-1), true), (2, yesterday, false), (2, yesterday, false),
                                                 (2, yesterday.AddDays(-1), true), (1, today, true), (1, today, true) })
            await db.AddUptimeAsync(Hwid(node), day, ok);
        // The last field, 7, equals the number of rows dated before today.
        Assert.Equal(new UptimeAnalysis(2, 2, 1, 1, 7), await db.AnalyzeUptimeAsync(today));
        var uptime = (await db.GetTopoNodesAsync())!.ToDictionary(n => n.Key, n => n.MonthlyUptime);
        // Node 2 is down on its only counted day; monthly uptime never drops below 0.
        Assert.Equal(2, uptime[Hwid(1)]);
        Assert.Equal(0, uptime[Hwid(2)]);
        // Only today's two rows remain after the analysis.
        Assert.Equal(2, (await db.LoadTableAsync("uptime"))!.Rows.Count);
    }

    [Fact]
    public async Task ExpiredFilesAndGarbageNodesAreRemoved()
    {
        var db = await NewDbAsync();
        DateTime now = DateTime.Now;
        await db.RecordIncomingFileAsync("old.frag", now.AddMonths(-4), Hwid(7), 10);
        await db.RecordIncomingFileAsync("kept.frag", now.AddMonths(-4), Hwid(7), 20);
        // A different letter case still refreshes kept.frag, so file names match regardless of
        // case.
        await db.TouchActualFileAsync("KEPT.frag", now);
        Assert.Equal(30, await db.GetIncomingBytesOfAsync(Hwid(7)));
        var expired = (await db.GetExpiredActualFilesAsync(DateTime.Today))!;
        Assert.Equal(("old.frag", 0), (Assert.Single(expired.Names), expired.Malformed));
        await db.DeleteActualFileAsync("old.frag");
        // Deleting old.frag takes its 10 bytes off the node's total of 30.
        Assert.Equal(20, await db.GetIncomingBytesOfAsync(Hwid(7)));

        // Node 1 scored 0 with no uptime; node 2 was never scored and stays.
        await db.UpsertPeerAsync("203.0.113.1", Hwid(1), "k");
        await db.UpsertPeerAsync("203.0.113.2", Hwid(2), "k");
        await db.SetReputationAsync(Hwid(1), 0);
        await db.AddUptimeAsync(Hwid(1), DateTime.Today, false);
        Assert.True(await db.AddSavedDataAsync(Hwid(1), "f.1", 1, 100, "f"));
        Assert.True(await db.AddSavedDataAsync(Hwid(2), "f.1", 1, 100, "f"));
        // A second row for Hwid(2) whose name differs only in case is refused with false.
        Assert.False(await db.AddSavedDataAsync(Hwid(2), "F.1", 1, null, "f", recoverable: true));
        var garbage = (await db.DeleteGarbageNodesAsync())!;
        // The single address removed comes with node 1's single uptime row and single saved row.
        Assert.Equal(("203.0.113.1", 1, 1), (Assert.Single(garbage.Ips), garbage.UptimeRows, garbage.SavedRows));
        Assert.Equal(Hwid(2), Assert.Single((await db.GetTopoNodesAsync())!).Key);
        Assert.Equal(Hwid(2), Assert.Single((await db.GetSavedDataAsync())!).Node);
        Assert.Equal(100, await db.GetStoredBytesAsync());
        Assert.Contains("topo", _changed);
        Assert.Empty(_log);
    }

    [Fact]
    public async Task DamagedFileIsLoggedAndEachCallReturnsItsFailedValue()
    {
        SqliteConnection.ClearAllPools();
        var db = new Database(_log.Add);
        File.WriteAllText(db.FilePath, "this is not a database, just text that fills the header page");
        foreach (var f in new[] { db.FilePath + "-wal", db.FilePath + "-shm" }) File.Delete(f);
        Assert.False(await db.InitializeAsync());
        Assert.Equal((false, null), await db.GetSettingsAsync());
        Assert.Null(await db.GetTopoNodesAsync());
        Assert.Equal((PeerResult.Error, null), await db.UpsertPeerAsync("203.0.113.1", Hwid(1), "k"));
        // One failure each from InitializeAsync, GetSettingsAsync, GetTopoNodesAsync and
        // UpsertPeerAsync, each logged with the exception type.
        Assert.Equal(4, _log.Count(l => l.StartsWith("ОШИБКА SQLite (") && l.Contains("SqliteException")));
        File.Delete(db.FilePath);
    }
}
