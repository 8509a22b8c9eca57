using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GARDAFEN;

public partial class Form1 : Form
{
    private static readonly TimeSpan OperationsWaitLimit = TimeSpan.FromSeconds(30);

    /// <summary>Сокращённое ожидание задач при завершении ОС.</summary>
    private static readonly TimeSpan SystemOperationsWaitLimit = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SystemShutdownWait = TimeSpan.FromSeconds(4);

    /// <summary>Период фоновой проверки обновлений ПО.</summary>
    private static readonly TimeSpan UpdateCheckPeriod = TimeSpan.FromHours(3);

    /// <summary>UNC-адрес общей папки загрузки.</summary>
    private static readonly string StorageSharePath = @"\\localhost\GARDAFEN";

    /// <summary>
    /// Сопоставляет полные пути файлов с именами файлов общей папки загрузки.
    /// Пути вне общей папки возвращаются отдельным списком.
    /// </summary>
    private (List<string> Names, List<string> Others) ResolveStoragePaths(List<string> paths)
    {
        static string Norm(string dir) => dir.TrimEnd('\\', '/');
        // The same folder can be reached by several spellings, so every known form goes in one
        // set. Matching ignores case, and trailing separators are trimmed, so "\\LOCALHOST\gardafen\"
        // matches "\\localhost\GARDAFEN".
        var storageDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Norm(Path.GetFullPath(_service.OutcomingDir)),
            Norm(StorageSharePath),
            @"\\" + Environment.MachineName + @"\GARDAFEN",
            @"\\127.0.0.1\GARDAFEN"
        };
        if (_storageDrive is not null) storageDirs.Add(Norm(_storageDrive));

        var names = new List<string>();
        var others = new List<string>();
        foreach (var path in paths)
        {
            string? dir = null, name = null;
            try
            {
                var full = Path.GetFullPath(path);
                dir = Path.GetDirectoryName(full);
                name = Path.GetFileName(full);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
            // Only files lying directly in an upload folder count. A file in a subfolder has a
            // different directory and goes to Others.
            if (dir is not null && name is not null && storageDirs.Contains(Norm(dir))
                && StorageService.IsSafeFileName(name))
            {
                // Duplicates are dropped ignoring case, and the first spelling is kept.
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
            }
            else others.Add(path);
        }
        return (names, others);
    }

    /// <summary>Состояние фонового задания.</summary>
    private sealed class TaskState
    {
        public readonly string Title;
        public readonly DataRow Row;
        public System.Windows.Forms.Timer? Timer;
        public DateTime? LastStart;
        public DateTime? NextAt;
        public string Result = "—";
        public int Active;

        public TaskState(string title, DataRow row)
        {
            Title = title;
            Row = row;
        }
    }

    /// <summary>
    /// Indexed by level, so the order must stay Info, Work, Warning, Error. A new level needs a
    /// colour at the same position.
    /// </summary>
    private static readonly Color[] LevelColors =
    {
        Color.ForestGreen,  // Info
        Color.SteelBlue,    // Work
        Color.DarkOrange,   // Warning
        Color.Firebrick     // Error
    };

    /// <summary>Фильтр журнала.</summary>
    private enum LogKind
    {
        All,
        Error,
        Warning,
        Work,
        Network,
        Storage,
        Nodes,
        Other
    }
}
