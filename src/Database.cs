using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace GARDAFEN;

/// <summary>База данных узла topo.db (SQLite): таблицы topo, saved_data, uptime, settings, actual_files.</summary>
public sealed class Database
{
    /// <summary>Узел из topo: ключ (HWID; у узлов 1.4.0–1.5.4 — IP), адрес для соединения и запасной адрес, репутационный индекс.</summary>
    public sealed record TopoNode(string Key, string? Hwid, string Ip, string? Fallback, double Rs1, long MonthlyUptime, bool SavingSomething, long HddSpaceRemote);

    /// <summary>Файл-фрагмент, размещённый на узле (saved_data), с адресами узла из topo; Ip = "" — узла нет в topo.</summary>
    public sealed record SavedFragment(long No, string Node, string FragName, long FragNum, string IshodFileName, long Filesize, string Ip, string? Fallback);

    /// <summary>Строка settings: данные пользователя.</summary>
    public sealed record Settings(long HddSpace, string Login, string PasswordHash, string UserId, string Salt, string OpenKey, string SecretKey, bool KeyBackedUp);

    /// <summary>Исходный файл в сети: различных фрагментов, узлов, копий и байт.</summary>
    public sealed record HomeFile(string FileName, int Fragments, int Nodes, int Copies, long Bytes);

    /// <summary>Устаревшие записи actual_files и число записей с некорректным last_access.</summary>
    public sealed record ExpiredFiles(List<string> Names, int Malformed);

    /// <summary>Удалённые узлы-мусор и число удалённых с ними записей uptime и saved_data.</summary>
    public sealed record GarbageNodes(List<string> Ips, int UptimeRows, int SavedRows);

    /// <summary>Итог анализа uptime.</summary>
    public sealed record UptimeAnalysis(int Days, int Increased, int Decreased, int Unchanged, int DeletedRows);

    /// <summary>Итог записи узла после рукопожатия.</summary>
    public enum PeerResult { Added, Updated, Moved, LimitReached, IpLimitReached, Error }

    /// <summary>Итог записи адреса прокси (команда 116).</summary>
    public enum ViaProxyResult { Ok, IpLimitReached, Error }

    /// <summary>Таблицы, показываемые на вкладке «Подробности».</summary>
    public static IReadOnlyList<string> Tables { get; } = new[] { "topo", "saved_data", "uptime", "settings", "actual_files" };

    const int MaxNodes = 2048, MaxPerWhiteIp = 1024, MaxUptime = 30;
    const string DayFormat = "yyyy-MM-dd", StampFormat = "yyyy-MM-dd HH:mm:ss";

    const string Schema = """
        PRAGMA journal_mode=WAL;
        CREATE TABLE IF NOT EXISTS topo(HWID TEXT PRIMARY KEY, IPex TEXT, IPint TEXT, LAN INTEGER NOT NULL DEFAULT 0,
            openkey TEXT, hdd_space_remote INTEGER NOT NULL DEFAULT 0, Rs1 INTEGER, monthly_uptime INTEGER NOT NULL DEFAULT 0,
            SavingSomething INTEGER NOT NULL DEFAULT 0, confirmed INTEGER NOT NULL DEFAULT 0, added TEXT);
        CREATE TABLE IF NOT EXISTS saved_data(No INTEGER PRIMARY KEY AUTOINCREMENT, Node TEXT NOT NULL, FragName TEXT NOT NULL COLLATE NOCASE,
            FragNum INTEGER NOT NULL, Filesize INTEGER, IshodFileName TEXT NOT NULL COLLATE NOCASE, proof_at TEXT, proof_ok INTEGER,
            UNIQUE(Node, FragName));
        CREATE TABLE IF NOT EXISTS uptime(node TEXT NOT NULL, date TEXT NOT NULL, available INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS settings(id INTEGER PRIMARY KEY CHECK(id = 1), hdd_space INTEGER, login TEXT, passwordhash TEXT,
            user_id TEXT, salt TEXT, openkey TEXT, secretkey TEXT, key_backed_up INTEGER, auto_login TEXT, rs_profile_id INTEGER,
            upnp_enabled INTEGER, proxy_host TEXT, proxy_mode INTEGER);
        CREATE TABLE IF NOT EXISTS actual_files(name TEXT PRIMARY KEY COLLATE NOCASE, last_access TEXT, owner TEXT, size INTEGER);
        """;

