/*
 * Implements Reed–Solomon erasure coding over GF(2⁸) for the storage service, together with
 * records that describe coded groups, fragment metadata and coding profiles. A static constructor
 * builds the exponent, logarithm, full multiplication and nibble tables once. Mul, Inv and MulAdd
 * read those tables, and MulAdd picks AVX2, SSSE3, Arm64 table lookups or scalar code at run time.
 * Encode multiplies the data buffers by rows from Row and accumulates the results into parity
 * buffers. DecodeMatrix builds the rows for the fragment indices it is given and passes them to
 * Invert.
 */
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace GARDAFEN
{
    public sealed partial class StorageService : IDisposable
    {
        readonly record struct RsGroup(int Index, long Offset, int K, int N, long DataLength, int FirstNumber);

        public sealed partial record FragmentMeta;

        public sealed record RsInfo(
            int ProfileId, int N, int K,
            int GroupIndex, int GroupCount, int GroupN, int GroupK, int IndexInGroup,
            int BlockSize, long SourceSize, long EncryptedSize, int Padding,
            byte[] SourceHash, byte[] FragmentHash, int FragmentHashOffset);

        public static partial class ReedSolomon
        {
            /// <summary>
            /// Exp holds 512 entries so that Log[a] + Log[b], which is at most 508, can index it
            /// without reducing modulo 255.
            /// </summary>
            static readonly byte[] Exp = new byte[512];
            static readonly byte[] Log = new byte[256];
            static readonly byte[] MulTable = new byte[256 * 256];
            static readonly byte[] Nibbles = new byte[256 * 32];

            static ReedSolomon()
            {
                // The field is generated by 2 with the reduction polynomial 0x11d, so each step
                // doubles x and reduces it when it reaches 256.
                int x = 1;
                for (int i = 0; i < 255; i++)
                {
                    Exp[i] = (byte)x;
                    Log[x] = (byte)i;
                    x <<= 1;
                    if (x >= 256) x ^= 0x11d;
                }
                // The first 255 entries are repeated, so Exp[i] equals Exp[i - 255] for indices up
                // to 511.
                for (int i = 255; i < Exp.Length; i++) Exp[i] = Exp[i - 255];
                // Both loops start at 1, so every product with a zero operand stays at the array
                // default of 0; this matters because Log[0] carries no real value.
                for (int a = 1; a < 256; a++)
                    for (int b = 1; b < 256; b++)
                        MulTable[(a << 8) | b] = Exp[Log[a] + Log[b]];
                // Each coefficient c gets 32 bytes: c·j for low nibbles j, then c·(j<<4) for high
                // nibbles. Multiplication distributes over xor, so c·v equals the xor of the two
                // entries for v's nibbles.
                for (int c = 0; c < 256; c++)
                    for (int j = 0; j < 16; j++)
                    {
                        Nibbles[c * 32 + j] = MulTable[(c << 8) | j];
                        Nibbles[c * 32 + 16 + j] = MulTable[(c << 8) | (j << 4)];
                    }
            }

            public static byte Mul(byte a, byte b) => MulTable[(a << 8) | b];
            /// <summary>
            /// The inverse is g^(255 − log a); for a = 1 this is Exp[255], which equals Exp[0],
            /// which is 1.
            /// </summary>
            public static byte Inv(byte a) { if (a == 0) throw new DivideByZeroException(); return Exp[255 - Log[a]]; }

            /// <param name="index">Индекс строки: меньше k — единичная строка, иначе строка из обратных
            /// к (index ^ i) над GF(2⁸).</param>
            public static byte[] Row(int index, int k)
            {
                byte[] row = new byte[k];
                // Rows below k form the identity, so the first k fragments are the data itself.
                if (index < k) { row[index] = 1; return row; }

                // Example with k = 2 and index 3: the row is [Inv(3), Inv(2)].
                for (int i = 0; i < k; i++) row[i] = Inv((byte)(index ^ i));
                return row;
            }

            /// <summary>dst[i] ^= coef * src[i] для всей длины src. Умножение идёт через две
            /// nibble-таблицы по 16 байт — два shuffle на 16 (AVX2 — 32) байт; хвост считается по
            /// 256-байтной таблице, при coef = 1 — xor по 8 байт.</summary>
            public static void MulAdd(byte coef, ReadOnlySpan<byte> src, Span<byte> dst)
            {
                // Multiplying by 0 adds nothing, so dst is left untouched.
                if (coef == 0) return;
                if (dst.Length < src.Length) throw new ArgumentException("dst короче src", nameof(dst));
                int i = 0;
                if (coef == 1)
                {
                    // The xor runs over whole 8-byte words, and after the loop i is converted from
                    // a word count to a byte position for the tail.
                    var s = MemoryMarshal.Cast<byte, ulong>(src);
                    var d = MemoryMarshal.Cast<byte, ulong>(dst);
                    for (; i < s.Length; i++) d[i] ^= s[i];
                    for (i *= 8; i < src.Length; i++) dst[i] ^= src[i];
                    return;
                }
                if (src.Length >= 16 && (Ssse3.IsSupported || AdvSimd.Arm64.IsSupported))
                {
                    ref byte pSrc = ref MemoryMarshal.GetReference(src);
                    ref byte pDst = ref MemoryMarshal.GetReference(dst);
                    // These are the 16-byte low-nibble and high-nibble tables for coef, taken from
                    // Nibbles at offset coef·32.
                    var lo128 = Vector128.Create(Nibbles, coef * 32);
                    var hi128 = Vector128.Create(Nibbles, coef * 32 + 16);
                    if (Avx2.IsSupported)
                    {
                        // Avx2.Shuffle looks up within each 128-bit lane, so each table is copied
                        // into both lanes.
                        var lo = Vector256.Create(lo128, lo128);
                        var hi = Vector256.Create(hi128, hi128);
                        var mask = Vector256.Create((byte)0x0f);
                        for (; i <= src.Length - 32; i += 32)
                        {
                            var v = Vector256.LoadUnsafe(ref pSrc, (uint)i);
                            var m = Avx2.Shuffle(lo, v & mask)
                                   ^ Avx2.Shuffle(hi, (Vector256.AsByte(Vector256.ShiftRightLogical(Vector256.AsUInt16(v), 4))) & mask);
                            Vector256.StoreUnsafe(Vector256.LoadUnsafe(ref pDst, (uint)i) ^ m, ref pDst, (uint)i);
                        }
                    }
                    // After the AVX2 loop this covers at most one remaining 16-byte block.
                    // Example: 70 bytes give two 32-byte steps, no 16-byte step and 6 scalar
                    // bytes.
                    var mask128 = Vector128.Create((byte)0x0f);
                    for (; i <= src.Length - 16; i += 16)
                    {
                        var v = Vector128.LoadUnsafe(ref pSrc, (uint)i);
                        var loIdx = v & mask128;
                        var hiIdx = (Vector128.AsByte(Vector128.ShiftRightLogical(Vector128.AsUInt16(v), 4))) & mask128;
                        var m = Ssse3.IsSupported
                            ? Ssse3.Shuffle(lo128, loIdx) ^ Ssse3.Shuffle(hi128, hiIdx)
                            : AdvSimd.Arm64.VectorTableLookup(lo128, loIdx) ^ AdvSimd.Arm64.VectorTableLookup(hi128, hiIdx);
                        Vector128.StoreUnsafe(Vector128.LoadUnsafe(ref pDst, (uint)i) ^ m, ref pDst, (uint)i);
                    }
                }
                // The 256-byte row of MulTable for coef handles the remaining bytes, or all of
                // them when SIMD is unavailable or the input is shorter than 16 bytes.
                var lut = MulTable.AsSpan(coef << 8, 256);
                for (; i < src.Length; i++) dst[i] ^= lut[src[i]];
            }

            public static void Encode(byte[][] data, int k, byte[][] parity, int parityCount, int length)
            {
                for (int p = 0; p < parityCount; p++)
                {
                    // Parity p uses row index k + p, so it is never an identity row.
                    byte[] row = Row(k + p, k);
                    var target = parity[p].AsSpan(0, length);
                    // Only the first length bytes are cleared and accumulated; the buffers must be
                    // at least that long.
                    target.Clear();
                    for (int col = 0; col < k; col++)
                        MulAdd(row[col], data[col].AsSpan(0, length), target);
                }
            }

            /// <summary>Матрица декодирования: обращение системы k × k из строк с заданными индексами.</summary>
            public static byte[][] DecodeMatrix(int[] indices, int k) =>
                Invert(indices.Select(i => Row(i, k)).ToArray());
        }

        public sealed record RsProfile(int Id, int N, int K)
        {
            /// <summary>
            /// Profile Id 0 means no coding, whatever N and K hold.
            /// </summary>
            public bool IsCoded => Id != 0;
            public string ShortName => IsCoded ? "RS(" + N + "," + K + ")" : "без кодирования";
            public override string ToString() => IsCoded
                ? "RS(" + N + "," + K + ") — восстановление при любых " + K + " из " + N + " фрагментов"
                : "Без кодирования";
        }
    }
}
