// Stand-in for System.Runtime.Intrinsics.Vector256 (.NET Core 3.0+); reached only when Avx2.IsSupported, which here is never.
namespace System.Runtime.Intrinsics;

/// <summary>256-битный вектор (без аппаратной поддержки).</summary>
internal readonly struct Vector256<T> where T : struct
{
    /// <summary>
    /// Every operator and method here throws PlatformNotSupportedException, whereas the real
    /// Vector256 computes its result, in software where the hardware lacks 256-bit support.
    /// </summary>
    public static Vector256<T> operator &(Vector256<T> left, Vector256<T> right) => throw new PlatformNotSupportedException();
    public static Vector256<T> operator ^(Vector256<T> left, Vector256<T> right) => throw new PlatformNotSupportedException();
}

/// <summary>Операции над Vector256 (без аппаратной поддержки).</summary>
internal static class Vector256
{
    public static Vector256<byte> Create(byte value) => throw new PlatformNotSupportedException();
    public static Vector256<byte> Create(Vector128<byte> lower, Vector128<byte> upper) => throw new PlatformNotSupportedException();
    public static Vector256<T> LoadUnsafe<T>(ref T source, nuint elementOffset) where T : struct => throw new PlatformNotSupportedException();
    public static void StoreUnsafe<T>(Vector256<T> source, ref T destination, nuint elementOffset) where T : struct => throw new PlatformNotSupportedException();
    public static Vector256<byte> AsByte<T>(Vector256<T> vector) where T : struct => throw new PlatformNotSupportedException();
    public static Vector256<ushort> AsUInt16<T>(Vector256<T> vector) where T : struct => throw new PlatformNotSupportedException();
    public static Vector256<ushort> ShiftRightLogical(Vector256<ushort> vector, int shiftCount) => throw new PlatformNotSupportedException();
}
