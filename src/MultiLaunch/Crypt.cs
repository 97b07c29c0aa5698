/*
 * Creates random tokens as base-36 strings, derives a machine-bound password from a network
 * interface's physical address, and encrypts and decrypts strings with AES-CBC plus HMAC-SHA256.
 * EncryptString derives two 32-byte keys from the password with PBKDF2, each with its own random
 * 8-byte salt, and EncryptBytes writes out salts, IV, ciphertext and MAC. DecryptString reads the
 * salts back from the same offsets, derives the keys again and has DecryptBytes check the MAC
 * before it decrypts. Each instance remembers every string it was asked to decrypt and returns
 * empty for a repeat. Both string methods return an empty string on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace MultiLaunch
{
    public class Crypt
    {
        /// <summary>
        /// Sizes come in bit/byte pairs: 128 bits is the 16-byte AES block and IV length, and 256
        /// bits is the 32-byte key length each PBKDF2 call produces.
        /// </summary>
        private const int BLOCK_BIT_SIZE = 128;
        private const int BLOCK_SIZE = 16;
        private const int KEY_BIT_SIZE = 256;
        private const int KEY_SIZE = 32;
        /// <summary>
        /// Two 8-byte salts make a 16-byte message header; encryption and decryption must share the
        /// iteration count or the derived keys differ.
        /// </summary>
        private const int SALT_SIZE = 8;
        private const int HASH_ITERATIONS = 8000;
        /// <summary>
        /// 60466176 is 36^5 and RANDOM_HIGH is 36^10 - 1, so generated values have 6 to 10 base-36
        /// digits.
        /// </summary>
        private const long RANDOM_LOW = 60466176L;
        private const long RANDOM_HIGH = 3656158440062975L;
        /// <summary>
        /// Indexed by digit value 0..35 in ToBase36, so the 36 characters must stay distinct and in
        /// this order.
        /// </summary>
        private const string BASE36_CHARS = "0123456789abcdefgh+jk-mn=pqrstuvwxyz";

        /// <summary>
        /// Holds each string passed to DecryptString on this instance, added before decryption is
        /// tried, so input that failed once also fails later; entries are never removed.
        /// </summary>
        private readonly HashSet<string> _alreadyUsed;

        public Crypt()
        {
            _alreadyUsed = new HashSet<string>();
        }

        /// <summary>
        /// Example: if RandomLong returns 36^5 = 60466176, the token is "100000", six characters.
        /// </summary>
        public string GeneratePassword()
        {
            return ToBase36(RandomLong(RANDOM_LOW, RANDOM_HIGH));
        }

        /// <summary>
        /// Interfaces are checked in the order the system reports them; the first one that is up
        /// with a nonempty address wins, rendered as hex digits without separators. Interfaces with
        /// no hardware address give an empty string and are skipped.
        /// </summary>
        public string FixedPassword()
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var nic in nics)
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                var macAddress = nic.GetPhysicalAddress().ToString();
                if (!string.IsNullOrWhiteSpace(macAddress))
                {
                    return macAddress;
                }
            }

            // Reached when no interface qualifies, so every such machine shares this same
            // password.
            return "FALLBACK_PASSWORD_PLACEHOLDER";
        }

        public string EncryptString(string text, string password)
        {
            try
            {
                var textBytes = Encoding.UTF8.GetBytes(text);
                // Holds the crypt salt in bytes 0..7 and the auth salt in bytes 8..15;
                // DecryptString reads them back in that order.
                var payload = new byte[SALT_SIZE * 2];
                var payloadIndex = 0;
                byte[] cryptKey;
                // This constructor makes a fresh random salt, so the two keys are independent and
                // the same text encrypts differently each time.
                using (var keyGenerator = new Rfc2898DeriveBytes(password, SALT_SIZE, HASH_ITERATIONS))
                {
                    var salt = keyGenerator.Salt;
                    cryptKey = keyGenerator.GetBytes(KEY_SIZE);
                    Array.Copy(salt, 0, payload, payloadIndex, salt.Length);
                    payloadIndex += salt.Length;
                }

                byte[] authKey;
                using (var keyGenerator = new Rfc2898DeriveBytes(password, SALT_SIZE, HASH_ITERATIONS))
                {
                    var salt = keyGenerator.Salt;
                    authKey = keyGenerator.GetBytes(KEY_SIZE);
                    Array.Copy(salt, 0, payload, payloadIndex, salt.Length);
                }

                return Convert.ToBase64String(EncryptBytes(textBytes, cryptKey, authKey, payload));
            }
            catch
            {
                // Any exception, such as a null text or password, gives an empty string instead of
                // propagating.
                return string.Empty;
            }
        }

        public string DecryptString(string encryptedText, string password)
        {
            try
            {
                if (_alreadyUsed.Contains(encryptedText))
                {
                    // Replay attack ?
                    return string.Empty;
                }

                // Recorded before decoding, so even malformed input counts as used.
                _alreadyUsed.Add(encryptedText);

                var combinedBytes = Convert.FromBase64String(encryptedText);
                var cryptSaltBytes = new byte[SALT_SIZE];
                var authSaltBytes = new byte[SALT_SIZE];
                // A Base64 input under 16 bytes makes Array.Copy throw, and the method returns
                // empty.
                Array.Copy(combinedBytes, 0, cryptSaltBytes, 0, cryptSaltBytes.Length);
                Array.Copy(combinedBytes, cryptSaltBytes.Length, authSaltBytes, 0, authSaltBytes.Length);
                byte[] cryptKey;
                using (var keyGenerator = new Rfc2898DeriveBytes(password, cryptSaltBytes, HASH_ITERATIONS))
                {
                    cryptKey = keyGenerator.GetBytes(KEY_SIZE);
                }

                byte[] authKey;
                using (var keyGenerator = new Rfc2898DeriveBytes(password, authSaltBytes, HASH_ITERATIONS))
                {
                    authKey = keyGenerator.GetBytes(KEY_SIZE);
                }

                // Passing 16 tells DecryptBytes that the IV starts right after both salts.
                var decryptedBytes = DecryptBytes(combinedBytes, cryptKey, authKey, cryptSaltBytes.Length + authSaltBytes.Length);
                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Zero yields an empty string because the loop never runs; RandomLong never returns zero
        /// since its minimum is positive.
        /// </summary>
        private string ToBase36(long input)
        {
            // Negative inputs are encoded by magnitude only.
            var absValue = Math.Abs(input);
            var baseChars = BASE36_CHARS.ToCharArray();
            var stack = new Stack<char>();
            while (absValue != 0)
            {
                // Digits come out least significant first and the stack reverses them: 1296 gives
                // remainders 0, 0, 1 and the string "100".
                stack.Push(baseChars[absValue % 36]);
                absValue = absValue / 36;
            }

            return new string(stack.ToArray());
        }

        private long FromBase36(string input)
        {
            var lowerInput = input.ToLower();
            long result = 0;
            var index = 0;
            for (var loop = lowerInput.Length - 1; loop >= 0; loop--)
            {
                result += BASE36_CHARS.IndexOf(lowerInput[loop]) * (long)Math.Pow(36, index);
                index++;
            }

            return result;
        }

        private long RandomLong(long min, long max)
        {
            // A fresh RandomNumberGenerator fills eight bytes per call, read as one signed 64-bit
            // value.
            var buf = new byte[8];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(buf);
            }

            // Keeps the result in [min, max): modulo max - min, then Math.Abs, gives 0..range-1, and
            // adding min shifts it up.
            return Math.Abs(BitConverter.ToInt64(buf, 0) % (max - min)) + min;
        }

        /// <summary>
        /// Output layout: 16 salt bytes, 16-byte IV, ciphertext, then a 32-byte HMAC-SHA256 over
        /// everything before it.
        /// </summary>
        private byte[] EncryptBytes(byte[] textBytes, byte[] cryptKey, byte[] authKey, byte[] payload)
        {
            byte[] cipherText;
            byte[] iv;
            using (var aes = Aes.Create())
            {
                if (aes == null)
                {
                    throw new Exception("Unable to encrypt");
                }

                aes.KeySize = KEY_BIT_SIZE;
                aes.BlockSize = BLOCK_BIT_SIZE;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // A fresh random IV per message, written in the clear after the salts, where
                // DecryptBytes reads it back.
                aes.GenerateIV();
                iv = aes.IV;
                using (var encrypter = aes.CreateEncryptor(cryptKey, iv))
                using (var cipherStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(cipherStream, encrypter, CryptoStreamMode.Write))
                    using (var binaryWriter = new BinaryWriter(cryptoStream))
                    {
                        // Writes the raw bytes with no length prefix. PKCS7 pads to the next
                        // multiple of 16, so 5 bytes become 16 and 16 bytes become 32.
                        binaryWriter.Write(textBytes);
                    }

                    // Read only after the CryptoStream is disposed, since disposing writes the
                    // final padded block.
                    cipherText = cipherStream.ToArray();
                }
            }

            using (var hash = new HMACSHA256(authKey))
            using (var encryptedMessage = new MemoryStream())
            {
                using (var binaryWriter = new BinaryWriter(encryptedMessage))
                {
                    binaryWriter.Write(payload);
                    binaryWriter.Write(iv);
                    binaryWriter.Write(cipherText);
                    // Flushing first lets the MAC cover salts, IV and ciphertext; with the MAC
                    // appended, a 5-byte text gives 16 + 16 + 16 + 32 = 80 bytes.
                    binaryWriter.Flush();
                    var hashBytes = hash.ComputeHash(encryptedMessage.ToArray());
                    binaryWriter.Write(hashBytes);
                }

                return encryptedMessage.ToArray();
            }
        }

        private byte[] DecryptBytes(byte[] cipherBytes, byte[] cryptKey, byte[] authKey, int payloadLength)
        {
            using (var hash = new HMACSHA256(authKey))
            {
                // HashSize is 256 bits, so the MAC is 32 bytes.
                var messageMac = new byte[hash.HashSize / 8];
                var expectedMac = hash.ComputeHash(cipherBytes, 0, cipherBytes.Length - messageMac.Length);
                // The shortest accepted input is 32 + 16 + 16 = 64 bytes: MAC, salts and one
                // cipher block.
                if (cipherBytes.Length < messageMac.Length + payloadLength + BLOCK_SIZE)
                {
                    throw new Exception("Invalid Cipher");
                }

                Array.Copy(cipherBytes, cipherBytes.Length - messageMac.Length, messageMac, 0, messageMac.Length);
                var valid = 0;
                // Each byte pair is XORed and ORed into one value, so the loop does the same work
                // wherever a mismatch lies; valid stays zero only if all 32 bytes match.
                for (var i = 0; i < messageMac.Length; i++)
                {
                    valid |= messageMac[i] ^ expectedMac[i];
                }

                if (valid != 0)
                {
                    throw new Exception("Invalid Cipher");
                }

                var aes = Aes.Create();
                if (aes == null)
                {
                    throw new Exception("Invalid Cipher");
                }

                using (aes)
                {
                    aes.KeySize = KEY_BIT_SIZE;
                    aes.BlockSize = BLOCK_BIT_SIZE;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    var nonce = new byte[BLOCK_SIZE];
                    // The IV sits right after the payload, at offset 16 when called from
                    // DecryptString.
                    Array.Copy(cipherBytes, payloadLength, nonce, 0, nonce.Length);
                    using (var decrypter = aes.CreateDecryptor(cryptKey, nonce))
                    using (var plainTextStream = new MemoryStream())
                    {
                        using (var decrypterStream = new CryptoStream(plainTextStream, decrypter, CryptoStreamMode.Write))
                        using (var binaryWriter = new BinaryWriter(decrypterStream))
                        {
                            // The ciphertext lies between IV and MAC: an 80-byte message leaves 80
                            // - 16 - 16 - 32 = 16 bytes. Bad padding throws when the stream is
                            // disposed, and DecryptString turns that into an empty string.
                            binaryWriter.Write(cipherBytes, payloadLength + nonce.Length, cipherBytes.Length - payloadLength - nonce.Length - messageMac.Length);
                        }

                        return plainTextStream.ToArray();
                    }
                }
            }
        }
    }
}
