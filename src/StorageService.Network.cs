/*
 * Implements a storage node's line protocol and the binary header of its fragment files. As
 * initiator, ClientHandshakeAsync signs every later request, trades hello lines, checks the peer's
 * identity, records it and swaps free-space figures. ExchangeHostsAsync then relies on the
 * PeerHwid that handshake set. As responder, ServerHandshakeAsync must succeed before
 * HandleServerCommandAsync is called per line: it checks signatures where needed, dispatches by
 * code, and mirrors the client's 110/112 and 120/122 sequences. _hostExchangeTimes, keyed by peer
 * HWID, throttles host exchange in both directions. The fragment code writes and validates a
 * header of fixed fields, three length-prefixed fields and an RS extension carrying a SHA-512 of
 * the whole file.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace GARDAFEN;

/// <summary>
/// Сетевая часть узла: установление соединения, обмен
/// информацией о доступном месте и известными узлами, обработка
/// входящих запросов.
/// </summary>
public sealed partial class StorageService : IDisposable
{
    /// <summary>
    /// Рукопожатие на стороне инициатора:
    /// версия и первичная информация запрашиваются именно у узла по
    /// известному IP-адресу. expectedHwid — HWID узла, заявленный при
    /// выборе пира; null — для backup-пира с неизвестным HWID.
    /// </summary>
    private async Task ClientHandshakeAsync(Protocol.Connection c, string? expectedHwid, CancellationToken ct)
    {
        _log("▶ Функция проверки версий и запроса первичной информации");

        // Все дальнейшие запросы подписываются закрытым ключом узла.
        var rsa = _signKey ?? throw new InvalidOperationException("Ключ электронной подписи не загружен");
        // Each outgoing line is signed over its UTF-8 bytes. The lock serialises use of the single
        // RSA object held in _signKey, which every connection's signer closes over.
        c.RequestSigner = line => { var data = Encoding.UTF8.GetBytes(line); lock (rsa) return Protocol.WithSignature(line, rsa.SignData(data, SignHash, SignPadding)); };
        await c.WriteLineAsync(Protocol.Hello(false, Hwid!, _openKey!), ct);
        var answer = await ReadResponseAsync(c, ct);
        // fromServer: true makes the parser accept only the responder's 101 form, so an echoed 100
        // or any other line is a protocol error.
        var (protoVersion, peerHwid, peerKey) = Protocol.ParseHello(answer, fromServer: true)
                    ?? throw new Protocol.ProtocolException("Ожидался ответ 101, получено: " + Protocol.Shorten(answer));
        // A node that reaches its own listener through some address would otherwise register
        // itself as a peer.
        if (peerHwid == Hwid)
            throw new Protocol.ProtocolException("по адресу " + c.RemoteIp + " отвечает этот же узел (собственный HWID)");
        c.PeerHwid = peerHwid;
        var ip = c.Peer;
        if (protoVersion != "1.5.7")
            _log("ПРЕДУПРЕЖДЕНИЕ: версия узла " + ip + " (" + protoVersion + ") не совпадает с версией этого узла (1.5.7)");
        // Registration runs before the expectedHwid check. A different node answering at this
        // address is still stored under its own HWID before the exchange is aborted.
        await RegisterPeerAsync(c, peerKey);
        if (expectedHwid != null && expectedHwid != peerHwid)
            throw new Protocol.ProtocolException("по адресу " + c.RemoteIp + " отвечает другой узел: HWID " +
                Protocol.ShortHwid(peerHwid) + " вместо " + Protocol.ShortHwid(expectedHwid));

        // The responder answers 110 with 111 and then, without being asked, sends 112 (see
        // HandleServerCommandAsync). This side must read 111, then 112, then answer 113, in that
        // order.
        await c.WriteLineAsync("110 disc_space_req", ct);
        answer = await ReadResponseAsync(c, ct);
        // A responder without a logged-in user ends the space exchange here. Neither 112 nor 113
        // follows, and the handshake still counts as successful.
        if (answer == "500;node_not_ready")
        {
            _log("Узел " + ip + ": первичная информация недоступна (500;node_not_ready)");
            return;
        }
        long theirMb = Protocol.ParseDisc111(answer)
                       ?? throw new Protocol.ProtocolException("Ожидался ответ 111, получено: " + Protocol.Shorten(answer));
        _log("Узел " + ip + ": hdd_space = " + theirMb + " МБ");
        await Db.SetHddSpaceRemoteAsync(peerHwid, theirMb);

        answer = await ReadResponseAsync(c, ct);
        if (answer != "112 disc_space_req")
            throw new Protocol.ProtocolException("Ожидался запрос 112, получено: " + Protocol.Shorten(answer));
        // The responder's own 113 answer carries both this node's offered space and its used
        // space, in MB.
        var (localHdd, localStored) = await LocalSpaceAsync();
        await c.WriteLineAsync(Protocol.DiscSpaceAnswer113(localHdd, localStored), ct);
    }

    /// <summary>
    /// Обмен узлами с узлом-инициатором.
    /// </summary>
    private async Task ExchangeHostsAsync(Protocol.Connection c, CancellationToken ct)
    {
        _log("▶ Функция обмена известными узлами");
        var ip = c.Peer;
        var peer = c.PeerHwid;

        // The result is nullable and only an explicit true selects 129, so an unknown state is
        // treated as a non-empty topology.
        var emptyTopo = await Db.IsTopoEmptyExceptAsync(peer!);
        string req = emptyTopo == true ? "129 what_hosts_do_you_know" : "120 what_hosts_do_you_know";
        await c.WriteLineAsync(req, ct);

        var answer = await ReadResponseAsync(c, ct);
        // The responder refused because it saw an exchange with this node within
        // Protocol.HostExchangeInterval. This node's own list is then not sent either.
        if (answer == "123 rate_limit_exceeded")
        {
            _log("Узел " + ip + ": 123 rate_limit_exceeded" +
                 " — с прошлого обмена не прошло " + Protocol.HostExchangeInterval.TotalSeconds.ToString("0") + " с");
            return;
        }
        var serverList = Protocol.ParseHostList(answer, fromServer: true)
                         ?? throw new Protocol.ProtocolException("Ожидался ответ 121, получено: " + Protocol.Shorten(answer));
        // Stamping the time here, and again after sending, means a 120/129 from this peer arriving
        // within the interval is answered with 123 by HandleServerCommandAsync.
        _hostExchangeTimes[peer!] = DateTime.UtcNow;   // ограничение частоты обмена
        await AddReceivedHostsAsync(serverList, ip);

        var known = await Db.GetKnownHostsAsync(false) ?? new List<Protocol.HostInfo>();
        // Entries that fail ParseHostEntry are skipped; the set holds only HWIDs the responder
        // actually listed.
        var serverSet = new HashSet<string>(
            serverList.Select(Protocol.ParseHostEntry).Where(h => h != null).Select(h => h!.Value.Hwid));
        // Only hosts the responder did not mention are sent back, and never the responder itself.
        // For example, known {A, B, C, peer} and a received {B} give toSend = {A, C}.
        var toSend = known.Where(h => h.Hwid != peer && !serverSet.Contains(h.Hwid)).ToList();
        // ThxIKnow reports how many entries fit into the command; sent is smaller than
        // toSend.Count when the list was cut.
        var (cmd, sent) = Protocol.ThxIKnow(toSend);
        await c.WriteLineAsync(cmd, ct);
        _hostExchangeTimes[peer!] = DateTime.UtcNow;     // ограничение частоты обмена
        _log("Узлу " + ip + " передано узлов: " + sent +
             (sent < toSend.Count ? " из " + toSend.Count + " (ограничение длины команды)" : ""));
    }

    /// <summary>Сохраняет известный узел для запросов и обмена узлами.</summary>
    private async Task RegisterPeerAsync(Protocol.Connection c, string key)
    {
        var ip = c.Peer;

        // Without a known remote IP no address can be written. Only the key is recorded if the
        // HWID is already present, and a null result means the node is not in topo.
        if (!c.RemoteIpKnown)
        {
            var keptKey = await Db.RegisterPeerKeyOnlyAsync(c.PeerHwid!, key);
            // A key already stored for this HWID takes precedence over the one offered in the
            // hello. VerifyRequest later checks signatures against c.PeerKey.
            c.PeerKey = keptKey ?? key;
            c.PeerInTopo = keptKey != null;
            _log("Узел " + ip + ": IP собеседника неизвестен (прокси без ip= в 020) — адрес в topo не меняется" +
                 (keptKey == null ? ", узел в topo не добавлен" : ""));
            return;
        }

        // The database returns the outcome and the key it kept; as above, that kept key wins over
        // the offered one.
        var (result, peerKey) = await Db.UpsertPeerAsync(c.RemoteIp, c.PeerHwid!, key);
        c.PeerKey = peerKey ?? key;
        // LimitReached and IpLimitReached leave PeerInTopo false, so HandleViaProxyAsync will not
        // write a proxy address for this peer. Updated only sets the flag and logs nothing.
        c.PeerInTopo = result is Database.PeerResult.Added or Database.PeerResult.Updated or Database.PeerResult.Moved;
        switch (result)
        {
            case Database.PeerResult.Added: _log("Узел " + ip + " добавлен в topo"); break;
            case Database.PeerResult.Moved: _log("Узел " + ip + ": IP-адрес узла изменился — обновлён в topo"); break;
            case Database.PeerResult.LimitReached: _log("Узел " + ip + " не добавлен в topo: уже 2048 записей"); break;
            case Database.PeerResult.IpLimitReached: _log("Узел " + ip + " не добавлен в topo: у белого IP " + c.RemoteIp + " уже 1024 узлов"); break;
        }
    }

    /// <summary>
    /// Every response read by the initiator goes through here, so a closed stream, a bye line or a
    /// signature rejection surfaces as a ProtocolException at whatever step was waiting.
    /// </summary>
    private async Task<string> ReadResponseAsync(Protocol.Connection c, CancellationToken ct)
    {
        var line = EnsureAlive(await c.ReadLineAsync(ct));
        if (line == "115 error RSA")
        {
            _log("ОШИБКА: узел " + c.Peer + " отклонил подпись запроса (115 error RSA" +
                 ") — HWID этого пользователя уже используется в ДСХД с другим ключом");
            // Событие об отказе передаётся только один раз.
            if (Interlocked.Exchange(ref _hwidRejected, 1) == 0)
                HwidRejected?.Invoke(c.Peer);
            throw new Protocol.ProtocolException("подпись запроса отклонена: 115 error RSA");
        }
        return line;
    }

    private static string EnsureAlive(string? line)
    {
        // ReadLineAsync yields null when the stream ended, which is treated like an explicit bye.
        if (line == null) throw new Protocol.ProtocolException("Удалённая сторона закрыла соединение");
        if (Protocol.IsBye(line)) throw new Protocol.ProtocolException("Удалённая сторона завершила сеанс: " + Protocol.Shorten(line));
        return line;
    }

    private async Task AddReceivedHostsAsync(List<string> received, string from)
    {
        // Лишние узлы не добавляются в topo (лимит 2048 записей); также режем
        // список вместе с непонятными записями, чтобы не раздувать базу.
        var hosts = FilterHosts(received.Take(2048), out int rejected);
        rejected += Math.Max(0, received.Count - 2048);
        // added and limited come from the database: limited counts valid hosts refused by the
        // total, per-white-IP or per-grey-IP caps.
        var (added, limited) = await Db.AddTopoHostsAsync(hosts);
        _log("От " + from + " получено узлов: " + received.Count + ", добавлено: " + added +
             ", отклонено: " + rejected +
             (limited > 0 ? ", не добавлено из-за лимитов (2048 узлов, 1024" +
                             " на белый IP, 1 на серый): " + limited : ""));
    }

    /// <summary>(доступный на узле объём, занятое место) в МБ.</summary>
    private async Task<(long hdd, long stored)> LocalSpaceAsync()
    {
        var (_, st) = await Db.GetSettingsAsync();
        // Занятое место — целое число мегабайт с округлением вверх.
        var storedBytes = await Db.GetStoredBytesAsync() ?? 0;
        // Adding Mebibyte − 1 before integer division rounds up: 1 byte gives 1, exactly Mebibyte
        // bytes gives 1, one byte more gives 2. Missing settings report 0 available, and a missing
        // byte count reports 0 stored.
        return (st?.HddSpace ?? 0, (storedBytes + Mebibyte - 1) / Mebibyte);
    }

    // =================================================================
    // Серверная сторона: приветствие, ожидание запроса, ответы
    // =================================================================

    /// <summary>
    /// Входящее соединение: первый запрос должен быть рукопожатием 100, но
    /// успешный ответ 101 не выдаётся, пока открытый ключ подписи не
    /// загружен и вход в аккаунт пользователя не выполнен. Пока
    /// вход не выполнен, узел отвечает 500;node_not_ready.
    /// </summary>
    public async Task<bool> ServerHandshakeAsync(Protocol.Connection c, CancellationToken ct)
    {
        var ip = c.RemoteIp;
        var line = await c.ReadLineAsync(ct);
        // A closed stream or a bye before any hello ends the connection without a reply.
        if (line is null || c.PeerSaidBye) return false;
        // Hwid and _openKey are read once into locals, so the readiness check and the 101 sent
        // below use the same pair.
        var myHwid = Hwid;
        var myKey = _openKey;
        if (myHwid is null || myKey is null)
        {
            _log("Узел " + ip + ": соединение отклонено — вход пользователя не выполнен (500;node_not_ready)");
            await c.WriteLineAsync("500;node_not_ready", ct);
            return false;
        }
        var hello = Protocol.ParseHello(line, fromServer: false);
        if (hello == null || hello.Value.hwid == Hwid)
        {
            _log(hello == null
                ? "Узел " + ip + ": ожидалось рукопожатие 100, получено: " + Protocol.Shorten(line)
                : "Узел " + ip + ": подключился этот же узел (собственный HWID) — соединение закрывается");
            // Both a malformed first line and a self-connection get the same reply, and the
            // connection is not kept.
            await c.WriteLineAsync("500;handshake_required", ct);
            return false;
        }
        c.PeerHwid = hello.Value.hwid;
        // The key from the hello is provisional; RegisterPeerAsync may replace it with the key
        // already stored for this HWID.
        c.PeerKey = hello.Value.key;
        // A mismatch between the HWID the proxy announced and the one in the hello is only logged;
        // the hello's HWID is kept.
        if (c.ProxyFrom != null && c.ProxyFrom != hello.Value.hwid)
            _log("ПРЕДУПРЕЖДЕНИЕ: узел " + c.Peer + ": HWID из 020 (" + Protocol.ShortHwid(c.ProxyFrom) +
                 ") не совпадает с HWID из 100");
        // 101 is sent before registration, so the initiator's 110 can arrive while the peer is
        // still being written to topo.
        await c.WriteLineAsync(Protocol.Hello(true, myHwid, myKey), ct);
        if (hello.Value.proto != "1.5.7")
            _log("ПРЕДУПРЕЖДЕНИЕ: версия узла " + c.Peer + " (" + hello.Value.proto + ") не совпадает с версией этого узла (1.5.7)");
        // Peers whose address is not a host address are never registered here. PeerKey stays the
        // offered key and PeerInTopo keeps its prior value.
        if (Protocol.IsHostAddress(ip))
            await RegisterPeerAsync(c, hello.Value.key);
        return true;
    }

    /// <summary>Команда 116: проверка узла, подключившегося через прокси.</summary>
    private async Task HandleViaProxyAsync(Protocol.Connection c, string line, CancellationToken ct)
    {
        var proxyIp = Protocol.ParseViaProxy(line);
        if (proxyIp == null)
        {
            await c.WriteLineAsync("500;bad_format", ct);
            return;
        }
        // A peer not stored in topo still gets 117; only the database write is skipped. Results
        // other than Ok and IpLimitReached are neither logged nor reported.
        if (c.PeerInTopo)
        {
            var set = await Db.SetPeerProxyAddressAsync(c.PeerHwid!, proxyIp);
            if (set == Database.ViaProxyResult.Ok)
                _log("Узел " + c.Peer + " работает через прокси " + proxyIp + " — IPex в topo обновлён");
            else if (set == Database.ViaProxyResult.IpLimitReached)
                _log("Узел " + c.Peer + ": адрес прокси " + proxyIp + " не записан — у этого IP уже 1024 узлов");
        }
        await c.WriteLineAsync("117 via_proxy_ok", ct);
    }

    /// <summary>
    /// Проверяет подпись запроса открытым ключом отправителя.
    /// </summary>
    internal static bool VerifyRequest(string? peerKey, string command, byte[]? signature)
    {
        // Without a key nothing can be verified, so the caller answers 115.
        if (peerKey is null) return false;
        try
        {
            using var rsa = RSA.Create();
            // The key is a Base64 SubjectPublicKeyInfo. Bad Base64 raises FormatException and a
            // bad key raises CryptographicException; both are caught below and mean "not
            // verified".
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(peerKey), out _);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(command), signature!, SignHash, SignPadding);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Обработка одной команды. false означает завершение соединения.
    /// Неверная или отсутствующая подпись даёт ответ 115 error RSA.
    /// </summary>
    public async Task<bool> HandleServerCommandAsync(Protocol.Connection c, string line, CancellationToken ct)
    {
        var ip = c.Peer;
        var peer = c.PeerHwid;
        _log("← " + ip + ": " + Protocol.Shorten(line, 120));
        // The incoming line is logged even when it ends the session.
        if (c.PeerSaidBye) return false;

        if (Protocol.NeedsSignature(line))
        {
            var split = Protocol.SplitSignature(line);
            // Both a missing signature and one that does not match the peer's key get 115. The
            // connection stays open so the peer can learn why it was refused.
            if (split is null || !VerifyRequest(c.PeerKey, split.Value.command, split.Value.signature))
            {
                _log("Узел " + ip + ": подпись запроса " + Protocol.CodeOf(line) +
                     (split is null ? " отсутствует" : " не соответствует ключу узла") +
                     " — 115 error RSA");
                await c.WriteLineAsync("115 error RSA", ct);
                return true;
            }
            // From here on only the bare command is parsed, so no handler sees the signature.
            line = split.Value.command;
        }

        // break and return true both keep the connection. Only case 202 can close it, by passing
        // through HandleFileAsync's result.
        switch (Protocol.CodeOf(line))
        {
            case "100":                                   // повторное рукопожатие
            {
                var hello = Protocol.ParseHello(line, fromServer: false);
                // A repeated hello is answered only for the same HWID as the first one. It
                // re-sends 101 and does not re-register or change the stored key.
                if (hello == null || hello.Value.hwid != peer || Hwid == null || _openKey == null)
                    await c.WriteLineAsync("500;bad_format", ct);
                else
                    await c.WriteLineAsync(Protocol.Hello(true, Hwid, _openKey), ct);
                return true;
            }
            case "110":                                   // Запрос занятого и доступного места
            {
                if (line != "110 disc_space_req")
                {
                    await c.WriteLineAsync("500;bad_format", ct);
                    return true;
                }
                var (hasUser, settings) = await Db.GetSettingsAsync();
                if (!hasUser || settings == null)
                {
                    await c.WriteLineAsync("500;node_not_ready", ct);
                    return true;
                }
                // 111 and 112 go out back to back; the initiator reads them in that order and then
                // replies 113.
                await c.WriteLineAsync(Protocol.DiscSpaceAnswer111(settings.HddSpace), ct);
                await c.WriteLineAsync("112 disc_space_req", ct);
                break;
            }
            case "113":                                   // занятое и доступное место собеседника
            {
                var ds = Protocol.ParseDisc113(line);
                if (ds == null)
                {
                    await c.WriteLineAsync("500;bad_format", ct);
                    return true;
                }
                _log("Узел " + ip + ": hdd_space = " + ds.Value.hddSpaceMb + " МБ, stored = " + ds.Value.storedMb + " МБ");
                // Only the peer's offered space is stored; its used space is just logged.
                await Db.SetHddSpaceRemoteAsync(peer!, ds.Value.hddSpaceMb);
                break;
            }
            case "120":                                   // обмен узлами
            case "129":                                   // обмен при пустой topo на собеседнике
            {
                bool emptyTopo = line == "129 what_hosts_do_you_know";
                if (line != "120 what_hosts_do_you_know" && !emptyTopo)
                {
                    await c.WriteLineAsync("500;bad_format", ct);
                    return true;
                }
                // Ограничение частоты обмена: чаще одного раза за интервал
                // обмен не выполняется.
                if (_hostExchangeTimes.TryGetValue(peer!, out var last) &&
                    DateTime.UtcNow - last < Protocol.HostExchangeInterval)
                {
                    _log("Узел " + ip + ": обмен узлами чаще раза в " + Protocol.HostExchangeInterval.TotalSeconds.ToString("0") +
                         " с — 123 rate_limit_exceeded");
                    await c.WriteLineAsync("123 rate_limit_exceeded", ct);
                    return true;
                }

                // emptyTopo is passed through so the host list returned for a 129 request can
                // differ from that for 120. A null list means the node is not ready.
                var hosts = await Db.GetKnownHostsAsync(emptyTopo);
                if (hosts == null)
                {
                    await c.WriteLineAsync("500;node_not_ready", ct);
                    return true;
                }
                // The requester is never sent its own entry.
                var toSend = hosts.Where(h => h.Hwid != peer).ToList();
                var (cmd, sent) = Protocol.IKnow(toSend);
                await c.WriteLineAsync(cmd, ct);
                // Stamped only after the list was written, so a request rejected earlier leaves
                // the previous timestamp in place.
                _hostExchangeTimes[peer!] = DateTime.UtcNow;   // ограничение частоты обмена
                _log("Узлу " + ip + " передано узлов: " + sent +
                     (sent < toSend.Count ? " из " + toSend.Count + " (ограничение длины команды)" : ""));
                break;
            }
            case "122":                                   // получаем список узлов от вызывателя
            {
                var received = Protocol.ParseHostList(line, fromServer: false);
                if (received == null)
                {
                    await c.WriteLineAsync("500;bad_format", ct);
                    return true;
                }
                // No reply is written for 122; the timestamp keeps this peer from starting another
                // exchange within the interval.
                _hostExchangeTimes[peer!] = DateTime.UtcNow;   // ограничение частоты обмена
                await AddReceivedHostsAsync(received, ip);
                break;
            }
            case "116":                                   // узел на прокси сообщает адрес прокси
                await HandleViaProxyAsync(c, line, ct);
                break;
            case "200":                                   // загрузка собственного файла
                await HandleTakeMyFileAsync(c, line, ct);
                break;
            case "202":                                   // загрузка чужого файла (фрагмента)
                return await HandleFileAsync(c, line, ct);
            case "250":                                   // список фрагментов пользователя
                await HandleSearchAsync(c, line, ct);
                break;
            case "252":                                   // загрузка фрагмента
                await HandleDownloadAsync(c, line, ct);
                break;
            case "300":                                   // проверка фрагментов
                await HandleVerificationAsync(c, line, ct);
                break;
            case "220":                                   // удаление фрагмента
                await HandleDeleteAsync(c, line, ct);
                break;
            case "130":                                   // проверка связи
                await c.WriteLineAsync(line == "130 ping" ? "131 pong" : "500;bad_format", ct);
                break;
            case "140":                                   // вычислительная задача (тест)
            {
                var challenge = Protocol.ParseCpuRequest(line);
                if (challenge == null)
                {
                    await c.WriteLineAsync("500;bad_format", ct);
                    return true;
                }
                // The computation runs on the thread pool. The token can only stop it before it
                // starts, not once it runs.
                var result = await Task.Run(() => Protocol.ComputeChallenge(challenge), ct);
                await c.WriteLineAsync(Protocol.CpuResponse(result), ct);
                break;
            }
            default:
                // Unknown codes get an error reply but do not close the connection.
                await c.WriteLineAsync("500;unknown_command", ct);
                break;
        }
        return true;
    }

    // =================================================================
    // Формат файла-фрагмента: файловая заголовочная часть, RS-расширение, тело
    // =================================================================

    private byte[] BuildRsFragmentHeader(string fragName, int total, int number, RsInfo rs, out int hashOffset)
    {
        var rsa = _signKey ?? throw new InvalidOperationException("Ключ электронной подписи не загружен");
        var nameUtf8 = Encoding.UTF8.GetBytes(fragName);
        var openKey = Convert.FromBase64String(_openKey!);
        var sign = rsa.SignData(nameUtf8, SignHash, SignPadding);
        // ReadFragmentMeta rejects any field longer than MaxMetaField, so the same limit is
        // enforced when writing.
        if (nameUtf8.Length > MaxMetaField || openKey.Length > MaxMetaField || sign.Length > MaxMetaField)
            throw new InvalidOperationException("Метаданные файла-фрагмента слишком велики");

        // The 6 bytes are the three 2-byte big-endian length prefixes of name, key and signature.
        int headerLen = FixedMetaSize + 6 + nameUtf8.Length + openKey.Length + sign.Length + RsExtSize;
        var h = new byte[headerLen];
        var span = h.AsSpan();

        // Fixed part: magic at 0, format version at 4, ASCII user id from 5, total at 37 and
        // number at 41, all big-endian. ReadFragmentMeta reads the same offsets.
        FragmentMagic.CopyTo(span);
        span[4] = FragmentFormatVersion;
        Encoding.ASCII.GetBytes(UserId!, span.Slice(5, UserIdLength));
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(37, 4), total);
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(41, 4), number);
        int pos = FixedMetaSize;
        foreach (var field in new[] { nameUtf8, openKey, sign })
        {
            BinaryPrimitives.WriteUInt16BigEndian(span.Slice(pos, 2), (ushort)field.Length);
            field.CopyTo(span.Slice(pos + 2));
            pos += 2 + field.Length;
        }
        // The fragment hash field inside the extension is left as zeros from the fresh array.
        // hashOffset tells the caller where to put the hash once the whole file exists.
        hashOffset = pos + RsHashOffsetInExt;
        RsExtMagic.CopyTo(span.Slice(pos));
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(pos + 4, 2), RsExtBodySize);
        var rb = span.Slice(pos + 6, RsExtBodySize);
        rb[0] = RsExtVersion;
        rb[1] = (byte)rs.ProfileId;
        rb[2] = (byte)rs.N;
        rb[3] = (byte)rs.K;
        BinaryPrimitives.WriteInt32BigEndian(rb.Slice(4), rs.GroupIndex);
        BinaryPrimitives.WriteInt32BigEndian(rb.Slice(8), rs.GroupCount);
        rb[12] = (byte)rs.GroupN;
        rb[13] = (byte)rs.GroupK;
        rb[14] = (byte)rs.IndexInGroup;
        BinaryPrimitives.WriteInt32BigEndian(rb.Slice(15), rs.BlockSize);
        BinaryPrimitives.WriteInt64BigEndian(rb.Slice(19), rs.SourceSize);
        BinaryPrimitives.WriteInt64BigEndian(rb.Slice(27), rs.EncryptedSize);
        BinaryPrimitives.WriteInt32BigEndian(rb.Slice(35), rs.Padding);
        // SourceHash fills 64 bytes from body offset 39; ReadRsExt reads the fragment hash from
        // offset 103 onward.
        rs.SourceHash.CopyTo(rb.Slice(39));
        return h;
    }

    private static RsInfo? ReadRsExt(ReadOnlySpan<byte> h, int pos, int total, int number)
    {
        // Magic, declared body size and extension version must all match exactly, or the header is
        // not recognised.
        if (h.Length < pos + RsExtSize || !h.Slice(pos, 4).SequenceEqual(RsExtMagic) ||
            BinaryPrimitives.ReadUInt16BigEndian(h.Slice(pos + 4, 2)) != RsExtBodySize ||
            h[pos + 6] != RsExtVersion) return null;
        var rb = h.Slice(pos + 6, RsExtBodySize);
        var profile = FindRsProfile(rb[1]);
        int n = rb[2], k = rb[3], idx = BinaryPrimitives.ReadInt32BigEndian(rb.Slice(4));
        int groups = BinaryPrimitives.ReadInt32BigEndian(rb.Slice(8));
        int groupN = rb[12], groupK = rb[13], ig = rb[14], blockSize = BinaryPrimitives.ReadInt32BigEndian(rb.Slice(15));
        long srcSize = BinaryPrimitives.ReadInt64BigEndian(rb.Slice(19));
        long encSize = BinaryPrimitives.ReadInt64BigEndian(rb.Slice(27));
        int padding = BinaryPrimitives.ReadInt32BigEndian(rb.Slice(35));
        // groupN must equal groupK plus the profile's parity count n − k. number must be idx·n +
        // ig + 1, computed in long to avoid overflow. For example, n = 6, idx = 2 and ig = 3
        // require number 16.
        if (profile == null || profile.N != n || profile.K != k || groups < 1 || idx < 0 || idx >= groups ||
            groupK < 1 || groupK > k || groupN != groupK + n - k || ig >= groupN ||
            blockSize < 1 || blockSize > 1048576 || srcSize < 0 || encSize < 1 || padding < 0 ||
            number != (long)idx * n + ig + 1L || number > total)
            return null;
        return new RsInfo(profile.Id, n, k, idx, groups, groupN, groupK, ig, blockSize, srcSize, encSize, padding,
                          rb.Slice(39, 64).ToArray(), rb.Slice(103, 64).ToArray(), pos + RsHashOffsetInExt);
    }

    /// <summary>SHA-512 файла-фрагмента; 64 байта поля хеша при подсчёте считаются нулевыми.</summary>
    private static byte[] ComputeFragmentHash(Stream fs, int hashOffset)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        var buffer = new byte[1 << 16];
        long offset = 0;
        int read;
        while ((read = fs.Read(buffer)) > 0)
        {
            // This is the overlap of the current chunk with the 64-byte hash window, in file
            // offsets. For example, with hashOffset 100 and a first chunk at 0, bytes 100–163 are
            // zeroed. A window split across two chunks is cleared part by part. Offsets count from
            // 0, so the stream must start at the file's beginning.
            long from = Math.Max(offset, hashOffset), to = Math.Min(offset + read, hashOffset + 64L);
            if (from < to) buffer.AsSpan((int)(from - offset), (int)(to - from)).Clear();
            sha.AppendData(buffer, 0, read);
            offset += read;
        }
        return sha.GetHashAndReset();
    }

    private static bool FragmentHashOk(string path, RsInfo rs)
    {
        // A buffer size of 1 turns off FileStream's own buffering, since reads already use a 64
        // KiB array.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
        // FixedTimeEquals also returns false when the stored hash has a different length.
        return CryptographicOperations.FixedTimeEquals(ComputeFragmentHash(fs, rs.FragmentHashOffset), rs.FragmentHash);
    }

    /// <summary>
    /// Разбирает начало файла-фрагмента (45-байтовая фиксированная часть,
    /// за ней метаданные и RS-расширение). Возвращает null, если данных
    /// не хватает или они некорректны.
    /// </summary>
    public static FragmentMeta? ReadFragmentMeta(ReadOnlySpan<byte> header)
    {
        // Every check returns null rather than throwing, so a truncated or foreign file is simply
        // not a fragment.
        if (header.Length < FixedMetaSize || !header.Slice(0, 4).SequenceEqual(FragmentMagic)) return null;
        if (header[4] != FragmentFormatVersion) return null;
        string userId = Encoding.ASCII.GetString(header.Slice(5, UserIdLength));
        if (!IsUserId(userId)) return null;
        int total = BinaryPrimitives.ReadInt32BigEndian(header.Slice(37, 4));
        int number = BinaryPrimitives.ReadInt32BigEndian(header.Slice(41, 4));
        if (total < 1 || number < 1 || number > total) return null;
        var fields = new byte[3][];
        int pos = FixedMetaSize;
        for (int i = 0; i < fields.Length; i++)
        {
            if (header.Length < pos + 2) return null;
            int len = BinaryPrimitives.ReadUInt16BigEndian(header.Slice(pos, 2));
            // A zero-length field is rejected, as is one longer than MaxMetaField or running past
            // the buffer.
            if (len == 0 || len > MaxMetaField || header.Length < pos + 2 + len) return null;
            fields[i] = header.Slice(pos + 2, len).ToArray();
            pos += 2 + len;
        }
        string name;
        // The decoder is created with throwOnInvalidBytes set, so malformed UTF-8 rejects the
        // header instead of being replaced with substitute characters.
        try { name = new UTF8Encoding(false, true).GetString(fields[0]); }
        catch (DecoderFallbackException) { return null; }
        var parsed = ParseFragmentName(name);
        // The name must itself parse and agree with the header's owner and fragment number, tying
        // the signed name to the fixed fields.
        if (parsed == null || parsed.Value.Owner != userId || parsed.Value.No != number) return null;
        var rs = ReadRsExt(header, pos, total, number);
        // pos + RsExtSize is the first byte after the header.
        return rs == null ? null : new FragmentMeta(userId, total, number, name, fields[1], fields[2], pos + RsExtSize, rs);
    }

    private static FragmentMeta? ReadFragmentMeta(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Only as much as the largest possible header is read, or the whole file when it is
        // shorter; a too-short file then fails parsing.
        var buf = new byte[(int)Math.Min(FixedMetaSize + 3 * (2 + MaxMetaField) + RsExtSize, fs.Length)];
        fs.ReadExactly(buf);
        return ReadFragmentMeta(buf);
    }

    /// <summary>Проверка метаданных файла-фрагмента. null — все проверены и сходятся с именем файла.</summary>
    private static string? FragmentMetaProblem(FragmentMeta meta, string fileName)
    {
        // The comparison ignores case, so names differing only in letter case pass.
        if (!string.Equals(meta.Name, fileName, StringComparison.OrdinalIgnoreCase))
            return "имя в метаданных (" + meta.Name + ") не совпадает с именем файла";
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(meta.OpenKey, out _);
            // The name is verified with the public key stored in the same header, which shows that
            // the holder of that key signed this name.
            return rsa.VerifyData(Encoding.UTF8.GetBytes(meta.Name), meta.Signature, SignHash, SignPadding)
                ? null : DeleteBadSignature;
        }
        catch (CryptographicException e)
        {
            return "некорректный открытый ключ: " + e.Message;
        }
    }
}
