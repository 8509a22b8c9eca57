/*
 * Prepares local source files for placement by encrypting each one and writing the result as
 * fragment files into the cache. It matches sources against cached fragment versions and removes
 * superseded versions from the nodes and from the cache. It also accepts fragments from peers
 * through a two-step TAKE_MY_FILE then FILE exchange, using a per-owner quota and a shared
 * reservation, and it runs storage verification over the holder nodes. The connection's
 * UploadReservedBytes carries the reservation between the two requests, and _pendingByHwid tracks
 * bytes promised per owner. The reservation is released when FILE finishes or when the session
 * closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace GARDAFEN;

public sealed partial class StorageService : IDisposable
{
    /// <summary>
    /// Функция подготовки файлов к передаче для одного исходного файла: шифрует его ключом профиля
    /// rs_profile_id = <see cref="RsProfileId"/> (при отсутствии — профиля 1) и записывает зашифрованные
    /// данные файлами-фрагментами в <see cref="CacheDir"/>. Возвращает метку новой версии или null при ошибке.
    /// </summary>
    private async Task<string?> PrepareFileAsync(FileInfo source, CancellationToken ct)
    {
        // A rejected name is logged only the first time it is seen, via _rejectedSources; later
        // calls with the same name return null without logging.
        var nameProblem = SourceNameProblem(source.Name);
        if (nameProblem != null)
        {
            if (_rejectedSources.TryAdd(source.Name, 0))
                _log($"ОШИБКА (подготовка {source.Name}): {nameProblem} — файл не размещается");
            return null;
        }
        // If no profile has the id RsProfileId, profile 1 is used, and the null-forgiving operator
        // assumes that profile 1 exists.
        var profile = FindRsProfile(RsProfileId) ?? FindRsProfile(1)!;
        var version = NewVersionTag();
        _log($"▶ Функция подготовки файлов к передаче: {source.Name}, {profile.ShortName} (rs_profile_id = {profile.Id}), " +
             $"версия {version}");
        var written = new List<string>();
        // The encrypted intermediate file gets a random name in the system temp directory and is
        // removed in finally, whatever the outcome.
        var encrypted = Path.Combine(Path.GetTempPath(), $"GARDAFEN_{Guid.NewGuid():N}.enc");
        try
        {
            // Encryption and fragment writing run on the thread pool. WriteRsFragments adds each
            // fragment path to written as it creates it, so the catch block can remove a partially
            // written version.
            var (plainLen, (fragFiles, groups, cipherLen, padding)) = await Task.Run(() =>
            {
                Directory.CreateDirectory(CacheDir);
                // The plaintext length and SHA-512 returned here are passed to WriteRsFragments
                // along with the profile and the version tag.
                var (sha512, plainLen) = EncryptSourceFile(source.FullName, encrypted, ct);
                var counts = WriteRsFragments(encrypted, source.Name, version, profile, plainLen, sha512,
                                              written, ct);
                return (plainLen, counts);
            }, ct);
            _log($"Файл {source.Name} ({plainLen} байт) подготовлен: зашифрован ({cipherLen} байт), {profile.ShortName}, " +
                 $"кодовых групп {groups}, файлов-фрагментов {fragFiles}, паддинг {padding} байт");
            return version;
        }
        catch (Exception ex)
        {
            // On any failure, including cancellation, the fragments already written are deleted so
            // that no incomplete version stays in the cache; an IOException during this cleanup is
            // ignored.
            foreach (var f in written)
                try { File.Delete(f); } catch (IOException) { }
            // Cancellation is rethrown after cleanup instead of being logged and turned into a
            // null result.
            if (ex is OperationCanceledException)
                throw;
            _log($"ОШИБКА (подготовка {source.Name}): {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        finally
        {
            // A failure to delete the temp file is only logged and does not change the returned
            // version or null.
            try { File.Delete(encrypted); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log($"ОШИБКА (удаление временного файла {encrypted}): {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>SHA-512 исходного файла; кэшируется по размеру и времени изменения.</summary>
    private byte[] SourceHash(FileInfo f)
    {
        // A cached hash is reused only when both the size and the UTC last-write time still match.
        // Otherwise the file is hashed again and the entry for that full path is overwritten.
        if (_sourceHashCache.TryGetValue(f.FullName, out var cached) &&
            cached.Size == f.Length && cached.Time == f.LastWriteTimeUtc)
            return cached.Hash;
        byte[] hash;
        // A buffer size of 1 turns off FileStream's own buffering, so the hash function reads the
        // file directly.
        using (FileStream fs = new(f.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1,
                                       FileOptions.SequentialScan))
            hash = SHA512.HashData(fs);
        _sourceHashCache[f.FullName] = (f.Length, f.LastWriteTimeUtc, hash);
        return hash;
    }

    /// <summary>
    /// Совпадает ли исходный файл с одной из версий его файлов-фрагментов: для каждой версии берётся
    /// RS-информация первого разобранного фрагмента, сравниваются размер и SHA-512 исходного файла.
    /// Совпадение — (true, true, версия). Если какая-то версия не разобрана или файл изменён менее
    /// <see cref="ChangedSourceSettle"/> назад — (false, false, null); иначе — (true, false, null).
    /// </summary>
    private (bool Decided, bool Unchanged, string? Version) MatchSourceVersion(FileInfo src,
        List<LocalFragment> own)
    {
        if (own.Count == 0)
            return (false, false, null);
        try
        {
            // Versions are checked one by one, and each is represented by its first fragment whose
            // RS info could be read. The source hash is computed only when the size already
            // matches, because && short-circuits.
            var groups = own.GroupBy(f => f.Version).ToList();
            var unverified = false;
            foreach (var grp in groups)
            {
                var r = grp.Select(CachedRsInfo).FirstOrDefault(x => x != null);
                if (r == null)
                {
                    // A version with no readable fragment might be the matching one, so it blocks
                    // a "changed" verdict below.
                    unverified = true;
                    continue;
                }
                if (r.SourceSize == src.Length && SourceHash(src).AsSpan().SequenceEqual(r.SourceHash))
                    return (true, true, grp.Key);
            }
            // If no version matched, the result is "undecided" when some version could not be read
            // or the source was written less than ChangedSourceSettle ago. This keeps a file that
            // is still being written from being treated as changed.
            if (unverified || DateTime.UtcNow - src.LastWriteTimeUtc < ChangedSourceSettle)
                return (false, false, null);
            return (true, false, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"ОШИБКА (сверка {src.Name} с файлами-фрагментами): {ex.GetType().Name}: {ex.Message}");
            return (false, false, null);
        }
    }

    /// <summary>
    /// Удаляет прежние версии изменённых файлов: записи saved_data на узлах и файлы-фрагменты в cache.
    /// Версия, размещённая на узлах позже текущей, не удаляется (предупреждение пишется один раз).
    /// Возвращает true, если что-то удалялось.
    /// </summary>
    private async Task<bool> RemoveOldVersionsAsync(Dictionary<string, string> current,
        List<Database.SavedFragment> saved, List<LocalFragment> cache)
    {
        if (current.Count == 0)
            return false;

        // Only saved rows whose name parses, whose owner is this user and whose source is a key of
        // current are kept, grouped case-insensitively by source name.
        var savedBySource = saved
            .Select(s => (S: s, Parsed: ParseFragmentName(s.FragName)))
            .Where(x => x.Parsed is { } p && p.Owner == UserId && current.ContainsKey(p.Source))
            .GroupBy(x => x.Parsed!.Value.Source, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var oldSaved = new List<Database.SavedFragment>();
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (src, version) in current)
        {
            if (!savedBySource.TryGetValue(src, out var rows))
                continue;
            // cur is the highest No among rows of the current version, or 0 if that version has no
            // rows on the nodes. For example, if the current rows have No 5 and 7, then cur is 7:
            // another version whose highest No is 9 is kept, and one whose highest is 3 is
            // deleted. When cur is 0, every other version is deleted.
            var cur = rows.Where(x => x.Parsed!.Value.Version == version).Max(x => (long?)x.S.No) ?? 0;
            foreach (var g in rows.Where(x => x.Parsed!.Value.Version != version)
                                  .GroupBy(x => x.Parsed!.Value.Version))
            {
                // Версия, размещённая на узлах позже текущей, сохраняется.
                if (cur > 0 && g.Max(x => x.S.No) > cur)
                {
                    // keep collects source and version pairs so that the cache pass below spares
                    // the same versions it spares on the nodes.
                    if (!keep.Add(src + "\n" + g.Key))
                        continue;
                    // The warning appears once per source and version for the lifetime of the
                    // service, through _newerVersionLogged.
                    if (!_newerVersionLogged.TryAdd(src + "\n" + g.Key, 0))
                        continue;
                    _log($"ПРЕДУПРЕЖДЕНИЕ: у файла {src} на узлах есть версия {g.Key ?? "без версии"}, размещённая позже " +
                         $"текущей ({version ?? "без версии"}) — она не удаляется");
                    continue;
                }
                oldSaved.AddRange(g.Select(x => x.S));
            }
        }

        // The version comparison here is exact, while the keep lookup ignores case, matching the
        // comparer of keep.
        var oldLocal = cache.Where(f => current.TryGetValue(f.SourceName, out var v) && f.Version != v &&
                                        !keep.Contains(f.SourceName + "\n" + f.Version)).ToList();
        if (oldSaved.Count == 0 && oldLocal.Count == 0)
            return false;
        _log($"▶ Удаление прежних версий изменённых файлов: записей saved_data {oldSaved.Count}, файлов-фрагментов в cache {oldLocal.Count}");
        // Remote rows are deleted before the local fragment files are.
        if (oldSaved.Count > 0)
            await DeleteRemoteAsync(oldSaved);
        foreach (var f in oldLocal)
        {
            try { File.Delete(f.Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log($"ОШИБКА (удаление {f.Name} из cache): {ex.GetType().Name}: {ex.Message}");
            }
        }
        // True means that deletion was attempted, even if some local deletions failed and were
        // only logged.
        return true;
    }

    /// <summary>Файлы-фрагменты этого пользователя в каталоге <see cref="CacheDir"/>.</summary>
    private List<LocalFragment> ScanOwnCache()
    {
        if (!Directory.Exists(CacheDir))
            return new List<LocalFragment>();
        var result = new List<LocalFragment>();
        foreach (var fi in new DirectoryInfo(CacheDir).EnumerateFiles())
        {
            // Files whose names do not parse, or that belong to another user, are skipped.
            var p = ParseFragmentName(fi.Name);
            if (!p.HasValue || p.Value.Owner != UserId)
                continue;
            result.Add(new LocalFragment(fi.Name, p.Value.Source, p.Value.No, fi.Length, fi.FullName,
                                         fi.LastWriteTimeUtc, p.Value.Version));
        }
        return result;
    }

    /// <summary>Имена файлов-фрагментов из saved_data, которых нет в <see cref="CacheDir"/>.</summary>
    private static List<string> MissingFragments(List<Database.SavedFragment> saved,
                                                 List<LocalFragment> cache)
    {
        // Rows with an empty fragment name are ignored, and the result has no case-insensitive
        // duplicates.
        var present = new HashSet<string>(cache.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        return saved.Select(s => s.FragName).Where(n => n.Length > 0 && !present.Contains(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Медиана значений.</summary>
    private static double Median(IEnumerable<double> values)
    {
        // At least one value is required, because an empty array makes the indexing below throw.
        var v = values.OrderBy(x => x).ToArray();
        int m = v.Length / 2;
        // For example, {1, 3, 8} gives 3, and {1, 3, 8, 10} gives (3 + 8) / 2 = 5.5.
        return v.Length % 2 == 1 ? v[m] : (v[m - 1] + v[m]) / 2d;
    }

    /// <summary>Запрос TAKE_MY_FILE: проверка лимита узла-отправителя и резервирование места под файл-фрагмент.</summary>
    private async Task HandleTakeMyFileAsync(Protocol.Connection c, string line, CancellationToken ct)
    {
        long? mb = Protocol.ParseTakeMyFile(line);
        // The requested size is in mebibytes and must be between 1 and 16; otherwise the reply is
        // bad_format.
        if (mb == null || mb is < 1 or > 16)
        {
            await c.WriteLineAsync("500;bad_format", ct);
            return;
        }
        var (ready, s) = await Db.GetSettingsAsync();
        if (!ready || s == null)
        {
            await c.WriteLineAsync("500;node_not_ready", ct);
            return;
        }
        // Any reservation left from an earlier TAKE_MY_FILE on this connection is returned first,
        // so repeated requests do not stack up.
        ReleaseIncoming(c);
        long bytes = mb.Value * Mebibyte;
        var owner = IncomingOwner(c);
        var had = await Db.GetIncomingBytesOfAsync(owner);
        if (had == null)
        {
            await c.WriteLineAsync("500;node_not_ready", ct);
            return;
        }
        // Example: with hdd_space of 1000, the owner may hold 1000 × Mebibyte /
        // IncomingShareDivisor bytes in total.
        long limit = s.HddSpace * Mebibyte / IncomingShareDivisor;
        // This request is added atomically to the bytes already promised to the same owner on
        // other open connections. For example, if the owner already holds 300 units and the
        // pending total is now 200 against a limit of 500, then 500 is not greater than 500 and
        // the request is accepted. On rejection, ReleaseOwner subtracts the request again.
        long pending = _pendingByHwid.AddOrUpdate(owner, bytes, (_, v) => v + bytes);
        if (had.Value + pending > limit)
        {
            ReleaseOwner(owner, bytes);
            _log($"Узел {c.Peer}: файл-фрагмент {mb} МБ не принят — от этого узла уже {had.Value / (1024.0 * 1024):0.#} МБ, " +
                 $"лимит {limit / Mebibyte} МБ (50 % hdd_space) — 209 sorry_no_more_space");
            await c.WriteLineAsync("209 sorry_no_more_space", ct);
            return;
        }
        // After the per-owner check passes, the request must also fit the node's overall incoming
        // reservation.
        if (!await TryReserveIncomingAsync(bytes, ct))
        {
            ReleaseOwner(owner, bytes);
            _log($"Узел {c.Peer}: для файла-фрагмента {mb} МБ недостаточно резерва — 209 sorry_no_more_space");
            await c.WriteLineAsync("209 sorry_no_more_space", ct);
            return;
        }
        // The reservation is stored on the connection. HandleFileAsync consumes it, and
        // OnServerSessionClosed releases it if no FILE arrives.
        c.UploadReservedBytes = bytes;
        await c.WriteLineAsync("201 ok_ready", ct);
    }

    /// <summary>
    /// Ключ владельца входящего файла-фрагмента для расчёта лимита 50 % hdd_space
    /// (<see cref="HandleTakeMyFileAsync"/>): HWID узла, а без него — <see cref="Protocol.Connection.LimitKey"/>.
    /// </summary>
    private static string IncomingOwner(Protocol.Connection c)
        => c.PeerHwid ?? c.LimitKey;

    /// <summary>Приём файла-фрагмента в память узла (Функция приёма фрагментов).</summary>
    private async Task<bool> HandleFileAsync(Protocol.Connection c, string line, CancellationToken ct)
    {
        var header = Protocol.ParseFileHeader(line);
        if (c.UploadReservedBytes == 0)
        {
            // FILE без предварительного TAKE_MY_FILE не принимается.
            await c.WriteLineAsync("500;upload_not_accepted", ct);
            return header == null;
        }
        long reserved = c.UploadReservedBytes;
        // The reservation is cleared from the connection immediately so that closing the session
        // cannot release it a second time. It is released exactly once, in finally below.
        c.UploadReservedBytes = 0;
        var owner = IncomingOwner(c);
        try
        {
            // The name must both parse as a fragment name and map to a path through IncomingPath;
            // otherwise the reply is bad_format.
            string? final = header != null && ParseFragmentName(header.Value.name) != null
                ? IncomingPath(header.Value.name) : null;
            if (final == null)
            {
                await c.WriteLineAsync("500;bad_format", ct);
                return false;
            }
            var (name, size) = header!.Value;
            // The declared size may not exceed the reservation. For example, after TAKE_MY_FILE 4,
            // a header above 4 × Mebibyte bytes is answered with 210.
            if (size > reserved)
            {
                _log($"Узел {c.Peer}: файл-фрагмент {name} ({size} байт) больше заявленного ({reserved} байт)");
                await c.WriteLineAsync("210 error_filespace", ct);
                return false;
            }
            Directory.CreateDirectory(IncomingDir);
            // Data goes to a uniquely named partial file and is then moved over the final name,
            // replacing any earlier file of that name, so the final path never holds a
            // half-received fragment.
            var temp = final + "." + Guid.NewGuid().ToString("N") + PartialExtension;
            try
            {
                using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                                                     FileShare.None, 1, FileOptions.Asynchronous))
                    await c.ReadBinaryAsync(fs, size, ct);
                File.Move(temp, final, true);
            }
            catch
            {
                // On any failure, including cancellation, the partial file is removed and the
                // exception propagates; finally still releases the reservation.
                try { File.Delete(temp); }
                catch (IOException) { }
                throw;
            }
            await c.WriteLineAsync("203 transfer_complete", ct);
            _log($"Узел {c.Peer}: принят файл-фрагмент {name} ({size} байт)");
            // The database record, timestamped in local time, is written only after the success
            // reply has been sent.
            await Db.RecordIncomingFileAsync(name, DateTime.Now, owner, size);
            return true;
        }
        finally
        {
            // The pending amount is released on every path, including success. From then on, the
            // owner's held bytes come from the database through GetIncomingBytesOfAsync.
            ReleaseIncoming(reserved, owner);
        }
    }

    /// <summary>При закрытии соединения возвращает неиспользованный резерв TAKE_MY_FILE.</summary>
    public void OnServerSessionClosed(Protocol.Connection c) => ReleaseIncoming(c);

    /// <summary>
    /// Функция доказательства хранения: для каждого узла с SavingSomething = 1 берёт его записи saved_data,
    /// сопоставляет их с локальными копиями файлов-фрагментов и проверяет узел (до четырёх узлов параллельно).
    /// Узлу без записей сбрасывается SavingSomething; об отсутствующих в cache фрагментах сообщается
    /// через <see cref="FragmentsMissing"/>. Повторный запуск во время выполнения пропускается.
    /// </summary>
    public async Task VerificationAsync()
    {
        if (!IsAuthenticated)
            return;
        // The interlocked flag lets only one verification run at a time, and finally clears it
        // even on error.
        if (Interlocked.Exchange(ref _verificationRunning, 1) == 1)
        {
            _log("Доказательство хранения уже выполняется — повторный запуск пропущен");
            return;
        }
        try
        {
            _log("▶ Функция доказательства хранения");
            var nodes = await Db.GetTopoNodesAsync();
            var saved = await Db.GetSavedDataAsync();
            // If either database read returns null, the run ends without further logging.
            if (nodes == null || saved == null)
                return;
            var holders = nodes.Where(n => n.SavingSomething).ToList();
            if (holders.Count == 0)
            {
                _log("Узлов с размещёнными данными (SavingSomething = 1) нет");
                return;
            }
            // The cache is scanned once, on the thread pool, and indexed case-insensitively by
            // fragment name for use by all nodes.
            var cache = (await Task.Run(ScanOwnCache))
                        .ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
            var missing = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            // Up to four nodes are checked concurrently, which is why missing is a concurrent
            // dictionary. Each node yields confirmed and unconfirmed counts that are summed at the
            // end.
            var results = await RunParallelAsync<Database.TopoNode, (int Ok, int Fail)>(holders,
                4, async node =>
                {
                    // A node's rows are matched by node key, and rows with an empty fragment name
                    // are ignored.
                    var nodeSaved = saved.Where(s => s.Node == node.Key && s.FragName.Length > 0).ToList();
                    if (nodeSaved.Count == 0)
                    {
                        _log($"Узел {Label(node)}: в saved_data нет файлов-фрагментов — SavingSomething = 0");
                        await Db.SetSavingSomethingAsync(node.Key, false);
                        return (0, 0);
                    }
                    var local = new List<(Database.SavedFragment S, LocalFragment F)>();
                    foreach (var ns in nodeSaved)
                    {
                        if (cache.TryGetValue(ns.FragName, out var lf))
                            local.Add((ns, lf));
                        else
                            missing.TryAdd(ns.FragName, 0);
                    }
                    if (local.Count < nodeSaved.Count)
                        _log($"Узел {Label(node)}: нет локальных копий {nodeSaved.Count - local.Count} из {nodeSaved.Count} файлов-фрагментов");
                    // A node with no local copies of any of its fragments counts as neither
                    // confirmed nor unconfirmed.
                    if (local.Count == 0)
                        return (0, 0);
                    return await VerifyNodeAsync(node, local);
                });
            if (!missing.IsEmpty)
            {
                _log($"В cache отсутствуют файлы-фрагменты: {missing.Count} — требуется Функция поиска");
                // All missing fragment names from this run are passed together in one call to
                // FragmentsMissing.
                FragmentsMissing?.Invoke(missing.Keys.ToList());
            }
            _log($"Доказательство хранения завершено: узлов {holders.Count}, подтверждено {results.Sum(r => r.Ok)}, " +
                 $"не подтверждено {results.Sum(r => r.Fail)}");
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, and the running flag is still reset.
            _log($"ОШИБКА (доказательство хранения): {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            Volatile.Write(ref _verificationRunning, 0);
        }
    }
}
