using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace GARDAFEN;

/// <summary>
/// ABC_protocol: построение и разбор строк команд, проверка адресов и HWID, подпись запросов
/// и соединение <see cref="Connection"/>, несущее строки и двоичные данные.
/// </summary>
public static class Protocol
{
    /// <summary>Общий сетевой тайм-аут: подключение, DNS, ожидание строки и bye.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    /// <summary>Ожидание «131 pong» в одной попытке ping (больше 500 мс предела L).</summary>
    public static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(2);
    /// <summary>Наименьший промежуток между началами попыток ping и подключения.</summary>
    public static readonly TimeSpan PingRetryInterval = TimeSpan.FromSeconds(3);
    /// <summary>Допустимая частота обмена узлами с одним узлом (таймер обмена — 5 с).</summary>
    public static readonly TimeSpan HostExchangeInterval = TimeSpan.FromSeconds(5);
    /// <summary>Наибольшее время прихода одной строки.</summary>
    public static readonly TimeSpan MaxLineTime = TimeSpan.FromSeconds(30);
    /// <summary>Период «130 ping» на управляющем соединении с прокси.</summary>
    public static readonly TimeSpan ProxyPingInterval = TimeSpan.FromSeconds(30);
    /// <summary>Окно лимита поисковых запросов: сутки.</summary>
    public static readonly TimeSpan SearchInterval = TimeSpan.FromDays(1);

    // A 121 list of all 2048 topo hosts (about 100 bytes each) must fit in one line.
    const int MaxLineLength = 256 * 1024;
    // Room left in 121/122 for a request signature (RSA-2048: 344 base64 characters).
    const int SignatureRoom = 512;
    const string Version = "1.5.7", SigSep = ";sig=", Bye = "bye";
    // About 0.2 s on a PC: well below the 2000 ms at which the benchmark score C saturates.
    const int ChallengeRounds = 100_000;

    /// <summary>Узел из списка обмена: HWID, внешний (белый) и внутренний (серый) адреса.</summary>
    public readonly record struct HostInfo(string Hwid, string? IpEx, string? IpInt);

    /// <summary>Нарушение ABC_protocol; Message — текст для журнала.</summary>
    public sealed class ProtocolException(string message) : Exception(message);

    /// <summary>Узел недоступен: соединение с ним установить нельзя.</summary>
    public sealed class NodeUnavailableException(string message) : Exception(message);

    // Fields of "<head><f1>;<f2>…": null unless the line starts with head and has exactly n non-empty fields.
    static string[]? Fields(string line, string head, int n)
    {
        if (!line.StartsWith(head, StringComparison.Ordinal)) return null;
        var f = line.Substring(head.Length).Split(';');
        return f.Length == n && f.All(x => x.Length > 0) ? f : null;
    }

    static long? Num(string s) => long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : null;

    static int? Int(string s) => Num(s) is long v && v <= int.MaxValue ? (int)v : null;

