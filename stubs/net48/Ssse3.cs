// Stand-in for System.Runtime.Intrinsics.X86.Ssse3 (.NET Core 3.0+): never supported, so callers take their scalar path.
namespace System.Runtime.Intrinsics.X86;

internal static class Ssse3
{
    /// <summary>Всегда false: в net48 нет аппаратных интринсиков.</summary>
    public static bool IsSupported => false;
    public static Vector128<byte> Shuffle(Vector128<byte> value, Vector128<byte> mask) => throw new PlatformNotSupportedException();
}
