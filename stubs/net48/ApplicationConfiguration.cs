// Stand-in for the ApplicationConfiguration class that the .NET 6+ Windows Forms SDK generates.
namespace GARDAFEN;

internal static class ApplicationConfiguration
{
    /// <summary>Стили оформления и отрисовка текста GDI+ по умолчанию выключена.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
