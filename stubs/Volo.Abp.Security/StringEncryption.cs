/*
 * Stand-in for Volo.Abp.Security's string encryption: AES-CBC with a key derived from a pass phrase
 * and salt by PBKDF2 (Rfc2898DeriveBytes), and an HMAC-SHA256 tag over the cipher text so that a
 * value that was not made with the same pass phrase fails to decrypt with an exception. The
 * default pass phrase comes from configuration ("StringEncryption:DefaultPassPhrase").
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Security.Encryption;

public class AbpStringEncryptionOptions
{
    /// <summary>AES key size in bits.</summary>
    public int Keysize { get; set; } = 256;

    public string DefaultPassPhrase { get; set; } = "RenraTia.StandIn.PassPhrase";

    /// <summary>The 16-byte AES initialisation vector.</summary>
    public byte[] InitVectorBytes { get; set; } = Encoding.ASCII.GetBytes("RenraTia-IV-0016");

    public byte[] DefaultSalt { get; set; } = Encoding.ASCII.GetBytes("RT-salt!");
}

public interface IStringEncryptionService
{
    /// <summary>Base64 cipher text of <paramref name="plainText"/>; null for null.</summary>
    string? Encrypt(string? plainText, string? passPhrase = null, byte[]? salt = null);

    /// <summary>The plain text; null for null. Throws when the value was not made with this pass phrase and salt.</summary>
    string? Decrypt(string? cipherText, string? passPhrase = null, byte[]? salt = null);
}

public class StringEncryptionService : IStringEncryptionService, ITransientDependency
{
    private const int Iterations = 1000;
    private const int TagSize = 32;

    protected AbpStringEncryptionOptions Options { get; }

    public StringEncryptionService(IOptions<AbpStringEncryptionOptions> options)
    {
        Options = options.Value;
    }

    public virtual string? Encrypt(string? plainText, string? passPhrase = null, byte[]? salt = null)
    {
        if (plainText == null)
        {
            return null;
        }

        var (key, macKey) = DeriveKeys(passPhrase, salt);
        using var aes = Aes.Create();
        aes.Key = key;
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), Options.InitVectorBytes);
        var tag = HMACSHA256.HashData(macKey, cipher);

        var result = new byte[cipher.Length + TagSize];
        Buffer.BlockCopy(cipher, 0, result, 0, cipher.Length);
        Buffer.BlockCopy(tag, 0, result, cipher.Length, TagSize);
        return Convert.ToBase64String(result);
    }

    public virtual string? Decrypt(string? cipherText, string? passPhrase = null, byte[]? salt = null)
    {
        if (cipherText == null)
        {
            return null;
        }

        var bytes = Convert.FromBase64String(cipherText);
        if (bytes.Length <= TagSize)
        {
            throw new CryptographicException("The value is too short to be an encrypted string.");
        }

        var (key, macKey) = DeriveKeys(passPhrase, salt);
        var cipher = bytes.AsSpan(0, bytes.Length - TagSize);
        var expectedTag = HMACSHA256.HashData(macKey, cipher);
        if (!CryptographicOperations.FixedTimeEquals(expectedTag, bytes.AsSpan(bytes.Length - TagSize)))
        {
            throw new CryptographicException("The value was not encrypted with this pass phrase and salt.");
        }

        using var aes = Aes.Create();
        aes.Key = key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(cipher, Options.InitVectorBytes));
    }

    private (byte[] Key, byte[] MacKey) DeriveKeys(string? passPhrase, byte[]? salt)
    {
        var keyBytes = Options.Keysize / 8;
        var material = Rfc2898DeriveBytes.Pbkdf2(
            passPhrase ?? Options.DefaultPassPhrase,
            salt ?? Options.DefaultSalt,
            Iterations,
            HashAlgorithmName.SHA256,
            keyBytes + TagSize);
        return (material[..keyBytes], material[keyBytes..]);
    }
}
