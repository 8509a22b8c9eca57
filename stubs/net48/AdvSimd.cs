// Stand-in for System.Runtime.Intrinsics.Arm.AdvSimd.Arm64 (.NET 5+): never supported, so callers take their scalar path.
namespace System.Runtime.Intrinsics.Arm;

internal static class AdvSimd
{
    internal static class Arm64
    {
        /// <summary>Всегда false: в net48 нет аппаратных интринсиков.</summary>
        public static bool IsSupported => false;
        public static Vector128<byte> VectorTableLookup(Vector128<byte> table, Vector128<byte> byteIndexes) => throw new PlatformNotSupportedException();
    }
}