    static byte[]? B64(string s)
    {
        try { return Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }

    static bool Hex(string? s, int length) => s?.Length == length && s.All(Uri.IsHexDigit);

    /// <summary>Рукопожатие: 100 (запрос) или 101 (ответ сервера) с версией, HWID и открытым ключом.</summary>
    public static string Hello(bool fromServer, string hwid, string openKey) =>
        $"{(fromServer ? "101" : "100")} hello:{Version};{hwid};{openKey}";

    /// <summary>Разбор 101 (fromServer) или 100; null — не рукопожатие.</summary>
    public static (string proto, string hwid, string key)? ParseHello(string line, bool fromServer) =>
        Fields(line, (fromServer ? "101" : "100") + " hello:", 3) is { } f && IsValidHwid(f[1]) ? (f[0], f[1], f[2]) : null;

    /// <summary>Ответ 111: hdd_space сервера в МБ.</summary>
    public static string DiscSpaceAnswer111(long hddSpaceMb) => $"111 disc_space:{hddSpaceMb}";

    /// <summary>Разбор 111: hdd_space в МБ.</summary>
    public static long? ParseDisc111(string line) => Fields(line, "111 disc_space:", 1) is { } f ? Num(f[0]) : null;

    /// <summary>Ответ 113: hdd_space и занятое место инициатора в МБ.</summary>
    public static string DiscSpaceAnswer113(long hddSpaceMb, long storedMb) => $"113 disc_space:{hddSpaceMb};{storedMb}";

    /// <summary>Разбор 113.</summary>
    public static (long hddSpaceMb, long storedMb)? ParseDisc113(string line) =>
        Fields(line, "113 disc_space:", 2) is { } f && Num(f[0]) is long a && Num(f[1]) is long b ? (a, b) : null;

    /// <summary>Ответ 121 со списком узлов; второе значение — сколько узлов поместилось в строку.</summary>
    public static (string, int) IKnow(IReadOnlyList<HostInfo> hosts) => HostList("121 i_know:", hosts);

    /// <summary>Команда 122 со списком узлов инициатора; второе значение — сколько узлов поместилось.</summary>
    public static (string, int) ThxIKnow(IReadOnlyList<HostInfo> hosts) => HostList("122 thx_i_know:", hosts);

    static (string, int) HostList(string head, IReadOnlyList<HostInfo> hosts)
    {
        var sb = new StringBuilder(head);
        int sent = 0;
        foreach (var h in hosts)
        {
            var entry = $"{h.Hwid},{h.IpEx},{h.IpInt}";
            if (sb.Length + 1 + entry.Length > MaxLineLength - SignatureRoom) break;
            sb.Append(sent++ == 0 ? "" : ";").Append(entry);
        }
        return (sb.ToString(), sent);
    }

    /// <summary>Записи списка 121 (fromServer) или 122 без разбора; null — строка не такой список.</summary>
    public static List<string>? ParseHostList(string line, bool fromServer)
    {
        var head = fromServer ? "121 i_know:" : "122 thx_i_know:";
        if (!line.StartsWith(head, StringComparison.Ordinal)) return null;
        return line.Length == head.Length ? new List<string>() : line.Substring(head.Length).Split(';').ToList();
    }

    /// <summary>Запись «hwid,IPex,IPint» (пустой адрес — null); null — запись некорректна.</summary>
    public static HostInfo? ParseHostEntry(string entry)
    {
        var f = entry.Split(',');
        return f.Length == 3 && IsValidHwid(f[0]) && f.Skip(1).All(a => a.Length == 0 || IsHostAddress(a))
            ? new HostInfo(f[0], f[1].Length > 0 ? f[1] : null, f[2].Length > 0 ? f[2] : null)
            : null;
    }

    /// <summary>Команда 116: узел доступен через прокси proxyIp.</summary>
    public static string ViaProxy(string proxyIp) => "116 via_proxy:" + proxyIp;

    /// <summary>Адрес прокси из 116; null — некорректная команда.</summary>
    public static string? ParseViaProxy(string line) =>
        Fields(line, "116 via_proxy:", 1) is { } f && IsHostAddress(f[0]) ? f[0] : null;

    /// <summary>Эталонное задание 140 со строкой R.</summary>
    public static string CpuRequest(string payload) => "140 cpu_task:" + payload;

    /// <summary>Строка R из 140 (не длиннее 1024 символов); null — некорректная команда.</summary>
    public static string? ParseCpuRequest(string line) =>
        Fields(line, "140 cpu_task:", 1) is { } f && f[0].Length <= 1024 ? f[0] : null;

    /// <summary>Результат эталонного задания: SHA-512, применённый многократно к R, в шестнадцатеричном виде.</summary>
    public static string ComputeChallenge(string payload)
    {
        using var sha = SHA512.Create();
        var h = Encoding.UTF8.GetBytes(payload);
        for (int i = 0; i < ChallengeRounds; i++) h = sha.ComputeHash(h);
        return Convert.ToHexStringLower(h);
    }

    /// <summary>Ответ 141 с результатом эталонного задания.</summary>
    public static string CpuResponse(string result) => "141 cpu_result:" + result;

    /// <summary>Результат из 141; null — не ответ 141.</summary>
    public static string? ParseCpuResponse(string line) => Fields(line, "141 cpu_result:", 1)?[0];

    /// <summary>Размер в МБ с округлением вверх.</summary>
    public static long SizeInMbCeil(long bytes) => (bytes + 1048575) / 1048576;

    /// <summary>Запрос 200 TAKE_MY_FILE: место под файл-фрагмент в МБ.</summary>
    public static string TakeMyFile(long sizeMb) => "200 take_my_file:" + sizeMb;

    /// <summary>Размер в МБ из 200; null — некорректная команда.</summary>
    public static long? ParseTakeMyFile(string line) => Fields(line, "200 take_my_file:", 1) is { } f ? Num(f[0]) : null;

    /// <summary>Заголовок 202 FILE; за ним следуют ровно size байт.</summary>
    public static string FileHeader(string name, long size) => $"202 file:{name};{size}";

    /// <summary>Имя и размер из заголовка 202; null — не заголовок.</summary>
    public static (string name, long size)? ParseFileHeader(string line) =>
        Fields(line, "202 file:", 2) is { } f && Num(f[1]) is long size ? (f[0], size) : null;

    /// <summary>Запрос 252 на скачивание файла-фрагмента.</summary>
    public static string Download(string name, int number) => $"252 download:{name};{number}";

    /// <summary>Имя и номер из 252; null — некорректная команда.</summary>
    public static (string name, int number)? ParseDownload(string line) =>
        Fields(line, "252 download:", 2) is { } f && Int(f[1]) is int n ? (f[0], n) : null;

    /// <summary>Ответ 254: файла-фрагмента нет.</summary>
    public static string DownloadNotFound(string name) => "254 not_found:" + name;

    /// <summary>Ответ 255: файл-фрагмент не может быть отдан.</summary>
    public static string DownloadError(string name) => "255 download_error:" + name;

    /// <summary>Запрос 250: поиск файлов-фрагментов пользователя.</summary>
    public static string SearchRequest(string userId) => "250 search:" + userId;

    /// <summary>user_id (32 шестнадцатеричных символа) из 250; null — некорректная команда.</summary>
    public static string? ParseSearchRequest(string line) =>
        Fields(line, "250 search:", 1) is { } f && Hex(f[0], 32) ? f[0] : null;

    /// <summary>Строка результата поиска 251: имя и номер файла-фрагмента.</summary>
    public static string SearchResult(string name, int number) => $"251 search_result:{name};{number}";

    /// <summary>Имя и номер из строки результата 251; null — не такая строка.</summary>
    public static (string name, int number)? ParseSearchResult(string line) =>
        Fields(line, "251 search_result:", 2) is { } f && Int(f[1]) is int n ? (f[0], n) : null;

    /// <summary>Запрос 300: SHA-512 участков длиной s по смещениям positions.</summary>
    public static string Verification(string fragName, int s, long[] positions) =>
        $"300 verify:{fragName};{s};{string.Join(",", positions)}";

    /// <summary>Разбор 300; s и число смещений ограничены 64 (под них выделяется память).</summary>
    public static (string name, int s, long[] positions)? ParseVerification(string line)
    {
        if (Fields(line, "300 verify:", 3) is not { } f || Int(f[1]) is not int s || s is < 1 or > 64) return null;
        var p = f[2].Split(',').Select(Num).ToArray();
        return p.Length <= 64 && p.All(x => x != null) ? (f[0], s, p.Select(x => x!.Value).ToArray()) : null;
    }

    /// <summary>Ответ 301 с хешем участков.</summary>
    public static string VerificationResult(string hash) => "301 verify_result:" + hash;

    /// <summary>Хеш из 301 без изменений; null — не ответ 301.</summary>
    public static string? ParseVerificationResult(string line) => Fields(line, "301 verify_result:", 1)?[0];

    /// <summary>CommandString — подписываемый владельцем текст удаления файла-фрагмента.</summary>
    public static string DeleteCommandString(string fragName) => "delete " + fragName;

    /// <summary>Запрос 220 на удаление с подписью CommandString.</summary>
    public static string Delete(string userId, string fragName, string commandString, byte[] signature) =>
        $"220 delete:{userId};{fragName};{commandString};{Convert.ToBase64String(signature)}";

    /// <summary>Разбор 220; null — некорректная команда.</summary>
    public static (string userId, string name, string commandString, byte[] signature)? ParseDelete(string line) =>
        Fields(line, "220 delete:", 4) is { } f && B64(f[3]) is { } sig ? (f[0], f[1], f[2], sig) : null;

    /// <summary>Ответ 221: файл-фрагмент удалён.</summary>
    public static string DeleteApproved(string userId, string name) => $"221 deleted:{userId};{name}";

    /// <summary>user_id и имя из 221; null — не ответ 221.</summary>
    public static (string userId, string name)? ParseDeleteApproved(string line) =>
        Fields(line, "221 deleted:", 2) is { } f ? (f[0], f[1]) : null;

    /// <summary>Запись файла-кеша запросов удаления: HWID узла и строка 220.</summary>
    public static string QueryCacheRecord(string node, string line) => node + ";" + line;

    /// <summary>(HWID, строка 220, user_id, имя файла-фрагмента); null — запись не соответствует ABC_protocol.</summary>
    public static (string hwid, string line, string userId, string fragName)? ParseQueryCacheRecord(string record)
    {
        int i = record.IndexOf(';');
        return i > 0 && IsValidHwid(record.Substring(0, i)) && ParseDelete(record.Substring(i + 1)) is { } d
            ? (record.Substring(0, i), record.Substring(i + 1), d.userId, d.name)
            : null;
    }

    const string CacheNameFormat = "'query_cache_'yyyyMMdd_HHmmss'.tmp'";

    /// <summary>Имя файла-кеша по времени его создания (с точностью до секунды).</summary>
    public static string QueryCacheFileName(DateTime created) => created.ToString(CacheNameFormat, CultureInfo.InvariantCulture);

    /// <summary>Время создания из имени файла-кеша; null — имя не такого вида.</summary>
    public static DateTime? ParseQueryCacheFileName(string fileName) =>
        DateTime.TryParseExact(fileName, CacheNameFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

    /// <summary>Регистрация 001 на прокси: HWID, открытый ключ и серый адрес, если есть.</summary>
    public static string ProxyListen(string hwid, string openKey, string? greyIp) =>
        $"001 listen:{hwid};{openKey}" + (greyIp is null ? "" : ";" + greyIp);

    /// <summary>Версия прокси из 002 (без версии — 1); null — регистрация не подтверждена.</summary>
    public static int? ParseProxyListening(string line) =>
        line == "002 listening" ? 1 : Fields(line, "002 listening:", 1) is { } f ? Int(f[0]) : null;

    /// <summary>Ответ 004 на «003 probe»: доступен ли порт 45001 извне и внешний адрес.</summary>
    public static (bool Available, string ExternalIp)? ParseProbeResult(string line) =>
        Fields(line, "004 probe_result:", 2) is { } f && f[0] is "open" or "closed" && IsValidIPv4(f[1]) ? (f[0] == "open", f[1]) : null;

    /// <summary>Входящий сеанс 020 «sid;hwid;ip=адрес» (HWID и ip= могут отсутствовать); null — некорректная команда.</summary>
    public static (string Sid, string? Hwid, string? Ip)? ParseProxyIncoming(string line)
    {
        const string head = "020 incoming:";
        if (!line.StartsWith(head, StringComparison.Ordinal)) return null;
        var f = line.Substring(head.Length).Split(';');
        string? ip = f.Length == 3 && f[2].StartsWith("ip=", StringComparison.Ordinal) ? f[2].Substring(3) : null;
        return f[0].Length > 0 && f.Length <= 3 && (f.Length < 3 || IsValidIPv4(ip))
            ? (f[0], f.Length > 1 && f[1].Length > 0 ? f[1] : null, ip)
            : null;
    }

    /// <summary>Команда 021: соединение данных для сеанса sid.</summary>
    public static string ProxyData(string sid, string ownHwid) => $"021 data:{sid};{ownHwid}";

    /// <summary>010: исходящий сеанс через прокси с узлом targetHwid; прокси отвечает «011 connected».</summary>
    public static string ProxyConnect(string targetHwid, string ownHwid) => $"010 connect:{targetHwid};{ownHwid}";

    /// <summary>Адрес прокси из настроек без пробелов в нижнем регистре; null — пусто или не имя узла/IPv4.</summary>
    public static string? NormalizeProxyHost(string? host) =>
        host?.Trim().ToLowerInvariant() is { Length: > 0 } h && Uri.CheckHostName(h) is UriHostNameType.Dns or UriHostNameType.IPv4 ? h : null;

    // Four decimal octets 0..255 without signs, spaces or leading zeros.
    static byte[]? Octets(string? s)
    {
        var p = s?.Split('.');
        if (p is not { Length: 4 }) return null;
        var b = new byte[4];
        for (int i = 0; i < 4; i++)
            if (p[i].Length > 1 && p[i][0] == '0' || !byte.TryParse(p[i], NumberStyles.None, CultureInfo.InvariantCulture, out b[i]))
                return null;
        return b;
    }

    /// <summary>Строгая запись IPv4: четыре десятичных октета.</summary>
    public static bool IsValidIPv4(string? s) => Octets(s) != null;

    /// <summary>HWID версии 1.5.5+: SHA-256 в виде 64 шестнадцатеричных символов.</summary>
    public static bool IsValidHwid(string? s) => Hex(s, 64);

    /// <summary>Серый адрес: 10/8, 172.16/12, 192.168/16, 100.64/10 (CGNAT), 169.254/16.</summary>
    public static bool IsGreyIPv4(string? ip) => Octets(ip) is { } b &&
        (b[0] == 10 || b[0] == 172 && (b[1] & 0xF0) == 16 || b[0] == 192 && b[1] == 168 ||
         b[0] == 100 && (b[1] & 0xC0) == 64 || b[0] == 169 && b[1] == 254);

    /// <summary>Может ли адрес быть адресом узла: не 0/8, не loopback, не multicast и не зарезервированный.</summary>
    public static bool IsHostAddress(string? ip) => Octets(ip) is { } b && b[0] != 0 && b[0] != 127 && b[0] < 224;

    /// <summary>Совпадает ли адрес по маске с одной из сетей интерфейсов узла.</summary>
    public static bool IsInLocalLan(string ip) => Octets(ip) is { } b && LocalNetworks().Any(n =>
        Octets(n.Ip) is { } a && Octets(n.Mask) is { } m && Enumerable.Range(0, 4).All(i => (a[i] & m[i]) == (b[i] & m[i])));

    /// <summary>IPv4-адреса и маски работающих интерфейсов (кроме loopback) в порядке перечисления.</summary>
    public static IReadOnlyList<(string Ip, string Mask)> LocalNetworks()
    {
        try
        {
            // IPv4Mask, not PrefixLength: Mono does not implement the latter.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => (a.Address.ToString(), a.IPv4Mask.ToString())).ToList();
        }
        catch (NetworkInformationException) { return []; }
    }

    /// <summary>Текст для журнала: управляющие символы заменены пробелами, длина не больше max.</summary>
    public static string Shorten(string? s, int max = 100)
    {
        if (s is null) return "(нет)";
        var t = new string(s.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        return t.Length <= max ? t : t.Substring(0, max) + "…";
    }

    /// <summary>Начало HWID для журнала.</summary>
    public static string ShortHwid(string hwid) => hwid.Length <= 8 ? hwid : hwid.Substring(0, 8);

    /// <summary>Код команды: текст до первого пробела или «;».</summary>
    public static string CodeOf(string line)
    {
        int i = line.IndexOfAny([' ', ';']);
        return i < 0 ? line : line.Substring(0, i);
    }

    /// <summary>Строка завершения сеанса.</summary>
    public static bool IsBye(string line) => line == Bye;

    /// <summary>Требует ли запрос подписи (по коду команды): все запросы после рукопожатия, кроме 130.</summary>
    public static bool NeedsSignature(string line) =>
        CodeOf(line) is "110" or "113" or "116" or "120" or "122" or "129" or "140" or "200" or "202" or "220" or "250" or "252" or "300";

    /// <summary>Команда без подписи и подпись; null — подписи нет или она не в base64.</summary>
    public static (string command, byte[] signature)? SplitSignature(string line)
    {
        int i = line.LastIndexOf(SigSep, StringComparison.Ordinal);
        return i >= 0 && B64(line.Substring(i + SigSep.Length)) is { } sig ? (line.Substring(0, i), sig) : null;
    }

    /// <summary>Строка с подписью.</summary>
    public static string WithSignature(string line, byte[] signature) => line + SigSep + Convert.ToBase64String(signature);

    /// <summary>
    /// TCP-соединение ABC_protocol: строки (UTF-8, CRLF) и двоичные данные в одном потоке байтов.
    /// Чтение строки по частям времени не теряет уже пришедших байтов.
    /// </summary>
    public sealed class Connection : IAsyncDisposable
    {
        readonly TcpClient _client;
        readonly NetworkStream _stream;
        readonly byte[] _buf = new byte[65536];
        int _pos, _len;                               // unread bytes are _buf[_pos.._len)
        readonly MemoryStream _line = new();          // the part of a line read so far
        Task<int>? _pending;                          // a read that outlived a timed-out wait

        /// <summary>Соединение на принятом или установленном сокете.</summary>
        public Connection(TcpClient client)
        {
            _client = client;
            // Pairs of lines such as 111 + 112 must not wait for a delayed ACK.
            client.NoDelay = true;
            _stream = client.GetStream();
            RemoteIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            LocalIp = (client.Client.LocalEndPoint as IPEndPoint)?.Address.ToString();
            RemoteIpKnown = true;
        }

        /// <summary>Подключение по TCP к ip:port за время <see cref="Timeout"/>.</summary>
        public static async Task<Connection> ConnectAsync(string ip, CancellationToken ct = default, int port = 45001)
        {
            var client = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                await Within(client.ConnectAsync(IPAddress.Parse(ip), port), Timeout, ct, $"подключение к {ip}:{port}");
                return new Connection(client);
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        // Waits for t at most timeout; t keeps running after a TimeoutException, so no data is lost.
        static async Task Within(Task t, TimeSpan timeout, CancellationToken ct, string what)
        {
            var wait = timeout > TimeSpan.Zero ? timeout : TimeSpan.Zero;
            try { await t.WaitAsync(wait, ct); }
            catch (TimeoutException) { throw new TimeoutException($"{what}: нет ответа за {wait.TotalSeconds:0.#} с"); }
        }

        /// <summary>Метка собеседника для журнала: адрес и начало HWID.</summary>
        public string Peer => PeerHwid is null ? RemoteIp : $"{RemoteIp} [{ShortHwid(PeerHwid)}]";
        /// <summary>Адрес собеседника; для сеанса через прокси без ip= — адрес прокси.</summary>
        public string RemoteIp { get; private set; }
        /// <summary>Известен ли настоящий адрес собеседника.</summary>
        public bool RemoteIpKnown { get; private set; }
        /// <summary>Локальный адрес соединения.</summary>
        public string? LocalIp { get; }
        /// <summary>Соединение идёт через прокси.</summary>
        public bool ViaProxy { get; private set; }
        /// <summary>HWID инициатора из команды 020 прокси.</summary>
        public string? ProxyFrom { get; private set; }
        /// <summary>Ключ источника для лимитов: адрес, а без него — прокси и HWID из 020.</summary>
        public string LimitKey => RemoteIpKnown ? RemoteIp : $"{RemoteIp}/{ProxyFrom}";
        /// <summary>Собеседник прислал bye.</summary>
        public bool PeerSaidBye { get; private set; }
        /// <summary>HWID собеседника после рукопожатия.</summary>
        public string? PeerHwid { get; set; }
        /// <summary>Открытый ключ собеседника (base64 SPKI) для проверки подписей.</summary>
        public string? PeerKey { get; set; }
        /// <summary>Собеседник есть в topo.</summary>
        public bool PeerInTopo { get; set; }
        /// <summary>Зарезервировано последним 200 TAKE_MY_FILE, байт.</summary>
        public long UploadReservedBytes { get; set; }
        /// <summary>Подпись запросов: строка → строка с подписью.</summary>
        public Func<string, string>? RequestSigner { get; set; }

        /// <summary>Строка с подписью, если подпись задана.</summary>
        public string SignRequest(string line) => RequestSigner?.Invoke(line) ?? line;

        /// <summary>Отмечает входящий сеанс через прокси proxyIp: адрес инициатора ip (null — неизвестен) и его HWID.</summary>
        public void MarkProxied(string proxyIp, string? ip, string? from)
        {
            ViaProxy = true;
            ProxyFrom = from;
            RemoteIp = ip ?? proxyIp;
            RemoteIpKnown = ip != null;
        }

        /// <summary>Следующая строка за время <see cref="Timeout"/>; null — соединение закрыто.</summary>
        public Task<string?> ReadLineAsync(CancellationToken ct) => ReadLineAsync(Timeout, ct);

        /// <summary>Следующая строка; TimeoutException, если целиком она не пришла за timeout.</summary>
        public async Task<string?> ReadLineAsync(TimeSpan timeout, CancellationToken ct)
        {
            var started = DateTime.UtcNow;
            while (true)
            {
                int nl = Array.IndexOf(_buf, (byte)'\n', _pos, _len - _pos);
                int end = nl < 0 ? _len : nl;
                _line.Write(_buf, _pos, end - _pos);
                _pos = nl < 0 ? _len : nl + 1;
                if (_line.Length > MaxLineLength)
                    throw new ProtocolException($"{Peer}: строка длиннее {MaxLineLength} байт");
                if (nl >= 0)
                {
                    var line = Encoding.UTF8.GetString(_line.GetBuffer(), 0, (int)_line.Length).TrimEnd('\r');
                    _line.SetLength(0);
                    if (IsBye(line)) PeerSaidBye = true;
                    return line;
                }
                if (await FillAsync(timeout - (DateTime.UtcNow - started), ct) == 0) return null;
            }
        }

        // Refills the empty buffer; 0 means end of stream.
        async Task<int> FillAsync(TimeSpan timeout, CancellationToken ct)
        {
            _pending ??= _stream.ReadAsync(_buf, 0, _buf.Length);
            await Within(_pending, timeout, ct, Peer);
            _pos = 0;
            _len = _pending.Result;
            _pending = null;
            return _len;
        }

        /// <summary>Пишет строку; без явного signed запрос, требующий подписи, подписывается.</summary>
        public async Task WriteLineAsync(string line, CancellationToken ct, bool? signed = null)
        {
            if (signed is null && RequestSigner != null && NeedsSignature(line)) line = RequestSigner(line);
            var b = Encoding.UTF8.GetBytes(line + "\r\n");
            await _stream.WriteAsync(b, 0, b.Length, ct);
        }

        /// <summary>Копирует в destination ровно count байт, следующих за последней строкой.</summary>
        public async Task ReadBinaryAsync(Stream destination, long count, CancellationToken ct)
        {
            while (count > 0)
            {
                if (_pos == _len && await FillAsync(Timeout, ct) == 0)
                    throw new EndOfStreamException($"{Peer}: соединение закрыто до конца данных");
                int n = (int)Math.Min(count, _len - _pos);
                await destination.WriteAsync(_buf, _pos, n, ct);
                _pos += n;
                count -= n;
            }
        }

        /// <summary>Отправляет ровно count байт из source.</summary>
        public async Task WriteBinaryAsync(Stream source, long count, CancellationToken ct)
        {
            var b = new byte[65536];
            while (count > 0)
            {
                int n = await source.ReadAsync(b, 0, (int)Math.Min(b.Length, count), ct);
                if (n == 0) throw new EndOfStreamException("источник короче заявленного размера");
                await _stream.WriteAsync(b, 0, n, ct);
                count -= n;
            }
        }

        /// <summary>Отправляет bye; ошибка только записывается в журнал log.</summary>
        public async Task SendByeAsync(Action<string>? log)
        {
            try { await Within(WriteLineAsync(Bye, default, false), Timeout, default, Peer); }
            catch (Exception ex) { log?.Invoke($"ОШИБКА СЕТИ (bye, {Peer}): {ex.GetType().Name}: {ex.Message}"); }
        }

        /// <summary>Ждёт bye собеседника (не дольше <see cref="Timeout"/>), прочие строки отбрасываются.</summary>
        public async Task WaitPeerByeAsync()
        {
            var until = DateTime.UtcNow + Timeout;
            try
            {
                while (!PeerSaidBye && until - DateTime.UtcNow is { } left && left > TimeSpan.Zero
                       && await ReadLineAsync(left, default) != null) { }
            }
            catch (Exception) { }   // a timeout or a broken connection ends the wait
        }

        /// <summary>Закрывает соединение (bye не отправляется).</summary>
        public ValueTask DisposeAsync()
        {
            _client.Dispose();
            return default;
        }
    }
}
