/*
 * Checks the line protocol in both directions: each builder's line must parse back to the same
 * values, while malformed or wrong-direction lines must parse to null. Validators are probed at
 * their boundaries. The last test runs Connection over a real loopback pair from PairAsync, mixing
 * plain and signed lines, a binary body, a timed-out read and the bye exchange on one socket.
 */
using System.Net;
using System.Net.Sockets;
using GARDAFEN;
using Xunit;
using static GARDAFEN.Protocol;

public class ProtocolTests
{
    /// <summary>
    /// H has the 64-hex-digit form the HWID checks accept; U is used wherever a user id goes.
    /// </summary>
    static readonly string H = new('a', 64), U = new('b', 32);
    const string Frag = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb_my report_ab1c9_7";

    [Theory]
    [InlineData(false, "100")]
    [InlineData(true, "101")]
    public void Hello_RoundTripsOnlyInItsDirection(bool fromServer, string code)
    {
        // The key holds +, / and = to show those characters survive the round trip.
        var line = Hello(fromServer, H, "KEY+/=");
        Assert.StartsWith(code + " ", line);
        // The version "1.5.7" comes from Hello itself, not from the arguments.
        Assert.Equal(("1.5.7", H, "KEY+/="), ParseHello(line, fromServer));
        // A client hello (100) is refused where a server hello (101) is expected, and the other
        // way round.
        Assert.Null(ParseHello(line, !fromServer));
        Assert.Null(ParseHello(Hello(fromServer, "bad", "k"), fromServer));
        Assert.Null(ParseHello("500;node_not_ready", fromServer));
    }

    [Fact]
    public void Answers_RoundTripAndRefuseMalformed()
    {
        Assert.Equal(1000L, ParseDisc111(DiscSpaceAnswer111(1000)));
        Assert.Equal((5L, 3L), ParseDisc113(DiscSpaceAnswer113(5, 3)));
        Assert.Equal(16L, ParseTakeMyFile(TakeMyFile(SizeInMbCeil(16L << 20))));
        Assert.Equal((Frag, 1234L), ParseFileHeader(FileHeader(Frag, 1234)));
        Assert.Equal((Frag, 7), ParseDownload(Download(Frag, 7)));
        Assert.Equal((Frag, 7), ParseSearchResult(SearchResult(Frag, 7)));
        Assert.Equal(U, ParseSearchRequest(SearchRequest(U)));
        Assert.Equal("203.0.113.10", ParseViaProxy(ViaProxy("203.0.113.10")));
        Assert.Equal("Ab9", ParseCpuRequest(CpuRequest("Ab9")));
        Assert.Equal("f00d", ParseCpuResponse(CpuResponse("f00d")));
        Assert.Equal("f00d", ParseVerificationResult(VerificationResult("f00d")));
        Assert.Equal((U, Frag), ParseDeleteApproved(DeleteApproved(U, Frag)));
        var v = ParseVerification(Verification(Frag, 32, [5, 0, 99]))!.Value;
        Assert.Equal((Frag, 32), (v.name, v.s));
        Assert.Equal([5, 0, 99], v.positions);

        // Each line below breaks the format of its command, for instance a negative size, a 113
        // reply with one value, a space after the colon, an empty name, the end marker, "*" as
        // user id, a loopback address, an overlong CPU request, an error line, or a verify with s
        // of 65 or 65 positions.
        Assert.Null(ParseDisc111("111 disc_space:-1"));
        Assert.Null(ParseDisc113("113 disc_space:5"));
        Assert.Null(ParseTakeMyFile("200 take_my_file: 1"));
        Assert.Null(ParseFileHeader("202 file:;5"));
        Assert.Null(ParseDownload("252 download:x;y"));
        Assert.Null(ParseSearchResult("251 search_result:end"));
        Assert.Null(ParseSearchRequest("250 search:*"));
        Assert.Null(ParseViaProxy("116 via_proxy:127.0.0.1"));
        Assert.Null(ParseCpuRequest(CpuRequest(new string('a', 1025))));
        Assert.Null(ParseCpuResponse("500;bad_format"));
        Assert.Null(ParseVerification(Verification(Frag, 65, [1])));
        Assert.Null(ParseVerification(Verification(Frag, 8, new long[65])));
        Assert.Null(ParseVerification("300 verify:x;8;1,-2"));
        Assert.Null(ParseDeleteApproved("222 delete_error"));
        // 0 bytes is 0 MB, a single byte already rounds up to 1, and 1048577, one byte past 1 MiB,
        // gives 2.
        Assert.Equal((0L, 1L, 2L), (SizeInMbCeil(0), SizeInMbCeil(1), SizeInMbCeil(1048577)));
    }

