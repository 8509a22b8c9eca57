// Stand-in for File.OpenHandle (.NET 6+), which net48 lacks; the handle serves RandomAccess.
using Microsoft.Win32.SafeHandles;

namespace System.IO;

internal static class FileOpenHandle
{
    extension(File)
    {
        /// <summary>Открывает файл и возвращает его дескриптор для RandomAccess.</summary>
        public static SafeFileHandle OpenHandle(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options,
            long preallocationSize = 0)
        {
            // preallocationSize is only a hint; callers pass 0.
            var opener = new FileStream(path, mode, access, share, 1, options);
            GC.SuppressFinalize(opener);
            // The OS handle passes to a handle of its own, so disposing it closes the file (under
            // Mono the stream's handle does not own the file); the stream's handle is let go.
            var handle = new SafeFileHandle(opener.SafeFileHandle.DangerousGetHandle(), true);
            opener.SafeFileHandle.SetHandleAsInvalid();
            // The unbuffered stream that RandomAccess uses on this handle; it is never disposed,
            // as that would close the caller's handle.
            var io = new FileStream(handle, access, 1);
            GC.SuppressFinalize(io);
            RandomAccess.Streams.Add(handle, io);
            return handle;
        }
    }
}
