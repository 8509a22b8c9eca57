/*
 * Runs MapPortAsync with discovery sent to the loopback address named in GARDAFEN_SSDP: once to a
 * UpnpRouter that answers with an external IP, and once to a port where nothing answers.
 */
using System.Net;
using GARDAFEN;
using GARDAFEN.Stubs;
using Xunit;

// Discovery goes by unicast to a stand-in router on loopback (never the SSDP multicast group).
public class UpnpServiceTests
{
    [Fact]
    public async Task MapPort_ThroughRouter_ReturnsItsExternalIp()
    {
        using var router = new UpnpRouter(new IPEndPoint(IPAddress.Loopback, 41992), "203.0.113.7");
        Assert.Equal(new UpnpService.Result(true, "203.0.113.7", null), await MapAsync("127.0.0.1:41992"));
    }

    [Fact]
    public async Task MapPort_NoAnswerToSearch_Fails() =>
        Assert.Equal(new UpnpService.Result(false, null, "UPnP-роутер не найден"), await MapAsync("127.0.0.1:41993"));

    static async Task<UpnpService.Result> MapAsync(string ssdp)
    {
        Environment.SetEnvironmentVariable("GARDAFEN_SSDP", ssdp);
        // The variable is cleared in finally, so a failed mapping does not leave it set for other
        // tests.
        try { return await new UpnpService(_ => { }).MapPortAsync(); }
        finally { Environment.SetEnvironmentVariable("GARDAFEN_SSDP", null); }
    }
}