    [Fact]
    public void HostLists_RoundTripFilterEntriesAndFitTheLine()
    {
        var hosts = new List<HostInfo> { new(H, "203.0.113.10", null), new(new string('c', 64), null, "192.168.1.7") };
        var (line, sent) = IKnow(hosts);
        Assert.Equal(2, sent);
        Assert.Equal(hosts, ParseHostList(line, fromServer: true)!.Select(e => ParseHostEntry(e)!.Value));
        // IKnow builds the server-side list, so parsing it as a client line fails; ThxIKnow is the
        // client-side counterpart.
        Assert.Null(ParseHostList(line, fromServer: false));
        Assert.Empty(ParseHostList(ThxIKnow([]).Item1, fromServer: false)!);
        // An entry is HWID, white address, grey address; a bad HWID, a loopback address or three
        // octets void it, while empty address fields read as null.
        Assert.Null(ParseHostEntry("xyz,203.0.113.10,"));
        Assert.Null(ParseHostEntry(H + ",127.0.0.1,"));
        Assert.Null(ParseHostEntry(H + ",1.2.3,"));
        Assert.Equal(new HostInfo(H, null, null), ParseHostEntry(H + ",,"));

        // 3000 entries do not all fit one line; between 2048 and 2999 are sent, the line keeps
        // over 400 bytes spare under 256 KiB, and the count returned must equal what the receiver
        // parses.
        var many = Enumerable.Range(0, 3000).Select(_ => new HostInfo(H, "203.0.113.10", "192.168.100.100")).ToList();
        var (big, n) = ThxIKnow(many);
        Assert.InRange(n, 2048, 2999);
        Assert.True(big.Length + 400 < 256 * 1024);
        Assert.Equal(n, ParseHostList(big, fromServer: false)!.Count);
    }

    [Fact]
    public void DeleteAndQueryCache_RoundTrip()
    {
        var cs = DeleteCommandString(Frag);
        // The signature travels in the line as base64, so the bytes 1, 2 and 255 must come back
        // unchanged, and a field that is not base64 voids the line.
        var line = Delete(U, Frag, cs, [1, 2, 255]);
        var d = ParseDelete(line)!.Value;
        Assert.Equal((U, Frag, cs), (d.userId, d.name, d.commandString));
        Assert.Equal([1, 2, 255], d.signature);
        Assert.Null(ParseDelete("220 delete:u;n;c;not base64!"));
        // A cache record pairs a HWID with a delete line and parses into the HWID, the line, and
        // the user id and name taken from it; an address in place of the HWID, or a line that is
        // not a delete, is refused.
        Assert.Equal((H, line, U, Frag), ParseQueryCacheRecord(QueryCacheRecord(H, line)));
        Assert.Null(ParseQueryCacheRecord(QueryCacheRecord("1.2.3.4", line)));
        Assert.Null(ParseQueryCacheRecord(H + ";130 ping"));

        var t = new DateTime(2025, 1, 31, 23, 59, 58);
        var name = QueryCacheFileName(t);
        Assert.Matches(@"^query_cache_.*\.tmp$", name);
        Assert.Equal(t, ParseQueryCacheFileName(name));
        // 31 February is not a real date, so the name is refused.
        Assert.Null(ParseQueryCacheFileName("query_cache_20250231_000000.tmp"));
    }

    [Fact]
    public void ProxyLines_Parse()
    {
        Assert.Equal(2, ParseProxyListening("002 listening:2"));
        // Without a number after "listening" the count is 1.
        Assert.Equal(1, ParseProxyListening("002 listening"));
        Assert.Null(ParseProxyListening("500;already_connected"));
        Assert.Equal((true, "203.0.113.10"), ParseProbeResult("004 probe_result:open;203.0.113.10"));
        Assert.Null(ParseProbeResult("005 probe_rate_limited"));
        Assert.Equal(("s1", H, "198.51.100.2"), ParseProxyIncoming($"020 incoming:s1;{H};ip=198.51.100.2"));
        // A session id alone is accepted, but a value after ip= that is not an address voids the
        // line.
        Assert.Equal(("s1", (string?)null, (string?)null), ParseProxyIncoming("020 incoming:s1"));
        Assert.Null(ParseProxyIncoming($"020 incoming:s1;{H};ip=nowhere"));
        // Host names are trimmed and lowercased; anything with a scheme or path is refused.
        Assert.Equal("proxy.example", NormalizeProxyHost("  Proxy.Example "));
        Assert.Null(NormalizeProxyHost("http://x/"));
    }

    [Fact]
    public void Signature_SplitsBackOnlySignedCodes()
    {
        var line = Delete(U, Frag, DeleteCommandString(Frag), [9, 9]);
        var sig = new byte[256];
        // WithSignature appends the 256 bytes, and SplitSignature must return them together with
        // the original command.
        var split = SplitSignature(WithSignature(line, sig))!.Value;
        Assert.Equal(line, split.command);
        Assert.Equal(sig, split.signature);
        Assert.Null(SplitSignature(line));
        // Delete and disc-space requests need signing; hello, ping and error lines do not.
        Assert.True(NeedsSignature(line) && NeedsSignature("110 disc_space_req"));
        Assert.False(NeedsSignature(Hello(false, H, "k")) || NeedsSignature("130 ping") || NeedsSignature("500;x"));
        // CodeOf cuts at the first space or semicolon.
        Assert.Equal(("130", "500"), (CodeOf("130 ping"), CodeOf("500;bad_format")));
    }

