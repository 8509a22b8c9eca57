/*
 * Drives StorageService end to end in the program folder itself. Wipe clears topo.db, rezerv.dat
 * and optionally the data folders; StartAsync repeats the startup checks and can register;
 * PrepareAsync runs placement over a random source to produce cache fragments. The tests cover
 * accounts and the key backup, Reed-Solomon restoration, the private placement planner reached by
 * reflection, and a full peer session against a running TcpServer. Several services share one
 * folder within a test, so where Wipe is called decides which files each one sees.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GARDAFEN.Tests;

/// <summary>StorageService, ProxyService and TcpServer joined as Form1 joins them, over the program folder.</summary>
public class StorageServiceTests
{
    const string Password = "correct horse";
    /// <summary>
    /// A queue that tolerates Enqueue calls from server sessions running beside the test.
    /// </summary>
    readonly ConcurrentQueue<string> _log = new();
    readonly CancellationToken _ct = CancellationToken.None;

    /// <summary>The program folder as at the first start: no topo.db, no data folders.</summary>
    static void Wipe(bool dataToo = true)
    {
        // Pooled SQLite connections keep topo.db open; clearing them first lets it be deleted.
        SqliteConnection.ClearAllPools();
        string dir = AppContext.BaseDirectory;
        foreach (var f in new[] { "topo.db", "topo.db-wal", "topo.db-shm", "rezerv.dat" })
            File.Delete(Path.Combine(dir, f));
        // With dataToo false the data folders stay, so fragments made by one service remain for
        // the next.
        if (dataToo)
            foreach (var d in new[] { "cache", "incoming_data", "outcoming_data", "tmp" })
                if (Directory.Exists(Path.Combine(dir, d))) Directory.Delete(Path.Combine(dir, d), true);
    }

    /// <summary>Startup order of Form1_Shown: SQLite check, Db init, then registration.</summary>
    async Task<StorageService> StartAsync(string? login = null, long hddMb = 1024, string? keyFile = null)
    {
        var s = new StorageService(_log.Enqueue);
        Assert.NotNull(await s.Db.CheckSqliteAsync());
        Assert.True(await s.Db.InitializeAsync());
        if (login != null) Assert.Null(await s.RegisterAsync(login, Password, hddMb, keyFile));
        return s;
    }

    /// <summary>A source in outcoming_data prepared into cache fragments by the placement run.</summary>
    static async Task<(byte[] Data, string[] Fragments)> PrepareAsync(StorageService s, int size)
    {
        var data = new byte[size];
        // Seeding by size makes the bytes the same on every run for a given size.
        new Random(size).NextBytes(data);
        Directory.CreateDirectory(s.OutcomingDir);
        File.WriteAllBytes(Path.Combine(s.OutcomingDir, "report.bin"), data);
        await s.PlacementAsync();
        // Only this user's fragments of report.bin, in ordinal name order.
        return (data, Directory.GetFiles(s.CacheDir, s.UserId + "_report.bin_*").OrderBy(f => f, StringComparer.Ordinal).ToArray());
    }

    [Fact]
    public async Task RegistrationLoginKeyBackupAndAutoLogin()
    {
        Wipe();
        using var a = await StartAsync("alice");
        string uid = a.UserId!, hwid = a.Hwid!;
        // A fresh registration has no key backup yet.
        Assert.True(a.IsAuthenticated && a.KeyBackupNeeded);
        var settings = (await a.Db.GetSettingsAsync()).Settings!;

        // b opens the same topo.db as a, so it can sign in to alice's account.
        using (var b = await StartAsync())
        {
            Assert.Equal("Неверный логин или пароль.", await b.LoginAsync("alice", "wrong password"));
            Assert.False(b.IsAuthenticated);
            Assert.Null(await b.LoginAsync("alice", Password));
            Assert.Equal((uid, hwid), (b.UserId, b.Hwid));
        }

        // The backup goes to the temp folder, outside what Wipe deletes.
        string keyFile = Path.Combine(Path.GetTempPath(), a.KeyBackupFileName);
        Assert.Null(await a.ExportKeyBackupAsync(keyFile));
        Assert.False(a.KeyBackupNeeded);
        Assert.True((await a.Db.GetSettingsAsync()).Settings!.KeyBackedUp);

        // A new topo.db: the backup restores the same user and signing key, but only with its password.
        Wipe(dataToo: false);
        using (var c = await StartAsync())
        {
            // A wrong password with the backup fails and stores no settings at all.
            Assert.NotNull(await c.RegisterAsync("alice", "wrong password", 1024, keyFile));
            Assert.Null((await c.Db.GetSettingsAsync()).Settings);
            Assert.Null(await c.RegisterAsync("alice", Password, 1024, keyFile));
            var restored = (await c.Db.GetSettingsAsync()).Settings!;
            Assert.Equal((uid, settings.OpenKey, true), (c.UserId, restored.OpenKey, restored.KeyBackedUp));
            Assert.Null(await c.SetAutoLoginAsync(true));
        }
        File.Delete(keyFile);

        // The next start signs in from the stored block without a password.
        using var d = await StartAsync();
        // c stored the auto-login choice in the same topo.db, so d can sign in with it.
        Assert.True(await d.TryAutoLoginAsync());
        Assert.Equal((uid, hwid, true), (d.UserId, d.Hwid, d.AutoLoginEnabled));
    }

    [Fact]
    public async Task PreparedFragmentsRebuildADeletedSource()
    {
        Wipe();
        using var s = await StartAsync("alice");
        // 1.5 MB under profile 1 (N 8, K 4) is one group of 2 data and 4 check fragments.
        var (data, fragments) = await PrepareAsync(s, 1_500_000);
        Assert.Equal(6, fragments.Length);
        File.Delete(Path.Combine(s.OutcomingDir, "report.bin"));
        // Without both data fragments the source comes back only through Reed-Solomon decoding.
        foreach (var f in fragments.Where(f => f.EndsWith("_1") || f.EndsWith("_2"))) File.Delete(f);
        await s.RestoreAsync();
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(s.OutcomingDir, "report.bin")));
    }

    [Fact]
    public void PlacementCountsSavedFragmentsInTheirOwnGroup()
    {
        // A source under RS(8,4) in two groups, fragments 1-8 and 9-13; fragment 9 is already kept by node x.
        var fragment = typeof(StorageService).GetNestedType("LocalFragment", BindingFlags.NonPublic)!;
        var active = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(fragment))!;
        var rsOf = new Dictionary<string, StorageService.RsInfo>();
        for (int no = 1; no <= 13; no++)
        {
            string name = "a.bin_" + no;
            active.Add(Activator.CreateInstance(fragment, name, "a.bin", no, 1000L, name, DateTime.MinValue, "v"));
            rsOf[name] = new StorageService.RsInfo(1, 8, 4, no > 8 ? 1 : 0, 2, no > 8 ? 5 : 8, no > 8 ? 1 : 4, (no - 1) % 8,
                StorageService.RsBlockSize, 5_000_000, 5_000_097, 0, [], [], 0);
        }
        var nodes = new List<Database.TopoNode> { new("x", "x", "198.51.100.1", null, 37, 0, true, 64), new("y", "y", "198.51.100.2", null, 37, 0, true, 64) };
        // Fragment 9 already has a saved copy on x, so it is left out of the check below.
        var saved = new List<Database.SavedFragment> { new(1, "x", "a.bin_9", 9, "a.bin", 1000, "198.51.100.1", null) };
        object plan = typeof(StorageService).GetMethod("PlanPlacement", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [nodes, 37.0, nodes, active, rsOf, saved])!;
        var degraded = (HashSet<string>)plan.GetType().GetProperty("Degraded")!.GetValue(plan)!;
        // A second copy goes to a node without the fragment's group: x is free of group 0 but holds group 1.
        Assert.Equal(["a.bin_1", "a.bin_2", "a.bin_10"], rsOf.Keys.Where(n => n != "a.bin_9" && !degraded.Contains(n)));
    }

    [Fact]
    public async Task PeerStoresFindsDownloadsProvesAndDeletesAFragment()
    {
        // The owner node: its fragment, its HWID and its signing key, as its client uses them.
        Wipe();
        using var owner = await StartAsync("alice");
        // A 1000-byte source; its first fragment is the one sent, read back and proved below.
        string path = (await PrepareAsync(owner, 1000)).Fragments[0], name = Path.GetFileName(path);
        byte[] fragment = File.ReadAllBytes(path);
        string ownerUid = owner.UserId!, ownerKey = (await owner.Db.GetSettingsAsync()).Settings!.OpenKey;
        // The owner's private signing key, used to sign lines as the owner's client would.
        var rsa = (RSA)typeof(StorageService).GetField("_signKey", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
        byte[] Sign(string text) => rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // The storing node, started as Form1 starts it, with 2 MB for other nodes.
        Wipe(dataToo: false);
        // The data folders stay, so the owner's fragment is still at path for ProofHash below.
        using var node = await StartAsync("bob", hddMb: 2);
        await node.ReserveSpaceAsync();
        var server = new TcpServer(node, _log.Enqueue);
        node.Proxy.IncomingSession = server.ServeProxiedAsync;
        server.Start();
        try
        {
            // No port is given, so the default port of ConnectAsync is used, where the server
            // listens.
            await using var c = await Protocol.Connection.ConnectAsync("127.0.0.1", _ct);
            // Lines that need signing are signed with the owner's key before they are sent.
            c.RequestSigner = line => Protocol.WithSignature(line, Sign(line));
            async Task<string?> Ask(string line) { await c.WriteLineAsync(line, _ct); return await c.ReadLineAsync(_ct); }

            // The server answers the owner's hello with its own, carrying bob's HWID and open key.
            Assert.Equal(Protocol.Hello(true, node.Hwid!, (await node.Db.GetSettingsAsync()).Settings!.OpenKey),
                await Ask(Protocol.Hello(false, owner.Hwid!, ownerKey)));

            // The size is offered in whole megabytes rounded up and has to fit the 2 MB bob
            // allowed.
            Assert.Equal("201 ok_ready", await Ask(Protocol.TakeMyFile(Protocol.SizeInMbCeil(fragment.Length))));
            await c.WriteLineAsync(Protocol.FileHeader(name, fragment.Length), _ct);
            await c.WriteBinaryAsync(new MemoryStream(fragment), fragment.Length, _ct);
            Assert.Equal("203 transfer_complete", await c.ReadLineAsync(_ct));
            string stored = Path.Combine(node.IncomingDir, name);
            Assert.Equal(fragment, File.ReadAllBytes(stored));

            // A search by the owner's user id lists the stored fragment and then the end marker.
            Assert.Equal(Protocol.SearchResult(name, 1), await Ask(Protocol.SearchRequest(ownerUid)));
            Assert.Equal("251 search_result:end", await c.ReadLineAsync(_ct));

            // Download answers with the same header, followed by exactly that many raw bytes.
            Assert.Equal(Protocol.FileHeader(name, fragment.Length), await Ask(Protocol.Download(name, 1)));
            var back = new MemoryStream();
            await c.ReadBinaryAsync(back, fragment.Length, _ct);
            Assert.Equal(fragment, back.ToArray());

            // The positions include the first and last byte; the answer must equal ProofHash over
            // the owner's own copy.
            long[] at = [0, 500, fragment.Length - 1];
            Assert.Equal(Protocol.VerificationResult(StorageService.ProofHash(path, 16, at)),
                await Ask(Protocol.Verification(name, 16, at)));

            string cs = Protocol.DeleteCommandString(name);
            // A signature over cs plus a trailing space does not match cs, so the delete is
            // refused and the file stays.
            Assert.Equal("115 error RSA", await Ask(Protocol.Delete(ownerUid, name, cs, Sign(cs + " "))));
            Assert.True(File.Exists(stored));
            Assert.Equal(Protocol.DeleteApproved(ownerUid, name), await Ask(Protocol.Delete(ownerUid, name, cs, Sign(cs))));
            Assert.False(File.Exists(stored));
            await c.SendByeAsync(null);
            Assert.Equal("bye", await c.ReadLineAsync(_ct));
        }
        finally
        {
            // Stops the server even when an assertion inside the try has failed.
            await server.StopAsync();
        }
    }
}
