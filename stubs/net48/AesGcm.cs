// Stand-in for System.Security.Cryptography.AesGcm (.NET Core 3.0+), which net48 lacks: AES-GCM on BouncyCastle.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>AES-GCM с тегом заданной длины.</summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    /// <summary>Ключ AES и длина тега в байтах.</summary>
    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    /// <summary>Всегда доступно: реализация программная.</summary>
    public static bool IsSupported => true;

    /// <summary>Шифрует plaintext в ciphertext и пишет тег.</summary>
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        byte[] output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
    }

    /// <summary>Проверяет тег и расшифровывает; при несовпадении — CryptographicException.</summary>
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        try { output = Run(false, nonce, input, associatedData); }
        catch (InvalidCipherTextException ex) { throw new CryptographicException("Тег AES-GCM не совпадает", ex); }
        // plaintext is written only after the tag check, as with the real class.
        output.CopyTo(plaintext);
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, n);
        return output;
    }

    /// <summary>Стирает копию ключа.</summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(_key);
}
