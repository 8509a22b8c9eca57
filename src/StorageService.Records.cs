/*
 * Inverts a square byte matrix by Gauss-Jordan elimination with the Mul, Inv and MulAdd helpers of
 * ReedSolomon. It also declares records for locally stored fragments, a placement plan grouping
 * fragments by topology node with degraded and unplaced sets, and a proof challenge over a saved
 * fragment.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using static GARDAFEN.Database;

namespace GARDAFEN;

public sealed partial class StorageService : IDisposable
{
    public static partial class ReedSolomon
    {
        /// <summary>
        /// Row operations that turn a copy of m into the identity are applied in step to an
        /// identity matrix, which ends as the inverse; m must be square.
        /// </summary>
        public static byte[][] Invert(byte[][] m)
        {
            var k = m.Length;
            var work = m.Select(r => r.ToArray()).ToArray();
            var inv = Enumerable.Range(0, k)
                .Select(i => {
                    var row = new byte[k];

                    row[i] = 1;
                    return row;
                })
                .ToArray();

            for (var col = 0; col < k; col++)
            {
                var pivot = col;

                // Picks the first row at or below col with a nonzero entry; if none exists, the
                // matrix is singular and the method throws.
                while (pivot < k && work[pivot][col] == 0)
                    pivot++;

                if (pivot == k)
                    throw new InvalidOperationException("Матрица декодирования вырождена");
                (work[col], work[pivot]) = (work[pivot], work[col]);
                (inv[col], inv[pivot]) = (inv[pivot], inv[col]);

                var div = Inv(work[col][col]);

                for (var j = 0; j < k; j++)
                {
                    work[col][j] = Mul(work[col][j], div);
                    inv[col][j] = Mul(inv[col][j], div);
                }
                // Eliminates column col from every other row, skipping rows whose entry is already
                // zero.
                for (var r = 0; r < k; r++)
                    if (r != col && work[r][col] is { } factor && factor > 0)
                    {
                        MulAdd(factor, work[col], work[r]);
                        MulAdd(factor, inv[col], inv[r]);
                    }
            }
            return inv;
        }
    }

    sealed record LocalFragment(string Name, string SourceName, int Number, long Size, string Path, DateTime Written, string Version);

    sealed record PlacementPlan(Dictionary<string, (TopoNode Node, List<LocalFragment> Fragments)> Plans, HashSet<string> Degraded,
        List<LocalFragment> Unplaced, int Distributed);

    sealed record ProofChallenge(SavedFragment Record, string LocalPath, int S, long[] Positions);
}
