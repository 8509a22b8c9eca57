using Microsoft.Data.Sqlite;
using Xunit;

namespace GARDAFEN.Tests;

/// <summary>Storage space, the coding profile and the Explorer delete through the calls Form1 and Program make.</summary>
public class JobTests(JobTests.Node node) : IClassFixture<JobTests.Node>
{
    /// <summary>A clean program folder with one user, registered once: registration is slow under Mono.</summary>
    public sealed class Node : IAsyncLifetime
    {
        public StorageService S = null!;

        public async Task InitializeAsync()
        {
            SqliteConnection.ClearAllPools();
            foreach (var name in new[] { "topo.db", "topo.db-wal", "topo.db-shm", "rezerv.dat", "cache", "outcoming_data" })
            {
                string path = Path.Combine(AppContext.BaseDirectory, name);
                if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
            }
            S = new StorageService(_ => { });
            Assert.NotNull(await S.Db.CheckSqliteAsync());
            Assert.True(await S.Db.InitializeAsync());
            Assert.Null(await S.RegisterAsync("alice", "correct horse", 1024));
        }

        public Task DisposeAsync() { S.Dispose(); return Task.CompletedTask; }
    }

    [Fact]
    public async Task StorageSpaceIsSavedInStepsOf128MbWithATenthAsRemoteQuota()
    {
        // As nudStorageMb_ValueChanged: a value between steps goes up to the next step, never below one step.
        foreach (var (typed, saved) in new[] { (1024m, 1024L), (1025m, 1152L), (1m, 128L) })
        {
            Assert.True(await node.S.Db.UpdateHddSpaceAsync(StorageService.NormalizeHddSpace(typed)));
            Assert.Equal(saved, (await node.S.Db.GetSettingsAsync()).Settings!.HddSpace);
        }
        Assert.Equal(120_795_955L, StorageService.RemoteQuotaBytes(1152));
    }

    [Fact]
    public async Task ChosenCodingProfileIsRestoredAndCodesNewFiles()
    {
        var s = node.S;
        // Saved as cboRSCode_SelectedIndexChanged saves it, restored as Form1_Shown restores it.
        Assert.True(await s.Db.SetRsProfileAsync(3));
        s.RsProfileId = StorageService.FindRsProfile(await s.Db.GetRsProfileAsync() ?? -1)!.Id;
        Directory.CreateDirectory(s.OutcomingDir);
        File.WriteAllBytes(Path.Combine(s.OutcomingDir, "memo.bin"), new byte[1000]);
        await s.PlacementAsync();
        // RS(32,24): a one-block file is 1 data fragment and 32 - 24 check fragments.
        Assert.Equal(9, Directory.GetFiles(s.CacheDir, s.UserId + "_memo.bin_*").Length);
    }

    [Fact]
    public async Task ExplorerDeleteForwardsFullPathsToTheRunningProgram()
    {
        var got = new TaskCompletionSource<List<string>>();
        using var cts = new CancellationTokenSource();
        var listening = Task.Run(() => ShellIntegration.ListenAsync(got.SetResult, _ => { }, cts.Token));
        // The process Explorer starts: GARDAFEN.exe --gardafen-delete <paths>.
        string[] paths = ["memo.bin", Path.Combine("my files", "a b.txt")];
        Assert.Equal(0, await Task.Run(() => ShellIntegration.Forward(paths)));
        Assert.Equal(paths.Select(Path.GetFullPath), await got.Task);
        cts.Cancel();
        await listening;
    }
}
