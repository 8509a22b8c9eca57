/*
 * Restores source files from Reed-Solomon fragment files and moves fragments between nodes.
 * DownloadMissingAsync fetches absent fragments holder by holder, one session per node, and each
 * DownloadFromNodeAsync stores a fragment in cache only after its metadata and hash check.
 * RestoreSource validates cached fragments and keeps one consistent set. It then calls DecodeGroup
 * for every code group to rebuild the encrypted file in a temporary folder, decrypts it into
 * outcoming_data and checks SHA-512 and size. HandleDownloadAsync is the serving side that streams
 * a file from incoming_data. Shared state includes the per-name retry times in _downloadRetryAt
 * and the cache, incoming and outcoming folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace GARDAFEN;

public sealed partial class StorageService : IDisposable
{
    // токен отмены подключений при закрытии программы
    public CancellationToken ShutdownToken => _shutdown.Token;

    // размер резерва в мегабайтах: кратен 128 МБ и не меньше 128 МБ
    public static long NormalizeHddSpace(decimal mb) =>
        Math.Max((long)Math.Ceiling(mb / HddSpaceStepMb) * HddSpaceStepMb, HddSpaceStepMb);
    // квота в кэше удалённого компьютера для резерва данного размера
    public static long RemoteQuotaBytes(long hddSpaceMb) => hddSpaceMb * Mebibyte / RemoteQuotaRatio;
    // максимум значения с учётом свободного места на диске, в мегабайтах
    public long MaxHddSpaceMb()
    {
        try
        {
            // The drive is taken from the root of the reserve file's full path, so free space is
            // measured where the reserve actually lives.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ReserveFile))!);
            // доступен резерв и файлы данных, уже лежащие в incoming_data
            return Math.Max((drive.AvailableFreeSpace + FileLength(ReserveFile) + DirectorySize(IncomingDir))
                / Mebibyte / HddSpaceStepMb * HddSpaceStepMb, HddSpaceStepMb);
        }
        catch (Exception ex)
        {
            // Any failure, such as an unavailable drive, is logged and does not propagate to the
            // caller.
            _log($"ОШИБКА (определение свободного места на диске): {ex.GetType().Name}: {ex.Message}");
            return HddSpaceStepMb; // не удалось определить — не подгоняем
        }
    }

    // функция восстановления: отсутствующие в cache файлы-фрагменты скачиваются у хранителей
    private async Task<bool> DownloadMissingAsync(List<Database.SavedFragment> saved, List<string> missing)
    {
        // A single timestamp is used both to pick names whose retry time has passed and to set the
        // next retry time, so both decisions agree.
        var now = DateTime.UtcNow;
        // A name with no entry in _downloadRetryAt has never failed and is always due.
        var due = missing.Where(n => !_downloadRetryAt.TryGetValue(n, out var at) || at <= now).ToList();
        // Returning false here means nothing new could appear, so the caller has nothing to
        // redisplay.
        if (due.Count == 0)
            return false;
        _log($"▶ Функция восстановления: в cache нет файлов-фрагментов из saved_data — {missing.Count}, скачивается {due.Count}");
        // для каждого имени — адреса хранителей (узел, IP, запасной IP, номер фрагмента)
        var holders = saved.Where(s => s.FragName.Length > 0).GroupBy(s => s.FragName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Where(s => s.Ip.Length > 0).Select(s => (s.Node, s.Ip, s.Fallback, Number: (int)s.FragNum)).Distinct().ToList(),
                StringComparer.OrdinalIgnoreCase);
        // Names are removed from left as they arrive; whatever is left after the rounds counts as
        // failed.
        var left = new HashSet<string>(due, StringComparer.OrdinalIgnoreCase);
        // Round r tries the r-th distinct holder of each remaining name. For example, if A is held
        // by N1 and N2 and B only by N1, round 0 asks N1 for both. If A fails there, round 1 asks
        // N2 for A alone, and round 2 finds no holders and stops.
        for (int round = 0; left.Count > 0; round++)
        {
            // Names with no holder list, or with fewer than round+1 holders, drop out of this
            // round. Grouping by holder puts every name a node should serve into one batch.
            var batches = left.Where(n => holders.TryGetValue(n, out var l) && l.Count > round)
                .GroupBy(n => { var h = holders[n][round]; return (h.Node, h.Ip, h.Fallback); })
                .Select(g => (g.Key.Node, g.Key.Ip, g.Key.Fallback, Items: g.Select(n => (n, holders[n][round].Number)).ToList())).ToList();
            // Without this break, names that have run out of holders would keep the loop going
            // forever, because left would never empty.
            if (batches.Count == 0)
                break; // хранителей не осталось, повторять нечего
            // каждый узел держит одну сессию: обращаемся одновременно к 8 разным узлам
            foreach (var done in (await RunParallelAsync(batches, 8,
                b => DownloadFromNodeAsync(b.Ip, HwidOf(b.Node), b.Items, b.Fallback))).SelectMany(d => d))
                left.Remove(done);
        }
        // незагруженное повторяется не раньше чем через DownloadRetryDelay
        foreach (var n in due)
            if (left.Contains(n)) _downloadRetryAt[n] = now + DownloadRetryDelay; else _downloadRetryAt.TryRemove(n, out _);
        // The success count is taken from the due names only, because names still waiting on their
        // retry delay were not attempted.
        _log($"Скачано файлов-фрагментов: {due.Count - left.Count} из {due.Count}" +
            (left.Count > 0 ? $"; не удалось скачать {left.Count} — повтор через {DownloadRetryDelay.TotalMinutes:0} мин" : ""));
        // Subscribers get only the names that failed in this pass. Names skipped because of their
        // retry delay are not reported again.
        if (left.Count > 0)
            FragmentsMissing?.Invoke(left.ToList());
        return left.Count < due.Count; // скачан хотя бы один файл — введённые данные отображаются заново
    }

    // скачивание файлов-фрагментов с одного узла в одной сессии
    private async Task<List<string>> DownloadFromNodeAsync(string ip, string hwid, List<(string, int)> items,
        string? fallbackIp = null)
    {
        // Only names whose file was validated and moved into cache are added, in request order.
        var done = new List<string>();
        await RunSessionAsync(ip, "скачивание файлов-фрагментов", async (c, ct) =>
        {
            // The peer the session actually reached replaces ip, so log lines name the real
            // address even if the fallback was used.
            ip = c.Peer;
            foreach (var (name, number) in items)
            {
                await c.WriteLineAsync(Protocol.Download(name, number), ct);
                var line = await ReadResponseAsync(c, ct);
                // A 254 or 255 reply refers to this one fragment. It is logged and skipped, and
                // the session goes on to the next name.
                if (line.StartsWith("254", StringComparison.Ordinal) || line.StartsWith("255", StringComparison.Ordinal))
                {
                    _log($"Узел {ip}: {Protocol.Shorten(line, 200)}");
                    continue;
                }
                var header = Protocol.ParseFileHeader(line);
                // Anything other than a file header leaves the stream state unknown, so the whole
                // session is aborted by throwing.
                if (header is null)
                    throw new Protocol.ProtocolException("Ожидался заголовок 202, получено: " + Protocol.Shorten(line, 200));
                var (headerName, size) = header.Value;
                // The header must name the requested file, ignoring case, and declare a size from
                // MinFragmentFileSize up to 16 MiB. The same cap is enforced by
                // HandleDownloadAsync when serving.
                if (!string.Equals(headerName, name, StringComparison.OrdinalIgnoreCase)
                    || size < MinFragmentFileSize || size > 16 * 1024 * 1024)
                    throw new Protocol.ProtocolException("Некорректный заголовок файла-фрагмента: " + Protocol.Shorten(line, 200));
                var final = Path.Combine(CacheDir, name);
                // The GUID makes the temporary name unique, so CreateNew cannot collide with
                // another transfer of the same name.
                var temp = final + "." + Guid.NewGuid().ToString("N") + PartialExtension;
                try
                {
                    // The stream is closed before its file is read for metadata or moved.
                    using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous))
                        await c.ReadBinaryAsync(fs, size, ct);
                    var meta = ReadFragmentMeta(temp);
                    // Checks run in order: readable metadata, matching fragment number,
                    // OwnFragmentMetaProblem, then SHA-512. The hash is checked only when Rs
                    // metadata is present, and the first problem found is the one reported.
                    var problem = meta is null || meta.Number != number ? (meta is null ? "некорректные метаданные"
                        : "номер фрагмента в метаданных не совпадает")
                        : OwnFragmentMetaProblem(meta, name)
                            ?? (meta.Rs != null && !FragmentHashOk(temp, meta.Rs) ? "SHA-512 файла-фрагмента не совпадает с метаданными" : null);
                    if (problem != null)
                    {
                        _log($"Узел {ip}: файл-фрагмент {name} отброшен: {problem}");
                        // The payload has already been read in full, so skipping leaves the
                        // connection in step for the next request.
                        File.Delete(temp);
                        continue;
                    }
                    // Overwrite is allowed, so a fresh validated copy replaces any same-named file
                    // already in cache.
                    File.Move(temp, final, true);
                }
                catch
                {
                    // The partial file is removed before rethrowing. A delete that fails with
                    // IOException is ignored so the original exception surfaces.
                    try { File.Delete(temp); } catch (IOException) { }
                    throw;
                }
                done.Add(name);
                _log($"Узел {ip}: скачан файл-фрагмент {name} ({size} байт)");
            }
        }, 1, hwid, null, fallbackIp, null);
        return done;
    }

    // восстановление исходного файла по файлам-фрагментам из папки cache
    private string? RestoreSource(string name, List<LocalFragment> frags, CancellationToken ct)
    {
        // A null return from RestoreSource means success or a deliberate cancel. A message is
        // returned only for failures, and it is logged first.
        string? Error(string message)
        {
            _log($"ОШИБКА (восстановление файла {name}): {message}");
            return message;
        }
        var count = frags.Count;
        _log($"▶ Функция восстановления исходного файла: {name}");
        if (count == 0)
            return Error("в cache нет ни одного файла-фрагмента этого файла");
        // используются только корректные файлы-фрагменты (SHA-512 и размер совпадают с метаданными)
        var accepted = new List<(LocalFragment Fragment, FragmentMeta Meta)>();
        int skipped = 0;
        foreach (var f in frags)
        {
            ct.ThrowIfCancellationRequested();
            FragmentMeta? meta = null;
            string? problem;
            try
            {
                meta = ReadFragmentMeta(f.Path);
                problem = meta is null ? "некорректные метаданные"
                    : OwnFragmentMetaProblem(meta, f.Name);
                if (problem is null)
                {
                    // The data part is the file length minus the metadata prefix, and it must
                    // equal the shard length that the Rs metadata implies.
                    if (f.Size - meta!.MetaLength != ShardLength(meta.Rs!))
                        problem = "размер данных не соответствует метаданным";
                    else if (!FragmentHashOk(f.Path, meta.Rs!))
                        problem = "SHA-512 файла-фрагмента не совпадает с метаданными";
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problem = $"{ex.GetType().Name}: {ex.Message}";
            }
            if (problem is not null)
            {
                skipped++;
                _log($"  файл-фрагмент {f.Name} отброшен: {problem}");
                continue;
            }
            accepted.Add((f, meta!));
        }
        if (accepted.Count == 0)
            return Error("нет ни одного корректного файла-фрагмента");
        // файлы с отличающейся подготовкой (число групп, фрагментов, размеры) восстановлению не подлежат
        var groups = accepted.GroupBy(x => (x.Meta.Total, x.Meta.Rs!.ProfileId, x.Meta.Rs.BlockSize,
            x.Meta.Rs.SourceSize, x.Meta.Rs.EncryptedSize, x.Meta.Rs.GroupCount, Convert.ToHexString(x.Meta.Rs.SourceHash),
            OpenKey: Convert.ToHexString(x.Meta.OpenKey))) // файлы разных открытых ключей восстановлению не подлежат
            .OrderByDescending(g => g.Key.OpenKey == OpenKey)
            .ThenByDescending(g => g.Count())
            .ToList();
        foreach (var g in groups.Skip(1))
        {
            skipped += g.Count();
            _log($"  файлов-фрагментов другой подготовки (не согласуются с остальными): {g.Count()} — не используются");
        }
        var chosen = groups[0].ToList();
        var rs = chosen[0].Meta.Rs!;
        var total = chosen[0].Meta.Total;
        // исходный файл восстанавливается из кодовых групп Рид-Соломона: по любым k фрагментам группы
        var profile = FindRsProfile(rs.ProfileId);
        var layout = RsLayout(profile, rs.EncryptedSize, rs.BlockSize);
        // The layout is recomputed from the profile and sizes, and it must reproduce both the
        // stored group count and the total fragment count.
        if (layout.Count != rs.GroupCount || layout.Sum(g => g.N) != total)
            return Error("метаданные файлов-фрагментов противоречивы (число групп или фрагментов)");
        // в каждой кодовой группе индекс = позиция с начала группы, значение = файл и длина метаданных
        var shards = layout.Select(_ => new Dictionary<int, (string Path, int MetaLength)>()).ToArray();
        foreach (var (fragment, meta) in chosen)
        {
            // Each fragment must state the same k and n as the computed layout. TryAdd also
            // rejects a second fragment claiming an index already taken in that group.
            var g = layout[meta.Rs!.GroupIndex];
            if (meta.Rs.GroupK != g.K || meta.Rs.GroupN != g.N
                || !shards[g.Index].TryAdd(meta.Rs.IndexInGroup, (fragment.Path, meta.MetaLength)))
            {
                skipped++;
                _log($"  файл-фрагмент {fragment.Name} отброшен: параметры группы не согласуются");
            }
        }
        var haveTotal = shards.Sum(s => s.Count);
        var used = 0; // использовано файлов-фрагментов для восстановления
        // Decoding needs at least k shards in every group. A single short group makes the whole
        // file unrecoverable.
        var groupsMissing = layout.Where(g => shards[g.Index].Count < g.K).ToList(); // группы, в которых меньше k фрагментов
        _log($"  Рид-Соломон: {profile.ShortName} (rs_profile_id = {profile.Id}), кодовых групп {layout.Count}, " +
            $"файлов-фрагментов: всего {total}, в cache {count}, корректных {haveTotal}, отброшено {skipped}");
        if (groupsMissing.Count > 0)
        {
            // Detail is logged for at most ten short groups to keep the log bounded. The returned
            // message describes the first one.
            foreach (var g in groupsMissing.Take(10))
                _log($"  группа {g.Index + 1}: доступно {shards[g.Index].Count} из {g.N}, требуется {g.K} — восстановление невозможно");
            var g0 = groupsMissing[0];
            return Error($"недостаточно корректных файлов-фрагментов: в {groupsMissing.Count} из {layout.Count} кодовых групп " +
                $"меньше k (группа {g0.Index + 1}: доступно {shards[g0.Index].Count} из {g0.N}, требуется {g0.K})");
        }
        var encPath = Path.Combine(Path.GetTempPath(), $"GARDAFEN_{Guid.NewGuid():N}.enc"); // зашифрованный файл во временной папке
        // The result is written under a partial name first, so outcoming_data never shows an
        // incomplete file under its real name.
        var tmp = Path.Combine(OutcomingDir, name) + PartialExtension; // итог копируется в outcoming_data без удаления
        try
        {
            // декодирование группы: информационные позиции копируются, отсутствующие восстанавливаются по проверочным
            var recovered = 0;
            int restored = 0;
            using (var enc = File.OpenHandle(encPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, FileOptions.None, 0))
            {
                // Preallocating the full encrypted size lets each group write at its own offsets
                // in any order.
                RandomAccess.SetLength(enc, rs.EncryptedSize);
                foreach (var g in layout)
                {
                    var (u, r) = DecodeGroup(g, shards[g.Index], rs, enc, ct);
                    used += u;
                    recovered += r;
                    if (r > 0)
                    {
                        restored++;
                        _log($"  группа {g.Index + 1}: доступно {shards[g.Index].Count} из {g.N}, использовано {g.K}, " +
                            $"восстановлено информационных блоков по проверочным: {r}");
                    }
                }
            }
            _log($"  Рид-Соломон: использовано файлов-фрагментов {used} из {haveTotal} доступных; групп, декодированных " +
                $"по проверочным фрагментам: {restored}, восстановлено блоков: {recovered}; паддинг удалён ({rs.Padding} байт); " +
                $"зашифрованный исходный файл восстановлен ({rs.EncryptedSize} байт)");
            // расшифровывание восстановленного файла; итог копируется в outcoming_data без удаления фрагментов
            if (!CryptographicOperations.FixedTimeEquals(DecryptSourceFile(encPath, tmp, ct), rs.SourceHash)
                || new FileInfo(tmp).Length != rs.SourceSize)
            {
                File.Delete(tmp);
                return Error("SHA-512 восстановленного файла не совпадает с метаданными — ошибка целостности");
            }
            // If a file with this name has reappeared meanwhile, it is kept and the restored copy
            // is discarded.
            if (File.Exists(Path.Combine(OutcomingDir, name)))
            {
                File.Delete(tmp);
                _log($"Восстановление {name} отменено: файл снова появился в outcoming_data");
                return null;
            }
            File.Move(tmp, Path.Combine(OutcomingDir, name));
            _log($"Восстановлен исходный файл {name} ({rs.SourceSize} байт), SHA-512 совпадает");
            return null;
        }
        catch (Exception ex)
        {
            try { File.Delete(tmp); } catch (IOException) { }
            // Cancellation is rethrown rather than turned into an error message, after the partial
            // output has been removed.
            if (ex is OperationCanceledException)
                throw;
            return Error(ex is CryptographicException
                ? $"ошибка расшифрования: {ex.GetType().Name}: {ex.Message}"
                : $"{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // The temporary encrypted file is deleted on every path, including success and
            // cancellation.
            try { File.Delete(encPath); } catch (IOException) { }
        }
    }

    // декодирование одной кодовой группы в зашифрованный файл output; блоки паддинга на диск не пишутся
    private static (int Used, int Restored) DecodeGroup(RsGroup g, Dictionary<int, (string Path, int MetaLength)> shards,
        RsInfo r, SafeFileHandle output, CancellationToken ct)
    {
        var k = g.K;
        // Positions are sorted, so when all data positions 0..k-1 exist they are exactly the ones
        // chosen and no matrix is needed.
        var present = shards.Keys.Order().Take(k).ToArray(); // первые k доступных позиций
        var missingData = Enumerable.Range(0, k).Count(j => !shards.ContainsKey(j)); // отсутствующих информационных фрагментов
        // The decode matrix is built only when at least one data position is absent. Its row t
        // combines the chosen shards into block t.
        var inverse = missingData > 0 ? ReedSolomon.DecodeMatrix(present, k) : null;
        // Exactly k handles are opened, and the finally block disposes whichever of them were
        // opened.
        var files = new SafeFileHandle[k];
        try
        {
            // открыты только необходимые для этой группы файлы
            for (int s = 0; s < k; s++)
                files[s] = File.OpenHandle(shards[present[s]].Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess, 0);
            // длина данных одного фрагмента группы; конец данных группы — дальше только паддинг
            long total = r.ProfileId != 0 ? r.BlockSize : g.DataLength;
            // Bytes at or beyond limit are padding and are never written to the output.
            var limit = g.Offset + g.DataLength;
            var bufs = Enumerable.Range(0, k).Select(_ => new byte[StripeSize]).ToArray();
            var rebuilt = new byte[StripeSize];
            // Work proceeds in stripes of StripeSize bytes, so memory stays at k+1 buffers
            // whatever the shard size.
            for (long x = 0; x < total; x += StripeSize)
            {
                ct.ThrowIfCancellationRequested();
                var n = (int)Math.Min(StripeSize, total - x);
                for (int s = 0; s < k; s++)
                    if (ReadAt(files[s], bufs[s].AsSpan(0, n), shards[present[s]].MetaLength + x) != n)
                        throw new IOException("файл-фрагмент короче ожидаемого");
                for (int t = 0; t < k; t++)
                {
                    // Data block t occupies [Offset + t·BlockSize, +BlockSize). For example, with
                    // BlockSize 1000 and DataLength 2500, t=2 starts at 2000 and is clipped to 500
                    // bytes.
                    var at = g.Offset + (long)t * r.BlockSize + x;
                    var length = (int)Math.Min(n, limit - at);
                    // Later blocks start even further past the limit, so stopping at the first
                    // empty one skips all trailing padding.
                    if (length <= 0)
                        break;
                    var index = Array.IndexOf(present, t);
                    byte[] block;
                    if (index >= 0)
                        block = bufs[index];
                    else
                    {
                        // отсутствующий информационный блок восстанавливается по доступным фрагментам
                        Array.Clear(rebuilt, 0, n);
                        for (int s = 0; s < k; s++)
                            ReedSolomon.MulAdd(inverse![t][s], bufs[s].AsSpan(0, n), rebuilt);
                        block = rebuilt;
                    }
                    RandomAccess.Write(output, block.AsSpan(0, length), at);
                }
            }
        }
        finally
        {
            foreach (var f in files)
                f?.Dispose();
        }
        // Used is always k, because exactly k shards are read. Restored counts the data positions
        // that were rebuilt from parity.
        return (k, missingData);
    }

    // отдача файла-фрагмента из incoming_data по запросу узла
    private async Task HandleDownloadAsync(Protocol.Connection c, string line, CancellationToken ct)
    {
        var request = Protocol.ParseDownload(line);
        // A request that fails to parse, has an invalid fragment name or gets no path from
        // IncomingPath is answered with bad_format.
        var path = request.HasValue && ParseFragmentName(request.Value.name).HasValue ? IncomingPath(request.Value.name) : null;
        if (path == null)
        {
            await c.WriteLineAsync("500;bad_format", ct);
            return;
        }
        var name = request!.Value.name;
        FileStream fs;
        try
        {
            // A missing file gets a specific not-found reply, so the requester can try another
            // holder.
            if (!File.Exists(path))
            {
                await c.WriteLineAsync(Protocol.DownloadNotFound(name), ct);
                return;
            }
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"ОШИБКА (чтение {name} для узла {c.Peer}): {ex.GetType().Name}: {ex.Message}");
            await c.WriteLineAsync(Protocol.DownloadError(name), ct);
            return;
        }
        // The using block closes the file on every exit, including the oversize reply and write
        // failures.
        using (fs)
        {
            var size = fs.Length;
            // Files over 16 MiB are refused, matching the limit the downloader enforces on
            // headers.
            if (size > 16 * 1024 * 1024)
            {
                await c.WriteLineAsync(Protocol.DownloadError(name), ct);
                return;
            }
            // The header announces the exact byte count, and then precisely that many bytes are
            // streamed for the receiver's ReadBinaryAsync.
            await c.WriteLineAsync(Protocol.FileHeader(name, size), ct);
            await c.WriteBinaryAsync(fs, size, ct);
            _log($"Узел {c.Peer}: отдан файл-фрагмент {name} ({size} байт)");
        }
    }
}
