/*
 * Starts two NodeHost processes, each in its own network namespace, with the namespaces joined by
 * a veth pair. Each node is driven by writing a command to its standard input and waiting for the
 * matching "done" line on its standard output. The Nodes class fixture builds both nodes once, and
 * every test shares them, so tests see the database rows and files that earlier tests left behind.
 * Joined makes sure the host-adding command runs only once. Results are checked through each
 * node's topo.db and its data folders.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GARDAFEN.Tests;

/// <summary>The network jobs between two real nodes: NodeHost processes in two network namespaces joined by a veth pair.</summary>
public class TwoNodeTests(TwoNodeTests.Nodes f) : IClassFixture<TwoNodeTests.Nodes>
{
    /// <summary>
    /// Addresses of the two veth ends: Nodes assigns them, and the tests use them as peer addresses
    /// in commands and topo lookups.
    /// </summary>
    const string AIp = "198.51.100.1", BIp = "198.51.100.2";
    Node A => f.A;
    Node B => f.B;

    /// <summary>One headless node (tests/NodeHost) in its own folder and namespace, driven line by line.</summary>
    public sealed class Node : IDisposable
    {
        /// <summary>
        /// Working folder of the node under the temp directory; it holds the copied program,
        /// topo.db and the data folders that Files reads.
        /// </summary>
        public readonly string Dir;
        readonly Process _p;
        /// <summary>
        /// Every stdout line in arrival order; it is filled on the output-reading thread, so every
        /// access takes its lock.
        /// </summary>
        readonly List<string> _log = [];

        public Node(string ns, string login, int hddMb)
        {
            Dir = Path.Combine(Path.GetTempPath(), "gardafen-" + ns);
            // Removing a leftover folder with the same namespace name gives each run an empty
            // database and empty data folders.
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            Directory.CreateDirectory(Dir);
            // NodeHost's own build output: the program's files only, no data of other tests.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory.Replace("GARDAFEN.Tests", "NodeHost")))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            // ip netns exec runs mono inside the namespace, so the node only sees that namespace's
            // veth end; the login and the disk size in megabytes are passed as arguments.
            _p = Process.Start(new ProcessStartInfo("ip", $"netns exec {ns} mono NodeHost.exe {login} {hddMb}")
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
            })!;
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
            // Starts asynchronous reading; without it the handler above never fires and every
            // WaitAsync times out.
            _p.BeginOutputReadLine();
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can search it while new lines keep arriving.
        /// </summary>
        public string[] Log { get { lock (_log) return _log.ToArray(); } }

        /// <summary>Waits for the line <paramref name="last"/> after line <paramref name="from"/>; returns the lines up to it.</summary>
        public async Task<string[]> WaitAsync(string last, int from = 0)
        {
            // Polls every 50 ms for up to two minutes; the search starts at index from, so lines
            // of earlier commands are never matched.
            for (var sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromMinutes(2); await Task.Delay(50))
            {
                var log = Log;
                int i = Array.IndexOf(log, last, from);
                if (i >= 0) return log.Skip(from).Take(i - from).ToArray();
            }
            // The timeout message carries everything logged since from, which shows how far the
            // job got.
            throw new TimeoutException($"«{last}» не получено:\n" + string.Join("\n", Log.Skip(from)));
        }

        /// <summary>Runs one StorageService job (a NodeHost command) and returns its log lines.</summary>
        public Task<string[]> Run(string command)
        {
            // Taken before the write, so an earlier identical marker is skipped: a second ping
            // waits for a new "done ping".
            int from = Log.Length;
            _p.StandardInput.WriteLine(command);
            return WaitAsync("done " + command.Split(' ')[0], from);
        }

        public object? Sql(string sql, params object[] args)
        {
            // With pooling off, disposing the connection really closes the database file, so no
            // handle outlives the call.
            using var c = new SqliteConnection($"Data Source={Path.Combine(Dir, "topo.db")};Pooling=False");
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            // Arguments bind by position as $0, $1 and so on in the SQL text.
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + i, args[i]);
            // Returns the first column of the first row, or null when there are no rows; SQLite
            // integers come back as long, so the tests compare against long values.
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Names are sorted ordinally so two lists compare element by element; a missing folder
        /// gives an empty list instead of an exception.
        /// </summary>
        public string[] Files(string folder) => Directory.Exists(Path.Combine(Dir, folder))
            ? Directory.GetFiles(Path.Combine(Dir, folder)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()!
            : [];

        public void Dispose()
        {
            // Closing standard input ends the command stream; the process then has ten seconds to
            // exit before it is killed and its folder removed.
            _p.StandardInput.Close();
            if (!_p.WaitForExit(10000)) _p.Kill();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>Namespaces tnA (198.51.100.1) and tnB (198.51.100.2) with one node each, registered once for the class.</summary>
    public sealed class Nodes : IDisposable
    {
        public readonly Node A, B;
        /// <summary>
        /// Cached addhost task, so every test that awaits Joined shares a single run.
        /// </summary>
        Task<string[]>? _joined;

        public Nodes()
        {
            // Clears namespaces left over from an earlier run; nodes is false because A and B do
            // not exist yet.
            Dispose(nodes: false);
            // The pair is created in the root namespace, and each end is then moved into its own
            // namespace.
            Ip("link add tnvA type veth peer name tnvB");
            foreach (var (n, ip) in new[] { ("A", AIp), ("B", BIp) })
            {
                Ip($"netns add tn{n}");
                Ip($"link set tnv{n} netns tn{n}");
                Ip($"-n tn{n} addr add {ip}/24 dev tnv{n}");
                Ip($"-n tn{n} link set tnv{n} up");
                // Loopback is brought up as well, because a new namespace starts with it down.
                Ip($"-n tn{n} link set lo up");
            }
            // A gets 128 MB and B gets 32 MB, the sizes each side is later expected to record for
            // the other.
            A = new Node("tnA", "alice", 128);
            B = new Node("tnB", "bob", 32);
            // Blocks until both nodes print "ready", so no test sends a command before then.
            Task.WaitAll(A.WaitAsync("ready"), B.WaitAsync("ready"));
        }

        /// <summary>Node A has added node B (the first caller runs «addhost»).</summary>
        public Task<string[]> Joined => _joined ??= A.Run("addhost " + BIp);

        public static void Ip(string args)
        {
            // Standard error is redirected and the exit code is never read, so a failing call,
            // such as deleting a namespace that does not exist, does not stop setup or teardown.
            using var p = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false, RedirectStandardError = true })!;
            p.WaitForExit();
        }

        void Dispose(bool nodes)
        {
            if (nodes) { A.Dispose(); B.Dispose(); }
            // The namespaces are deleted even when nodes is false.
            Ip("netns del tnA");
            Ip("netns del tnB");
        }

        public void Dispose() => Dispose(nodes: true);
    }

    [Fact]
    public async Task AddHostWritesBothTopoRows()
    {
        await f.Joined;
        // Each side stores the peer's size from its launch argument, with confirmed = 1: A records
        // 32 for B, and B records 128 for A.
        Assert.Equal(32L, A.Sql("SELECT hdd_space_remote FROM topo WHERE IPex = $0 AND confirmed = 1", BIp));
        Assert.Equal(128L, B.Sql("SELECT hdd_space_remote FROM topo WHERE IPex = $0 AND confirmed = 1", AIp));
    }

    [Fact]
    public async Task PingAndBenchmarkMeasureTheNode()
    {
        // Does not await Joined; ping and etalon take the peer address directly.
        Assert.Contains(await A.Run("ping " + BIp), l => l.Contains("Latency = "));
        Assert.Contains(await A.Run("etalon " + BIp), l => l.Contains("CPU_Latency = "));
        // The measurements are expected to leave at least one uptime row marked available.
        Assert.NotEqual(0L, A.Sql("SELECT COUNT(*) FROM uptime WHERE available = 1"));
    }

    [Fact]
    public async Task ReputationRatesTheNode()
    {
        await f.Joined;
        Assert.Contains(await A.Run("reputation"), l => l.Contains("узлов 1, online 1"));
        // The rating for the single reachable peer must be positive.
        Assert.True((long)A.Sql("SELECT Rs1 FROM topo WHERE IPex = $0", BIp)! > 0);
    }

    [Fact]
    public async Task RegularCheckFindsTheNodeAvailable()
    {
        await f.Joined;
        // EndsWith lets the summary line carry a prefix before the counts.
        Assert.Contains(await A.Run("regular"), l => l.EndsWith("узлов 1, доступно 1, недоступно 0"));
    }

    [Fact]
    public async Task UptimeAnalysisCountsAPastDay()
    {
        await f.Joined;
        await A.Run("ping " + BIp);
        await A.Run("ping " + BIp);
        // The pings of today become yesterday's, a completed day.
        A.Sql("UPDATE uptime SET date = $0", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
        // Read before the run, so the expected value builds on whatever earlier tests left in
        // topo.
        long before = (long)A.Sql("SELECT monthly_uptime FROM topo WHERE IPex = $0", BIp)!;
        await A.Run("uptime");
        Assert.Equal(before + 1, A.Sql("SELECT monthly_uptime FROM topo WHERE IPex = $0", BIp));
        // Every uptime row, including rows from earlier tests, must be consumed.
        Assert.Equal(0L, A.Sql("SELECT COUNT(*) FROM uptime"));
    }

    [Fact]
    public async Task HostExchangePassesAKnownHost()
    {
        await f.Joined;
        string other = new('c', 64);
        // The row exists only in A's topo, so B can get it only through the exchange.
        A.Sql("INSERT INTO topo(HWID, IPex) VALUES($0, '203.0.113.7')", other);
        try
        {
            // A pair may exchange hosts once per HostExchangeInterval; adding the host just exchanged them.
            await Task.Delay(Protocol.HostExchangeInterval);
            await B.Run("exchange");
            Assert.Equal("203.0.113.7", B.Sql("SELECT IPex FROM topo WHERE HWID = $0", other));
        }
        finally
        {
            // Removed in finally so that A's topo again holds only B, which the node counts in the
            // reputation and regular checks expect.
            A.Sql("DELETE FROM topo WHERE HWID = $0", other);
        }
    }

    [Fact]
    public async Task ControlRemovesAGarbageNode()
    {
        // A rating of 0 with no uptime makes this row the one the control job must remove; the
        // expected line names its address.
        A.Sql("INSERT INTO topo(HWID, IPex, Rs1) VALUES($0, '203.0.113.8', 0)", new string('d', 64));
        Assert.Contains(await A.Run("control"), l => l.StartsWith("Удалено узлов с репутацией 0 и uptime 0: 1 (203.0.113.8)"));
        // No row rated 0 may remain in A's topo afterwards.
        Assert.Equal(0L, A.Sql("SELECT COUNT(*) FROM topo WHERE Rs1 = 0"));
    }

    [Fact]
    public async Task ReserveRefillsTheSpaceLeftForOthers()
    {
        string reserve = Path.Combine(B.Dir, "rezerv.dat");
        // Deleting the file first makes the check depend on this run creating it.
        File.Delete(reserve);
        await B.Run("reserve");
        long incoming = B.Files("incoming_data").Sum(n => new FileInfo(Path.Combine(B.Dir, "incoming_data", n)).Length);
        // The reserve must equal B's 32 MB quota minus the bytes already in incoming_data; with
        // 40000 bytes stored, that is 33554432 - 40000 = 33514432.
        Assert.Equal(32L * 1048576 - incoming, new FileInfo(reserve).Length);
    }

    [Fact]
    public async Task PlacedFilesAreFoundRestoredProvedAndDeleted()
    {
        await f.Joined;
        // B's rating is computed before the placement run.
        await A.Run("reputation");
        var one = new byte[3000];
        // A fixed seed gives repeatable, non-uniform content that the restore must reproduce byte
        // for byte.
        new Random(1).NextBytes(one);
        Directory.CreateDirectory(Path.Combine(A.Dir, "outcoming_data"));
        File.WriteAllBytes(Path.Combine(A.Dir, "outcoming_data", "one.bin"), one);
        File.WriteAllBytes(Path.Combine(A.Dir, "outcoming_data", "two.bin"), new byte[5000]);

        // Placement: every fragment prepared in A's cache is kept by B.
        await A.Run("placement");
        // Fragments of one.bin are recognised by "_one.bin_" in their names.
        string[] fragments = A.Files("cache"), ofOne = fragments.Where(n => n.Contains("_one.bin_")).ToArray();
        Assert.NotEmpty(ofOne);
        // B must hold exactly the names in A's cache, in the same sorted order.
        Assert.Equal(fragments, B.Files("incoming_data"));
        Assert.Equal((long)fragments.Length, B.Sql("SELECT COUNT(*) FROM actual_files"));

        // Search: the lost saved_data rows come back from B with their source names.
        A.Sql("DELETE FROM saved_data");
        await A.Run("search");
        Assert.Equal((long)ofOne.Length, A.Sql("SELECT COUNT(*) FROM saved_data WHERE IshodFileName = 'one.bin'"));
        Assert.Equal((long)fragments.Length, A.Sql("SELECT COUNT(*) FROM saved_data"));

        // Restore: the source and its fragments are gone from A; the fragments are downloaded and the source rebuilt.
        File.Delete(Path.Combine(A.Dir, "outcoming_data", "one.bin"));
        // Only one.bin's fragments are removed, so the restored cache must match the full list
        // again.
        foreach (var n in ofOne) File.Delete(Path.Combine(A.Dir, "cache", n));
        await A.Run("restore");
        Assert.Equal(one, File.ReadAllBytes(Path.Combine(A.Dir, "outcoming_data", "one.bin")));
        Assert.Equal(fragments, A.Files("cache"));

        await A.Run("verify");
        // Every saved_data row must have proof_ok = 1 after verify.
        Assert.Equal((long)fragments.Length, A.Sql("SELECT COUNT(*) FROM saved_data WHERE proof_ok = 1"));

        await A.Run("delete one.bin");
        // Only two.bin's fragments may remain on B.
        Assert.Equal(fragments.Except(ofOne), B.Files("incoming_data"));
        Assert.DoesNotContain("one.bin", A.Files("outcoming_data"));

        // A changed source (settled for a minute) is prepared again as a new version; its old fragments leave B.
        string two = Path.Combine(A.Dir, "outcoming_data", "two.bin");
        File.WriteAllBytes(two, new byte[6000]);
        // Backdating by two minutes passes the settling time without waiting.
        File.SetLastWriteTime(two, DateTime.Now.AddMinutes(-2));
        await A.Run("placement");
        Assert.NotEmpty(B.Files("incoming_data"));
        // None of the old fragment names may remain on B; the new version's fragments are there
        // under other names.
        Assert.Empty(B.Files("incoming_data").Intersect(fragments));

        // With A's link down the deletes stay in tmp; a retry older than 3 days reaches B.
        Nodes.Ip("-n tnA link set tnvA down");
        await A.Run("delete two.bin");
        Nodes.Ip("-n tnA link set tnvA up");
        // The rows are dropped even though B was unreachable, and exactly one pending file is left
        // in tmp.
        Assert.Equal(0L, A.Sql("SELECT COUNT(*) FROM saved_data"));
        string retry = Assert.Single(A.Files("tmp"));
        // Four days old, so it is past the three-day limit without waiting.
        File.SetLastWriteTime(Path.Combine(A.Dir, "tmp", retry), DateTime.Now.AddDays(-4));
        await A.Run("retry");
        Assert.Empty(B.Files("incoming_data"));
        Assert.Empty(A.Files("tmp"));
    }
}
