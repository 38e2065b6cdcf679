/*
 * Encrypts and decrypts with AES in GCM mode using a 96-bit nonce and no additional authenticated
 * data, built from single-block AES-ECB calls plus a bitwise GHASH. Both directions derive the
 * hash subkey H by encrypting a zero block, and both build the pre-counter block J0 as the nonce
 * followed by 00 00 00 01. Gctr encrypts from J0+1, and the tag is the GHASH of the ciphertext
 * XORed with AES(J0). Decrypt checks the tag before running Gctr, so a mismatched tag yields no
 * plaintext. The key goes straight to AES, so its length selects AES-128, -192 or -256.
 */
using System.Security.Cryptography;

namespace Licensing
{
    /// <summary>
    /// Pure-AES-CTR + GHASH-over-GF(2^128) implementation of GCM mode.
    /// </summary>
    internal static class GcmCipher
    {
        private const int TagBytes = 16;

        /// <summary>
        /// Returns a ciphertext of the same length as the plaintext and puts the full 16-byte tag
        /// in tag. For an empty plaintext the length block is all zero and GHASH yields zero, so
        /// the tag equals AES(J0).
        /// </summary>
        internal static byte[] Encrypt(byte[] key, byte[] nonce12, byte[] plaintext, out byte[] tag)
        {
            if (nonce12.Length != 12)
                throw new System.ArgumentException("GCM nonce must be 96 bits.", nameof(nonce12));

            byte[] H = AesEncrypt(key, new byte[16]);
            byte[] J0 = new byte[16];
            System.Buffer.BlockCopy(nonce12, 0, J0, 0, 12);
            // J0 ends in counter value 1. Gctr increments before its first block, so the data uses
            // counters 2, 3 and onward, and counter 1 is kept for the tag mask.
            J0[15] = 0x01;

            byte[] ciphertext = Gctr(key, J0, plaintext);

            byte[] ghashIn = Ghash(H, ciphertext);
            byte[] tagSource = AesEncrypt(key, J0);
            tag = new byte[TagBytes];
            for (int i = 0; i < TagBytes; i++)
                tag[i] = (byte)(ghashIn[i] ^ tagSource[i]);
            return ciphertext;
        }

        internal static byte[] Decrypt(byte[] key, byte[] nonce12, byte[] ciphertext, byte[] tag)
        {
            if (nonce12.Length != 12)
                throw new System.ArgumentException("GCM nonce must be 96 bits.", nameof(nonce12));

            byte[] H = AesEncrypt(key, new byte[16]);
            byte[] J0 = new byte[16];
            System.Buffer.BlockCopy(nonce12, 0, J0, 0, 12);
            J0[15] = 0x01;

            // The tag is recomputed over the ciphertext as received. Byte differences are OR-ed
            // into diff with no early exit, so the loop runs all 16 iterations whichever byte
            // differs. tag is read at 16 positions, so it must hold at least 16 bytes.
            byte[] ghashIn = Ghash(H, ciphertext);
            byte[] tagSource = AesEncrypt(key, J0);
            int diff = 0;
            for (int i = 0; i < TagBytes; i++)
                diff |= ghashIn[i] ^ tagSource[i] ^ tag[i];
            if (diff != 0)
                return null; // authentication failed

            return Gctr(key, J0, ciphertext);
        }

        /// <summary>
        /// Encrypts exactly one 16-byte block with raw AES: ECB with no padding makes
        /// TransformBlock a single block-cipher call. A new provider is created on every call.
        /// </summary>
        private static byte[] AesEncrypt(byte[] key, byte[] block16)
        {
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Key = key;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (var enc = aes.CreateEncryptor())
                {
                    byte[] output = new byte[16];
                    enc.TransformBlock(block16, 0, 16, output, 0);
                    return output;
                }
            }
        }

