// Stand-in for Environment.ProcessPath (.NET 6+); replaces Polyfill's, which gives the mono binary under Mono.
using System.Reflection;

namespace GARDAFEN;

// Declared in GARDAFEN so that lookup from the program finds it before Polyfill's.
internal static class EnvironmentProcessPath
{
    extension(Environment)
    {
        /// <summary>Путь к exe программы (под Mono Process.Start запускает его через mono).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
