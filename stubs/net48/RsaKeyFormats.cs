// Stand-in for RSA PKCS#8 / SubjectPublicKeyInfo import and export (.NET Core 3.0+), which net48 lacks; DER by BouncyCastle.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography;

internal static class RsaKeyFormats
{
    /// <summary>Загружает закрытый ключ из PKCS#8 (DER).</summary>
    public static void ImportPkcs8PrivateKey(this RSA rsa, ReadOnlySpan<byte> source, out int bytesRead)
    {
        // BouncyCastle rejects bytes after the key, so the whole source is read.
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(source.ToArray())));
        bytesRead = source.Length;
    }

    /// <summary>Закрытый ключ в PKCS#8 (DER).</summary>
    public static byte[] ExportPkcs8PrivateKey(this RSA rsa) =>
        PrivateKeyInfoFactory.CreatePrivateKeyInfo(DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private).GetDerEncoded();

    /// <summary>Загружает открытый ключ из SubjectPublicKeyInfo (DER).</summary>
    public static void ImportSubjectPublicKeyInfo(this RSA rsa, ReadOnlySpan<byte> source, out int bytesRead)
    {
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaKeyParameters)PublicKeyFactory.CreateKey(source.ToArray())));
        bytesRead = source.Length;
    }

    /// <summary>Открытый ключ в SubjectPublicKeyInfo (DER).</summary>
    public static byte[] ExportSubjectPublicKeyInfo(this RSA rsa) =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false))).GetDerEncoded();
}