    private readonly Action<string> _log;
    private readonly string _connectionString;

    /// <param name="log">Журнал действий ДСХД</param>
    public Database(Action<string> log)
    {
        _log = log;
        FilePath = Path.Combine(AppContext.BaseDirectory, "topo.db");
        _connectionString = new SqliteConnectionStringBuilder { DataSource = FilePath }.ToString();
    }

    /// <summary>Полный путь к topo.db.</summary>
    public string FilePath { get; }

    /// <summary>Изменилась таблица (имя из <see cref="Tables"/>); вызывается из потока пула.</summary>
    public event Action<string>? TableChanged;

    /// <summary>Маршрут к узлу: адрес для соединения ("" — нет) и запасной адрес. LAN = 1 (прошлый сеанс шёл по серому адресу) — сначала IPint.</summary>
    public static (string Ip, string? Fallback) Route(string? ipex, string? ipint, long lan)
    {
        var (ip, alt) = lan == 1 && ipint != null || ipex == null ? (ipint, ipex) : (ipex, ipint);
        return (ip ?? "", alt == ip ? null : alt);
    }

    /// <summary>Версия SQLite; создаёт файл topo.db, если его нет. null — SQLite недоступна.</summary>
    public Task<string?> CheckSqliteAsync() =>
        Run<string?>("проверка", null, c => One<string>(c, "SELECT sqlite_version()"));

    /// <summary>Открывает или создаёт topo.db (журнал WAL) и недостающие таблицы.</summary>
    public Task<bool> InitializeAsync() =>
        Run("создание таблиц", false, c => { Exec(c, Schema); return true; });

    /// <summary>Вся таблица из <see cref="Tables"/> для просмотра; null — ошибка.</summary>
    public Task<DataTable?> LoadTableAsync(string table) =>
        Run<DataTable?>("чтение " + table, null, c =>
        {
            // The name goes into the SQL text, so only the known names are allowed.
            if (!Tables.Contains(table)) throw new ArgumentException("неизвестная таблица " + table);
            using var cmd = Command(c, "SELECT * FROM " + table, []);
            using var reader = cmd.ExecuteReader();
            var data = new DataTable();
            data.Load(reader);
            return data;
        });

    // ---------------- settings ----------------