    [Fact]
    public void Validators_EdgeCases()
    {
        Assert.True(IsValidIPv4("203.0.113.10") && IsValidIPv4("0.0.0.0"));
        // Leading zeros, three octets, surrounding whitespace, an octet over 255 and null are
        // refused.
        Assert.False(IsValidIPv4("01.2.3.4") || IsValidIPv4("1.2.3") || IsValidIPv4(" 1.2.3.4") || IsValidIPv4("256.1.1.1") || IsValidIPv4(null));
        // The boundaries: 172.31 is grey but 172.32 is not, and 100.127 is grey but 100.128 is
        // not.
        Assert.True(IsGreyIPv4("10.1.1.1") && IsGreyIPv4("172.31.0.1") && IsGreyIPv4("192.168.0.1") && IsGreyIPv4("100.127.0.1"));
        Assert.False(IsGreyIPv4("172.32.0.1") || IsGreyIPv4("100.128.0.1") || IsGreyIPv4("8.8.8.8") || IsGreyIPv4(null));
        Assert.True(IsHostAddress("192.168.1.1") && IsHostAddress("223.255.255.254"));
        // Loopback, 0.x.x.x, multicast from 224 up and the broadcast address do not count as host
        // addresses.
        Assert.False(IsHostAddress("127.0.0.1") || IsHostAddress("127.5.5.5") || IsHostAddress("0.1.2.3") || IsHostAddress("224.0.0.1") || IsHostAddress("255.255.255.255"));
        Assert.True(IsValidHwid(H));
        Assert.False(IsValidHwid(H.Substring(1)) || IsValidHwid(new string('g', 64)) || IsValidHwid(null));
        // The newline becomes a space and the text is cut to 3 characters plus an ellipsis.
        Assert.Equal("a b…", Shorten("a\nbcd", 3));
    }

    static async Task<(Connection client, Connection server)> PairAsync()
    {
        // Port 0 lets the OS pick a free port, read back below from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // Accept is started before connecting so the connection meets a pending accept;
            // stopping the listener afterwards leaves the accepted socket open.
            var accept = listener.AcceptTcpClientAsync();
            var client = await Connection.ConnectAsync("127.0.0.1", default, ((IPEndPoint)listener.LocalEndpoint).Port);
            return (client, new Connection(await accept));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Connection_CarriesLinesBinaryAndBye()
    {
        var (c, s) = await PairAsync();
        await using (c)
        await using (s)
        {
            // The signer is applied only to lines that need a signature, so "130 ping" arrives
            // bare and "110 disc_space_req" arrives signed.
            c.RequestSigner = l => WithSignature(l, [7]);
            await c.WriteLineAsync("130 ping", default);
            await c.WriteLineAsync("110 disc_space_req", default);
            // 300 000 bytes cycling through 0-255, read back with ReadBinaryAsync right after the
            // header line on the same stream.
            var body = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
            await c.WriteLineAsync(FileHeader("пример", body.Length), default, false);
            await c.WriteBinaryAsync(new MemoryStream(body), body.Length, default);
            await c.WriteLineAsync("203 transfer_complete", default);

            Assert.Equal("130 ping", await s.ReadLineAsync(default));
            Assert.Equal("110 disc_space_req", SplitSignature((await s.ReadLineAsync(default))!)!.Value.command);
            var (name, size) = ParseFileHeader((await s.ReadLineAsync(default))!)!.Value;
            var got = new MemoryStream();
            await s.ReadBinaryAsync(got, size, default);
            Assert.Equal("пример", name);
            Assert.Equal(body, got.ToArray());
            Assert.Equal("203 transfer_complete", await s.ReadLineAsync(default));

            // A silent peer times out, and the read left pending still delivers the next line.
            await Assert.ThrowsAsync<TimeoutException>(() => s.ReadLineAsync(TimeSpan.FromMilliseconds(200), default));
            await c.WriteLineAsync("131 pong", default);
            Assert.Equal("131 pong", await s.ReadLineAsync(default));

            // Each side sends bye and reads the other's; PeerSaidBye becomes true once it has been
            // read.
            await c.SendByeAsync(null);
            Assert.True(IsBye((await s.ReadLineAsync(default))!) && s.PeerSaidBye);
            await s.SendByeAsync(null);
            await c.WaitPeerByeAsync();
            Assert.True(c.PeerSaidBye);
            await s.DisposeAsync();
            // With the server disposed, a client read yields null for end of stream.
            Assert.Null(await c.ReadLineAsync(default));
        }
    }
}
