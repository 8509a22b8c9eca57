// Stand-in for the static Rfc2898DeriveBytes.Pbkdf2 (.NET 6+), which net48 lacks; BouncyCastle PBKDF2.
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

internal static class Rfc2898DeriveBytesPbkdf2
{
    extension(Rfc2898DeriveBytes)
    {
        /// <summary>PBKDF2 с HMAC на hashAlgorithm; соль любой длины, в отличие от конструктора net48.</summary>
        public static byte[] Pbkdf2(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            var gen = new Pkcs5S2ParametersGenerator(DigestUtilities.GetDigest(hashAlgorithm.Name));
            gen.Init(password.ToArray(), salt.ToArray(), iterations);
            return ((KeyParameter)gen.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
        }
    }
}
