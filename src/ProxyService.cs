/*
 * Keeps this node reachable for incoming sessions through a relay on port 45002 when its own port
 * 45001 may not be reachable from outside, and opens outgoing sessions through such a relay.
 * StartAsync loads the host and mode from storage and runs LoopAsync in the background. The loop
 * waits for login, resolves the relay address through a shared cache, decides in Auto mode whether
 * the relay is needed, and then holds a control connection whose 020 notices each start a separate
 * glued connection handed to IncomingSession. ApplySettingsAsync and CheckAsync interrupt the loop
 * by swapping and cancelling the shared _wake source. Relay addresses that answered or stayed
 * silent are remembered so that incoming addresses can be classified without new lookups.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using static GARDAFEN.Protocol;

namespace GARDAFEN;

public sealed class ProxyService
{
    /// <summary>
    /// Off never uses the relay, Manual always registers, and Auto asks DecideAutoAsync and repeats
    /// that decision every AutoRecheckInterval; the value is stored as an int, and StartAsync falls
    /// back to Auto for anything outside Off..Auto.
    /// </summary>
    public enum Mode { Off, Manual, Auto }

    const string DefaultHost = "proxy.example";

    /// <summary>
    /// A successful lookup is served from cache for 10 minutes and a failed one for 1 minute, so a
    /// DNS outage is retried sooner than a good address is refreshed.
    /// </summary>
    static readonly TimeSpan ResolveCacheTime = TimeSpan.FromMinutes(10);
    static readonly TimeSpan ResolveFailCacheTime = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Governs both the sleep while no relay is needed and the background recheck inside an open
    /// control connection.
    /// </summary>
    static readonly TimeSpan AutoRecheckInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// How long MayBeProxy skips an address after nothing answered on its port 45002.
    /// </summary>
    static readonly TimeSpan NotProxyCacheTime = TimeSpan.FromHours(1);
    /// <summary>
    /// Backoff doubles from 1 s and is capped: 1, 2, 4, …, 128, 256, then 300 s for every further
    /// failure.
    /// </summary>
    static readonly TimeSpan FirstReconnectDelay = TimeSpan.FromSeconds(1);
    static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromSeconds(300);
    static readonly TimeSpan NotReadyPoll = TimeSpan.FromSeconds(5);
    // обмен узлами с прокси — с запасом в секунду к допустимому интервалу
    static readonly TimeSpan ExchangeInterval = Protocol.HostExchangeInterval + TimeSpan.FromSeconds(1);
    static readonly TimeSpan ExchangeReplyWait = Protocol.MaxLineTime;
    /// <summary>
    /// Each read on the control connection waits at most this long, so timers for ping, exchange
    /// and recheck are checked about once a second even when the relay is silent.
    /// </summary>
    static readonly TimeSpan ReadSlice = TimeSpan.FromSeconds(1);
    /// <summary>
    /// After a 005 rate-limit reply the probe is repeated once after this wait.
    /// </summary>
    static readonly TimeSpan ProbeRetryDelay = Protocol.HostExchangeInterval + TimeSpan.FromSeconds(1);

    readonly StorageService _service;
    readonly Action<string> _log;
    /// <summary>
    /// Address → time when nothing answered on 45002; written by ConnectViaProxyAsync in probe
    /// mode, read by MayBeProxy.
    /// </summary>
    readonly ConcurrentDictionary<string, DateTime> _notProxy = new();
    /// <summary>
    /// Used as a set (values ignored) of addresses that accepted a registration or a connect;
    /// entries are only added, and IsProxyAddressAsync trusts them without DNS.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> _knownProxies = new();
    /// <summary>
    /// Running incoming-session tasks, used as a set for the limit of 16 and for StopAsync to wait
    /// on.
    /// </summary>
    readonly ConcurrentDictionary<Task, byte> _incoming = new();
    readonly SemaphoreSlim _resolveLock = new(1, 1);

    CancellationTokenSource? _cts;
    Task? _loop;
    /// <summary>
    /// Cached Auto decision and the time it was made; MinValue forces a fresh decision on the next
    /// NeedAutoAsync.
    /// </summary>
    bool _autoNeed;
    volatile string _host = DefaultHost;
    volatile int _mode = (int)Mode.Auto;
    volatile string? _activeProxyIp;
    // Boxed so that a reader outside _resolveLock never sees host, address and time of different lookups.
    volatile StrongBox<(string Host, string? Ip, DateTime At)> _resolved = new(("", null, DateTime.MinValue));
    /// <summary>
    /// Replaced and cancelled to cut short the current sleep or control session; LoopAsync reads
    /// its token at the top of each iteration, so a fresh source is in place for the next one.
    /// </summary>
    CancellationTokenSource _wake = new();
    DateTime _autoCheckedAt = DateTime.MinValue;

    /// <summary>
    /// Set from outside; DecideAutoAsync uses them only when the relay probe gave no answer.
    /// </summary>
    public volatile bool UpnpMapped;
    public volatile string? UpnpExternalIp;

    /// <summary>
    /// Changes only through SetStatus, which raises StatusChanged only when the text actually
    /// differs.
    /// </summary>
    public string Status { get; private set; } = "не запущено";
    public event Action<string>? StatusChanged;

    public ProxyService(StorageService service, Action<string> log)
    {
        _service = service;
        _log = log;
    }

    public string Host => _host;
    public Mode CurrentMode => (Mode)_mode;
    public string? ActiveProxyIp => _activeProxyIp;

    // сеанс на входящем соединении через прокси ведёт сервер, ProxyService лишь принимает 020 и склеивает соединение
    public Func<Connection, Task>? IncomingSession { get; set; }

    public async Task StartAsync()
    {
        // A second call is ignored once the loop task exists.
        if (_loop != null) return;
        var settings = await _service.Db.GetProxySettingsAsync();
        _host = Protocol.NormalizeProxyHost(settings.Host) ?? DefaultHost;
        // A stored value of 5 or a null value both fail the range pattern and give Auto.
        _mode = settings.Mode is >= (int)Mode.Off and <= (int)Mode.Auto ? settings.Mode.Value : (int)Mode.Auto;
        _log($"Прокси: {_host}, режим — {ModeText(CurrentMode)}");
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(() => LoopAsync(ct));
    }

    public async Task StopAsync()
    {
        if (_cts == null) return;
        try
        {
            _cts.Cancel();
            // WhenAny bounds the wait to twice Protocol.Timeout for the loop and then one
            // Protocol.Timeout for incoming sessions, and it does not rethrow their faults.
            if (_loop != null) await Task.WhenAny(_loop, Task.Delay(Protocol.Timeout * 2));
            await Task.WhenAny(Task.WhenAll(_incoming.Keys), Task.Delay(Protocol.Timeout));
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА СЕТИ (остановка работы через прокси): {ex.GetType().Name}: {ex.Message}");
        }
        SetStatus("остановлено");
    }

    // новые хост и режим обязаны пережить рестарт — сначала хранилище, затем память
    public async Task<bool> ApplySettingsAsync(string host, Mode mode)
    {
        // Storage is written first; if that fails the in-memory host and mode stay as they were
        // and false is returned.
        if (!await _service.Db.SetProxySettingsAsync(host, (int)mode)) return false;
        _host = host;
        _mode = (int)mode;
        // Clearing the Auto timestamp and the resolve cache makes the next loop pass look up the
        // new host and decide afresh.
        _autoCheckedAt = DateTime.MinValue;
        _resolved = new(("", null, DateTime.MinValue));
        _log($"Прокси: настройки изменены — {host}, режим — {ModeText(mode)}");
        // цикл работы с прокси переоценивается при любом изменении
        Interlocked.Exchange(ref _wake, new CancellationTokenSource()).Cancel();
        return true;
    }

    // проверка доступности прокси пробным соединением
    public async Task<(bool Ok, string Text)> CheckAsync(string host)
    {
        // Only a check of the host now in use may change Status or wake the loop.
        bool current = host == _host;
        string? ip = null;
        Connection? c = null;
        try
        {
            // A literal IPv4 host skips DNS; otherwise the first resolved address that passes
            // IsHostAddress is used.
            if (Protocol.IsValidIPv4(host)) ip = host;
            else
            {
                using var dns = new CancellationTokenSource(Protocol.Timeout);
                var addrs = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, dns.Token);
                ip = addrs.Select(a => a.ToString()).FirstOrDefault(Protocol.IsHostAddress);
            }
            if (ip == null) throw new ProtocolException("нет IPv4-адреса");
            using var cts = new CancellationTokenSource(Protocol.Timeout);
            // A completed TCP connect counts as success; apart from the closing bye in finally no
            // protocol exchange takes place.
            c = await Connection.ConnectAsync(ip, cts.Token, 45002);
            var text = $"прокси {host} ({ip}:45002) доступен";
            _log($"Проверка прокси: {text}");
            // A reachable current relay while none is registered wakes the loop, so it reconnects
            // now instead of waiting out the backoff.
            if (current && _activeProxyIp == null)
                Interlocked.Exchange(ref _wake, new CancellationTokenSource()).Cancel();
            return (true, text);
        }
        catch (Exception ex)
        {
            var text = $"нет связи с прокси {host}: {ex.Message}";
            _log($"ОШИБКА СЕТИ (проверка прокси {host}): {ex.GetType().Name}: {ex.Message}");
            // A failure is shown in Status only for the current host, while nothing is registered
            // and the relay is in use.
            if (current && _activeProxyIp == null && CurrentMode != Mode.Off) SetStatus(text);
            return (false, text);
        }
        finally
        {
            // The test connection is always closed, and errors while closing are logged rather
            // than thrown.
            if (c != null) { try { await c.SendByeAsync(_log); await c.DisposeAsync(); } catch (Exception ex) { _log($"ОШИБКА СЕТИ (проверка прокси {host}): {ex.GetType().Name}: {ex.Message}"); } }
        }
    }

    public static string ModeText(Mode mode) => mode switch
    {
        Mode.Off => "не использовать",
        Mode.Manual => "всегда",
        _ => "автоматически"
    };

    void SetStatus(string text)
    {
        if (Status == text) return;
        Status = text;
        StatusChanged?.Invoke(text);
    }

    // адрес прокси кэшируется: удачный ответ — на 10 минут, неудачный — на минуту
    public async Task<string?> ResolveAsync(CancellationToken ct)
    {
        // The host is read once so both cache checks and the lookup refer to the same value even
        // if settings change meanwhile.
        var host = _host;
        if (Protocol.IsValidIPv4(host)) return host;

        // Checked once without the lock and again under it; example: a success stored at 12:00 is
        // returned until 12:10, a failure (Ip null) until 12:01.
        var c = _resolved.Value;
        if (c.Host == host && DateTime.UtcNow - c.At < (c.Ip != null ? ResolveCacheTime : ResolveFailCacheTime)) return c.Ip;

        // одновременные вызовы не повторяют один и тот же запрос DNS
        await _resolveLock.WaitAsync(ct);
        try
        {
            c = _resolved.Value;
            if (c.Host == host && DateTime.UtcNow - c.At < (c.Ip != null ? ResolveCacheTime : ResolveFailCacheTime)) return c.Ip;

            string? ip = null;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(Protocol.Timeout);
                var addrs = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cts.Token);
                ip = addrs.Select(a => a.ToString()).FirstOrDefault(Protocol.IsHostAddress);
                if (ip == null) _log($"ОШИБКА СЕТИ (адрес прокси {host}): нет IPv4-адреса");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _log($"ОШИБКА СЕТИ (адрес прокси {host}): DNS не ответил за {Protocol.Timeout.TotalSeconds:0} с");
            }
            catch (Exception ex) when (ex is SocketException or ArgumentException)
            {
                _log($"ОШИБКА СЕТИ (адрес прокси {host}): {ex.GetType().Name}: {ex.Message}");
            }
            // Logged only when the address differs from the previously cached one.
            if (ip != null && ip != c.Ip) _log($"Прокси {host}: адрес {ip}");
            // A new box is published each time, so lock-free readers see host, address and time of
            // one lookup together.
            _resolved = new((host, ip, DateTime.UtcNow));
            return ip;
        }
        finally
        {
            _resolveLock.Release();
        }
    }

    // является ли входящий адрес адресом прокси
    public async Task<bool> IsProxyAddressAsync(string ip)
    {
        // In Off mode no incoming address is treated as a relay.
        if (CurrentMode == Mode.Off) return false;
        if (_knownProxies.ContainsKey(ip)) return true;
        // With CancellationToken.None any failure, including DNS errors not caught in
        // ResolveAsync, is logged and answered with false.
        try { return await ResolveAsync(CancellationToken.None) == ip; }
        catch (Exception ex) { _log($"ОШИБКА СЕТИ (адрес прокси {_host}): {ex.GetType().Name}: {ex.Message}"); return false; }
    }

    // не проверять IP, уже проверенные на порт прокси, кэш хранится час
    public bool MayBeProxy(string ip) =>
        CurrentMode != Mode.Off &&
        (!_notProxy.TryGetValue(ip, out var checkedAt) || DateTime.UtcNow - checkedAt >= NotProxyCacheTime);

    /// <summary>
    /// Within AutoRecheckInterval of the last decision the cached answer is returned without any
    /// network traffic.
    /// </summary>
    async Task<bool> NeedAutoAsync(string? proxyIp, CancellationToken ct)
    {
        if (DateTime.UtcNow - _autoCheckedAt < AutoRecheckInterval) return _autoNeed;
        bool need = await DecideAutoAsync(proxyIp, ct);
        _autoNeed = need;
        _autoCheckedAt = DateTime.UtcNow;
        return need;
    }

    // сначала порт проверяется через прокси (003 probe, при ограничении частоты — один повтор);
    // без ответа — эвристика: белый IP на интерфейсах или открытый по UPnP порт
    async Task<bool> DecideAutoAsync(string? proxyIp, CancellationToken ct)
    {
        // Up to two probe attempts, the second only after a 005 rate-limit reply; a null proxyIp
        // goes straight to the heuristic.
        if (proxyIp != null)
        {
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                _log($"▶ Прокси: проверка доступности порта 45001 извне (003 probe через {proxyIp})");
                try
                {
                    var (result, retryLater) = await ProbeAsync(proxyIp, ct);
                    if (result != null)
                    {
                        _log(result.Value.Available
                            ? $"Порт 45001 доступен извне по {result.Value.ExternalIp} — прокси не нужен"
                            : $"Порт 45001 недоступен извне (внешний адрес {result.Value.ExternalIp}) — работа через прокси");
                        // The relay is needed exactly when the relay reports port 45001 as
                        // unavailable.
                        return !result.Value.Available;
                    }
                    // A reply that is neither a result nor 005 ends probing at once and falls
                    // through to the heuristic.
                    if (!retryLater) break;
                    // Only the first attempt waits; after the second the loop ends and the
                    // heuristic decides.
                    if (attempt == 1) await Task.Delay(ProbeRetryDelay, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Cancellation of ct propagates; any other probe error ends probing and the
                    // heuristic decides.
                    _log($"ОШИБКА СЕТИ (003 probe, {proxyIp}): {ex.GetType().Name}: {ex.Message}");
                    break;
                }
            }
        }
        // True when any interface address is a host address and not grey.
        bool whiteNetworks = StorageService.GetOwnIps().Any(ip => Protocol.IsHostAddress(ip) && !Protocol.IsGreyIPv4(ip));
        var upnpIp = UpnpExternalIp;
        // A UPnP mapping counts when its external address is unknown or not grey; a mapping whose
        // external address is grey does not.
        bool upnpReachable = UpnpMapped && (upnpIp == null || !Protocol.IsGreyIPv4(upnpIp));
        // The relay is needed only when neither a white interface address nor a usable UPnP
        // mapping exists.
        bool needProxy = !whiteNetworks && !upnpReachable;
        _log($"Прокси: порт не проверен прокси; белый IP на интерфейсах — {(whiteNetworks ? "есть" : "нет")}, " +
             $"UPnP — {(upnpReachable ? "порт открыт" : "порт не открыт")} → {(needProxy ? "работа через прокси" : "прокси не нужен")}");
        return needProxy;
    }

    // null с RetryLater — прокси ограничил частоту проверок (005), проверку стоит повторить
    async Task<((bool Available, string ExternalIp)?, bool RetryLater)> ProbeAsync(string proxyIp, CancellationToken ct)
    {
        // await using disposes the connection after the finally block has exchanged byes.
        await using var c = await Connection.ConnectAsync(proxyIp, ct, 45002);
        try
        {
            await c.WriteLineAsync("003 probe", ct, false);
            var reply = await c.ReadLineAsync(ct);
            var parsed = reply != null ? Protocol.ParseProbeResult(reply) : null;
            if (parsed != null) return (parsed, false);
            // Only this exact reply asks for a retry; any other unparsed reply, or null, means the
            // probe is unsupported.
            bool retryLater = reply == "005 probe_rate_limited";
            _log(retryLater
                ? $"Прокси {proxyIp}: 005 probe_rate_limited — повтор проверки через {ProbeRetryDelay.TotalSeconds:0} с"
                : "Прокси " + proxyIp + " не поддерживает 003 probe: " + Protocol.Shorten(reply, 200));
            return (null, retryLater);
        }
        finally
        {
            await c.SendByeAsync(null);
            // Waits for the relay's bye unless it already arrived while reading.
            if (!c.PeerSaidBye) await c.WaitPeerByeAsync();
        }
    }

    /// <summary>
    /// Each pass checks readiness and mode, resolves, decides, and runs one control session;
    /// failures sleep with backoff, a wake restarts at once, and ct ends the loop.
    /// </summary>
    async Task LoopAsync(CancellationToken ct)
    {
        var delay = FirstReconnectDelay;
        while (!ct.IsCancellationRequested)
        {
            // The token belongs to this iteration; a later replacement of _wake does not affect
            // it.
            var wake = _wake.Token;
            try
            {
                // Nothing is attempted until a hardware id and key are known and the network is
                // not blocked; this is polled every 5 s or on wake.
                if (_service.Hwid == null || _service.OpenKey == null || _service.NetworkBlocked)
                {
                    SetStatus(_service.NetworkBlocked
                        ? "сеть заблокирована до обновления"
                        : "ожидание входа пользователя");
                    await SleepAsync(NotReadyPoll, wake, ct);
                    continue;
                }
                if (CurrentMode == Mode.Off)
                {
                    SetStatus("не используется");
                    // до смены режима или адреса (они будят wake)
                    await SleepAsync(System.Threading.Timeout.InfiniteTimeSpan, wake, ct);
                    continue;
                }
                string? ip = await ResolveAsync(ct);
                // Manual always needs the relay; Auto uses the cached or freshly computed
                // decision.
                bool need = CurrentMode == Mode.Auto ? await NeedAutoAsync(ip, ct) : true;
                if (!need)
                {
                    SetStatus("не требуется: порт доступен извне");
                    await SleepAsync(AutoRecheckInterval, wake, ct);
                    continue;
                }
                // Backoff resets only when registration succeeded; a null address or a failed
                // session falls through to the backoff sleep.
                if (ip != null && await RunControlAsync(ip, wake, ct)) delay = FirstReconnectDelay;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || wake.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // Cancellation by StopAsync or by wake is swallowed above; every other error is
                // logged and leads to backoff.
                _log($"ОШИБКА СЕТИ (прокси {_host}): {ex.GetType().Name}: {ex.Message}");
            }
            if (ct.IsCancellationRequested) break;
            // A wake restarts at once with the shortest delay.
            if (wake.IsCancellationRequested)
            {
                delay = FirstReconnectDelay;
                continue;
            }
            // Also reached after a registered session ends, in which case delay was just reset to
            // 1 s.
            SetStatus($"нет связи с прокси {_host}, повтор через {delay.TotalSeconds:0} с");
            await SleepAsync(delay, wake, ct);
            // Ticks are compared so that doubling never passes MaxReconnectDelay.
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxReconnectDelay.Ticks));
        }
    }

    /// <summary>
    /// Returns normally on timeout, wake or stop; the caller tells them apart by checking its
    /// tokens.
    /// </summary>
    static async Task SleepAsync(TimeSpan time, CancellationToken wake, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(wake, ct);
        try { await Task.Delay(time, cts.Token); } catch (OperationCanceledException) { }
    }

    // true — узел был зарегистрирован на прокси, false — нет связи, повтор с увеличивающейся задержкой
    async Task<bool> RunControlAsync(string proxyIp, CancellationToken wake, CancellationToken ct)
    {
        // The session token links wake and ct, so a settings change or StopAsync both end the
        // control connection.
        SetStatus($"подключение к {_host} ({proxyIp}:45002)");
        using var session = CancellationTokenSource.CreateLinkedTokenSource(wake, ct);
        var token = session.Token;
        Connection? c = null;
        var registered = false;
        try
        {
            _log($"▶ Прокси: управляющее соединение с {_host} ({proxyIp}:45002)");
            c = await Connection.ConnectAsync(proxyIp, token, 45002);
            // The registration line carries this node's grey address, or null when it has none.
            await c.WriteLineAsync(Protocol.ProxyListen(_service.Hwid!, _service.OpenKey!, OwnIp(c)), token, false);
            var reply = await c.ReadLineAsync(token);
            // These two refusals are only logged; the reply then fails ParseProxyListening and the
            // ProtocolException leads to backoff.
            if (reply == "500;hwid_ip_mismatch" || reply == "500;already_connected")
            {
                _log(reply == "500;hwid_ip_mismatch"
                    ? $"ПРЕДУПРЕЖДЕНИЕ: прокси {proxyIp} отказал в регистрации — HWID привязан к другому IP (до 5 ч); повтор с увеличивающейся задержкой"
                    : $"ПРЕДУПРЕЖДЕНИЕ: прокси {proxyIp} отказал в регистрации — HWID уже подключён; повтор с увеличивающейся задержкой");
            }
            int proxyVersion = (reply != null ? Protocol.ParseProxyListening(reply) : null) ??
                throw new ProtocolException("Ожидался ответ 002, получено: " + Protocol.Shorten(reply, 200));
            // Set before the control loop, so a later drop of a registered session still returns
            // true and resets the backoff.
            registered = true;
            _activeProxyIp = proxyIp;
            _knownProxies.TryAdd(proxyIp, 0);
            _log($"Прокси {_host} ({proxyIp}): узел зарегистрирован (версия прокси {proxyVersion}), входящие сеансы — через прокси");
            SetStatus($"работает через прокси {_host} ({proxyIp})");
            await ControlLoopAsync(c, proxyIp, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { _log($"ОШИБКА СЕТИ (управляющее соединение, прокси {proxyIp}): {ex.GetType().Name}: {ex.Message}"); }
        finally
        {
            // Cleared before closing, so CheckAsync and status logic see no active relay once the
            // session is over.
            _activeProxyIp = null;
            if (c != null)
            {
                // Read before sending our bye, to know whether the relay's bye still has to be
                // awaited.
                var wasBye = c.PeerSaidBye;
                await c.SendByeAsync(_log);
                if (!wasBye) await c.WaitPeerByeAsync();
                await c.DisposeAsync();
                _log($"Управляющее соединение с прокси {proxyIp} закрыто");
            }
        }
        return registered;
    }

    // пинг прокси, обмен перечнями узлов, приём входящих сеансов и периодическая переоценка режима
    async Task ControlLoopAsync(Connection c, string proxyIp, CancellationToken ct)
    {
        // Timers: a ping goes out one ProxyPingInterval after start, the first host exchange goes
        // out immediately, and lastLine tracks the latest received line.
        var now = DateTime.UtcNow;
        var nextPing = now + Protocol.ProxyPingInterval;
        var nextExchange = now;
        var lastLine = now;
        // 130, пока не пришёл 131; 120 — пока не пришёл 121 на него
        DateTime? pingSent = null, exchangeSent = null;
        Task<bool>? recheck = null;
        // первый обмен при пустом перечне узлов идёт запросом 129
        bool firstExchange = true;
        var label = _host + " (" + proxyIp + ")";
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            now = DateTime.UtcNow;
            // The pong deadline counts from the later of the ping time and the last received line,
            // so with a ping at t and any line at t+5 it moves to t+5+Protocol.Timeout.
            if (pingSent != null && now - (pingSent > lastLine ? pingSent!.Value : lastLine) > Protocol.Timeout)
                throw new TimeoutException($"нет «131 pong» за {Protocol.Timeout.TotalSeconds:0} с");
            if (pingSent == null && now >= nextPing)
            {
                await c.WriteLineAsync("130 ping", ct, false);
                pingSent = now;
            }
            // After ExchangeReplyWait without 121 the request is treated as unanswered; a new one
            // still waits for nextExchange.
            if (exchangeSent != null && now - exchangeSent.Value > ExchangeReplyWait) exchangeSent = null;
            if (exchangeSent == null && now >= nextExchange)
            {
                var req = "120 what_hosts_do_you_know";
                if (firstExchange)
                {
                    firstExchange = false;
                    // A null result from storage counts as not empty, so the ordinary 120 request
                    // is sent.
                    if ((await _service.Db.IsTopoEmptyExceptAsync(_service.Hwid!)) == true)
                        req = "129 what_hosts_do_you_know";
                }
                await c.WriteLineAsync(req, ct, false);
                exchangeSent = now;
                nextExchange = now + ExchangeInterval;
            }
            // The recheck starts in the background and is not awaited here, so reads and pings
            // continue; it runs only once per AutoRecheckInterval.
            if (recheck == null && CurrentMode == Mode.Auto && now - _autoCheckedAt >= AutoRecheckInterval)
                recheck = NeedAutoAsync(proxyIp, ct);
            // When the relay is no longer needed the session ends normally, RunControlAsync
            // returns true and the main loop then sleeps as "not needed".
            if (recheck is { IsCompleted: true })
            {
                var stillNeed = await recheck;
                recheck = null;
                if (!stillNeed)
                {
                    _log("Порт 45001 доступен извне — управляющее соединение с прокси закрывается");
                    return;
                }
            }
            string? line;
            // A read timeout is just one tick of the loop, not an error.
            try { line = await c.ReadLineAsync(ReadSlice, ct); }
            catch (TimeoutException) { continue; }
            // A null line means the relay closed the connection; the exception ends the session
            // with backoff.
            if (line == null) throw new ProtocolException("прокси закрыл соединение");
            lastLine = DateTime.UtcNow;
            if (Protocol.IsBye(line))
            {
                _log($"Прокси {label} завершил управляющее соединение: {Shorten(line, 200)}");
                return;
            }
            switch (Protocol.CodeOf(line))
            {
                case "131" when line == "131 pong":
                    pingSent = null;
                    // The next ping is scheduled from the pong's arrival, not from the ping's
                    // sending.
                    nextPing = lastLine + Protocol.ProxyPingInterval;
                    break;
                case "020":
                    var incoming = Protocol.ParseProxyIncoming(line);
                    if (incoming == null) { _log($"Прокси {label}: некорректная команда 020: {Shorten(line, 200)}"); break; }
                    // Each valid 020 starts its own glued connection; the control loop does not
                    // wait for it.
                    StartIncoming(proxyIp, incoming.Value.Sid, incoming.Value.Hwid, incoming.Value.Ip);
                    break;
                case "121":
                    exchangeSent = null;
                    // The storage service answers the host list on this same connection.
                    await _service.ReplyProxyHostsAsync(c, line, label, ct);
                    break;
                // Clearing the pending flag lets the next request go out at the regular
                // ExchangeInterval.
                case "123" when line == "123 rate_limit_exceeded":
                    exchangeSent = null; _log($"Прокси {label}: 123 rate_limit_exceeded — обмен узлами позже");
                    break;
                default:
                    _log($"Прокси {label}: неожиданная команда: {Shorten(line, 200)}");
                    break;
            }
        }
    }

    // серый адрес узла — локальный адрес соединения или первой локальной сети; белый адрес не указывается
    static string? OwnIp(Connection c)
    {
        // Uses the connection's local address when it is a host address, else the first grey local
        // network; only a grey result is returned, a white one gives null.
        var ip = c.LocalIp != null && Protocol.IsHostAddress(c.LocalIp)
            ? c.LocalIp
            : Protocol.LocalNetworks().Select(n => n.Ip).FirstOrDefault(a => Protocol.IsGreyIPv4(a) && Protocol.IsHostAddress(a))!;
        return Protocol.IsGreyIPv4(ip) ? ip : null;
    }

    void StartIncoming(string proxyIp, string sid, string from, string ip)
    {
        // At most 16 incoming sessions run at once; further 020 notices are dropped with a log
        // line.
        if (_incoming.Count >= 16)
        {
            _log($"Прокси {proxyIp}: входящий сеанс {sid} отброшен — уже 16 входящих сеансов через прокси");
            return;
        }
        // Uses the service-wide token, so sessions outlive the control connection that announced
        // them but stop on StopAsync.
        var ct = _cts!.Token;
        var task = Task.Run(() => AcceptIncomingAsync(proxyIp, sid, from, ip, ct));
        _incoming.TryAdd(task, 0);
        // The continuation removes the task from the set whatever its outcome.
        _ = task.ContinueWith(t => _incoming.TryRemove(t, out _), TaskScheduler.Default);
    }

    /// <summary>Исходящий сеанс с узлом hwid через прокси proxyIp:45002. С probe — null, если прокси там нет
    /// или он не соединил; без probe ошибка выбрасывается.</summary>
    public async Task<Connection?> ConnectViaProxyAsync(string proxyIp, string hwid, bool probe = false)
    {
        // Bound to the storage service's shutdown token rather than to this service's own token
        // source.
        var ct = _service.ShutdownToken;
        Connection? c = null;
        try
        {
            c = await Connection.ConnectAsync(proxyIp, ct, 45002);
            await c.WriteLineAsync(Protocol.ProxyConnect(hwid, _service.Hwid!), ct, false);
            var reply = await c.ReadLineAsync(ct);
            // Any reply other than exactly 011 connected, including null, fails the connect.
            if (reply != "011 connected")
                throw new ProtocolException($"прокси {proxyIp} не соединил с узлом {Protocol.ShortHwid(hwid)}: {Shorten(reply, 200)}");
            _knownProxies.TryAdd(proxyIp, 0);
            // The relay's address stands for the peer, as 116 via_proxy announces it.
            c.MarkProxied(proxyIp, proxyIp, null);
            // Handing the connection to session and nulling c keeps the finally block from closing
            // the returned connection.
            var session = c;
            c = null;
            return session;
        }
        catch (Exception ex) when (probe && ex is not OperationCanceledException)
        {
            // Only an address where nothing answers on 45002 is remembered as not a proxy.
            if (ex is SocketException or TimeoutException) _notProxy[proxyIp] = DateTime.UtcNow;
            // In probe mode every failure except cancellation returns null; without probe all
            // failures propagate.
            return null;
        }
        finally
        {
            // Closes the connection only when it was not handed to the caller.
            if (c != null) { await c.SendByeAsync(null); await c.DisposeAsync(); }
        }
    }

    // входящий сеанс через прокси: отдельное соединение склеивается с ним и передаётся обработчику сервера
    async Task AcceptIncomingAsync(string proxyIp, string sid, string from, string ip, CancellationToken ct)
    {
        // Each incoming session opens its own connection to the relay and binds it to the
        // announced sid.
        _log($"Прокси {proxyIp}: входящий сеанс {sid} от {(from == null ? "?" : Protocol.ShortHwid(from))}, " +
             $"IP {ip ?? "неизвестен (прокси версии 1)"}");
        Connection? c = null;
        try
        {
            // A missing login or handler throws here and is logged by the general catch below.
            var own = _service.Hwid ?? throw new InvalidOperationException("Вход пользователя не выполнен");
            var handler = IncomingSession ?? throw new InvalidOperationException("Сервер ABC_protocol не подключён");
            c = await Connection.ConnectAsync(proxyIp, ct, 45002);
            await c.WriteLineAsync(Protocol.ProxyData(sid, own), ct, false);
            var reply = await c.ReadLineAsync(ct);
            // Only the exact 022 glued reply makes the connection usable; anything else is logged
            // and the connection closed.
            if (reply != "022 glued")
            {
                _log($"Прокси {proxyIp}: сеанс {sid} не склеен: {Shorten(reply, 200)}");
                return;
            }
            // The peer address and hardware id come from the 020 notice, not from the socket.
            c.MarkProxied(proxyIp, ip, from);
            var session = c;
            // From here the handler owns the connection, so finally does not close it.
            c = null;
            await handler(session);  // соединение закрывает обработчик
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { _log($"ОШИБКА СЕТИ (входящий сеанс {sid} через прокси {proxyIp}): {ex.GetType().Name}: {ex.Message}"); }
        finally
        {
            if (c != null) { await c.SendByeAsync(null); await c.DisposeAsync(); }
        }
    }
}
