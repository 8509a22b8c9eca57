/*
 * Checks how CheckAsync classifies an update, using a manifest with a chosen version and minimum
 * served by a local UpdateServer. GARDAFEN_UPDATE_URL points the updater at that server, each case
 * starts and disposes its own server, and Dispose clears the variable after every test.
 */
using Xunit;
using static GARDAFEN.UpdateService;

namespace GARDAFEN.Tests;

/// <summary>The update check against the update-server stand-in (stubs/update-server) on 127.0.0.1:45021.</summary>
public class UpdateServiceTests : IDisposable
{
    const string Prefix = "http://127.0.0.1:45021/";
    readonly UpdateService _updater = new(_ => { }, null!);

    static UpdateServer Serve(string version, string min)
    {
        Environment.SetEnvironmentVariable("GARDAFEN_UPDATE_URL", Prefix + "manifest.json");
        return new UpdateServer(Prefix, version, min, typeof(UpdateServiceTests).Assembly.Location);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("GARDAFEN_UPDATE_URL", null);

    [Theory]
    [InlineData("1.5.7", "1.0.0", Decision.None)]
    [InlineData("1.6.0", "1.0.0", Decision.Optional)]
    [InlineData("1.6.0", "1.6.0", Decision.Required)]
    [InlineData("1.5.7", "1.6.0", Decision.UnsupportedNoUpdate)]
    public async Task DecisionComparesCurrentWithVersionAndMinimum(string version, string min, Decision expected)
    {
        using var server = Serve(version, min);
        // Only the decision is checked; the four rows together require the current version to be
        // at least 1.5.7 and below 1.6.0.
        Assert.Equal(expected, (await _updater.CheckAsync()).Item1);
    }
}