    /// <summary>(false, null) — ошибка; (true, null) — пользователь не зарегистрирован.</summary>
    public Task<(bool Ok, Settings? Settings)> GetSettingsAsync() =>
        Run<(bool, Settings?)>("чтение settings", (false, null), c => (true, Query(c,
            "SELECT hdd_space, login, passwordhash, user_id, salt, openkey, secretkey, key_backed_up FROM settings WHERE id = 1 AND login IS NOT NULL",
            r => new Settings(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6),
                r.GetBoolean(7))).FirstOrDefault()));

    /// <summary>Записывает данные регистрации; прочие столбцы settings (прокси, UPnP) сохраняются.</summary>
    public Task<bool> InsertSettingsAsync(Settings s) =>
        SaveSettings("регистрация", "hdd_space,login,passwordhash,user_id,salt,openkey,secretkey,key_backed_up",
            s.HddSpace, s.Login, s.PasswordHash, s.UserId, s.Salt, s.OpenKey, s.SecretKey, s.KeyBackedUp);

    /// <summary>Сохраняет hdd_space (МБ).</summary>
    public Task<bool> UpdateHddSpaceAsync(long mb) => SaveSettings("hdd_space", "hdd_space", mb);

    /// <summary>Отметка KeyBackedUp: резервная копия ключа сохранена.</summary>
    public Task<bool> SetKeyBackedUpAsync() => SaveSettings("key_backed_up", "key_backed_up", true);

    /// <summary>Блок автовхода (DPAPI); Value = null — автовход не сохранён, Ok = false — ошибка.</summary>
    public Task<(bool Ok, string? Value)> GetAutoLoginAsync() =>
        Run<(bool, string?)>("чтение auto_login", (false, null), c => (true, Setting<string?>(c, "auto_login")));

    /// <summary>Сохраняет блок автовхода; null стирает его.</summary>
    public Task<bool> SetAutoLoginAsync(string? blob) => SaveSettings("auto_login", "auto_login", blob);

    /// <summary>rs_profile_id; null — не задан или ошибка.</summary>
    public Task<int?> GetRsProfileAsync() => Run<int?>("чтение rs_profile_id", null, c => Setting<int?>(c, "rs_profile_id"));

    /// <summary>Сохраняет rs_profile_id.</summary>
    public Task<bool> SetRsProfileAsync(int profileId) => SaveSettings("rs_profile_id", "rs_profile_id", profileId);

    /// <summary>Ответ на вопрос о UPnP; null — пользователя ещё не спрашивали.</summary>
    public Task<bool?> GetUpnpEnabledAsync() => Run<bool?>("чтение upnp_enabled", null, c => Setting<bool?>(c, "upnp_enabled"));

    /// <summary>Сохраняет ответ о UPnP.</summary>
    public Task<bool> SetUpnpEnabledAsync(bool enabled) => SaveSettings("upnp_enabled", "upnp_enabled", enabled);

    /// <summary>Хост и режим прокси; (null, null) — не заданы или ошибка.</summary>
    public Task<(string? Host, int? Mode)> GetProxySettingsAsync() =>
        Run<(string?, int?)>("чтение настроек прокси", (null, null), c => Query(c, "SELECT proxy_host, proxy_mode FROM settings WHERE id = 1",
            r => (Get<string?>(r, 0), Get<int?>(r, 1))).FirstOrDefault());

    /// <summary>Сохраняет хост и режим прокси (строка settings создаётся и до регистрации).</summary>
    public Task<bool> SetProxySettingsAsync(string host, int mode) => SaveSettings("настройки прокси", "proxy_host,proxy_mode", host, mode);

    // ---------------- topo ----------------

    /// <summary>Все узлы topo; null — ошибка.</summary>
    public Task<List<TopoNode>?> GetTopoNodesAsync() =>
        Run<List<TopoNode>?>("чтение topo", null, c => Query(c,
            "SELECT HWID, IPex, IPint, LAN, IFNULL(Rs1, 0), monthly_uptime, SavingSomething, hdd_space_remote FROM topo",
            r =>
            {
                string key = r.GetString(0);
                var (ip, fallback) = Route(Get<string?>(r, 1), Get<string?>(r, 2), r.GetInt64(3));
                // Rows of 1.4.0–1.5.4 nodes are keyed by IP; a HWID is 64 hex characters.
                return new TopoNode(key, key.Length == 64 ? key : null, ip, fallback, r.GetDouble(4), r.GetInt64(5), r.GetBoolean(6), r.GetInt64(7));
            }));

    /// <summary>true — в topo нет узлов, кроме <paramref name="hwid"/>; null — ошибка.</summary>
    public Task<bool?> IsTopoEmptyExceptAsync(string hwid) =>
        Run<bool?>("чтение topo", null, c => One<long>(c, "SELECT COUNT(*) FROM topo WHERE HWID <> $0", hwid) == 0);

    /// <summary>Узлы для обмена узлами, лучшие первыми: подтверждённые; при пустой topo собеседника — все.</summary>
    public Task<List<Protocol.HostInfo>?> GetKnownHostsAsync(bool forEmptyTopo) =>
        Run<List<Protocol.HostInfo>?>("чтение известных узлов", null, c => Query(c,
            "SELECT HWID, IPex, IPint FROM topo WHERE length(HWID) = 64 AND (IPex IS NOT NULL OR IPint IS NOT NULL) AND (confirmed = 1 OR $0) " +
            "ORDER BY IFNULL(Rs1, 0) DESC, monthly_uptime DESC",
            r => new Protocol.HostInfo(r.GetString(0), Get<string?>(r, 1), Get<string?>(r, 2)), forEmptyTopo));

    /// <summary>Добавляет полученные при обмене узлы (без подтверждения); узлы сверх лимитов считаются в Limited.</summary>
    public Task<(int Added, int Limited)> AddTopoHostsAsync(List<Protocol.HostInfo> hosts) =>
        Run("добавление узлов в topo", (0, 0), c =>
        {
            using var tx = c.BeginTransaction();
            int added = 0, limited = 0;
            foreach (var h in hosts)
            {
                if (One<long>(c, "SELECT COUNT(*) FROM topo WHERE HWID = $0", h.Hwid) > 0) continue;
                if (One<long>(c, "SELECT COUNT(*) FROM topo") >= MaxNodes
                    || One<long>(c, "SELECT COUNT(*) FROM topo WHERE IPex = $0", h.IpEx) >= MaxPerWhiteIp
                    || One<long>(c, "SELECT COUNT(*) FROM topo WHERE IPint = $0", h.IpInt) > 0)
                    limited++;
                else
                    added += Exec(c, "INSERT INTO topo(HWID, IPex, IPint, added) VALUES($0, $1, $2, $3)", h.Hwid, h.IpEx, h.IpInt, Day(DateTime.Today));
            }
            tx.Commit();
            return (added, limited);
        }, "topo");

    /// <summary>
    /// Узел после рукопожатия: серый адрес пишется в IPint, белый — в IPex; запись подтверждается.
    /// Сохранённый ранее ключ узла не заменяется и возвращается.
    /// </summary>
    public Task<(PeerResult Result, string? PeerKey)> UpsertPeerAsync(string remoteIp, string hwid, string openKey) =>
        Run<(PeerResult, string?)>("запись узла в topo", (PeerResult.Error, null), c =>
        {
            using var tx = c.BeginTransaction();
            bool grey = Protocol.IsGreyIPv4(remoteIp);
            string column = grey ? "IPint" : "IPex";
            var rows = Query(c, $"SELECT {column} FROM topo WHERE HWID = $0", r => Get<string?>(r, 0), hwid);
            if (rows.Count == 0 && One<long>(c, "SELECT COUNT(*) FROM topo") >= MaxNodes)
                return (PeerResult.LimitReached, null);
            if (!grey && One<long>(c, "SELECT COUNT(*) FROM topo WHERE IPex = $0 AND HWID <> $1", remoteIp, hwid) >= MaxPerWhiteIp)
                return (PeerResult.IpLimitReached, null);
            // A grey address belongs to the node that answers on it now (addresses in a LAN are reused).
            if (grey) Exec(c, "UPDATE topo SET IPint = NULL WHERE IPint = $0 AND HWID <> $1", remoteIp, hwid);
            Exec(c, $"INSERT INTO topo(HWID, {column}, openkey, confirmed, added) VALUES($0, $1, $2, 1, $3) " +
                    $"ON CONFLICT(HWID) DO UPDATE SET {column} = excluded.{column}, openkey = IFNULL(openkey, excluded.openkey), confirmed = 1",
                hwid, remoteIp, openKey, Day(DateTime.Today));
            string key = One<string>(c, "SELECT openkey FROM topo WHERE HWID = $0", hwid);
            tx.Commit();
            return (rows.Count == 0 ? PeerResult.Added : rows[0] == remoteIp ? PeerResult.Updated : PeerResult.Moved, key);
        }, "topo");

    /// <summary>Узел без известного IP (через прокси): сохраняет ключ, если его ещё нет; возвращает ключ узла или null, если узла нет в topo.</summary>
    public Task<string?> RegisterPeerKeyOnlyAsync(string hwid, string openKey) =>
        Run<string?>("запись ключа узла в topo", null, c =>
        {
            Exec(c, "UPDATE topo SET openkey = IFNULL(openkey, $1), confirmed = 1 WHERE HWID = $0", hwid, openKey);
            return One<string?>(c, "SELECT openkey FROM topo WHERE HWID = $0", hwid);
        }, "topo");

    /// <summary>Команда 116: IPex узла — адрес прокси, если у этого адреса ещё меньше 1024 узлов.</summary>
    public Task<ViaProxyResult> SetPeerProxyAddressAsync(string hwid, string proxyIp) =>
        Run("запись адреса прокси в topo", ViaProxyResult.Error, c =>
        {
            using var tx = c.BeginTransaction();
            if (One<long>(c, "SELECT COUNT(*) FROM topo WHERE IPex = $0 AND HWID <> $1", proxyIp, hwid) >= MaxPerWhiteIp)
                return ViaProxyResult.IpLimitReached;
            Exec(c, "UPDATE topo SET IPex = $1 WHERE HWID = $0", hwid, proxyIp);
            tx.Commit();
            return ViaProxyResult.Ok;
        }, "topo");

    /// <summary>LAN узла: 1 — сеанс прошёл по серому адресу, 2 — по белому.</summary>
    public Task<bool> SetLanAsync(string hwid, int lan) => SetNode("LAN", hwid, lan);

    /// <summary>hdd_space_remote узла (МБ).</summary>
    public Task<bool> SetHddSpaceRemoteAsync(string hwid, long freeMb) => SetNode("hdd_space_remote", hwid, freeMb);

    /// <summary>Отметка SavingSomething: узел хранит фрагменты этого пользователя.</summary>
    public Task<bool> SetSavingSomethingAsync(string hwid, bool value) => SetNode("SavingSomething", hwid, value);

    /// <summary>Новый репутационный индекс узла.</summary>
    public Task<bool> SetReputationAsync(string hwid, int index) => SetNode("Rs1", hwid, index);

    /// <summary>Удаляет неподтверждённые узлы, добавленные больше 30 суток назад; число удалённых или null.</summary>
    public Task<int?> DeleteUnconfirmedNodesAsync(DateTime today) =>
        Run<int?>("удаление неподтверждённых узлов", null,
            c => Exec(c, "DELETE FROM topo WHERE confirmed = 0 AND added < $0", Day(today.AddDays(-30))), "topo");

    /// <summary>Удаляет узлы с репутацией 0 и monthly_uptime 0 вместе с их записями uptime и saved_data.</summary>
    public Task<GarbageNodes?> DeleteGarbageNodesAsync() =>
        Run<GarbageNodes?>("удаление узлов-мусора", null, c =>
        {
            // A NULL reputation (never computed) is not 0, so nodes not yet probed stay.
            const string garbage = "SELECT HWID FROM topo WHERE Rs1 = 0 AND monthly_uptime = 0";
            using var tx = c.BeginTransaction();
            var ips = Query(c, "SELECT COALESCE(IPex, IPint, HWID) FROM topo WHERE HWID IN (" + garbage + ")", r => r.GetString(0));
            int uptime = Exec(c, "DELETE FROM uptime WHERE node IN (" + garbage + ")");
            int saved = Exec(c, "DELETE FROM saved_data WHERE Node IN (" + garbage + ")");
            Exec(c, "DELETE FROM topo WHERE HWID IN (" + garbage + ")");
            tx.Commit();
            return new GarbageNodes(ips, uptime, saved);
        }, "topo", "uptime", "saved_data");

    // ---------------- uptime ----------------

    /// <summary>Запись попытки ping за день <paramref name="date"/>.</summary>
    public Task<bool> AddUptimeAsync(string node, DateTime date, bool available) =>
        Write("uptime", "INSERT INTO uptime(node, date, available) VALUES($0, $1, $2)", node, Day(date), available);

    /// <summary>
    /// По записям завершённых суток: у узла, доступного хотя бы в половине проверок, monthly_uptime +1, иначе −1
    /// (в пределах 0..30); сутки с одной проверкой не учитываются. Учтённые записи удаляются.
    /// </summary>
    public Task<UptimeAnalysis?> AnalyzeUptimeAsync(DateTime today) =>
        Run<UptimeAnalysis?>("анализ uptime", null, c =>
        {
            using var tx = c.BeginTransaction();
            var days = Query(c, "SELECT node, date, SUM(available), COUNT(*) FROM uptime WHERE date < $0 GROUP BY node, date",
                r => (Node: r.GetString(0), Date: r.GetString(1), Up: r.GetInt64(2), All: r.GetInt64(3)), Day(today));
            int increased = 0, decreased = 0, unchanged = 0;
            foreach (var d in days)
            {
                if (d.All < 2) { unchanged++; continue; }
                bool up = d.Up * 2 >= d.All;
                if (up) increased++; else decreased++;
                Exec(c, "UPDATE topo SET monthly_uptime = MAX(0, MIN($2, monthly_uptime + $1)) WHERE HWID = $0", d.Node, up ? 1 : -1, MaxUptime);
            }
            int deleted = Exec(c, "DELETE FROM uptime WHERE date < $0", Day(today));
            tx.Commit();
            return new UptimeAnalysis(days.Select(d => d.Date).Distinct().Count(), increased, decreased, unchanged, deleted);
        }, "uptime", "topo");

    // ---------------- saved_data ----------------

    /// <summary>Все записи saved_data в порядке размещения с адресами узлов из topo; null — ошибка.</summary>
    public Task<List<SavedFragment>?> GetSavedDataAsync() =>
        Run<List<SavedFragment>?>("чтение saved_data", null, c => Query(c,
            "SELECT s.No, s.Node, s.FragName, s.FragNum, s.IshodFileName, IFNULL(s.Filesize, 0), t.IPex, t.IPint, IFNULL(t.LAN, 0) " +
            "FROM saved_data s LEFT JOIN topo t ON t.HWID = s.Node ORDER BY s.No",
            r =>
            {
                var (ip, fallback) = Route(Get<string?>(r, 6), Get<string?>(r, 7), r.GetInt64(8));
                return new SavedFragment(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetString(4), r.GetInt64(5), ip, fallback);
            }));

    /// <summary>
    /// Запись о фрагменте на узле. recoverable (найден поиском) — только если записи нет; true — запись добавлена.
    /// Иначе запись добавляется или обновляется.
    /// </summary>
    public Task<bool> AddSavedDataAsync(string node, string fragName, int fragNum, long? size, string ishodFileName, bool recoverable = false) =>
        Run("запись saved_data", false, c => Exec(c,
            "INSERT INTO saved_data(Node, FragName, FragNum, Filesize, IshodFileName) VALUES($0, $1, $2, $3, $4) ON CONFLICT(Node, FragName) DO " +
            (recoverable ? "NOTHING" : "UPDATE SET FragNum = excluded.FragNum, Filesize = excluded.Filesize, IshodFileName = excluded.IshodFileName"),
            node, fragName, fragNum, size, ishodFileName) > 0, "saved_data");

    /// <summary>Удаляет запись о фрагменте на узле.</summary>
    public Task<bool> DeleteSavedDataAsync(string node, string fragName) =>
        Write("saved_data", "DELETE FROM saved_data WHERE Node = $0 AND FragName = $1", node, fragName);

    /// <summary>Результат доказательства хранения фрагмента узлом (время и итог).</summary>
    public Task<bool> RecordProofAsync(string node, string fragName, bool confirmed) =>
        Write("saved_data", "UPDATE saved_data SET proof_at = $2, proof_ok = $3 WHERE Node = $0 AND FragName = $1",
            node, fragName, DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture), confirmed);

    /// <summary>(No, FragName, Filesize) всех записей saved_data; null — ошибка.</summary>
    public Task<List<(long Id, string Name, long? Filesize)>?> GetFragmentsAsync() =>
        Run<List<(long Id, string Name, long? Filesize)>?>("чтение saved_data", null,
            c => Query(c, "SELECT No, FragName, Filesize FROM saved_data", r => (r.GetInt64(0), r.GetString(1), Get<long?>(r, 2))));

    /// <summary>Записывает Filesize по номерам записей.</summary>
    public Task<bool> UpdateFragmentSizesAsync(List<(long Id, long Size)> updates) =>
        Run("обновление Filesize", false, c =>
        {
            using var tx = c.BeginTransaction();
            foreach (var (id, size) in updates) Exec(c, "UPDATE saved_data SET Filesize = $1 WHERE No = $0", id, size);
            tx.Commit();
            return true;
        }, "saved_data");

    /// <summary>Байт собственных данных на других узлах; null — ошибка.</summary>
    public Task<long?> GetStoredBytesAsync() =>
        Run<long?>("чтение saved_data", null, c => One<long>(c, "SELECT IFNULL(SUM(Filesize), 0) FROM saved_data"));

    /// <summary>Исходные файлы в сети по saved_data; null — ошибка.</summary>
    public Task<List<HomeFile>?> GetHomeFilesAsync() =>
        Run<List<HomeFile>?>("чтение saved_data", null, c => Query(c,
            "SELECT IshodFileName, COUNT(DISTINCT FragName), COUNT(DISTINCT Node), COUNT(*), IFNULL(SUM(Filesize), 0) " +
            "FROM saved_data GROUP BY IshodFileName ORDER BY IshodFileName",
            r => new HomeFile(r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt64(4))));

    // ---------------- actual_files ----------------

    /// <summary>Принятый файл-фрагмент чужого узла: время, отправитель, размер.</summary>
    public Task<bool> RecordIncomingFileAsync(string name, DateTime at, string owner, long size) =>
        Write("actual_files", "INSERT OR REPLACE INTO actual_files(name, last_access, owner, size) VALUES($0, $1, $2, $3)",
            name, at.ToString(StampFormat, CultureInfo.InvariantCulture), owner, size);

    /// <summary>Байт в actual_files от отправителя; null — ошибка.</summary>
    public Task<long?> GetIncomingBytesOfAsync(string owner) =>
        Run<long?>("чтение actual_files", null, c => One<long>(c, "SELECT IFNULL(SUM(size), 0) FROM actual_files WHERE owner = $0", owner));

    /// <summary>Обновляет last_access (запись без прежней строки создаётся).</summary>
    public Task<bool> TouchActualFileAsync(string name, DateTime at) =>
        Write("actual_files", "INSERT INTO actual_files(name, last_access) VALUES($0, $1) ON CONFLICT(name) DO UPDATE SET last_access = excluded.last_access",
            name, at.ToString(StampFormat, CultureInfo.InvariantCulture));

    /// <summary>Удаляет запись actual_files.</summary>
    public Task<bool> DeleteActualFileAsync(string name) => Write("actual_files", "DELETE FROM actual_files WHERE name = $0", name);

    /// <summary>Записи с last_access старше 3 месяцев (не удаляются) и число записей без корректного last_access.</summary>
    public Task<ExpiredFiles?> GetExpiredActualFilesAsync(DateTime today) =>
        Run<ExpiredFiles?>("чтение actual_files", null, c =>
        {
            var names = new List<string>();
            int malformed = 0;
            foreach (var (name, at) in Query(c, "SELECT name, last_access FROM actual_files", r => (r.GetString(0), Get<string?>(r, 1))))
                if (!DateTime.TryParseExact(at, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) malformed++;
                else if (t < today.AddMonths(-3)) names.Add(name);
            return new ExpiredFiles(names, malformed);
        });

    // ---------------- helpers ----------------

    /// <summary>
    /// Выполняет <paramref name="body"/> на своём соединении из пула в потоке пула; ошибку записывает в журнал и
    /// возвращает <paramref name="failed"/>. После успеха сообщает об изменении таблиц <paramref name="changed"/>.
    /// </summary>
    private Task<T> Run<T>(string operation, T failed, Func<SqliteConnection, T> body, params string[] changed) => Task.Run(() =>
    {
        T result;
        try
        {
            using var c = new SqliteConnection(_connectionString);
            c.Open();
            result = body(c);
        }
        catch (Exception ex)
        {
            _log($"ОШИБКА SQLite ({operation}): {ex.GetType().Name}: {ex.Message}");
            return failed;
        }
        foreach (string table in changed) TableChanged?.Invoke(table);
        return result;
    });

    private Task<bool> Write(string table, string sql, params object?[] args) =>
        Run("запись " + table, false, c => { Exec(c, sql, args); return true; }, table);

    private Task<bool> SetNode(string column, string hwid, object value) =>
        Write("topo", $"UPDATE topo SET {column} = $1 WHERE HWID = $0", hwid, value);

    /// <summary>Запись столбцов единственной строки settings (id = 1) с созданием строки; остальные столбцы не меняются.</summary>
    private Task<bool> SaveSettings(string operation, string columns, params object?[] values)
    {
        string[] names = columns.Split(',');
        string sql = $"INSERT INTO settings(id, {columns}) VALUES(1, {string.Join(", ", names.Select((_, i) => "$" + i))}) " +
                     $"ON CONFLICT(id) DO UPDATE SET {string.Join(", ", names.Select(n => $"{n} = excluded.{n}"))}";
        return Run("запись " + operation, false, c => Exec(c, sql, values) > 0, "settings");
    }

    private static T Setting<T>(SqliteConnection c, string column) => One<T>(c, $"SELECT {column} FROM settings WHERE id = 1");

    private static SqliteCommand Command(SqliteConnection c, string sql, object?[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
        return cmd;
    }

    private static int Exec(SqliteConnection c, string sql, params object?[] args)
    {
        using var cmd = Command(c, sql, args);
        return cmd.ExecuteNonQuery();
    }

    private static List<T> Query<T>(SqliteConnection c, string sql, Func<SqliteDataReader, T> row, params object?[] args)
    {
        using var cmd = Command(c, sql, args);
        using var reader = cmd.ExecuteReader();
        var list = new List<T>();
        while (reader.Read()) list.Add(row(reader));
        return list;
    }

    /// <summary>Первый столбец первой строки; default — строк нет.</summary>
    private static T One<T>(SqliteConnection c, string sql, params object?[] args) =>
        Query(c, sql, r => Get<T>(r, 0), args).FirstOrDefault()!;

    /// <summary>Значение столбца; NULL — default (null для string? и long?).</summary>
    private static T Get<T>(SqliteDataReader r, int i) => r.IsDBNull(i) ? default! : r.GetFieldValue<T>(i);

    private static string Day(DateTime d) => d.ToString(DayFormat, CultureInfo.InvariantCulture);
}