        /// <summary>
        /// XORs the input with a counter-mode keystream, so encryption and decryption are the same
        /// operation. The last block may be short: for a 20-byte input, counter 2 covers bytes 0-15
        /// and only 4 bytes of counter 3's keystream are used.
        /// </summary>
        private static byte[] Gctr(byte[] key, byte[] counterInitial, byte[] input)
        {
            byte[] output = new byte[input.Length];
            if (input.Length == 0) return output;

            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Key = key;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (var enc = aes.CreateEncryptor())
                {
                    // The clone leaves the caller's J0 unchanged. IncrementCounter edits its array
                    // in place, and J0 is needed again for the tag.
                    byte[] counter = (byte[])counterInitial.Clone();
                    byte[] keystream = new byte[16];
                    int index = 0;
                    while (index < input.Length)
                    {
                        IncrementCounter(counter);
                        enc.TransformBlock(counter, 0, 16, keystream, 0);
                        int len = System.Math.Min(16, input.Length - index);
                        for (int i = 0; i < len; i++)
                            output[index + i] = (byte)(input[index + i] ^ keystream[i]);
                        index += len;
                    }
                    return output;
                }
            }
        }

        /// <summary>
        /// Increments only the last four bytes as a big-endian 32-bit value, carrying leftward from
        /// byte 15 and wrapping after byte 12, so bytes 0-11 (the nonce) never change. Example: a
        /// block ending 00 00 00 FF becomes one ending 00 00 01 00.
        /// </summary>
        private static void IncrementCounter(byte[] counter)
        {
            for (int i = 15; i >= 12; i--)
            {
                if (++counter[i] != 0)
                    break;
            }
        }

        /// <summary>
        /// Absorbs data 16 bytes at a time. A short final block is zero-padded, because only its
        /// own bytes are XORed in. It then absorbs one length block: the first 8 bytes (the AAD bit
        /// length) stay zero and the last 8 bytes hold the data bit length, big-endian. Example: 20
        /// bytes is 160 bits, so lenBuf ends in 00 A0.
        /// </summary>
        private static byte[] Ghash(byte[] h, byte[] data)
        {
            byte[] x = new byte[16];
            int index = 0;
            while (index < data.Length)
            {
                int len = System.Math.Min(16, data.Length - index);
                for (int i = 0; i < len; i++) x[i] ^= data[index + i];
                x = GfMul128(x, h);
                index += len;
            }

            byte[] lenBuf = new byte[16];
            ulong bits = (ulong)data.Length * 8UL;
            for (int i = 0; i < 8; i++)
                lenBuf[15 - i] = (byte)(bits >> (8 * i));
            for (int i = 0; i < 16; i++) x[i] ^= lenBuf[i];
            return GfMul128(x, h);
        }

        /// <summary>
        /// Multiplies in GF(2^128) with GCM's bit order, reading bit i from byte i/8 starting at
        /// the most significant bit. v steps through y times successive powers of x. Each right
        /// shift that drops a 1 is reduced by XORing 0xE1 into the top byte, which is GCM's
        /// reduction constant.
        /// </summary>
        private static byte[] GfMul128(byte[] x, byte[] y)
        {
            byte[] z = new byte[16];
            byte[] v = (byte[])y.Clone();
            for (int i = 0; i < 128; i++)
            {
                int byteIndex = i >> 3;
                int bitPos = 7 - (i & 7);
                if (((x[byteIndex] >> bitPos) & 1) != 0)
                    for (int k = 0; k < 16; k++) z[k] ^= v[k];
                bool lsb = (v[15] & 1) != 0;
                ShiftRight1(v);
                if (lsb) v[0] ^= 0xE1;
            }
            return z;
        }

        /// <summary>
        /// Shifts the 128-bit big-endian value right by one bit, carrying each byte's low bit into
        /// the next byte's high bit. The caller captures the bit leaving byte 15 before calling.
        /// </summary>
        private static void ShiftRight1(byte[] v)
        {
            for (int i = 15; i > 0; i--)
                v[i] = (byte)((v[i] >> 1) | ((v[i - 1] & 1) << 7));
            v[0] >>= 1;
        }
    }
}
