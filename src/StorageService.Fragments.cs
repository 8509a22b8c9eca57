/*
 * Turns a user's input file into named fragment files and places them on remote nodes.
 * EncryptSourceFile writes an AES-GCM chunked copy, and DecryptSourceFile reverses it.
 * WriteRsFragments cuts that copy into Reed-Solomon groups laid out by RsLayout, and writes each
 * fragment under a name that FragmentName builds and ParseFragmentName splits back. PlanPlacement
 * assigns fragments to rated nodes from saved_data records and per-run loads, with no network
 * calls. PlaceOnNodeAsync and SendFragmentAsync then run the transfer protocol, sharing one quota
 * counter and recording each success in Db.
 */
namespace GARDAFEN;

using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using static GARDAFEN.Protocol;
using Microsoft.Win32.SafeHandles;

public sealed partial class StorageService : IDisposable
{
    /// <summary>Файл-фрагмент принадлежит текущему пользователю и подписан ключом ЭТОГО узла.</summary>
    private string? OwnFragmentMetaProblem(FragmentMeta meta, string fileName) =>
        meta.UserId == UserId
            ? FragmentMetaProblem(meta, fileName)
            : "файл-фрагмент принадлежит другому пользователю";

    /// <summary>
    /// Decodes _openKey from base64 on every call and compares it byte for byte with the key stored
    /// in the metadata, so _openKey must already be set.
    /// </summary>
    private bool SignedByCurrentKey(FragmentMeta meta) =>
        meta.OpenKey.AsSpan().SequenceEqual(Convert.FromBase64String(_openKey!));

    // ---------- формат хранения файлов-фрагментов ----------
    //   <uid>_<имя>_<vvvvv>_<номер>
    //   <uid> — 32 шестнадцатеричных символа, <номер> — после последнего '_', <vvvvv> — тег версии:
    //   ровно 5 символов [a-z0-9], хотя бы одна буква и одна цифра; один и тот же у всех
    //   фрагментов одного входного файла.
    public static bool IsUserId(string s) => s.Length == UserIdLength && s.All(Uri.IsHexDigit);

    /// <summary>
    /// Does no validation. Because the source name may itself contain '_', ParseFragmentName
    /// recovers it only by taking the number after the last '_' and a fixed-length tag before it,
    /// e.g. "&lt;uid&gt;_a_b_x1y2z_12".
    /// </summary>
    public static string FragmentName(string userId, string sourceName, int number, string version) =>
        $"{userId}_{sourceName}_{version}_{number}";

    /// <summary>Тег версии: 5 символов [a-z0-9], хотя бы одна буква и одна цифра.</summary>
    private static string NewVersionTag()
    {
        // Rejection sampling: a draw that is all letters or all digits is thrown away and redrawn,
        // so the result always passes IsVersionTag.
        string tag;
        do
        {
            tag = RandomNumberGenerator.GetString(VersionTagAlphabet, VersionTagLength);
        } while (!IsVersionTag(tag));
        return tag;
    }

    /// <summary>
    /// All three checks are needed: the length check, that every character comes from the alphabet,
    /// and that at least one character falls in 'a'..'z' and one in '0'..'9'.
    /// </summary>
    private static bool IsVersionTag(ReadOnlySpan<char> s) =>
        s.Length == VersionTagLength && !s.ContainsAnyExcept(VersionTagAlphabet.AsSpan())
            && s.IndexOfAnyInRange('a', 'z') >= 0 && s.IndexOfAnyInRange('0', '9') >= 0;

