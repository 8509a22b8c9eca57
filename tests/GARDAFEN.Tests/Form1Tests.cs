using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GARDAFEN.Tests;

/// <summary>The start-up component check, adding files and the log filter through Form1 and the calls it makes.</summary>
public class Form1Tests
{
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    static T Field<T>(Form1 f, string name) => (T)typeof(Form1).GetField(name, Private)!.GetValue(f);

    [Fact]
    public async Task StartupComponentCheckFindsNoMissingComponent()
    {
        // As Form1_Shown: ACL and internet warnings are allowed, errors would close the program.
        using var s = new StorageService(_ => { });
        var check = await Task.Run(() => s.CheckComponentsAsync());
        Assert.Empty(check.Errors);
    }

    [Fact]
    public void AddedFilesAreCopiedAndAnExistingNameIsSkipped()
    {
        // Not async: a Control installs the WinForms context, and an await would wait for a message loop that never runs.
        using var form = new Form1();
        string outDir = Path.Combine(AppContext.BaseDirectory, "outcoming_data"), src = Path.Combine(Path.GetTempPath(), "gardafen-add");
        if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        Directory.CreateDirectory(outDir);
        Directory.CreateDirectory(src);
        File.WriteAllText(Path.Combine(outDir, "old.txt"), "kept");
        string[] paths = [Path.Combine(src, "new.txt"), Path.Combine(src, "old.txt")];
        foreach (var p in paths) File.WriteAllText(p, "chosen");
        var skipped = new List<string>();
        ((Task)typeof(Form1).GetMethod("CopyToOutcomingAsync", Private)!.Invoke(form, [paths, skipped])).Wait();
        Assert.Equal(["old.txt"], skipped);
        Assert.Equal("chosen", File.ReadAllText(Path.Combine(outDir, "new.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(outDir, "old.txt")));
        Assert.Empty(Directory.GetFiles(outDir, "*.part"));
    }

    [Fact]
    public void ErrorFilterShowsOnlyErrorLines()
    {
        using var form = new Form1();
        _ = form.Handle; // OnUi drops lines until the window handle exists.
        form.Log("ОШИБКА (размещение): IOException: диск полон");
        form.Log("Получен файл report.bin");
        form.Log("ПРЕДУПРЕЖДЕНИЕ: узел не отвечает");
        Field<ComboBox>(form, "cboLogFilter").SelectedItem = "Ошибки";
        var text = Field<TextBox>(form, "txtLog1").Text;
        Assert.Contains("диск полон", text);
        Assert.DoesNotContain("report.bin", text);
        Assert.DoesNotContain("не отвечает", text);
    }
}
