// Stand-in for System.Runtime.Intrinsics.Vector128 (.NET Core 3.0+); reached only when an ISA class reports IsSupported, which here is never.
namespace System.Runtime.Intrinsics;

/// <summary>128-битный вектор (без аппаратной поддержки).</summary>
internal readonly struct Vector128<T> where T : struct
{
    /// <summary>
    /// In this stub the operators throw; .NET computes them in software.
    /// </summary>
    public static Vector128<T> operator &(Vector128<T> left, Vector128<T> right) => throw new PlatformNotSupportedException();
    public static Vector128<T> operator ^(Vector128<T> left, Vector128<T> right) => throw new PlatformNotSupportedException();
}

/// <summary>Операции над Vector128 (без аппаратной поддержки).</summary>
internal static class Vector128
{
    /// <summary>
    /// Each helper throws here, unlike .NET, which needs no hardware support.
    /// </summary>
    public static Vector128<byte> Create(byte value) => throw new PlatformNotSupportedException();
    public static Vector128<byte> Create(byte[] values, int index) => throw new PlatformNotSupportedException();
    public static Vector128<T> LoadUnsafe<T>(ref T source, nuint elementOffset) where T : struct => throw new PlatformNotSupportedException();
    public static void StoreUnsafe<T>(Vector128<T> source, ref T destination, nuint elementOffset) where T : struct => throw new PlatformNotSupportedException();
    public static Vector128<byte> AsByte<T>(Vector128<T> vector) where T : struct => throw new PlatformNotSupportedException();
    public static Vector128<ushort> AsUInt16<T>(Vector128<T> vector) where T : struct => throw new PlatformNotSupportedException();
    public static Vector128<ushort> ShiftRightLogical(Vector128<ushort> vector, int shiftCount) => throw new PlatformNotSupportedException();
}
