// Stand-in for System.IO.RandomAccess (.NET 6+), which net48 lacks: offset I/O on handles from File.OpenHandle.
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace System.IO;

/// <summary>Чтение и запись по смещению через дескриптор файла.</summary>
internal static class RandomAccess
{
    // net48 has no offset I/O on a bare handle, so each handle from File.OpenHandle keeps an
    // unbuffered FileStream on it; the lock makes seek plus I/O one step.
    internal static readonly ConditionalWeakTable<SafeFileHandle, FileStream> Streams = new();

    /// <summary>Читает в buffer с позиции fileOffset; 0 — конец файла.</summary>
    public static int Read(SafeFileHandle handle, Span<byte> buffer, long fileOffset)
    {
        var fs = StreamOf(handle);
        lock (fs)
        {
            fs.Position = fileOffset;
            return fs.Read(buffer);
        }
    }

    /// <summary>Пишет buffer с позиции fileOffset.</summary>
    public static void Write(SafeFileHandle handle, ReadOnlySpan<byte> buffer, long fileOffset)
    {
        var fs = StreamOf(handle);
        lock (fs)
        {
            fs.Position = fileOffset;
            fs.Write(buffer);
            // Callers close the handle, not the stream, so nothing may stay buffered.
            fs.Flush();
        }
    }

    /// <summary>Устанавливает длину файла.</summary>
    public static void SetLength(SafeFileHandle handle, long length)
    {
        var fs = StreamOf(handle);
        lock (fs) fs.SetLength(length);
    }

    private static FileStream StreamOf(SafeFileHandle handle) =>
        Streams.TryGetValue(handle, out var fs) ? fs : throw new ArgumentException("Дескриптор открыт не через File.OpenHandle", nameof(handle));
}
