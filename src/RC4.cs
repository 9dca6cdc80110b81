/*
 * Implements the RC4 stream cipher: EncryptInitalize builds the 256-byte state from the key, and
 * EncryptOutput XORs each data byte with the next keystream byte. Because XOR with the same
 * keystream undoes itself, Encrypt and Decrypt run the same code. The string overloads turn text
 * into bytes with the given encoding, or UTF-16 in the static ones, and carry the result as
 * Base64.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalveLix
{
    public class RC4
    {
        private byte[] _key;
        private Encoding _encoding = null;
        /// <summary>
        /// The instance string Encrypt inserts line breaks into its Base64;
        /// Convert.FromBase64String ignores white space, so Decrypt still reads it.
        /// </summary>
        private Base64FormattingOptions _formatOptions = Base64FormattingOptions.InsertLineBreaks;

        public RC4(string key, Encoding encoding)
        {
            _encoding = encoding;
            _key = _encoding.GetBytes(key);
        }

        public RC4(byte[] key, Encoding encoding)
        {
            _encoding = encoding;
            _key = key;
        }

        public string Encrypt(string data)
        {
            byte[] encrypted = Encrypt(_key, _encoding.GetBytes(data));
            return Convert.ToBase64String(encrypted, _formatOptions);
        }

        public string Decrypt(string data)
        {
            return _encoding.GetString(Encrypt(_key, Convert.FromBase64String(data)));
        }

        public byte[] Encrypt(byte[] data)
        {
            return Encrypt(_key, data);
        }

        public byte[] Decrypt(byte[] data)
        {
            return Decrypt(_key, data);
        }

        public static string Encrypt(string key, string data)
        {
            Encoding encoding = Encoding.Unicode;
            byte[] encrypted = Encrypt(encoding.GetBytes(key), encoding.GetBytes(data));
            return System.Convert.ToBase64String(encrypted);
        }

        public static string Decrypt(string key, string data)
        {
            Encoding encoding = Encoding.Unicode;
            return encoding.GetString(Encrypt(encoding.GetBytes(key), Convert.FromBase64String(data)));
        }


        public static byte[] Encrypt(byte[] key, byte[] data)
        {
            return EncryptOutput(key, data).ToArray();
        }

        public static byte[] Decrypt(byte[] key, byte[] data)
        {
            return EncryptOutput(key, data).ToArray();
        }

        /// <summary>
        /// The key must be non-empty, since i % key.Length divides by its length. Example with key
        /// {1, 2}: at i = 0, j = 0 + 1 + s[0] = 1, so s[0] and s[1] swap; &amp; 255 keeps j in
        /// 0..255.
        /// </summary>
        private static byte[] EncryptInitalize(byte[] key)
        {
            byte[] s = Enumerable.Range(0, 256)
              .Select(i => (byte)i)
              .ToArray();

            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + key[i % key.Length] + s[i]) & 255;

                Swap(s, i, j);
            }

            return s;
        }

        /// <summary>
        /// The state is rebuilt on every call, so each message starts at the key's first keystream
        /// byte. The result is lazy and its closure changes i, j and s as it runs, so it must be
        /// enumerated only once; Encrypt and Decrypt do that with ToArray.
        /// </summary>
        private static IEnumerable<byte> EncryptOutput(byte[] key, IEnumerable<byte> data)
        {
            byte[] s = EncryptInitalize(key);

            int i = 0;
            int j = 0;

            return data.Select((b) =>
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;

                Swap(s, i, j);

                return (byte)(b ^ s[(s[i] + s[j]) & 255]);
            });
        }

        private static void Swap(byte[] s, int i, int j)
        {
            var d = s[i];
            s[i] = s[j];
            s[j] = d;
        }
    }
}
