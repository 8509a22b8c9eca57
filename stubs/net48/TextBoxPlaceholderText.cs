// Stand-in for TextBox.PlaceholderText (.NET Core 3.0+ Windows Forms), which net48 lacks.
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

internal static class TextBoxPlaceholderText
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        /// <summary>Подсказка в пустом поле (EM_SETCUEBANNER).</summary>
        public string PlaceholderText
        {
            set
            {
                // Mono's TextBox outside Windows has no cue banner, so there it shows nothing.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                // The cue banner lives in the native control, so it is set again whenever the
                // handle is created.
                void Apply() => SendMessage(box.Handle, 0x1501, (IntPtr)1, value);
                if (box.IsHandleCreated) Apply();
                box.HandleCreated += (_, _) => Apply();
            }
        }
    }
}