    /// <summary>Разбор имени файла-фрагмента: 32-с + '_' + имя +
    /// '_' + тег + '_' + номер. Тег — всегда 5-симв. суффикс перед последним '_'.</summary>
    public static (string Owner, string Source, int No, string Version)? ParseFragmentName(string name)
    {
        // A cheap early reject; the smallest name that fully parses is longer (32 + "_" + 1-char
        // source + "_" + 5-char tag + "_" + 1 digit = 42).
        if (name.Length < 35 || name[UserIdLength] != '_') return null;
        string uid = name[..UserIdLength];
        int i = name.LastIndexOf('_');
        // Position 32 is the '_' after the id, so a last '_' at 32 or 33 would leave an empty
        // middle part.
        if (!IsUserId(uid) || i <= 33) return null;
        // NumberStyles.None accepts digits only, with no sign or spaces. An overflowing value
        // fails TryParse, and 0 is refused because numbering starts at 1.
        if (!int.TryParse(name.AsSpan(i + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number < 1) return null;
        // Trace: for uid + "_a_b_x1y2z_12", middle is "a_b_x1y2z" (length 9), so tagLen is 4,
        // middle[3] is '_', the tag is "x1y2z" and the source is "a_b".
        string middle = name[33..i];
        int tagLen = middle.Length - VersionTagLength;
        // tagLen >= 2 guarantees a non-empty source name before the '_' that precedes the tag.
        return tagLen >= 2 && middle[tagLen - 1] == '_' && IsVersionTag(middle.AsSpan(tagLen))
            ? (uid, middle[..(tagLen - 1)], number, middle[tagLen..])
            : null;
    }

    /// <summary>Почему имя входного файла нельзя использовать в имени файла-фрагмента.</summary>
    private string? SourceNameProblem(string name)
    {
        if (name.Contains(';')) return "имя содержит «;»";
        // Measured against the longest possible fragment name: number int.MaxValue (10 digits) and
        // a dummy tag of the real length. With a 32-character id that adds 50 characters, so
        // source names of up to 205 characters fit within 255.
        if (FragmentName(UserId, name, int.MaxValue, new string('a', VersionTagLength)).Length > 255)
            return "имя слишком длинное";
        return null;
    }

    // ---------- кодирование уровней защиты ----------
    public static RsProfile? FindRsProfile(int id) => RsProfiles.FirstOrDefault(p => p.Id == id);

    /// <summary>Разбивка зашифрованного файла-исходника на группы и фрагменты данных.</summary>
    private static List<RsGroup> RsLayout(RsProfile p, long encryptedSize, int blockSize)
    {
        // Each group covers up to K blocks of the encrypted file. Example: K=4, N=6, blockSize 10,
        // size 95 gives groups (offset 0, k 4, n 6, first 1), (40, 4, 6, 7) and (80, 2, 4, 13),
        // for 16 fragments in all.
        long groupCapacity = (long)p.K * blockSize;
        var list = new List<RsGroup>();
        long offset = 0;
        int first = 1;
        do
        {
            long dataLen = Math.Min(groupCapacity, encryptedSize - offset);
            // Ceiling division, so only the last group can have fewer data fragments than K; it
            // keeps the profile's full N-K parity count.
            int k = (int)((dataLen + blockSize - 1) / blockSize);
            int n = k + p.N - p.K;
            list.Add(new RsGroup(list.Count, offset, k, n, dataLen, first));
            offset += dataLen;
            // Fragment numbers run on across groups. checked makes an int overflow throw instead
            // of wrapping.
            first = checked(first + n);
        } while (offset < encryptedSize);
        return list;
    }

    /// <summary>Длина полезных данных одного фрагмента: без кодирования последний короче блока.</summary>
    private static long ShardLength(RsInfo rs) =>
        rs.ProfileId == 0
            ? Math.Min((long)rs.BlockSize, rs.EncryptedSize - (long)rs.GroupIndex * rs.BlockSize)
            : rs.BlockSize;

    /// <summary>Nonce куска = базовый nonce, у которого 8 последних байт XOR номер куска;
    /// AAD = номер куска (big-endian) + признак последнего куска.</summary>
    private static void ChunkNonceAad(ReadOnlySpan<byte> baseNonce, long index, bool last, Span<byte> nonce, Span<byte> aad)
    {
        baseNonce.CopyTo(nonce);
        // XORs the chunk index into the 8 bytes after the first four, so every chunk of one file
        // gets a distinct nonce under the same key.
        BinaryPrimitives.WriteInt64BigEndian(nonce[4..], BinaryPrimitives.ReadInt64BigEndian(nonce[4..]) ^ index);
        BinaryPrimitives.WriteInt64BigEndian(aad, index);
        // Because the AAD carries the index and the last-chunk flag, reordered chunks fail
        // authentication. A copy cut at a chunk boundary also fails, since its new final chunk was
        // sealed with flag 0.
        aad[8] = last ? (byte)1 : (byte)0;
    }

    /// <summary>Шифрование входного файла ключом пользователя (AES-GCM кусками по 1 МБ).
    /// Возвращает SHA-512 исходного содержимого и его размер.</summary>
    private (byte[] Hash, long Size) EncryptSourceFile(string source, string target, CancellationToken ct)
    {
        byte[] key = _userKey ?? throw new InvalidOperationException("Ключ шифрования пользователя не загружен");
        // A buffer size of 1 turns off FileStream buffering; reads already arrive in whole chunks.
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
        // CreateNew makes the call fail if the target already exists rather than overwrite it.
        using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        using var aes = new AesGcm(key, TagSize);

        // The length is captured once; the check after the loop compares against it to detect a
        // file that grew or shrank while being read.
        long size = input.Length;
        // An empty file still produces one chunk that holds only a tag, so the flagged last chunk
        // is always present. DecryptSourceFile relies on this when it requires at least TagSize
        // bytes of payload.
        long chunks = Math.Max(1L, (size + EncChunk - 1) / EncChunk);
        // A fresh random base nonce per file keeps nonces from repeating between files encrypted
        // with the same user key.
        byte[] baseNonce = RandomNumberGenerator.GetBytes(NonceSize);
        // Header layout is magic (4 bytes), version (1 byte), base nonce; DecryptSourceFile reads
        // the version at offset 4 and the nonce from offset 5.
        output.Write(EncFileMagic);
        output.WriteByte(EncFileVersion);
        output.Write(baseNonce);

        byte[] plain = new byte[EncChunk];
        byte[] cipher = new byte[EncChunk];
        byte[] tag = new byte[TagSize];
        byte[] nonce = new byte[NonceSize];
        byte[] aad = new byte[9];
        for (long n = 0; n < chunks; n++)
        {
            ct.ThrowIfCancellationRequested();
            // For an empty input this is 0, and the single chunk then stores only its tag.
            int len = (int)Math.Min(EncChunk, size - n * EncChunk);
            // ReadExactly throws if the file became shorter than the captured size.
            input.ReadExactly(plain, 0, len);
            hash.AppendData(plain, 0, len);
            ChunkNonceAad(baseNonce, n, n == chunks - 1, nonce, aad);
            aes.Encrypt(nonce, plain.AsSpan(0, len), cipher.AsSpan(0, len), tag, aad);
            // Each stored chunk is ciphertext followed by its tag, i.e. len + TagSize bytes; the
            // decrypt side derives chunk boundaries from this.
            output.Write(cipher, 0, len);
            output.Write(tag);
        }
        // Reading one more byte detects data appended after the size was taken.
        if (input.Length != size || input.ReadByte() != -1)
            throw new IOException("Файл изменился во время подготовки");
        return (hash.GetHashAndReset(), size);
    }

    /// <summary>Расшифровка файла, собранного из фрагментов. Возвращает SHA-512 расшифрованного содержимого.</summary>
    private byte[] DecryptSourceFile(string source, string target, CancellationToken ct)
    {
        byte[] key = _userKey ?? throw new InvalidOperationException("Ключ шифрования пользователя не загружен");
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
        // FileMode.Create overwrites an existing target.
        using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        using var aes = new AesGcm(key, TagSize);

        long payload = input.Length - EncHeaderSize;
        byte[] header = new byte[EncHeaderSize];
        // Also catches files shorter than the header itself, where payload is negative, before any
        // header bytes are read.
        if (payload < TagSize)
            throw new CryptographicException("Зашифрованный файл короче заголовка");
        input.ReadExactly(header);
        if (!header.AsSpan(0, 4).SequenceEqual(EncFileMagic) || header[4] != EncFileVersion)
            throw new CryptographicException("Неизвестный формат зашифрованного файла");
        byte[] baseNonce = header.AsSpan(5).ToArray();

        // Each stored chunk takes EncChunk + TagSize bytes, so this is a ceiling division. With a
        // payload of (1 MiB + 16) + 116 there are 2 chunks and lastLen is 100. A payload of
        // exactly 16 gives one empty chunk.
        long chunks = (payload + EncChunk + TagSize - 1) / (EncChunk + TagSize);
        // Negative when the bytes after the last full chunk are fewer than a tag. Example: one
        // full chunk plus 5 bytes gives 2 chunks and lastLen 5 - 16.
        long lastLen = payload - (chunks - 1) * (EncChunk + TagSize) - TagSize;
        if (lastLen < 0)
            throw new CryptographicException("Некорректный размер зашифрованного файла");

        byte[] plain = new byte[EncChunk];
        byte[] cipher = new byte[EncChunk];
        byte[] tag = new byte[TagSize];
        byte[] nonce = new byte[NonceSize];
        byte[] aad = new byte[9];
        for (long n = 0; n < chunks; n++)
        {
            ct.ThrowIfCancellationRequested();
            int len = n == chunks - 1 ? (int)lastLen : EncChunk;
            input.ReadExactly(cipher, 0, len);
            input.ReadExactly(tag);
            ChunkNonceAad(baseNonce, n, n == chunks - 1, nonce, aad);
            // A tag mismatch throws. Plaintext of the chunks before it has already been written to
            // target and hashed.
            aes.Decrypt(nonce, cipher.AsSpan(0, len), tag, plain.AsSpan(0, len), aad);
            hash.AppendData(plain, 0, len);
            output.Write(plain, 0, len);
        }
        // The hash covers the decrypted plaintext, so it matches the value EncryptSourceFile
        // returned for the same content.
        return hash.GetHashAndReset();
    }

    /// <summary>Чтение с позиции до заполнения буфера или конца файла.</summary>
    private static int ReadAt(SafeFileHandle handle, Span<byte> buffer, long offset)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            // RandomAccess.Read may return fewer bytes than asked; looping fills the span. A zero
            // return means end of file, and the short count is returned.
            int read = RandomAccess.Read(handle, buffer[total..], offset + total);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Writes every group's fragments into CacheDir as ".partial" files and renames each one when
    /// complete. It returns the fragment count, group count, encrypted size and filler length.
    /// Finished paths go into written as they are renamed, so the caller sees them even if a later
    /// group throws.
    /// </summary>
    private (int Total, int Groups, long Size, int FillerLen) WriteRsFragments(string encrypted, string sourceName, string version, RsProfile p,
        long sourceSize, byte[] sourceHash, List<string> written, CancellationToken ct)
    {
        long encSize = new FileInfo(encrypted).Length;
        var groups = RsLayout(p, encSize, RsBlockSize);
        int total = groups.Sum(g => g.N);
        var last = groups[^1];
        // Zero padding that completes the last group's final data block. In the RsLayout example
        // (k 2, blockSize 10, data 15) it is 5.
        int fillerLen = p.IsCoded ? (int)(last.K * (long)RsBlockSize - last.DataLength) : 0;

        // Buffers are sized for a full group; a shorter last group uses only its first g.K data
        // buffers.
        var dataBuf = Enumerable.Range(0, p.K).Select(_ => new byte[StripeSize]).ToArray();
        var parBuf = Enumerable.Range(0, p.N - p.K).Select(_ => new byte[StripeSize]).ToArray();

        using SafeFileHandle src = File.OpenHandle(encrypted, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);

        foreach (RsGroup g in groups)
        {
            var fs = new FileStream[g.N];
            var tmpPath = new string[g.N];
            var headerLen = new int[g.N];
            try
            {
                for (int i = 0; i < g.N; i++)
                {
                    string name = FragmentName(UserId, sourceName, g.FirstNumber + i, version);
                    var info = new RsInfo(p.Id, p.N, p.K, g.Index, groups.Count, g.N, g.K, i, RsBlockSize,
                        sourceSize, encSize, fillerLen, sourceHash, Array.Empty<byte>(), 0);
                    // headerLen receives the offset where the fragment hash is later written back
                    // into the header.
                    byte[] header = BuildRsFragmentHeader(name, total, g.FirstNumber + i, info, out headerLen[i]);
                    if (header.Length > RsHeaderReserve)
                        throw new InvalidOperationException("Метаданные файла-фрагмента больше 4 КБ");
                    tmpPath[i] = Path.Combine(CacheDir, name) + PartialExtension;
                    fs[i] = new FileStream(tmpPath[i], FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                    fs[i].Write(header);
                }

                // Coded profiles need equal-length shards, so every fragment gets a full
                // RsBlockSize. Uncoded profiles write only the group's real data length.
                long streamLen = p.IsCoded ? RsBlockSize : g.DataLength;
                long srcEnd = g.Offset + g.DataLength;
                // The group is processed in stripes, so all N fragment files are written together
                // without holding a whole block in memory.
                for (long j = 0; j < streamLen; j += StripeSize)
                {
                    ct.ThrowIfCancellationRequested();
                    int len = (int)Math.Min(StripeSize, streamLen - j);
                    for (int i = 0; i < g.K; i++)
                    {
                        // Data fragment i holds encrypted bytes [Offset + i*RsBlockSize, Offset +
                        // (i+1)*RsBlockSize).
                        long pos = g.Offset + i * (long)RsBlockSize + j;
                        // Bytes past the group's end are not read. Example: offset 80, data 15,
                        // fragment 1, j 0 gives pos 90 and want 5, and the other 5 bytes are
                        // zeroed below.
                        int want = (int)Math.Clamp(srcEnd - pos, 0, len);
                        int got = want > 0 ? ReadAt(src, dataBuf[i].AsSpan(0, want), pos) : 0;
                        if (got != want) throw new IOException("Зашифрованный файл короче ожидаемого");
                        dataBuf[i].AsSpan(got, len - got).Clear();      // хвост последнего фрагмента = дополнительные 0x00
                        fs[i].Write(dataBuf[i], 0, len);
                    }
                    // Parity for this stripe is computed from the same stripe of every data
                    // fragment, so each parity file lines up byte for byte with the data files.
                    ReedSolomon.Encode(dataBuf, g.K, parBuf, g.N - g.K, len);
                    for (int i = 0; i < g.N - g.K; i++)
                        fs[g.K + i].Write(parBuf[i], 0, len);
                }

                for (int i = 0; i < g.N; i++)
                {
                    FileStream f = fs[i];
                    f.Flush();
                    f.Position = 0;
                    // The hash is computed over the finished file after a flush, then written into
                    // the header slot at headerLen.
                    byte[] hash = ComputeFragmentHash(f, headerLen[i]);
                    f.Position = headerLen[i];
                    f.Write(hash);
                    f.Dispose();
                    string final = tmpPath[i][..^PartialExtension.Length];
                    // The rename replaces any existing fragment of the same name. Clearing fs[i]
                    // next tells the finally block not to delete this file.
                    File.Move(tmpPath[i], final, overwrite: true);
                    fs[i] = null!;
                    written.Add(final);
                }
            }
            finally
            {
                // On an exception or cancellation, only this group's unfinished temp files are
                // closed and deleted; a delete that fails with IOException is ignored.
                for (int i = 0; i < g.N; i++)
                    if (fs[i] != null)
                    {
                        fs[i].Dispose();
                        try { File.Delete(tmpPath[i]); } catch (IOException) { }
                    }
            }
        }
        return (total, groups.Count, encSize, fillerLen);
    }

    public event Action<IReadOnlyCollection<string>>? FragmentsMissing;

    /// <summary>Кэшированный rs_info файла без чтения всей оболочки. Ключ — (размер, Written):
    /// при перезаписи файла путь переиспользуется. Битые метаданные тоже кэшируются (как null).</summary>
    private RsInfo? CachedRsInfo(LocalFragment f)
    {
        // The size and Written values must both still match, so a path reused by a rewritten file
        // is read again.
        if (_rsInfoCache.TryGetValue(f.Path, out var cached) && cached.Size == f.Size && cached.Written == f.Written)
            return cached.Rs;
        RsInfo? rs = null;
        try
        {
            rs = ReadFragmentMeta(f.Path)?.Rs;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log($"ОШИБКА (чтение метаданных {f.Name}): {e.GetType().Name}: {e.Message}");
        }
        // A read that failed with an I/O or access error is cached as null as well, and is not
        // retried until the file's size or Written value changes.
        _rsInfoCache[f.Path] = (f.Size, f.Written, rs);
        return rs;
    }

    /// <summary>rs_info активных файлов-фрагментов по имени; фрагменты без rs_info не входят.</summary>
    private Dictionary<string, RsInfo> QueryAllRsInfo(List<LocalFragment> fragments) =>
        fragments.Select(f => (f.Name, Rs: CachedRsInfo(f))).Where(x => x.Rs != null)
            .ToDictionary(x => x.Name, x => x.Rs!, StringComparer.OrdinalIgnoreCase);

    /// <summary>Размещение списка файлов-фрагментов на одном узле в одном сеансе.</summary>
    private async Task<int> PlaceOnNodeAsync(Database.TopoNode node, List<LocalFragment> fragments, System.Runtime.CompilerServices.StrongBox<long> quotaLeft, HashSet<string> degraded)
    {
        // quotaLeft is shared with other sessions, so every change to it goes through Interlocked.
        int sent = 0;
        await RunSessionAsync(node.Ip, "размещение файлов-фрагментов", async (c, _) =>
        {
            string ip = c.Peer;
            CancellationToken ct = ShutdownToken;
            foreach (LocalFragment f in fragments)
            {
                // Reserves the fragment's size before sending. If that overdraws the quota, the
                // reservation is returned and the session stops.
                if (Interlocked.Add(ref quotaLeft.Value, -f.Size) < 0)   // не перелилось за квоту hdd_space / RemoteQuotaRatio
                {
                    Interlocked.Add(ref quotaLeft.Value, f.Size);
                    _log($"Размещение на {ip} остановлено: исчерпана квота hdd_space / {RemoteQuotaRatio}");
                    return;
                }
                bool? done;
                try { done = await SendFragmentAsync(c, f, ct); }
                catch { Interlocked.Add(ref quotaLeft.Value, f.Size); throw; }
                if (done != true) Interlocked.Add(ref quotaLeft.Value, f.Size);
                // After 209 the node takes nothing more; the remaining fragments in the list are
                // skipped.
                if (done is null) return;                          // 209: hdd_space_remote обнулён — узел закончен
                if (done.Value)
                {
                    sent++;
                    if (degraded.Contains(f.Name))
                        _log($"ПРЕДУПРЕЖДЕНИЕ: Файл-фрагмент {f.Name} размещён на узле с пониженным репутационным индексом " +
                              $"(деградация уровня защиты) — узел {ip}");
                }
            }
        }, 1, node.Hwid, null, node.Fallback, null);
        // Counts only fragments confirmed with 203, including when the session stopped early.
        return sent;
    }

    /// <summary>Алгоритм размещения: первый проход — основное размещение
    /// каждого файла-фрагмента (узлы выше медианы, затем не ниже медианы), второй — дополнительное размещение
    /// на узел, где ещё нет фрагментов той же группы. Размещение вне этих узлов отмечается как деградация.</summary>
    private static PlacementPlan PlanPlacement(List<Database.TopoNode> rated, double median,
        List<Database.TopoNode> above, List<LocalFragment> active, Dictionary<string, RsInfo> rsOf, List<Database.SavedFragment> saved)
    {
        // Used only as the last tie-breaker in PickForUnplaced, to prefer nodes above the median.
        var aboveKeys = new HashSet<string>(above.Select(n => n.Key));   // RepIndex > медианы
        var candidates = rated.Where(n => n.Rs1 >= median).ToList();
        var spaceLeft = new Dictionary<string, long>();               // остаток квоты узла в байтах
        // Node quota is kept in bytes. Nodes outside rated have no entry and are never picked.
        foreach (var n in rated) spaceLeft[n.Key] = n.HddSpaceRemote * Mebibyte;
        // Keeps a fragment off a node that already holds it, whether from saved_data or from this
        // plan.
        var placedOn = saved.GroupBy(s => s.Node).ToDictionary(g => g.Key, g => new HashSet<string>(g.Select(s => s.FragName), StringComparer.OrdinalIgnoreCase));
        var placedAnywhere = new HashSet<string>(saved.Select(s => s.FragName), StringComparer.OrdinalIgnoreCase);
        string GroupKey(string source, int groupIndex) => $"{source}\n{groupIndex}";
        // Keys are either a source name or GroupKey(source, group). Each maps node key to the
        // number of fragments held there.
        var loads = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);   // ключ = файл или файл + GroupIndex → число фрагментов на узле
        // Every group but the last holds the profile's N fragments, so fragment F is in group (F - 1) / N.
        var groupSize = active.Where(f => rsOf.ContainsKey(f.Name)).GroupBy(f => f.SourceName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => rsOf[g.First().Name].N, StringComparer.OrdinalIgnoreCase);
        foreach (Database.SavedFragment s in saved)
        {
            AddLoad(Load(s.IshodFileName), s.Node);                              // загрузка узлов по saved_data — без сетевых запросов
            // The FragNum > 0 guard keeps the group formula from running on a zero number.
            if (groupSize.TryGetValue(s.IshodFileName, out int gsz) && s.FragNum > 0)
                AddLoad(Load(GroupKey(s.IshodFileName, (int)((s.FragNum - 1) / gsz))), s.Node);
        }
        var plans = new Dictionary<string, (Database.TopoNode Node, List<LocalFragment> Fragments)>();
        var runLoad = new Dictionary<string, int>();                  // загрузка узлов этим проходом
        var degraded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unplaced = new List<LocalFragment>();

        // First pass: one main placement for each fragment absent from saved_data, tried on the
        // above-median tier, then on the candidates tier.
        foreach (LocalFragment f in active.Where(f => !placedAnywhere.Contains(f.Name)))
        {
            bool placed = placedAnywhere.Contains(f.Name);
            foreach (var pass in new[] { above, candidates })
            {
                // One main placement per fragment, on the least loaded node of the tier with room.
                if (PickForUnplaced(pass, f, null) is { } n)
                {
                    Place(n, f, null);
                    placed = true;
                }
                if (placed) break;
            }
            // A fragment no tier could take goes to any rated node with room and is marked
            // degraded. If no node has room it is unplaced.
            if (!placed)
            {
                Database.TopoNode? best = PickForUnplaced(rated, f, null);
                if (best == null) unplaced.Add(f);
                else
                {
                    Place(best, f, null);
                    degraded.Add(f.Name);
                }
            }
        }

        int extraPlaced = 0;
        // The second pass runs in source and number order so the plan is deterministic. Each
        // fragment placed in this run gets one extra copy on a node that holds nothing of its group yet.
        foreach (LocalFragment f in active.Where(f => rsOf.ContainsKey(f.Name) && !placedAnywhere.Contains(f.Name))
            .OrderBy(f => f.SourceName, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Number))
        {
            // Group load counts saved_data and extra copies placed in this pass; first-pass
            // placements pass no group and are not counted here.
            Dictionary<string, int> group = Load(GroupKey(f.SourceName, rsOf[f.Name].GroupIndex));
            // placedOn already contains the node chosen in the first pass, so the extra copy never
            // lands on that same node.
            Database.TopoNode? best = PickForUnplaced(above.Where(n => !group.ContainsKey(n.Key)), f, group)
                                   ?? PickForUnplaced(candidates.Where(n => !group.ContainsKey(n.Key)), f, group);
            // As in the first pass, a fallback to any rated node with room is marked degraded.
            if (best == null)
            {
                best = PickForUnplaced(rated, f, group);
                if (best == null) { unplaced.Add(f); continue; }
                degraded.Add(f.Name);
            }
            Place(best, f, group);
            extraPlaced++;
        }
        return new PlacementPlan(plans, degraded, unplaced, extraPlaced);

        Dictionary<string, int> Load(string key)
        {
            if (!loads.TryGetValue(key, out var l))
                loads[key] = l = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            return l;
        }

        static void AddLoad(Dictionary<string, int> load, string node) =>
            load[node] = load.GetValueOrDefault(node) + 1;

        // Returns null when no node has room or every node already holds the fragment. Candidates
        // are ordered by group load, then by load in this run, then above-median first.
        Database.TopoNode? PickForUnplaced(IEnumerable<Database.TopoNode> pool, LocalFragment f, Dictionary<string, int>? group) =>
            pool.Where(n => spaceLeft.TryGetValue(n.Key, out long left) && left >= f.Size &&
                            !(placedOn.TryGetValue(n.Key, out var p) && p.Contains(f.Name)))
                .OrderBy(n => group?.GetValueOrDefault(n.Key) ?? 0)
                .ThenBy(n => runLoad.GetValueOrDefault(n.Key))
                .ThenByDescending(n => aboveKeys.Contains(n.Key))
                .FirstOrDefault();

        // Updates every structure the picker reads, so each later pick sees this fragment's size,
        // load and node.
        void Place(Database.TopoNode node, LocalFragment f, Dictionary<string, int>? group)
        {
            if (plans.TryGetValue(node.Key, out var v)) v.Fragments.Add(f);
            else plans[node.Key] = (node, new List<LocalFragment> { f });
            runLoad[node.Key] = runLoad.GetValueOrDefault(node.Key) + 1;
            spaceLeft[node.Key] -= f.Size;
            AddLoad(Load(f.SourceName), node.Key);
            if (group != null) AddLoad(group, node.Key);
            if (!placedOn.TryGetValue(node.Key, out var names))
                placedOn[node.Key] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            names.Add(f.Name);
        }
    }

    /// <summary>Одна попытка отправки. false — отказ; null — 209 "sorry_no_more_space": очередь узла закончена.</summary>
    private async Task<bool?> SendFragmentAsync(Connection c, LocalFragment f, CancellationToken ct)
    {
        // The peer's hwid is the node key used in the Db updates below.
        string ip = c.Peer, node = c.PeerHwid;
        // Sends the size read from disk now, not the size recorded in f.
        long size = new FileInfo(f.Path).Length;
        // The size is announced in whole megabytes, rounded up.
        await c.WriteLineAsync(TakeMyFile(SizeInMbCeil(size)), ct);
        string resp = await ReadResponseAsync(c, ct);
        if (resp == "209 sorry_no_more_space")
        {
            _log($"Узел {ip}: 209 sorry_no_more_space — hdd_space_remote = 0");
            // Setting hdd_space_remote to 0 records the refusal, and returning null ends this
            // node's queue in PlaceOnNodeAsync.
            await Db.SetHddSpaceRemoteAsync(node, 0);
            return null;
        }
        if (resp != "201 ok_ready") throw new ProtocolException("Ожидался ответ 201, получено: " + Shorten(resp, 200));
        await c.WriteLineAsync(FileHeader(f.Name, size), ct);
        // A buffer size of 1 turns off FileStream buffering, and FileOptions.Asynchronous gives
        // real async reads while streaming.
        using (var fs = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous))
            await c.WriteBinaryAsync(fs, size, ct);
        resp = await ReadResponseAsync(c, ct);
        // An explicit 210 rejection and any other unexpected reply both throw, so the session ends
        // instead of returning false.
        if (resp == "210 error_filespace") throw new ProtocolException($"Узел {ip} отклонил файл-фрагмент {f.Name}: {resp}");
        if (resp != "203 transfer_complete") throw new ProtocolException("Ожидался ответ 203, получено: " + Shorten(resp, 200));
        // A failed saved_data write is only logged; the fragment still counts as placed.
        if (!await Db.AddSavedDataAsync(node, f.Name, f.Number, size, f.SourceName))
            _log($"ПРЕДУПРЕЖДЕНИЕ: {f.Name} размещён на {ip}, но запись в saved_data не сохранена");
        await Db.SetSavingSomethingAsync(node, true);
        _log($"Узел {ip}: файл-фрагмент {f.Name} ({size} байт) размещён");
        return true;
    }
}
