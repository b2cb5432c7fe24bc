// Stand-in for what Mono's BCL lacks of .NET's cryptography: Rfc2898DeriveBytes.Pbkdf2 (.NET 6+), AesGcm with a tag
// size (.NET 8+; Mono's own AesGcm throws PlatformNotSupportedException) and AuthenticationTagMismatchException.
// BouncyCastle does the work.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Pelravia;

internal sealed class AuthenticationTagMismatchException()
    : CryptographicException("The computed authentication tag did not match the input authentication tag.");

internal static class Pbkdf2Compat
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm,
            int outputLength)
        {
            var kdf = new Pkcs5S2ParametersGenerator(DigestUtilities.GetDigest(hashAlgorithm.Name));
            kdf.Init(password, salt, iterations);
            return ((KeyParameter)kdf.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
        }
    }
}

/// <summary>AES-GCM as .NET's: the tag is written apart from the cipher text.</summary>
internal sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
{
    /// <summary>
    /// Unlike .NET's AesGcm, lengths are not compared first: a ciphertext or tag buffer longer than
    /// needed is accepted, with its surplus bytes left as they were, where .NET throws
    /// ArgumentException.
    /// </summary>
    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
    {
        var gcm = Start(true, nonce, associatedData);
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        int n = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, n);
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, tagSizeInBytes);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
    {
        var gcm = Start(false, nonce, associatedData);
        var input = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
        var output = new byte[gcm.GetOutputSize(input.Length)];
        try
        {
            int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, n);
        }
        catch (InvalidCipherTextException)
        {
            throw new AuthenticationTagMismatchException();
        }
        Buffer.BlockCopy(output, 0, plaintext, 0, ciphertext.Length);
    }

    GcmBlockCipher Start(bool encrypt, byte[] nonce, byte[]? associatedData)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce, associatedData));
        return gcm;
    }

    public void Dispose()
    {
    }
}
