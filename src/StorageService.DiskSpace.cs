/*
 * Keeps a filler file of random bytes sized so that the filler, the incoming folder and uploads
 * already promised together add up to the configured space quota, and hands pieces of that filler
 * to incoming uploads. ReserveSpaceAsync recomputes the target and then shrinks, deletes or grows
 * the filler. TryReserveIncomingAsync cuts an upload's size off the filler and adds it to the
 * shared _pendingIncomingBytes counter. ReleaseIncoming takes it back off that counter and lowers
 * the per-owner tally in _pendingByHwid. Both filler-resizing paths run under _reserveLock, so
 * they never change the file at the same time. Around this sit helpers that measure folders,
 * recognise temporary and unsafe file names, resolve incoming paths and reconcile fragment sizes
 * with the database.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;

namespace GARDAFEN;

/// <summary>
/// Работа с дисковым пространством и содержимым соответствующих папок.
/// </summary>
public sealed partial class StorageService : IDisposable
{
    /// <summary>
    /// Приводит размер файла-запаса rezerv.dat к значению hdd_space − размер папки incoming_data МИНУС байты
    /// входящих загрузок, которые уже идут.
    /// </summary>
    public async Task ReserveSpaceAsync()
    {
        // Only one run at a time: if a timer tick arrives while an earlier run is still going, the
        // flag is already 1 and this call returns at once; the finally block resets it to 0.
        if (Interlocked.Exchange(ref _reserveRunning, 1) == 1)
        {
            _log("Резервирование ещё выполняется — запуск по таймеру пропущен");
            return;
        }
        try
        {
            // Without settings there is no quota to aim for, so the run ends quietly.
            var (ok, s) = await Db.GetSettingsAsync();
            if (!ok || s == null) return;
            // HddSpace is in mebibytes and is converted to bytes here by multiplying by Mebibyte.
            long hdd = s.HddSpace * Mebibyte;
            var ct = ShutdownToken;
            long incoming = 0, before = -1, after = -1;
            string action = "без изменений";
            bool growing = false;
            // Each pass takes the lock, does one step and releases it, so a large growth is split
            // into steps and uploads can reserve between them; the loop repeats only while the
            // step returns again = true.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                await _reserveLock.WaitAsync(ct);
                try
                {
                    var (again, act) = await Task.Run(() =>
                    {
                        Directory.CreateDirectory(IncomingDir);
                        incoming = DirectorySize(IncomingDir);
                        // Worked example: hdd 1000 MiB, incoming 300 MiB and pending 200 MiB give
                        // a target of 500 MiB for the filler.
                        long target = hdd - incoming - Interlocked.Read(ref _pendingIncomingBytes);
                        // -1 marks a missing filler so it can be told apart from an empty one.
                        long cur = File.Exists(ReserveFile) ? FileLength(ReserveFile) : -1;
                        // before is taken on the first pass only, so the log shows the size at the
                        // start of the whole run, not of the last step.
                        if (before < 0) before = Math.Max(cur, 0);
                        // Incoming data plus pending uploads already fill the quota, so no filler
                        // may remain.
                        if (target <= 0)
                        {
                            if (cur >= 0) File.Delete(ReserveFile);
                            after = 0;
                            return (false, cur >= 0 ? "удалён (target ≤ 0)" : "отсутствует (target ≤ 0)");
                        }
                        // Shrinking is done in one SetLength call, so it never needs more than one
                        // pass.
                        if (cur > target)
                        {
                            using (var fs = new FileStream(ReserveFile, FileMode.Open, FileAccess.Write, FileShare.None))
                                fs.SetLength(target);
                            after = target;
                            return (false, "уменьшен");
                        }
                        else
                        {
                            // On the first pass a shortfall below ReserveGrowThreshold is ignored,
                            // so the file is not topped up for a few bytes; once growing has
                            // begun, later passes go on to the full target.
                            if (!growing && cur >= 0 && target - cur < ReserveGrowThreshold)
                            {
                                after = cur; return (false, "без изменений");
                            }
                            growing = true;
                            long have = Math.Max(cur, 0);
                            // Growth per pass is capped, e.g. a shortfall of three times
                            // ReserveGrowStep takes three passes.
                            long chunk = Math.Min(target - have, ReserveGrowStep);
                            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ReserveFile))!);
                            // FreeSpaceMargin is kept free on the drive; if less than the chunk is
                            // available, only what fits is written and the run stops, logging the
                            // missing megabytes.
                            long avail = drive.AvailableFreeSpace - FreeSpaceMargin;
                            bool tight = false;
                            if (avail < chunk) { chunk = Math.Max(avail, 0); tight = true; }
                            if (chunk > 0) AppendRandom(ReserveFile, chunk, ct);
                            after = have + chunk;
                            // Loop again only while growth that was not cut short is still below
                            // the target.
                            return tight
                                ? (false, $"ограничен свободным местом на диске (не хватает {(target - after) / Mebibyte} МБ)")
                                : (after < target, "увеличен");
                        }
                    }, ct);
                    action = act;
                    if (!again) break;
                }
                finally
                {
                    _reserveLock.Release();
                }
            }
            _log($"▶ Резервирование: hdd_space {s.HddSpace} МБ, incoming_data {incoming / 1048576.0:0.#} МБ, " +
                $"rezerv.dat {before / 1048576.0:0.#} → {after / 1048576.0:0.#} МБ ({action})");
        }
        catch (OperationCanceledException) { _log("Резервирование прервано: завершение работы"); }
        catch (Exception ex) { _log("ОШИБКА (резервирование дискового пространства): " + ex.GetType().Name + ": " + ex.Message); }
        finally { Volatile.Write(ref _reserveRunning, 0); }
    }

    /// <summary>
    /// Admits an upload only if the filler is at least bytes long: the filler is shortened by that
    /// amount and the bytes move into _pendingIncomingBytes, so the quota total is unchanged. It
    /// returns false and changes nothing when the filler is missing or too small.
    /// </summary>
    private async Task<bool> TryReserveIncomingAsync(long bytes, CancellationToken ct)
    {
        await _reserveLock.WaitAsync(ct);
        try
        {
            return await Task.Run(() =>
            {
                long size = File.Exists(ReserveFile) ? FileLength(ReserveFile) : 0;
                if (size < bytes) return false;
                using (var fs = new FileStream(ReserveFile, FileMode.Open, FileAccess.Write, FileShare.None))
                    fs.SetLength(size - bytes);
                // Added under the same lock as the shrink, so ReserveSpaceAsync never sees the
                // shorter file without the matching pending bytes.
                Interlocked.Add(ref _pendingIncomingBytes, bytes);
                return true;
            }, ct);
        }
        finally
        {
            _reserveLock.Release();
        }
    }

    /// <summary>
    /// Gives back a reservation: the pending total drops, so the next ReserveSpaceAsync raises its
    /// target by that much less whatever has since landed in incoming_data. Sizes of zero or below
    /// are ignored.
    /// </summary>
    private void ReleaseIncoming(long bytes, string owner)
    {
        if (bytes <= 0) return;
        Interlocked.Add(ref _pendingIncomingBytes, -bytes);
        ReleaseOwner(owner, bytes);
    }

    private void ReleaseIncoming(Protocol.Connection c)
    {
        // Zeroing afterwards makes a second call for the same connection do nothing, as sizes of
        // zero or below are skipped.
        ReleaseIncoming(c.UploadReservedBytes, IncomingOwner(c));
        c.UploadReservedBytes = 0;
    }

    private void ReleaseOwner(string owner, long bytes)
    {
        if (bytes <= 0) return;
        // AddOrUpdate inserts 0 for an unknown owner and otherwise subtracts; at 0 or below the
        // entry is dropped, but the removal only matches the value 0, so it does not remove an
        // entry another thread has just raised.
        if (_pendingByHwid.AddOrUpdate(owner, 0, (_, v) => v - bytes) <= 0)
            _pendingByHwid.TryRemove(new KeyValuePair<string, long>(owner, 0));
    }

    private static void AppendRandom(string path, long count, CancellationToken ct)
    {
        // The buffer is 1 MiB and bufferSize 1 turns off FileStream buffering (.NET Framework refuses 0). Each block is
        // filled with fresh random bytes before writing.
        var buf = new byte[1 << 20];
        using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None, 1);
        while (count > 0)
        {
            // Cancellation is checked per 1 MiB block, so shutdown interrupts a long growth;
            // blocks already written stay in the file and are measured on the next run.
            ct.ThrowIfCancellationRequested();
            // The last block may be short, e.g. 2.5 MiB is written as 1, 1 and 0.5 MiB.
            int n = (int)Math.Min(buf.Length, count);
            RandomNumberGenerator.Fill(buf.AsSpan(0, n));
            fs.Write(buf, 0, n);
            count -= n;
        }
    }

    /// <summary>
    /// Returns 0 for a missing file.
    /// </summary>
    private static long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    /// <summary>
    /// Размер папки <c>GARDAFEN\outcoming_data</c> (исходных файлов для отправки).
    /// </summary>
    public Task<long> OutcomingBytesAsync() => Task.Run(() => DirectorySize(OutcomingDir));

    /// <summary>
    /// Временные файлы загрузчиков, текстовых редакторов и операционной системы, возникающие в папке при работе.
    /// Их в папку <c>outcoming_data</c> класть не надо.
    /// </summary>
    public static bool IsTemporaryFile(FileInfo f) => IsTemporaryFileName(f.Name) ||
        (f.Attributes & FileAttributes.Temporary) != 0;

    /// <summary>
    /// Matches by name alone: names starting with ~$ or .~lock., names ending in ~, names in
    /// TemporaryNames, extensions in TemporaryExtensions, and extensionless eight-character all-hex
    /// names such as 1A2B3C4D. Lookups in both sets ignore case.
    /// </summary>
    public static bool IsTemporaryFileName(string name) =>
        name.StartsWith("~$", StringComparison.Ordinal) || name.StartsWith(".~lock.", StringComparison.Ordinal)
        || name.EndsWith('~')
        || (name.Length > 2 && name[0] == '#' && name[^1] == '#')   // Emacs: #name#
        || TemporaryNames.Contains(name)
        || (TemporaryExtensions.Contains(Path.GetExtension(name)) ||
            (Path.GetExtension(name).Length == 0 && name.Length == 8 &&
             name.All(char.IsAsciiHexDigit)));                      // MS Word: временная сохранёнка из 8 шестнадцатиричных цифр

    /// <summary>
    /// Размер файлов в папке (со вложенными), без разорванных загрузок (<c>.part</c>) — такой файл
    /// никогда не станет доступным, и считать чужой объём им нельзя.
    /// </summary>
    private static long DirectorySize(string dir) =>
        !Directory.Exists(dir) ? 0 :
        new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(f => !f.Name.EndsWith(PartialExtension, StringComparison.OrdinalIgnoreCase))
            .Sum(f => f.Length);

    /// <summary>
    /// Сверяет Filesize записей saved_data с фактическими размерами файлов в папке cache.
    /// </summary>
    public async Task UpdateFragmentSizesAsync()
    {
        _log("▶ Функция подсчёта размера файлов-фрагментов");
        Dictionary<string, long> files;
        try
        {
            // Only the top level of cache is listed, keyed without case, so a record named A.bin
            // matches a file a.bin; if the folder cannot be read, the run ends before the database
            // is touched.
            files = await Task.Run(() =>
            {
                Directory.CreateDirectory(CacheDir);
                return new DirectoryInfo(CacheDir).EnumerateFiles().ToDictionary(
                    f => f.Name, f => f.Length, StringComparer.OrdinalIgnoreCase);
            });
        }
        catch (Exception ex) { _log("ОШИБКА (чтение папки cache): " + ex.GetType().Name + ": " + ex.Message); return; }
        var records = await Db.GetFragmentsAsync();
        if (records == null) return;
        var updates = new List<(long Id, long Size)>();
        var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int missing = 0, invalid = 0;
        // Each record falls into one case: an unsafe name counts as invalid and is never looked
        // up, a name with no file counts as missing, and otherwise the record is matched and
        // queued when its stored Filesize differs.
        foreach (var (id, name, filesize) in records)
        {
            if (!IsSafeFileName(name)) invalid++;
            else if (!files.TryGetValue(name, out long size)) missing++;
            else
            {
                matched.Add(name);
                if (filesize != size) updates.Add((id, size));
            }
        }
        // All changes go in one batch; if it fails, the summary log is skipped.
        if (updates.Count > 0 && !await Db.UpdateFragmentSizesAsync(updates)) return;
        // Files without a record are those never matched; repeated record names count once because
        // matched is a set.
        _log($"Файлов в cache: {files.Count}; записей saved_data: {records.Count}; обновлено Filesize: {updates.Count}; " +
            $"нет файла: {missing}; некорректное имя: {invalid}; файлов без записи: {files.Count - matched.Count}");
    }

    /// <summary>
    /// Accepts only a single path component: not blank, at most 255 characters, unchanged by
    /// Path.GetFileName, not . or .., free of the platform's invalid characters, not ending in a
    /// space or dot, and not a reserved device name such as NUL or COM1.txt.
    /// </summary>
    public static bool IsSafeFileName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 255 && name == Path.GetFileName(name)
        && name != "." && name != ".." && name.IndexOfAny(InvalidFileNameChars) < 0
        && name[^1] is not (' ' or '.')
        && !ReservedDeviceRx.IsMatch(name);

    /// <summary>
    /// Returns the full path for an upload inside the incoming folder, or null for an unsafe name
    /// or one ending in PartialExtension.
    /// </summary>
    public string? IncomingPath(string name)
    {
        if (!IsSafeFileName(name) || name.EndsWith(PartialExtension, StringComparison.OrdinalIgnoreCase))
            return null;
        string dir = Path.GetFullPath(IncomingDir);
        string full = Path.GetFullPath(Path.Combine(dir, name));
        // The resolved path's parent must be exactly the incoming folder, compared without case,
        // so any name that would land elsewhere yields null.
        if (!string.Equals(Path.GetDirectoryName(full), dir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return null;
        return full;
    }

    private static readonly string[] InternetProbeSites = { "https://google.com", "https://ya.ru" };
    private static readonly TimeSpan InternetProbeTimeout = TimeSpan.FromSeconds(5);
    private static string AutostartValueName = "GARDAFEN";
    private static readonly byte[] KeyContainerMagic = "DSHDKEY"u8.ToArray();
    private static readonly string[] VirtualAdapterMarkers =
        { "virtual", "hyper-v", "vmware", "virtualbox", "vpn", "tap-", "tunnel", "loopback" };
    private static readonly TimeSpan RegularCheckInterval = TimeSpan.FromHours(3);
    private static readonly TimeSpan RegularCheckHolderInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan RegularCheckMargin = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan HostExchangeMargin = TimeSpan.FromSeconds(1);
    // Four bytes: the fixed part is magic 0–3, version 4, user id 5–36 (FixedMetaSize 45).
    private static readonly byte[] FragmentMagic = "GARD"u8.ToArray();
    private static readonly byte[] RsExtMagic = "DSRS"u8.ToArray();
    private static readonly HashAlgorithmName SignHash = HashAlgorithmName.SHA256;
    private static readonly RSASignaturePadding SignPadding = RSASignaturePadding.Pkcs1;

    public static readonly IReadOnlyList<RsProfile> RsProfiles =
    [
        new(0, 1, 1), new(1, 8, 4), new(2, 16, 12), new(3, 32, 24), new(4, 64, 60),
        new(5, 128, 120), new(6, 255, 223), new(7, 255, 191), new(8, 255, 159),
    ];

    private static readonly byte[] EncFileMagic = "DSHE"u8.ToArray();
    private static readonly TimeSpan ChangedSourceSettle = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan QueryRetryInterval = TimeSpan.FromDays(3);
    private static readonly TimeSpan DownloadRetryDelay = TimeSpan.FromMinutes(10);

    private static readonly HashSet<string> TemporaryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".part", ".tmp", ".temp", ".crdownload", ".download", ".partial", ".opdownload",
        ".swp", ".swo", ".swx", ".laccdb", ".ldb", ".lck",
    };

    private static readonly HashSet<string> TemporaryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop.ini", "thumbs.db", "ehthumbs.db", ".DS_Store",
    };

    /// <summary>
    /// The optional suffix makes names such as NUL.txt reserved too, and the superscript digits are
    /// accepted beside 0–9 for COM and LPT.
    /// </summary>
    private static readonly Regex ReservedDeviceRx = new(@"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])(\..*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

    private void Info(string what) => _log("  ✓ " + what);

    /// <summary>
    /// Records a problem in the given list and logs it with a cross mark, while Info only logs with
    /// a check mark.
    /// </summary>
    private void Report(List<string> list, string what)
    {
        list.Add(what);
        _log("  ✗ " + what);
    }

    /// <summary>
    /// null shows as a dash; otherwise up to three decimals are kept, e.g. 1.23456 shows as 1.235
    /// with the current culture's separator.
    /// </summary>
    internal static string FormatMs(double? ms) => ms is { } v ? $"{v:0.###} мс" : "—";

    // Локальный инвентарь: исходные файлы outcoming_data (без временных) и собственные фрагменты в cache.
    private (List<FileInfo> Files, List<LocalFragment> Local) ScanLocalFiles()
    {
        // Both folders are created first so enumeration does not fail on a missing folder; only
        // the top level of outcoming_data is listed.
        Directory.CreateDirectory(OutcomingDir); Directory.CreateDirectory(CacheDir);
        return (new DirectoryInfo(OutcomingDir).EnumerateFiles().Where(f => !IsTemporaryFile(f)).ToList(),
            ScanOwnCache());
    }

    private bool IsNotPendingDelete(LocalFragment f) => !_pendingDelete.ContainsKey(f.SourceName);

    /// <summary>
    /// Adds one use for node, starting from 0 for a key not yet seen.
    /// </summary>
    internal static void IncrementLoad(Dictionary<string, int> load, string node) =>
        load[node] = load.GetValueOrDefault(node) + 1;

    public sealed record ComponentCheck(List<string> Errors, List<string> Warnings, bool Internet);

    private sealed record ProbeResult(bool Success, double? Latency, double? Cpu, string Hwid);

    /// <param name="Rs">Восстановительная избыточность или null, если записи нет.</param>
    public sealed partial record FragmentMeta(string UserId, int Total, int Number, string Name,
        byte[]? OpenKey, byte[]? Signature, int MetaLength, RsInfo? Rs);
}
