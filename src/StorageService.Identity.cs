using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using static GARDAFEN.Database;

namespace GARDAFEN;

public sealed partial class StorageService : IDisposable
{
    // ---------- Автоматический вход (1.4.1) ----------

    /// <summary>Пытается выполнить автоматический вход по сохранённому блоку DPAPI; true — вход выполнен.</summary>
    public async Task<bool> TryAutoLoginAsync()
    {
        // Every buffer that may hold key material is declared here so the finally block can zero
        // it on every exit path.
        byte[]? payload = null, key = null, secret = null;
        try
        {
            var (ok, s) = await Db.GetSettingsAsync();
            var (hasAutoLogin, autoLogin) = await Db.GetAutoLoginAsync();
            if (!ok || s == null || !hasAutoLogin || string.IsNullOrEmpty(autoLogin)) return false;
            // Auto sign-in is refused unless the stored hash uses the current PBKDF2 format, so
            // older profiles need a password login first.
            if (!s.PasswordHash.StartsWith(PasswordHashPrefix, StringComparison.Ordinal)) return false;

            _log("▶ Автоматический вход (DPAPI)");
            try
            {
                if (!autoLogin.StartsWith(AutoLoginPrefix, StringComparison.Ordinal)) throw new CryptographicException("неизвестный формат блока");
                // The block is bound to the current Windows account and to this UserId through the
                // entropy, so another account or profile cannot unprotect it. The call runs on a
                // pool thread so the awaiting caller is not blocked.
                payload = await Task.Run(() => ProtectedData.Unprotect(
                    Convert.FromBase64String(autoLogin[AutoLoginPrefix.Length..]), AutoLoginEntropy(s.UserId), DataProtectionScope.CurrentUser));
                // Payload layout is a version byte (1), a 32-byte user key, then PKCS#8. The
                // length must exceed 33 so the PKCS#8 part is not empty.
                if (payload.Length <= 33 || payload[0] != AutoLoginVersion) throw new CryptographicException("повреждённый блок");
                // Range slicing copies, so key and secret are separate arrays from payload and
                // each is zeroed on its own.
                key = payload.AsSpan(1, KeySizeBytes).ToArray();
                secret = payload.AsSpan(33).ToArray();
                SetSession(s.Login, s.UserId, key, s.OpenKey, secret);
                // SetSession now owns this array, so it must not be zeroed in finally. If
                // SetSession throws, key is still set here and gets zeroed.
                key = null; // ключ взят сессией, дальше — общее обнуление сессии.
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                _log($"Автоматический вход невозможен: {ex.GetType().Name}: {ex.Message}. Автовход отключён, требуется ввод пароля");
                // Only decode, format and signature-pair errors clear the block. Other failures
                // reach the outer catch and leave it in place, so the next start tries again.
                await Db.SetAutoLoginAsync(null); // битый блок не запрашиваем снова.
                return false;
            }

            AutoLoginEnabled = true;
            KeyBackupNeeded = !s.KeyBackedUp;
            _log($"Пользователь «{s.Login}» вошёл в систему автоматически, ID пользователя: {s.UserId}");
            if (KeyBackupNeeded) _log("ПРЕДУПРЕЖДЕНИЕ: резервная копия ключа электронной подписи не сохранена");
            return true;
        }
        catch (Exception ex)
        {
            // A FormatException from SetSession's open-key decode is caught by the inner filter,
            // so it also disables auto sign-in.
            _log($"ОШИБКА (автоматический вход): {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        finally
        {
            if (payload != null) CryptographicOperations.ZeroMemory(payload);
            if (key != null) CryptographicOperations.ZeroMemory(key);
            if (secret != null) CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Включает или выключает автоматический вход (вызывается вошедшим пользователем). Защищённый
    /// блок с ключом сессии и ключом подписи записывается в БД <i>c защитой DPAPI для учётной записи
    /// Windows</i>; при выключении блок стирается. Возвращает текст ошибки или null.
    /// </summary>
    public async Task<string?> SetAutoLoginAsync(bool enable)
    {
        byte[]? payload = null;
        try
        {
            if (!enable)
            {
                if (!await Db.SetAutoLoginAsync(null)) return "Не удалось сбросить автовход в БД (см. журнал).";
                AutoLoginEnabled = false;
                _log("Автоматический вход отключён, сохранённый ключ удалён");
                return null; // Автозапуск отключением автовхода не затрагивается.
            }
            if (_userKey == null || _signKey == null || UserId == null) return "Сначала выполните вход.";

            // The block stores the private key itself, so auto sign-in works without the password.
            var pkcs8 = _signKey.ExportPkcs8PrivateKey();
            payload = new byte[33 + pkcs8.Length];
            payload[0] = AutoLoginVersion;
            _userKey.CopyTo(payload, 1);
            pkcs8.CopyTo(payload, 33);
            // Once copied into payload, the exported array is no longer needed and is zeroed at
            // once.
            CryptographicOperations.ZeroMemory(pkcs8);
            // The entropy must match the one used in TryAutoLoginAsync, and UserId must not
            // change, or the stored block becomes unreadable.
            var blob = AutoLoginPrefix + Convert.ToBase64String(ProtectedData.Protect(payload, AutoLoginEntropy(UserId), DataProtectionScope.CurrentUser));
            if (!await Db.SetAutoLoginAsync(blob)) return "Не удалось сохранить автовход в БД (см. журнал).";

            AutoLoginEnabled = true;
            _log("Автоматический вход включён: ключи сохранены под защитой DPAPI (учётная запись Windows)");
            return null;
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА (настройка автоматического входа): {ex.GetType().Name}: {ex.Message}");
            return "Не удалось настроить автоматический вход: " + ex.Message;
        }
        finally
        {
            if (payload != null) CryptographicOperations.ZeroMemory(payload);
        }
    }

    // ---------- Автозапуск режима (1.4.6) ----------

    private static string AutostartCommand =>
        "\"" + Environment.ProcessPath + "\"";

    /// <summary>Автозапуск режима этого пользователя включён: значение ветки равно команде запуска (иное — чужое, не трогаем).</summary>
    public bool IsAutostartEnabled()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(AutostartKeyPath);
            // The value only counts as ours if it matches the quoted current process path,
            // ignoring case. A copy run from another path reports autostart as off.
            return k?.GetValue(AutostartValueName) is string v
                && string.Equals(v, AutostartCommand, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА (чтение автозапуска): {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Включает или выключает автозапуск режима для вошедшего пользователя (ветка Run своей учётной записи, без прав администратора). Возвращает текст ошибки или null.</summary>
    public string? SetAutostart(bool enable)
    {
        try
        {
            if (enable)
            {
                // Without a process path the command would be an empty quoted string, so nothing
                // is written.
                if (string.IsNullOrEmpty(Environment.ProcessPath)) return "Не удалось определить путь к программе.";
                using var k = Registry.CurrentUser.CreateSubKey(AutostartKeyPath);
                k.SetValue(AutostartValueName, AutostartCommand);
            }
            else
            {
                using var k = Registry.CurrentUser.OpenSubKey(AutostartKeyPath, true);
                // A missing key or value is not an error, so disabling twice succeeds.
                k?.DeleteValue(AutostartValueName, throwOnMissingValue: false);
            }
            _log(enable ? "Запуск при загрузке ОС включён" : "Запуск при загрузке ОС отключён");
            return null;
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА (настройка автозапуска): {ex.GetType().Name}: {ex.Message}");
            return "Не удалось изменить автозапуск: " + ex.Message;
        }
    }

    /// <summary>Имя файла резервной копии пары ключей по ID пользователя.</summary>
    public string KeyBackupFileName => "GARDAFEN-" + UserId?[..8] + ".key";

    /// <summary>Устанавливает сессию: сверяет пару ключей подписи и запоминает ключ, логин и ID пользователя.</summary>
    private void SetSession(string login, string userId, byte[] key, string openKey, byte[] secretKey)
    {
        // Проверка перед присваиванием, чтобы плохие данные не обнулили текущую сессию.
        var sign = RSA.Create();
        try
        {
            sign.ImportPkcs8PrivateKey(secretKey, out _);
            // The private key must match the stored public key. A mismatch or a bad base64 open
            // key throws before any session field is touched.
            if (!sign.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(Convert.FromBase64String(openKey)))
                throw new CryptographicException("openkey не соответствует secretkey");
        }
        catch
        {
            sign.Dispose();
            throw;
        }
        // The old key is disposed and the old user key zeroed only after validation, so a failed
        // call leaves the previous session intact.
        _signKey?.Dispose();
        _signKey = sign;
        _openKey = openKey;
        if (_userKey != null) CryptographicOperations.ZeroMemory(_userKey);
        _userKey = key;
        Login = login;
        UserId = userId;
        // n1.5.5: HWID = SHA-256(id компьютера + id пользователя), hex в нижнем регистре.
        _machineId ??= ReadMachineId(_log);
        // _machineId is read only on the first session of this instance. A later change to the
        // machine's identifiers shows up only in a new instance.
        Hwid = MakeHwid(_machineId, userId);
        _log($"HWID узла: {Hwid}");
    }

    /// <summary>Пара ключей подписи: открытый (base64 SPKI, имя пользователя и содержимое профиля) и закрытый (PKCS#8, секретный блок).</summary>
    private static (string PubB64, byte[] Pkcs8) GenerateSignKeys()
    {
        // Mono's RSA.Create(bits) makes a 1024-bit key whatever is asked; this provider keeps the size.
        using var rsa = new RSACryptoServiceProvider(SignKeyBits);
        return (Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()), rsa.ExportPkcs8PrivateKey());
    }

    /// <summary>Открытый ключ подписи в base64 SPKI по экспорту PKCS#8 (сверка секретного блока с профилем).</summary>
    private static string OpenKeyOf(byte[] pkcs8)
    {
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(pkcs8, out _);
        return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }

    // ---------- Парольные примитивы ----------

    /// <summary>PBKDF2-SHA-256 через статический <c>Rfc2898DeriveBytes.Pbkdf2</c>.</summary>
    private static byte[] Pbkdf2(string input, ReadOnlySpan<byte> salt, int iterations, int bytes) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(input), salt, iterations, HashAlgorithmName.SHA256, bytes);

    /// <summary>
    /// This overload takes the salt as UTF-8 text and always uses Pbkdf2Iterations.
    /// </summary>
    private static byte[] Pbkdf2(string input, string salt, int bytes) => Pbkdf2(input, Encoding.UTF8.GetBytes(salt), Pbkdf2Iterations, bytes);

    /// <summary>Хранимое представление пароля (n1.4.4): <c>pbkdf2-sha256$600000$salt$hash</c>.</summary>
    private static string PasswordHash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(KdfSaltSize);
        // The iteration count is stored in the string, so VerifyPassword still accepts old hashes
        // after Pbkdf2Iterations changes, within its bounds.
        return $"{PasswordHashPrefix}{Pbkdf2Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(Pbkdf2(password, salt, Pbkdf2Iterations, 32))}";
    }

    /// <summary>Сверяет пароль со значением <b>profile.passwordhash</b> (константное сравнение).</summary>
    private static bool VerifyPassword(string password, string stored)
    {
        var p = stored.Split('$');
        // NumberStyles.None rejects signs and spaces. The iteration bounds cap the work that a
        // crafted stored value can force.
        if (p.Length != 4 || p[0] + "$" != PasswordHashPrefix || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out int n)
            || n is < MinContainerIterations or > MaxContainerIterations) return false;
        try
        {
            var salt = Convert.FromBase64String(p[2]);
            var want = Convert.FromBase64String(p[3]);
            // The hash length comes from the stored value. An empty hash is rejected, because an
            // empty comparison would match any password.
            return want.Length > 0 && CryptographicOperations.FixedTimeEquals(Pbkdf2(password, salt, n, want.Length), want);
        }
        catch (FormatException) { return false; }
    }

    // ---------- Производные ключи, контейнеры (1.5.2–1.5.3) ----------

    /// <summary>Случайная соль нового пользователя.</summary>
    private static byte[] NewUserSalt() => RandomNumberGenerator.GetBytes(RandomNumberGenerator.GetInt32(UserSaltMin, UserSaltMax + 1));

    // Литералы солей KDF — часть идентичности данных: их изменение делает существующие профили и контейнеры нечитаемыми.
    //   GARDAFEN-uid|   — KDF идентификатора пользователя;
    //   GARDAFEN-key|   — KDF пользовательского ключа AES-GCM.

    /// <summary>Соль KDF: UTF-8 (назначение + логин), затем соль пользователя.</summary>
    private static byte[] KdfSalt(string purpose, string login, byte[] userSalt) =>
        [.. Encoding.UTF8.GetBytes(purpose + login), .. userSalt];

    /// <summary>
    /// Идентификатор пользователя: PBKDF2-SHA-256(пароль, <c>"GARDAFEN-uid|" + login + salt</c>), 16 байт, hex в нижнем регистре.
    /// </summary>
    private static string MakeUserId(string login, string password, byte[] userSalt) =>
        Convert.ToHexString(Pbkdf2(password, KdfSalt("GARDAFEN-uid|", login, userSalt), Pbkdf2Iterations, 16)).ToLowerInvariant();

    /// <summary>
    /// Пользовательский ключ AES-GCM: PBKDF2-SHA-256(пароль, <c>"GARDAFEN-key|" + login + salt</c>), 32 байта.
    /// </summary>
    private static byte[] DeriveKey(string login, string password, byte[] userSalt) => Pbkdf2(password, KdfSalt("GARDAFEN-key|", login, userSalt), Pbkdf2Iterations, KeySizeBytes);

    /// <summary>Секретный блок профиля (<b>profile.secretkey</b>): байты base64 после префикса <c>"enc1:"</c>; другое — null.</summary>
    private static byte[]? DecodeSecretKey(string value)
    {
        if (!value.StartsWith(SecretKeyPrefix, StringComparison.Ordinal)) return null;
        try { return Convert.FromBase64String(value[SecretKeyPrefix.Length..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Упаковывает закрытый ключ и соль пользователя в контейнер: заголовок (магия, версия, итерации, соль, nonce, user_id)
    /// и AES-GCM на ключе PBKDF2 от логина и пароля; заголовок — связанные данные.
    /// </summary>
    private static byte[] SealKeyContainer(string login, string password, string userId, byte[] pkcs8, byte[] userSalt)
    {
        // The salt length is written as two bytes and must pass the same bounds that
        // OpenKeyContainer checks.
        if (userSalt.Length is < UserSaltMin or > UserSaltMax) throw new ArgumentException("Некорректная соль пользователя", nameof(userSalt));
        // Открытый текст контейнера: длина соли пользователя (2 байта) || соль || PKCS#8.
        var plain = new byte[2 + userSalt.Length + pkcs8.Length];
        // Example: a 24-byte salt and 1200 bytes of PKCS#8 give 1226 plaintext bytes, and the blob
        // is KcHeaderSize + 1226 + 16 (tag).
        BinaryPrimitives.WriteUInt16BigEndian(plain, (ushort)userSalt.Length);
        userSalt.CopyTo(plain, 2);
        pkcs8.CopyTo(plain, 2 + userSalt.Length);
        var blob = new byte[KcHeaderSize + plain.Length + TagSize];
        var span = blob.AsSpan();
        KeyContainerMagic.CopyTo(span);
        // The version byte sits right after the magic. OpenKeyContainer accepts only version 2.
        span[KeyContainerMagic.Length] = KeyContainerVersion;
        // Iterations are stored big-endian at offset 8, so opening uses the count the container
        // was sealed with.
        BinaryPrimitives.WriteInt32BigEndian(span[KcIterOffset..], Pbkdf2Iterations);
        RandomNumberGenerator.Fill(span.Slice(KcSaltOffset, KdfSaltSize));    // соль контейнера
        RandomNumberGenerator.Fill(span.Slice(KcNonceOffset, NonceSize)); // nonce
        // user_id must be exactly 32 ASCII bytes, which is the hex form of a 16-byte id. A shorter
        // value is rejected here.
        if (Encoding.ASCII.GetBytes(userId, span.Slice(KcUserIdOffset, UserIdLength)) != UserIdLength) throw new ArgumentException("Некорректный user_id", nameof(userId));
        // The KEK depends on login and password joined by a newline, plus the per-container random
        // salt at offset 12.
        var kek = Pbkdf2(login + "\n" + password, span.Slice(KcSaltOffset, KdfSaltSize), Pbkdf2Iterations, KeySizeBytes);
        try
        {
            using var gcm = new AesGcm(kek, TagSize);
            // The whole header is associated data, so changing its iterations, salt, nonce or
            // user_id makes decryption fail.
            gcm.Encrypt(span.Slice(KcNonceOffset, NonceSize), plain, span.Slice(KcHeaderSize, plain.Length), span.Slice(span.Length - TagSize), span[..KcHeaderSize]);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
            CryptographicOperations.ZeroMemory(plain);
        }
        return blob;
    }

    /// <summary>
    /// Открывает контейнер логином и паролем: user_id, PKCS#8 и соль пользователя.
    /// Неверный формат, пароль или повреждение — все значения null.
    /// </summary>
    private static (string? UserId, byte[]? Pkcs8, byte[]? UserSalt) OpenKeyContainer(string login, string password, byte[] c)
    {
        // The size cap and the magic and version checks run before any PBKDF2 work.
        if (c.Length <= KcHeaderSize + TagSize || c.Length > MaxKeyContainerBytes
            || !c.AsSpan(0, KeyContainerMagic.Length).SequenceEqual(KeyContainerMagic) || c[KeyContainerMagic.Length] != KeyContainerVersion)
            return (null, null, null);
        int iterations = BinaryPrimitives.ReadInt32BigEndian(c.AsSpan(KcIterOffset));
        string userId = Encoding.ASCII.GetString(c, KcUserIdOffset, UserIdLength);
        // Iterations are bounded because they come from the file, and a huge value would stall the
        // KDF.
        if (iterations is < MinContainerIterations or > MaxContainerIterations || !IsUserId(userId)) return (null, null, null);
        var kek = Pbkdf2(login + "\n" + password, c.AsSpan(KcSaltOffset, KdfSaltSize), iterations, KeySizeBytes);
        var plain = new byte[c.Length - KcHeaderSize - TagSize];
        try
        {
            using var gcm = new AesGcm(kek, TagSize);
            // A wrong password or tampered bytes raise AuthenticationTagMismatchException, a
            // CryptographicException, which the catch below handles.
            gcm.Decrypt(c.AsSpan(KcNonceOffset, NonceSize), c.AsSpan(KcHeaderSize, plain.Length), c.AsSpan(c.Length - TagSize), plain, c.AsSpan(0, KcHeaderSize));
            // -1 marks plaintext too short to hold the length field and fails the range check
            // below.
            int userSaltLength = plain.Length < 2 ? -1 : BinaryPrimitives.ReadUInt16BigEndian(plain);
            // The PKCS#8 part must be non-empty, so the plaintext must be longer than 2 + salt
            // length.
            if (userSaltLength is < UserSaltMin or > UserSaltMax || plain.Length <= 2 + userSaltLength)
            {
                CryptographicOperations.ZeroMemory(plain);
                return (null, null, null);
            }
            // Range slicing copies, so zeroing plain afterwards leaves the returned arrays intact.
            var pkcs8 = plain.AsSpan(2 + userSaltLength).ToArray();
            var userSalt = plain.AsSpan(2, userSaltLength).ToArray();
            CryptographicOperations.ZeroMemory(plain);
            return (userId, pkcs8, userSalt);
        }
        catch (CryptographicException)
        {
            CryptographicOperations.ZeroMemory(plain);
            return (null, null, null);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    /// <summary>Системный язык <c>CultureInfo.InstalledUICulture</c>; пустое имя — «invariant».</summary>
    private static string OsLanguage()
    {
        string lang = CultureInfo.InstalledUICulture.Name;
        return string.IsNullOrEmpty(lang) ? "invariant" : lang;
    }

    /// <summary>Запрашивает прерывание фоновых задач: <c>_shutdown.Cancel()</c>. OperationCanceledException — плановое завершение таска.</summary>
    public void CancelBackgroundWork()
    { try { _shutdown.Cancel(); } catch (ObjectDisposedException) { } }

    /// <summary>Останавливает фоновые задачи и таймер очистки, обнуляет ключи сессии.</summary>
    public void Dispose()
    {
        // Background work is cancelled first, so tasks are told to stop before the keys they may
        // use are cleared.
        CancelBackgroundWork();
        _searchReqCleanup?.Dispose();
        _searchReqCleanup = null;
        if (_userKey != null) CryptographicOperations.ZeroMemory(_userKey);
        _userKey = null;
        _signKey?.Dispose();
        _signKey = null;
        Hwid = null;
    }

    // ---------- Машинные идентификаторы (1.5.5) ----------

    /// <summary>HWID: SHA-256 строки <c>идентификатор компьютера + user_id</c>, hex, нижний регистр.</summary>
    internal static string MakeHwid(string machineId, string userId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineId + userId))).ToLowerInvariant();

    /// <summary>
    /// Идентификатор компьютера (n1.5.5): значение <c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c>.
    /// Если значения нет или оно пустое — строка из имени компьютера, SMBIOS-UUID, имени ОС и MAC-адреса
    /// основной сетевой карты; неопределённые компоненты перечисляются в журнале. Не пусто.
    /// </summary>
    private static string ReadMachineId(Action<string> log)
    {
        string? guid = null;
        try
        {
            // The 64-bit view reads the real key even from a 32-bit process.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            log($"ОШИБКА (чтение MachineGuid): {ex.GetType().Name}: {ex.Message}");
        }
        // MachineGuid wins whenever present. Changing this order or the fallback format changes
        // the HWID of every affected node.
        if (!string.IsNullOrWhiteSpace(guid)) return guid.Trim(); // Ветка есть и заполнена — HWID = SHA-256(MachineGuid + user_id).

        // Значения нет или оно пустое: имя компьютера + UUID платы + имя ОС + MAC-адрес;
        // неопределённые компоненты перечисляются в журнале.
        string? board = ReadBoardUuid(log), os = ReadOsName(log), mac = ReadPrimaryMac(log);
        // Only null components are listed. The computer name is always available.
        var missing = new (string? Value, string Name)[] { (board, "UUID материнской платы"), (os, "имя ОС"), (mac, "MAC основной сетевой карты") }
            .Where(p => p.Value == null).Select(p => p.Name).ToList();
        log($"ПРЕДУПРЕЖДЕНИЕ: MachineGuid не найден — HWID вычислен от имени компьютера, UUID, имени ОС и MAC" + (missing.Count > 0 ? " (не определены: " + string.Join(", ", missing) + ")" : ""));
        // Missing parts become empty fields so positions stay fixed, for example "HOST;;OS;" when
        // UUID and MAC are absent.
        return HwidFallbackSource(Environment.MachineName, board, os, mac);
    }

    /// <summary>Исходная строка HWID при отсутствии MachineGuid: имя компьютера, UUID платы, имя ОС, MAC основной карты через «;»; отсутствующее — пустая строка.</summary>
    internal static string HwidFallbackSource(string machineName, string? boardUuid, string? osName, string? mac) =>
        string.Join(";", machineName, boardUuid ?? "", osName ?? "", mac ?? "");

    /// <summary>Имя ОС: значение HKLM <c>…\Windows NT\CurrentVersion\ProductName</c>; нет или пусто — null.</summary>
    private static string? ReadOsName(Action<string> log)
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // Whitespace-only values count as missing.
            return k?.GetValue("ProductName") is string v && v.Trim().Length > 0 ? v.Trim() : null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            log($"ОШИБКА (чтение имени ОС): {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>MAC-адрес основной сетевой карты: выбор среди всех сетевых интерфейсов через <see cref="SelectPrimaryMac"/>.</summary>
    private static string? ReadPrimaryMac(Action<string> log)
    {
        try
        {
            return SelectPrimaryMac(NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => (n.NetworkInterfaceType, n.GetPhysicalAddress().GetAddressBytes(), n.Description)));
        }
        catch (NetworkInformationException ex)
        {
            log($"ОШИБКА (чтение MAC-адреса): {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Основной MAC из набора сетевых карт: Ethernet или Wi-Fi, 6 байт, не все нули, глобально назначенный.
    /// Проводной предпочитают беспроводному, виртуальные карты (по описанию) отбрасываются.
    /// Подходящих нет — null.
    /// </summary>
    internal static string? SelectPrimaryMac(IEnumerable<(NetworkInterfaceType Type, byte[] Bytes, string? Description)> adapters) =>
        adapters.Where(a => a.Type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit or NetworkInterfaceType.FastEthernetT
                or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet
            && a.Bytes.Length == 6
            && a.Bytes.Any(b => b != 0) && (a.Bytes[0] & 0x2) == 0 // Не все нули, бит локального администрирования сброшен.
            && !VirtualAdapterMarkers.Any(m => a.Description?.Contains(m, StringComparison.OrdinalIgnoreCase) == true)
            ).Select(a => (Wireless: a.Type == NetworkInterfaceType.Wireless80211, Hex: string.Join("-", a.Bytes.Select(b => b.ToString("X2"))))) // Дефис-разделённый hex — формат MAC.
          .OrderBy(a => a.Wireless).ThenBy(a => a.Hex, StringComparer.Ordinal) // Проводной вначале; при нескольких картах — детерминированно.
          .Select(a => a.Hex).FirstOrDefault();

    /// <summary>UUID из таблицы SMBIOS (провайдер <c>RSMB</c>, <c>GetSystemFirmwareTable</c>). Нет — null.</summary>
    private static string? ReadBoardUuid(Action<string> log)
    {
        try
        {
            // The first call with no buffer returns the required size.
            uint size = GetSystemFirmwareTable(0x52534D42u /* 'RSMB' */, 0, null, 0);
            if (size == 0) return null;
            var raw = new byte[size];
            // A second call returning a different size is treated as no table.
            return GetSystemFirmwareTable(0x52534D42u /* 'RSMB' */, 0, raw, size) != size ? null : ParseSmbiosUuid(raw);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            log($"ОШИБКА (чтение SMBIOS): {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Разбор блока SMBIOS: структуры до Type 127; UUID — из Type 1 с длиной форматированной части
    /// от 25 байт, 16 байт по смещению 8. Битый список, все нули или все FF — null.
    /// </summary>
    internal static string? ParseSmbiosUuid(byte[] raw)
    {
        if (raw.Length < 8) return null;
        // The raw block starts with an 8-byte header whose length field sits at offset 4. The end
        // is clamped to the buffer in case that field overstates it.
        int p = 8, end = (int)Math.Min(raw.Length, 8 + BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(4)));
        while (p + 4 <= end)
        {
            byte type = raw[p], len = raw[p + 1];
            // Each structure has at least a 4-byte header (type, length, handle), and its
            // formatted part must fit inside the table.
            if (len < 4 || p + len > end) return null;           // Битый список — нет.
            // A Type 1 structure shorter than 25 bytes has no UUID field, so the scan moves on.
            if (type == 1 && len >= 25)                           // Информация о системе.
            {
                // The Guid constructor reads the first three fields little-endian, which matches
                // this field order.
                var u = raw.AsSpan(p + 8, 16);                    // UUID: четыре, два, два (little-endian), восемь по порядку.
                return u.IndexOfAnyExcept((byte)0x00) >= 0 && u.IndexOfAnyExcept((byte)0xff) >= 0
                    ? new Guid(u.ToArray()).ToString("D").ToUpperInvariant()
                    : null;                                        // Все нули или все FF: значения нет.
            }
            if (type == 127) return null;                         // Конец списка
            // The string area after the formatted part ends with two zero bytes. If the terminator
            // is missing, p moves past end and the loop stops.
            int q = p + len;                                      // Строки неформатированной части
            while (q + 1 < end && (raw[q] != 0 || raw[q + 1] != 0)) q++; // пропускаются.
            p = q + 2;                                           // Пропуск нуля-разделителя
        }
        return null;
    }

    /// <summary>Для журнала: ip [HWID-префикс]; без HWID — только ip.</summary>
    private static string Label(string ip, string? hwid) => hwid is null ? ip : $"{ip} [{Protocol.ShortHwid(hwid)}]";

    private static string Label(TopoNode n) => Label(n.Ip, n.Hwid);

    /// <summary>HWID узла из ключа записи топологии: только если ключ — валидный HWID (у узлов 1.4.0–1.5.4 ключ — IP).</summary>
    private static string? HwidOf(string nodeKey) => Protocol.IsValidHwid(nodeKey) ? nodeKey : null;

    /// <summary>IP-адреса этого компьютера (с каждого вызова заново — сетевые интерфейсы меняются).</summary>
    public static HashSet<string> GetOwnIps()
    {
        // Адрес «любой» и loopback тоже считаются своими.
        var ips = new HashSet<string>(StringComparer.Ordinal) { IPAddress.Any.ToString(), IPAddress.Loopback.ToString() };
        try
        {
            // Only IPv4 unicast addresses are added.
            foreach (var nif in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var addr in nif.GetIPProperties().UnicastAddresses)
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork) ips.Add(addr.Address.ToString());
        }
        catch (NetworkInformationException) { } // Список интерфейсов недоступен — остаются базовые адреса.
        return ips;
    }

    /// <summary>Свои адреса: локальный компьютер 127/8 обязательно.</summary>
    private static bool IsOwnIp(string ip, HashSet<string> own) => own.Contains(ip) || ip.StartsWith("127.", StringComparison.Ordinal);
}
