using System.Drawing;
using System.IO;
using System.Reflection;

namespace GARDAFEN
{
    internal static class Program
    {
        /// <summary>Иконка приложения и его окон из ресурса favicon.ico.</summary>
        internal static readonly Icon AppIcon = LoadAppIcon();

        private static Icon LoadAppIcon()
        {
            using Stream? stream = typeof(Program).Assembly.GetManifestResourceStream("favicon.ico");
            // If the resource is missing, the stock application icon is used, so AppIcon is never
            // null.
            return stream is null ? SystemIcons.Application : new Icon(stream);
        }

        [STAThread]
        private static int Main(string[] args)
        {
            ApplicationConfiguration.Initialize();

            // Вызов из проводника:
            //   GARDAFEN.exe --gardafen-delete <путь1> <путь2> ...
            // Пути передаются на обработку удаления.
            if (args.Length >= 2 && args[0] == "--gardafen-delete")
                return ShellIntegration.Forward(args.Skip(1).ToArray());

            Application.Run(new Form1());
            return 0;
        }
    }
}
