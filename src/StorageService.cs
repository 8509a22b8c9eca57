/*
 * Holds the local state of a storage node and runs its start-up checks and account handling.
 * CheckComponentsAsync runs a fixed sequence of probes (platform, SQLite, writable folders, access
 * rights, free space, TCP port 45001, a crypto self-test, internet) and sorts each failure into
 * either errors or warnings. RegisterAsync and LoginAsync both derive a key from login, password
 * and a per-user salt. They seal or open the password-protected signing-key container kept in the
 * settings row, then hand the key to SetSession. ExportKeyBackupAsync writes that stored container
 * to a file, and RegisterAsync later accepts that file as a key backup. Many fields are constants
 * and concurrent dictionaries used across the partial class.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Data.Sqlite;

namespace GARDAFEN;

/// <summary>Данные ДСХД: таблица settings в файле topo.db. Пароль — PBKDF2-SHA256, ключ электронной подписи RSA
/// хранится в контейнере, защищённом паролем (ключ из логина, пароля и соли пользователя).</summary>
public sealed partial class StorageService : IDisposable
{
    /// <summary>Параметры PBKDF2.</summary>
    private const int Pbkdf2Iterations = 600_000;
    private const int KeySizeBytes = 32; // AES-256
    /// <summary>
    /// Logging callback supplied by the owner; it is also passed on to Database and ProxyService in
    /// the constructor.
    /// </summary>
    private readonly Action<string> _log;

    /// <summary>Производный KEK (логин, пароль, соль пользователя). Только в памяти.</summary>
    private byte[]? _userKey;
    /// <summary>Закрытый ключ RSA (подпись).</summary>
    private RSA? _signKey;
    private string? _openKey;
    private string? _machineId;
    private int _hwidRejected;
    /// <summary>
    /// Declared volatile so a write from one thread is seen by readers on other threads without a
    /// lock.
    /// </summary>
    public volatile bool NetworkBlocked;

    private const string AutoLoginPrefix = "dpapi1:";
    private const byte AutoLoginVersion = 1;
    /// <summary>
    /// The per-user Windows Run key, whose values start programs at user logon.
    /// </summary>
    private const string AutostartKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const int SignKeyBits = 2048;
    private const string SecretKeyPrefix = "enc1:";
    private const string PasswordHashPrefix = "pbkdf2-sha256$";
    private const int KdfSaltSize = 16;
    private const int MinContainerIterations = 100_000;
    private const int MaxContainerIterations = 10_000_000;
    private const int MaxKeyContainerBytes = 65536;
    private const byte KeyContainerVersion = 2;
    /// <summary>
    /// The spacing of these offsets matches the sizes declared below: 12 to 28 is KdfSaltSize (16),
    /// 28 to 40 is NonceSize (12), and 40 to 72 is UserIdLength (32).
    /// </summary>
    private const int KcIterOffset = 8;
    private const int KcSaltOffset = 12;
    private const int KcNonceOffset = 28;
    private const int KcUserIdOffset = 40;
    private const int KcHeaderSize = 72;
    private const int UserSaltMin = 120;
    private const int UserSaltMax = 320;
    /// <summary>
    /// The three weights add up to 1.0 (0.6 + 0.25 + 0.15), so a weighted sum of inputs that are
    /// each between 0 and 1 also stays between 0 and 1.
    /// </summary>
    private const double WeightUptime = 0.6;
    private const double WeightLatency = 0.25;
    private const double WeightCpu = 0.15;
    private const double UMax = 30;
    private const double LMaxMs = 500;
    private const double CMaxMs = 2000;
    private int _reputationRunning;
    private const int RegularCheckParallelism = 16;
    private const string ChallengeAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private int _regularCheckRunning;
    private int _hostExchangeRunning;
    private int _controlRunning;
    private const byte FragmentFormatVersion = 2;
    private const int UserIdLength = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int FixedMetaSize = 45;
    private const int MaxMetaField = 1024;
    private const byte RsExtVersion = 1;
    private const int RsExtBodySize = 167;
    private const int RsExtSize = 173;
    private const int RsHashOffsetInExt = 109;
    public const int MaxMetaSize = 3296;
    public const int MinFragmentFileSize = 228;
    public const int FragmentSize = 1048576;
    private const int VersionTagLength = 5;
    /// <summary>
    /// With 36 symbols and VersionTagLength 5 there are 36^5 = 60,466,176 possible tags.
    /// </summary>
    private const string VersionTagAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
    public const int DefaultRsProfileId = 1;
    private const int RsHeaderReserve = 4096;
    /// <summary>
    /// Equals FragmentSize minus RsHeaderReserve: 1,048,576 − 4,096 = 1,044,480.
    /// </summary>
    public const int RsBlockSize = 1044480;
    private const int StripeSize = 65536;
    private const byte EncFileVersion = 1;
    private const int EncHeaderSize = 17;
    private const int EncChunk = 1048576;
    private const int PlacementParallelism = 4;
    private int _placementRunning;
    public const long IncomingShareDivisor = 2;
    private int _verificationRunning;
    private int _deleteRunning;
    private const string DeleteBadSignature = "электронная подпись неверна";
    public const int QueryCacheMaxBytes = 131072;
    private int _queryRetryRunning;
    private const int SearchParallelism = 8;
    private const int MaxSearchResults = 100000;
    private int _searchRunning;
    private System.Threading.Timer _searchReqCleanup;
    private int _restoreRunning;
    public const long HddSpaceStepMb = 128;
    /// <summary>
    /// Equals eight steps of HddSpaceStepMb (8 × 128 = 1024).
    /// </summary>
    public const long DefaultHddSpaceMb = 1024;
    public const long RemoteQuotaRatio = 10;
    /// <summary>
    /// 134,217,728 bytes is 128 MiB, which is HddSpaceStepMb × Mebibyte. The grow step and the
    /// free-space margin below use the same amount.
    /// </summary>
    private const long ReserveGrowThreshold = 134217728;
    private const long ReserveGrowStep = 134217728;
    private const long FreeSpaceMargin = 134217728;
    private const long Mebibyte = 1024 * 1024;
    private long _pendingIncomingBytes;
    private int _reserveRunning;
    public const string PartialExtension = ".part";

    /// <summary>
    /// Win32 call that copies a firmware table into the buffer. SetLastError lets a failure code be
    /// read through Marshal.GetLastWin32Error, and if the buffer is too small the returned value is
    /// the size required.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint size);

    public Database Db { get; }

    public ProxyService Proxy { get; }

    /// <summary>Открытый ключ текущего пользователя.</summary>
    internal string? OpenKey => _openKey;

    public string? Hwid { get; private set; }

    public event Action<string>? HwidRejected;

    public string? UserId { get; private set; }

    /// <summary>Логин текущего вошедшего пользователя. null — пользователь не вошёл.</summary>
    public string? Login { get; private set; }

    /// <summary>true — пользователь вошёл (ключ пользователя открыт).</summary>
    public bool IsAuthenticated => _userKey != null;

    /// <summary>
    /// The dictionaries in this block whose constructor is given StringComparer.OrdinalIgnoreCase
    /// match keys without regard to case, so "A.dat" and "a.dat" share one entry. The others, such
    /// as this one and _pendingByHwid, use the default case-sensitive comparer.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _hostExchangeTimes = new();

    public string CacheDir { get; } = Path.Combine(AppContext.BaseDirectory, "cache");

    private readonly ConcurrentDictionary<string, DateTime> _regularCheckTimes = new();

    private readonly ConcurrentDictionary<string, DateTime> _hostExchangeAttempts = new();

    /// <summary>
    /// A public volatile field rather than a property, so other threads read the latest profile id
    /// without locking.
    /// </summary>
    public volatile int RsProfileId = DefaultRsProfileId;

    private readonly ConcurrentDictionary<string, byte> _rejectedSources = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, (long Size, DateTime Written, RsInfo? Rs)> _rsInfoCache
        = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, (long Size, DateTime Time, byte[] Hash)> _sourceHashCache
        = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, byte> _newerVersionLogged
        = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, long> _pendingByHwid = new();

    private readonly ConcurrentDictionary<string, byte> _pendingDelete = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Каталог временных файлов.</summary>
    public string TmpDir { get; } = Path.Combine(AppContext.BaseDirectory, "tmp");

    private readonly SemaphoreSlim _queryCacheLock = new(1, 1);

    /// <summary>
    /// A plain Dictionary rather than a concurrent one, so every access, including the purge fired
    /// by _searchReqCleanup on a thread-pool thread, has to hold _searchReqLock.
    /// </summary>
    private readonly Dictionary<string, List<DateTime>> _searchReq = new();
    private readonly object _searchReqLock = new();

    private readonly ConcurrentDictionary<string, DateTime> _downloadRetryAt = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, string> _restoreFailedState = new(StringComparer.OrdinalIgnoreCase);
    public string IncomingDir { get; } = Path.Combine(AppContext.BaseDirectory, "incoming_data");

    public string OutcomingDir { get; } = Path.Combine(AppContext.BaseDirectory, "outcoming_data");

    public string ReserveFile { get; } = Path.Combine(AppContext.BaseDirectory, "rezerv.dat");
    private readonly SemaphoreSlim _reserveLock = new(1, 1);

    private readonly CancellationTokenSource _shutdown = new();

    /// <param name="log">Журнал действий ДСХД (для записей о работе и ошибках)</param>
    public StorageService(Action<string> log)
    {
        _log = log;
        // Field initializers such as the folder paths and dictionaries have already run at this
        // point, so ProxyService receives a `this` whose Db is set and whose fields are in place.
        Db = new Database(log);
        Proxy = new ProxyService(this, log);
        // Чистка _searchReq раз в минуту ограничивает набор ключей в памяти.
        _searchReqCleanup = new System.Threading.Timer(_ => PurgeSearchReq(), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>Проверка компонентов: платформа (Windows или Mono и .NET Framework 4.8), SQLite (topo.db), право записи в рабочие папки,
    /// права доступа к данным, свободное место на диске, свободный TCP-порт 45001, работоспособность
    /// AES-GCM/PBKDF2/SHA-512, доступ в интернет.</summary>
    public async Task<ComponentCheck> CheckComponentsAsync()
    {
        _log("▶ Функция проверки компонентов");
        // Errors hold the failed platform, SQLite, folder-write and crypto checks. Warnings hold
        // the access-rights, free-space, port and internet checks. Both lists are returned so the
        // caller can tell a blocking problem from an advisory one.
        List<string> errors = new();
        List<string> warnings = new();

        // ОС и платформа.
        // The build targets .NET Framework 4.8 (Environment.Version 4.x); Mono stands in for it off Windows.
        if ((OperatingSystem.IsWindows() || Type.GetType("Mono.Runtime") != null) && Environment.Version.Major >= 4)
            Info($"платформа: {Environment.OSVersion.VersionString}, .NET {Environment.Version}");
        else
            Report(errors, $"требуется Windows или Mono и .NET Framework 4.8 (обнаружено: {Environment.OSVersion.VersionString}, .NET {Environment.Version})");

        // SQLite.
        string? sqliteVersion = await Db.CheckSqliteAsync();
        // A null version string is the only failure signal from the SQLite probe; its details are
        // left to the journal.
        if (sqliteVersion != null)
            Info("SQLite " + sqliteVersion);
        else
            Report(errors, "SQLite недоступна (см. журнал)");

        // Право записи в рабочие папки (папка программы, cache, incoming_data, outcoming_data).
        string[] dirs = new[] { AppContext.BaseDirectory, CacheDir, IncomingDir, OutcomingDir };
        foreach (string dir in dirs)
        {
            // Runs the synchronous create, write and delete on the thread pool so the awaiting
            // caller is not blocked by disk I/O.
            string? err = await Task.Run(() => CheckWritable(dir));
            // Only the program folder is labelled specially; the others are named by their last
            // path segment, e.g. "папка cache".
            string label = dir == AppContext.BaseDirectory ? "папка программы" : $"папка {Path.GetFileName(dir)}";
            if (err == null) Info(label + ": запись разрешена");
            else Report(errors, label + ": " + err);
        }

        // Права доступа к данным: рабочие папки и topo.db — только у пользователя, под которым запущена ДСХД.
        // Если ограничить не удалось — это предупреждение, а не отказ в запуске.
        string? accessError = await Task.Run(RestrictDataAccess);
        if (accessError == null) Info("права доступа к рабочим папкам и topo.db: только текущий пользователь");
        else Report(warnings, "права доступа к данным не ограничены: " + accessError);

        // Свободное место на диске программы.
        try
        {
            // GetFullPath makes the base directory absolute, so GetPathRoot returns its drive root
            // (e.g. "C:\"), which DriveInfo needs.
            DriveInfo drive = new(Path.GetPathRoot(Path.GetFullPath(AppContext.BaseDirectory))!);
            // Integer division rounds down, e.g. 200 MiB plus 500 KiB free is reported as 200.
            long freeMb = drive.AvailableFreeSpace / Mebibyte;
            // The minimum is one HddSpaceStepMb step (128 MB); anything less is a warning, not an
            // error.
            if (freeMb >= HddSpaceStepMb)
                Info($"свободно на диске {drive.Name}: {freeMb} МБ");
            else
                Report(warnings, $"на диске {drive.Name} свободно {freeMb} МБ — меньше минимального объёма {HddSpaceStepMb} МБ");
        }
        catch (Exception ex) { Report(warnings, "не удалось определить свободное место: " + ex.GetType().Name + ": " + ex.Message); }

        // TCP-порт 45001 свободен (иначе ДСХД-узел не сможет принимать запросы других узлов).
        try
        {
            // Binding to IPAddress.Any on 45001 and releasing it at once proves the port can be
            // taken. Only SocketException is caught, so any other failure here ends the whole
            // check with an exception.
            TcpListener probe = new(IPAddress.Any, 45001);
            probe.Start();
            probe.Stop();
            Info("TCP-порт 45001 свободен");
        }
        catch (SocketException ex)
        {
            Report(warnings,
                $"TCP-порт 45001 занят (возможно, ДСХД уже запущена): {ex.Message} — " +
                $"узел не сможет принимать запросы других узлов");
        }

        // Работоспособность криптографических примитивов (AES-GCM, PBKDF2, SHA-512).
        string? cryptoError = await Task.Run(CheckCrypto);
        if (cryptoError == null) Info("криптография: SHA-512, PBKDF2, AES-256-GCM");
        else Report(errors, "криптография недоступна: " + cryptoError);

        // Доступ в интернет.
        string? probed = await ProbeInternetAsync();
        // Any site that answered, whatever its HTTP status, counts as internet access.
        bool internetOk = probed != null;
        if (internetOk) Info("доступ в интернет: есть (" + probed + " доступен)");
        else Report(warnings,
            "доступ в интернет: нет (" + string.Join(" и ", InternetProbeSites) + " недоступны)");

        _log(errors.Count == 0 && warnings.Count == 0
            ? "Проверка компонентов: все компоненты в порядке"
            : $"Проверка компонентов: ошибок {errors.Count}, предупреждений {warnings.Count}");
        return new ComponentCheck(Errors: errors, Warnings: warnings, Internet: internetOk);
    }

    /// <summary>Проверяет, что в папку можно создать временный файл: создание папки и временного файла с
    /// сразу же удалением. Возвращает описание ошибки или null.</summary>
    private static string? CheckWritable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // A random GUID in the name keeps the probe from clashing with an existing file or
            // with a parallel check of the same folder.
            string probe = Path.Combine(dir, $".write_test_{Guid.NewGuid():N}.tmp");
            File.WriteAllBytes(probe, new byte[] { 1 });
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
    }

    /// <summary>Ограничивает доступ к данным ДСХД: папки cache, incoming_data, outcoming_data, tmp и файлы
    /// topo.db/topo.db-wal/topo.db-shm — только текущему пользователю ОС. Возвращает описание проблемы или null,
    /// если всё закрыто нормально.</summary>
    private string? RestrictDataAccess()
    {
        List<string> errors = new();
        // Each folder and file is handled in its own try block, so one failure is recorded and the
        // rest are still restricted. All messages are joined with "; " at the end.
        foreach (string dir in new[] { CacheDir, IncomingDir, OutcomingDir, TmpDir })
        {
            try
            {
                Directory.CreateDirectory(dir);
                RestrictToCurrentUser(new DirectoryInfo(dir));
            }
            catch (Exception ex) { errors.Add($"{Path.GetFileName(dir)}: {ex.GetType().Name}: {ex.Message}"); }
        }
        // The -wal and -shm companions exist only while SQLite uses them, hence the existence
        // check; an absent file is not an error.
        foreach (string dbFile in new[] { Db.FilePath, Db.FilePath + "-wal", Db.FilePath + "-shm" })
        {
            try
            {
                if (File.Exists(dbFile)) RestrictToCurrentUser(new FileInfo(dbFile));
            }
            catch (Exception ex) { errors.Add($"{Path.GetFileName(dbFile)}: {ex.GetType().Name}: {ex.Message}"); }
        }
        return errors.Count == 0 ? null : string.Join("; ", errors);
    }

    /// <summary>Переписывает DACL файла/папки так, чтобы доступ был только у текущего пользователя
    /// (SID из учётной записи процесса), с наследованием для папок. Если доступ уже такой — ничего не
    /// делает (идемпотентно).</summary>
    public static void RestrictToCurrentUser(FileSystemInfo item)
    {
        // Uses the SID of the process's Windows account, so this method works only where
        // WindowsIdentity is available.
        SecurityIdentifier owner = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("SID текущего пользователя не определён");
        bool isDir = item is DirectoryInfo;
        CommonObjectSecurity acl = isDir
            ? ((DirectoryInfo)item).GetAccessControl()
            : ((FileInfo)item).GetAccessControl();

        // Includes both explicit and inherited rules. The early return below needs inheritance to
        // be off and exactly one Allow rule giving this SID full control; any other ACL is rebuilt
        // from scratch.
        AuthorizationRuleCollection rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));
        if (acl.AreAccessRulesProtected && rules.Count == 1 && rules[0] is FileSystemAccessRule existing
            && existing.IdentityReference == owner
            && existing.FileSystemRights.HasFlag(FileSystemRights.FullControl)
            && existing.AccessControlType == AccessControlType.Allow)
            return; // уже закрыто только для текущего пользователя

        // Container and object inheritance on folders makes files and subfolders created later
        // receive the same single rule.
        InheritanceFlags inherit = isDir
            ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
            : InheritanceFlags.None;
        FileSystemAccessRule rule = new(owner, FileSystemRights.FullControl,
            inherit, PropagationFlags.None, AccessControlType.Allow);

        if (isDir)
        {
            DirectorySecurity sec = new();
            sec.SetAccessRuleProtection(true, false); // отключить наследование, без копирования старых ACE
            sec.AddAccessRule(rule);
            ((DirectoryInfo)item).SetAccessControl(sec);
        }
        else
        {
            FileSecurity sec = new();
            sec.SetAccessRuleProtection(true, false);
            sec.AddAccessRule(rule);
            ((FileInfo)item).SetAccessControl(sec);
        }
    }

    /// <summary>Самопроверка криптографических примитивов: SHA-512, PBKDF2-SHA256, AES-256-GCM.
    /// Возвращает описание ошибки или null.</summary>
    private static string? CheckCrypto()
    {
        try
        {
            if (!AesGcm.IsSupported) return "AES-GCM не поддерживается системой";
            // Only 1000 iterations, as this is a quick check that PBKDF2 works, not a real key
            // derivation. The 32-byte output also gives AesGcm a valid AES-256 key.
            byte[] key = Rfc2898DeriveBytes.Pbkdf2("test"u8.ToArray(), "salt"u8.ToArray(), 1000, HashAlgorithmName.SHA256, KeySizeBytes);
            SHA512.HashData("test"u8.ToArray());
            byte[] plain = "ДСХД"u8.ToArray();
            byte[] nonce = new byte[NonceSize];
            byte[] tag = new byte[TagSize];
            byte[] cipher = new byte[plain.Length], back = new byte[plain.Length];
            // The round trip below encrypts and decrypts the same text; a mismatch or any
            // exception is reported as a crypto failure.
            using (AesGcm gcm = new(key, TagSize))
            {
                gcm.Encrypt(nonce, plain, cipher, tag);
                gcm.Decrypt(nonce, cipher, tag, back);
            }
            return back.AsSpan().SequenceEqual(plain) ? null : "расшифрование вернуло неверные данные";
        }
        catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
    }

    /// <summary>Опрашивает сайты InternetProbeSites (без переадресации). Возвращает URL первого по списку
    /// ответившего сайта или null, если все недоступны.</summary>
    private async Task<string?> ProbeInternetAsync()
    {
        using HttpClient http = new(new SocketsHttpHandler { AllowAutoRedirect = false });
        http.Timeout = InternetProbeTimeout;
        // Every site is queried at once and each is bounded by InternetProbeTimeout. WhenAll keeps
        // list order, so FirstOrDefault returns the first responding site in list order, not the
        // fastest one.
        return (await Task.WhenAll(InternetProbeSites.Select(async url =>
        {
            try
            {
                using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                _log($"  сайт {url}: HTTP {(int)response.StatusCode}");
                // Redirects are disabled, so a 3xx reply also counts as a response instead of
                // leading to another request.
                return url; // любой ответ сервера означает связность
            }
            catch (Exception ex)
            {
                // An HttpClient timeout surfaces as TaskCanceledException, which is reported as
                // "no answer within N s".
                string reason = ex is TaskCanceledException ? $"нет ответа за {InternetProbeTimeout.TotalSeconds:0} с" : ex.Message;
                _log($"  сайт {url} недоступен: {ex.GetType().Name}: {reason}");
                return null;
            }
        }))).FirstOrDefault(r => r != null);
    }

    /// <summary>Первый запуск: сохранить пользователя — хеш пароля, id пользователя и ключ электронной подписи
    /// RSA (новый или из резервной копии) в контейнере, защищённом паролем (ключ из логина, пароля и соли),
    /// в строку settings. Закрытый ключ не пишется никуда открытым текстом.</summary>
    /// <returns>null — успех; иначе текст ошибки для окна входа</returns>
    public async Task<string?> RegisterAsync(string login, string password, long hddSpaceMb, string? keyBackupPath = null)
    {
        _log(keyBackupPath == null
            ? "▶ Локальная регистрация пользователя (первый запуск)"
            : "▶ Локальная регистрация пользователя с восстановлением ключа электронной подписи из резервной копии");
        // Both arrays are wiped in finally. key is set to null once the session owns it, but
        // secret is always wiped, so SetSession must not keep that array.
        byte[]? key = null, secret = null;
        try
        {
            string salt = OsLanguage();
            string? fileUserId = null;
            byte[]? userSalt;
            if (keyBackupPath != null)
            {
                // The size is checked before the file is read, so a large file is never loaded
                // into memory. A missing file makes Length throw, and that ends in the general
                // catch.
                if (new FileInfo(keyBackupPath).Length > MaxKeyContainerBytes)
                    return "Файл не является резервной копией ключа ДСХД.";
                byte[] file = await File.ReadAllBytesAsync(keyBackupPath);
                (fileUserId, secret, userSalt) = await Task.Run(() => OpenKeyContainer(login, password, file));
                // A null secret or salt is the only sign of a wrong login or password or a damaged
                // file; both cases give the same message.
                if (secret == null || userSalt == null)
                    return "Неверный логин или пароль, либо файл резервной копии ключа повреждён.";
            }
            else userSalt = NewUserSalt();
            (string hash, string userId, byte[] derived) = await Task.Run(() =>
                (PasswordHash(password), MakeUserId(login, password, userSalt), DeriveKey(login, password, userSalt)));
            key = derived;
            // The user id is computed again from login, password and the container's salt, and it
            // must equal the id stored in the container.
            if (keyBackupPath != null && fileUserId != userId)
                return "Резервная копия ключа принадлежит другому пользователю.";
            string openKey;
            // A restored key yields its public key from the secret; a new key comes with both
            // halves from GenerateSignKeys.
            if (keyBackupPath != null) openKey = OpenKeyOf(secret!);
            else (openKey, secret) = await Task.Run(GenerateSignKeys);
            // Non-nullable copy of the reference for the lambda; it points to the same array that
            // finally wipes.
            byte[] pkcs8 = secret!;
            // The container is sealed again for both new and restored keys before it is stored.
            byte[] container = await Task.Run(() => SealKeyContainer(login, password, userId, pkcs8, userSalt));
            // The "enc1:" prefix plus Base64 is the form that DecodeSecretKey reads back in
            // LoginAsync and ExportKeyBackupAsync.
            string encKey = SecretKeyPrefix + Convert.ToBase64String(container);
            // The last argument marks the key as already backed up when it came from a backup
            // file, so KeyBackupNeeded becomes false in that case.
            Database.Settings settings = new(hddSpaceMb, login, hash, userId, salt, openKey, encKey, keyBackupPath != null);
            // On failure key is still set, so finally wipes it; no session is opened.
            if (!await Db.InsertSettingsAsync(settings))
                return "Не удалось сохранить данные пользователя в БД (см. журнал).";
            SetSession(login, userId, key, openKey, secret!);
            key = null; // владение передано сессии (не обнулять в finally)
            KeyBackupNeeded = !settings.KeyBackedUp;
            _log($"Пользователь «{login}» зарегистрирован, ID пользователя: {userId}, соль: {salt}");
            _log(keyBackupPath == null
                ? $"Сгенерирована ключевая пара RSA-{SignKeyBits} электронной подписи (settings: openkey, secretkey)"
                : "Ключ электронной подписи восстановлен из " + keyBackupPath
                  + ". Для восстановления данных выполните поиск файлов-фрагментов");
            return null;
        }
        catch (Exception ex)
        {
            _log("ОШИБКА (регистрация пользователя): " + ex.GetType().Name + ": " + ex.Message);
            return "Ошибка регистрации: " + ex.Message;
        }
        finally
        {
            if (key != null) CryptographicOperations.ZeroMemory(key);
            if (secret != null) CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>Вход: чтение строки settings, сравнение логина и проверка пароля по сохранённому хешу, затем
    /// расшифровка контейнера закрытого ключа (ключ из логина, пароля и соли) и открытие сессии.</summary>
    /// <returns>null — успех; иначе текст ошибки для окна входа</returns>
    public async Task<string?> LoginAsync(string login, string password)
    {
        _log("▶ Вход в ПО: проверка логина и хэша пароля");
        try
        {
            (bool ok, Database.Settings? s) = await Db.GetSettingsAsync();
            if (!ok || s == null) return "Не удалось прочитать данные пользователя из БД (см. журнал).";
            // A stored hash without the "pbkdf2-sha256$" prefix is rejected before any password
            // check.
            if (!s.PasswordHash.StartsWith(PasswordHashPrefix, StringComparison.Ordinal))
            {
                _log("ОШИБКА (вход пользователя): settings создана версией ДСХД с прежней схемой защиты пароля (до 1.0.4)");
                return "БД создана прежней версией ДСХД и несовместима с этой версией. Удалите topo.db и зарегистрируйтесь заново.";
            }
            bool passwordOk = await Task.Run(() => VerifyPassword(password, s.PasswordHash));
            // The login comparison is case-sensitive. The password is verified even when the login
            // differs, and both cases return one message, so the caller cannot tell which one
            // failed.
            if (!string.Equals(login, s.Login, StringComparison.Ordinal) || !passwordOk)
            {
                _log("Вход отклонён: неверный логин или пароль");
                return "Неверный логин или пароль.";
            }
            // An undecodable secret key and a container that will not open are both treated as
            // damage, not as a wrong password, since the password already matched the hash.
            byte[]? container = DecodeSecretKey(s.SecretKey);
            (string? cUserId, byte[]? secret, byte[]? userSalt) = container == null
                ? (null, null, null)
                : await Task.Run(() => OpenKeyContainer(login, password, container));
            // The container's user id must match the settings row, which rejects a container
            // sealed for another user.
            if (secret == null || userSalt == null || cUserId != s.UserId)
            {
                if (secret != null) CryptographicOperations.ZeroMemory(secret);
                _log("ОШИБКА (вход пользователя): контейнер закрытого ключа в settings повреждён или принадлежит другому пользователю");
                return "Ключ электронной подписи в БД повреждён. Восстановите его из резервной копии (удалите topo.db и зарегистрируйтесь с файлом ключа).";
            }
            // The session key is derived with the salt read from the container, the same inputs
            // RegisterAsync used.
            byte[] key = await Task.Run(() => DeriveKey(login, password, userSalt));
            // Only CryptographicException and FormatException are handled here, by wiping key and
            // returning a message. secret is wiped in every case by the finally.
            try { SetSession(login, s.UserId, key, s.OpenKey, secret); }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                CryptographicOperations.ZeroMemory(key);
                _log("ОШИБКА (загрузка ключей RSA из settings): " + ex.GetType().Name + ": " + ex.Message);
                return "Ключи электронной подписи в БД повреждены (см. журнал).";
            }
            finally { CryptographicOperations.ZeroMemory(secret); }
            KeyBackupNeeded = !s.KeyBackedUp;
            var (_, autoLogin) = await Db.GetAutoLoginAsync();
            // A non-empty stored value is what marks auto-login as on; null or an empty string
            // means off.
            AutoLoginEnabled = !string.IsNullOrEmpty(autoLogin);
            _log("Пользователь «" + login + "» вошёл в систему, ID пользователя: " + s.UserId);
            if (KeyBackupNeeded) _log("ПРЕДУПРЕЖДЕНИЕ: резервная копия ключа электронной подписи не сохранена");
            return null;
        }
        catch (Exception ex)
        {
            _log("ОШИБКА (вход пользователя): " + ex.GetType().Name + ": " + ex.Message);
            return "Ошибка входа: " + ex.Message;
        }
    }

    /// <summary>true — у вошедшего пользователя резервная копия ключа электронной подписи ещё не сохранена.</summary>
    public bool KeyBackupNeeded { get; private set; }

    /// <summary>Сохраняет резервную копию ключа электронной подписи (защищённый паролем контейнер) в указанный
    /// файл и ставит отметку KeyBackedUp в БД. Закрытый ключ не пишется никуда открытым текстом.</summary>
    public async Task<string?> ExportKeyBackupAsync(string path)
    {
        try
        {
            (bool ok, Database.Settings? s) = await Db.GetSettingsAsync();
            // The bytes written are the stored container itself, still sealed by the password, so
            // the file has the same format RegisterAsync accepts as a backup.
            byte[]? secret = ok && s != null ? DecodeSecretKey(s.SecretKey) : null;
            if (secret == null) return "Не удалось прочитать ключ электронной подписи из БД (см. журнал).";
            await File.WriteAllBytesAsync(path, secret);
            // A failure to restrict the file's ACL is only logged; the file stays written and the
            // method continues.
            try { RestrictToCurrentUser(new FileInfo(path)); }
            catch (Exception ex) { _log($"ПРЕДУПРЕЖДЕНИЕ (права доступа к {Path.GetFileName(path)}): {ex.GetType().Name}: {ex.Message}"); }
            // If the mark cannot be saved, the file exists but KeyBackupNeeded stays true, so the
            // next login still warns about it.
            if (!await Db.SetKeyBackedUpAsync())
                return "Файл сохранён, но отметку в БД записать не удалось (см. журнал).";
            KeyBackupNeeded = false;
            _log("Резервная копия ключа электронной подписи сохранена: " + path);
            return null;
        }
        catch (Exception ex)
        {
            _log("ОШИБКА (сохранение резервной копии ключа): " + ex.GetType().Name + ": " + ex.Message);
            return "Не удалось сохранить резервную копию ключа: " + ex.Message;
        }
    }

    /// <summary>true — автоматический вход включён (в БД сохранены данные автоматического входа).</summary>
    public bool AutoLoginEnabled { get; private set; }

    /// <summary>
    /// Joins a fixed prefix with the user id, so the resulting bytes differ for every user id.
    /// </summary>
    private static byte[] AutoLoginEntropy(string userId) => Encoding.UTF8.GetBytes("GARDAFEN-autologin|" + userId);
}
