// Stand-in for System.Runtime.Intrinsics.X86.Avx2 (.NET Core 3.0+): never supported, so callers take their scalar path.
namespace System.Runtime.Intrinsics.X86;

internal static class Avx2
{
    /// <summary>Всегда false: в net48 нет аппаратных интринсиков.</summary>
    public static bool IsSupported => false;
    public static Vector256<byte> Shuffle(Vector256<byte> value, Vector256<byte> mask) => throw new PlatformNotSupportedException();
}
