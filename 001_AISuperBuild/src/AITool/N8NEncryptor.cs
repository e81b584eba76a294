/*
 * Encrypts and decrypts strings with AES-256 in CBC mode under a password, exchanging the result
 * as Base64 text. Encrypt picks a random 8-byte salt, derives the key and IV from the password and
 * salt by chained MD5 hashing, and emits 8 random bytes, the salt, then the ciphertext. Decrypt
 * reads the salt back from bytes 8 to 15, derives the same key and IV, and decrypts the remainder.
 * Both return an empty string on empty input and on the exceptions they catch.
 */
namespace AITool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public class N8NEncryptor
{
    private const int KeyLength = 32;
    private const int IvLength = 16;
    private const string DefaultCustomKey = "REPLACE_WITH_DEFAULT_ENCRYPTION_KEY";

    /// <summary>
    /// Each round hashes the previous digest, then the password bytes, then the salt; three 16-byte
    /// MD5 digests give 48 bytes, split as 32 key bytes then 16 IV bytes.
    /// </summary>
    private static void DeriveKeyAndIv(byte[] salt, string password, out byte[] key, out byte[] iv)
    {
        var hashList = new List<byte>();
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        byte[] currentHash = Array.Empty<byte>();

        using (var md5 = MD5.Create())
        {
            while (hashList.Count < KeyLength + IvLength)
            {
                byte[] preHash = new byte[currentHash.Length + passwordBytes.Length + salt.Length];
                Buffer.BlockCopy(currentHash, 0, preHash, 0, currentHash.Length);
                Buffer.BlockCopy(passwordBytes, 0, preHash, currentHash.Length, passwordBytes.Length);
                Buffer.BlockCopy(salt, 0, preHash, currentHash.Length + passwordBytes.Length, salt.Length);

                currentHash = md5.ComputeHash(preHash);
                hashList.AddRange(currentHash);
            }
        }

        key = hashList.Take(KeyLength).ToArray();
        iv = hashList.Skip(KeyLength).Take(IvLength).ToArray();
    }

    /// <summary>
    /// A null, empty or whitespace key falls back to the built-in password, so Decrypt must be
    /// given the same userKey that Encrypt was given.
    /// </summary>
    private static string ResolveKey(string? userKey)
    {
        return string.IsNullOrWhiteSpace(userKey) ? DefaultCustomKey : userKey;
    }

    public static string Encrypt(string data, string? userKey = null)
    {
        try
        {
            if (string.IsNullOrEmpty(data)) return "";

            string password = ResolveKey(userKey);

            // These 8 bytes fill the front of the header, and Decrypt never reads them.
            byte[] randomBytes16 = RandomNumberGenerator.GetBytes(8);
            byte[] salt = RandomNumberGenerator.GetBytes(8);

            DeriveKeyAndIv(salt, password, out byte[] key, out byte[] iv);

            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor();
            byte[] dataToEncrypt = Encoding.UTF8.GetBytes(data);
            byte[] encryptedRaw = encryptor.TransformFinalBlock(dataToEncrypt, 0, dataToEncrypt.Length);

            // IvLength sizes the 16-byte header here: 8 random bytes plus 8 salt bytes. For
            // example, 5 ASCII characters pad to one 16-byte block, giving a 32-byte payload and
            // 44 Base64 characters.
            byte[] finalPayload = new byte[IvLength + encryptedRaw.Length];
            Buffer.BlockCopy(randomBytes16, 0, finalPayload, 0, 8);
            Buffer.BlockCopy(salt, 0, finalPayload, 8, 8);
            Buffer.BlockCopy(encryptedRaw, 0, finalPayload, IvLength, encryptedRaw.Length);

            return Convert.ToBase64String(finalPayload);
        }
        catch (CryptographicException)
        {
            // Only CryptographicException is caught here, so other exceptions reach the caller.
            return "";
        }
    }

    public static string Decrypt(string base64, string? userKey = null)
    {
        try
        {
            string password = ResolveKey(userKey);
            if (string.IsNullOrWhiteSpace(base64)) return "";

            byte[] combined = Convert.FromBase64String(base64);
            // Data shorter than the 16-byte header cannot hold the salt.
            if (combined.Length < IvLength) return "";

            byte[] salt = combined.AsSpan(8, 8).ToArray();
            byte[] encryptedRaw = combined.AsSpan(IvLength).ToArray();

            DeriveKeyAndIv(salt, password, out byte[] derivedKey, out byte[] derivedIv);

            using var aes = Aes.Create();
            aes.Key = derivedKey;
            aes.IV = derivedIv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var decryptor = aes.CreateDecryptor();
            // A wrong password or altered data typically fails the padding check here, and the
            // resulting CryptographicException is caught to return an empty string.
            byte[] decryptedBytes = decryptor.TransformFinalBlock(encryptedRaw, 0, encryptedRaw.Length);

            return Encoding.UTF8.GetString(decryptedBytes);
        }
        catch (FormatException) { return ""; }
        catch (CryptographicException) { return ""; }
    }
}
