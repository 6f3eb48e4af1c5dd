/*
 * Seals data with a 64-byte key split into two halves: the first 32 bytes are the AES-CBC key and
 * the last 32 are the HMAC-SHA256 key. The sealed layout is a 4-byte header, a 16-byte random IV,
 * the ciphertext and a 32-byte tag over everything before it plus an identity string. Decrypt
 * checks the header, the size and the tag before it decrypts anything. Write stores sealed bytes
 * through a temporary file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zalmevel.CentralHub
{
    /// <summary>Encrypts offline resources and indexes before they touch disk.</summary>
    public static class HubOfflineCipher
    {
        public static byte[] NewKey()
        {
            var key = new byte[64];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            return key;
        }

        private static byte[] Part(byte[] key, int start)
        {
            // Throws for any key that is not exactly 64 bytes. The half is copied into its own
            // array so callers can clear it after use.
            if (key == null || key.Length != 64)
                throw new CryptographicException("Offline key unavailable");
            var part = new byte[32];
            Buffer.BlockCopy(key, start, part, 0, 32);
            return part;
        }

        private static byte[] Tag(byte[] key, string identity, byte[] content, int length)
        {
            var authentication = Part(key, 32);
            try
            {
                using (var hmac = new HMACSHA256(authentication))
                {
                    // The identity goes into the tag first, so bytes sealed under one identity
                    // fail the check under any other.
                    var signedIdentity = Encoding.UTF8.GetBytes(identity);
                    hmac.TransformBlock(signedIdentity, 0, signedIdentity.Length, null, 0);
                    hmac.TransformFinalBlock(content, 0, length);
                    return hmac.Hash;
                }
            }
            finally { Array.Clear(authentication, 0, authentication.Length); }
        }

        public static byte[] Encrypt(byte[] plain, byte[] key, string identity)
        {
            var encryption = Part(key, 0);
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = encryption;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.GenerateIV();
                    using (var encryptor = aes.CreateEncryptor())
                    {
                        byte[] encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                        // For example, 100 plain bytes pad to 112 under PKCS7, giving 4 + 16 + 112
                        // + 32 = 164 bytes.
                        var sealedBytes = new byte[4 + 16 + encrypted.Length + 32];
                        sealedBytes[0] = (byte)'N';
                        sealedBytes[1] = (byte)'H';
                        sealedBytes[2] = (byte)'E';
                        sealedBytes[3] = 1;
                        Buffer.BlockCopy(aes.IV, 0, sealedBytes, 4, 16);
                        Buffer.BlockCopy(encrypted, 0, sealedBytes, 20, encrypted.Length);
                        // The tag covers the header, the IV and the ciphertext, and fills the last
                        // 32 bytes.
                        Buffer.BlockCopy(Tag(key, identity, sealedBytes, sealedBytes.Length - 32), 0,
                            sealedBytes, sealedBytes.Length - 32, 32);
                        return sealedBytes;
                    }
                }
            }
            finally { Array.Clear(encryption, 0, encryption.Length); }
        }

        public static byte[] Decrypt(byte[] data, byte[] key, string identity)
        {
            // Anything smaller than 52 bytes (header, IV and tag) or larger than 32 MiB is
            // rejected before the tag is computed.
            if (data == null || data.Length < 4 + 16 + 32 || data.Length > 32 * 1024 * 1024 ||
                data[0] != 'N' || data[1] != 'H' || data[2] != 'E' || data[3] != 1)
                throw new CryptographicException("Invalid encrypted map resource");
            byte[] expected = Tag(key, identity, data, data.Length - 32);
            int difference = 0;
            // All 32 bytes are compared, with the XORs ORed together, so the time taken does not
            // depend on where the first mismatch falls.
            for (int i = 0; i < 32; i++) difference |= expected[i] ^ data[data.Length - 32 + i];
            if (difference != 0)
                throw new CryptographicException("Saved map failed its integrity check. Download the region again.");
            var decryption = Part(key, 0);
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = decryption;
                    var iv = new byte[16];
                    Buffer.BlockCopy(data, 4, iv, 0, 16);
                    aes.IV = iv;
                    // Uses the default AES mode and padding (CBC with PKCS7), matching Encrypt,
                    // over the ciphertext: offset 20, length total minus 52.
                    using (var decryptor = aes.CreateDecryptor())
                        return decryptor.TransformFinalBlock(data, 20, data.Length - 52);
                }
            }
            finally { Array.Clear(decryption, 0, decryption.Length); }
        }

        public static string Hash(string value)
        {
            // Gives 64 lowercase hex characters with no separators.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        public static void Write(string path, byte[] plain, byte[] key, string identity)
        {
            File.WriteAllBytes(path + ".tmp", Encrypt(plain, key, identity));
            // An existing file is swapped in place; otherwise the temporary file is renamed to the
            // target.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
            else File.Move(path + ".tmp", path);
        }
    }
}
