/*
 * Converts binary license and request data to and from text tokens: Crockford-style Base32, dashed
 * every five characters, behind a TIAKEY- or TIAREQ- prefix. A license key body is the payload, a
 * 64-byte signature and a little-endian CRC-32, and TryParseLicenseKey splits that layout back
 * apart. A request code is the deflated payload encrypted with AES-GCM under a key agreed by
 * ephemeral ECDH P-256 with a server point, laid out as client point, nonce, ciphertext and tag.
 * The Base32 lookup and CRC tables are static fields built once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    /// <summary>
    /// Encoding helpers for license keys and activation request codes.
    /// </summary>
    internal static class LicenseKeyCodec
    {
        internal const string KeyPrefix = "TIAKEY-";
        internal const string RequestPrefix = "TIAREQ-";
        /// <summary>
        /// Holds 32 symbols, the digits then the letters without I, L, O and U; a symbol's index is
        /// its 5-bit value.
        /// </summary>
        private const string Base32Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Maps ASCII codes to 5-bit values, with -1 for anything not accepted. Letters are
        /// accepted in either case, and I, L and O fold onto 1 and 0, while U stays invalid.
        /// </summary>
        private static sbyte[] BuildBase32Lookup()
        {
            var table = new sbyte[128];
            for (int i = 0; i < table.Length; i++)
                table[i] = -1;
            for (int i = 0; i < Base32Alphabet.Length; i++)
            {
                char ch = Base32Alphabet[i];
                table[ch] = (sbyte)i;
                if (ch >= 'A')
                    table[char.ToLowerInvariant(ch)] = (sbyte)i;
            }

            // Crockford tolerances.
            // I/L (ambiguous with 1) -> 1, O (ambiguous with 0) -> 0.
            table['I'] = 1; table['i'] = 1;
            table['L'] = 1; table['l'] = 1;
            table['O'] = 0; table['o'] = 0;

            return table;
        }

        /// <summary>
        /// Packs bits most significant first and emits one symbol per 5 bits. A final partial group
        /// is padded with zeros on the right. Example: the single byte 0xFF gives 31, then 0b11100
        /// = 28, which is ZW.
        /// </summary>
        internal static string EncodeBase32(byte[] bytes)
        {
            if (bytes.Length == 0)
                return string.Empty;

            var sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
            int buffer = 0;
            int bits = 0;
            foreach (byte value in bytes)
            {
                // Bits that shift past the top of the int are never read again, since at most 12
                // pending bits are ever used.
                buffer = (buffer << 8) | value;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Base32Alphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0)
                sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>
        /// Skips dashes and whitespace and throws FormatException for any other character missing
        /// from the lookup. Leftover bits below 8 at the end are dropped, which discards the
        /// padding added by EncodeBase32. Example: ZW is 10 bits, giving byte 0xFF with 2 bits
        /// dropped. An empty or all-dash string gives an empty array.
        /// </summary>
        internal static byte[] DecodeBase32(string input)
        {
            using (var output = new MemoryStream())
            {
                int buffer = 0;
                int bits = 0;
                foreach (char ch in input)
                {
                    if (ch == '-' || char.IsWhiteSpace(ch))
                        continue;
                    // This check comes before indexing because the lookup has only 128 entries.
                    if (ch > 127)
                        throw new FormatException("Invalid Base32 character.");
                    int value = Base32Lookup[ch];
                    if (value < 0)
                        throw new FormatException("Invalid Base32 character.");
                    buffer = (buffer << 5) | value;
                    bits += 5;
                    if (bits >= 8)
                    {
                        bits -= 8;
                        output.WriteByte((byte)((buffer >> bits) & 0xFF));
                    }
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Puts a dash before every fifth character after the first and leaves strings of five or
        /// fewer unchanged. Example: ABCDEFGHIJK becomes ABCDE-FGHIJ-K.
        /// </summary>
        internal static string InsertDashes(string value)
        {
            if (value.Length <= 5)
                return value;

            var sb = new StringBuilder(value.Length + value.Length / 5);
            for (int i = 0; i < value.Length; i++)
            {
                if (i > 0 && i % 5 == 0)
                    sb.Append('-');
                sb.Append(value[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the table for CRC-32 with the reflected polynomial 0xEDB88320, the variant used
        /// by zip and Ethernet. Each entry is the CRC of one byte after eight shift steps.
        /// </summary>
        private static uint[] BuildCrc32Table()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint crc = n;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1u) != 0u ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                table[n] = crc;
            }
            return table;
        }

        internal static uint ComputeCrc32(byte[] bytes)
        {
            return ComputeCrc32Range(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The 0xFFFFFFFF preset and final inversion give the standard check value 0xCBF43926 for
        /// the ASCII text 123456789. An offset and count outside the array throw from normal array
        /// indexing.
        /// </summary>
        internal static uint ComputeCrc32Range(byte[] bytes, int offset, int count)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++)
                crc = Crc32Table[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        /// <summary>
        /// Produces raw DEFLATE data with no zlib header. The DeflateStream must be disposed before
        /// ToArray so its final block is written, and leaveOpen keeps output usable after that.
        /// </summary>
        internal static byte[] Deflate(byte[] input)
        {
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
                    deflate.Write(input, 0, input.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Reverses Deflate. Input that is not valid DEFLATE data makes CopyTo throw.
        /// </summary>
        internal static byte[] Inflate(byte[] input)
        {
            using (var source = new MemoryStream(input))
            using (var deflate = new DeflateStream(source, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                deflate.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Lays out the body as the payload, then the 64-byte signature, then the CRC-32 of both in
        /// little-endian order. Example: a 20-byte payload gives an 88-byte body, which is 141
        /// Base32 characters plus 28 dashes after the prefix.
        /// </summary>
        internal static string CreateLicenseKey(byte[] payload, byte[] signature64)
        {
            if (signature64.Length != 64)
                throw new ArgumentException("P-256 P1363 signature must be 64 bytes.", nameof(signature64));

            byte[] body = new byte[payload.Length + 64 + 4];
            Buffer.BlockCopy(payload, 0, body, 0, payload.Length);
            Buffer.BlockCopy(signature64, 0, body, payload.Length, 64);
            uint crc = ComputeCrc32Range(body, 0, body.Length - 4);
            body[body.Length - 4] = (byte)crc;
            body[body.Length - 3] = (byte)(crc >> 8);
            body[body.Length - 2] = (byte)(crc >> 16);
            body[body.Length - 1] = (byte)(crc >> 24);

            return KeyPrefix + InsertDashes(EncodeBase32(body));
        }

        internal static bool TryParseLicenseKey(string token, out byte[] payload, out byte[] signature)
        {
            payload = Array.Empty<byte>();
            signature = Array.Empty<byte>();
            if (string.IsNullOrWhiteSpace(token))
                return false;

            string s = token.Trim();
            // The prefix match ignores case, and removing the prefix also removes its dash.
            // DecodeBase32 skips the dashes in the rest.
            if (!s.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
                return false;
            s = s.Substring(KeyPrefix.Length);

            byte[] body;
            try
            {
                body = DecodeBase32(s);
            }
            catch (FormatException)
            {
                return false;
            }
            // Requires at least one payload byte in addition to the 64-byte signature and the
            // 4-byte CRC.
            if (body.Length < 64 + 4 + 1)
                return false;

            // Reassembles the CRC little-endian to match CreateLicenseKey, so a token with a
            // mistyped character fails the CRC comparison. Only the CRC is checked here; the
            // signature is returned without verification.
            uint actualCrc = (uint)(body[body.Length - 4] |
                                    (body[body.Length - 3] << 8) |
                                    (body[body.Length - 2] << 16) |
                                    (body[body.Length - 1] << 24));
            if (ComputeCrc32Range(body, 0, body.Length - 4) != actualCrc)
                return false;

            int payloadLength = body.Length - 64 - 4;
            payload = new byte[payloadLength];
            Buffer.BlockCopy(body, 0, payload, 0, payloadLength);
            signature = new byte[64];
            Buffer.BlockCopy(body, payloadLength, signature, 0, 64);
            return true;
        }

        /// <summary>
        /// Compresses the payload, then derives a 32-byte AES key from a one-time ECDH P-256 key
        /// pair and the server's point, using SHA-256 as the key derivation. It encrypts with
        /// GcmCipher under a random 12-byte nonce. The body holds the 65-byte client point at
        /// offset 0, the nonce at 65, the ciphertext at 77 and the 16-byte tag at the end, so a
        /// 100-byte ciphertext gives a 193-byte body.
        /// </summary>
        internal static string CreateRequestCode(byte[] payload, byte[] serverPublicPoint)
        {
            byte[] compressed = Deflate(payload);
            using (CngKey ephemeral = CngKey.Create(CngAlgorithm.ECDiffieHellmanP256))
            using (var ecdh = new ECDiffieHellmanCng(ephemeral)
            {
                KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash,
                HashAlgorithm = CngAlgorithm.Sha256
            })
            {
                // The CNG public blob is converted to the 0x04 || X || Y form, which fills the 65
                // bytes reserved at the start of the body.
                byte[] clientPoint = ToUncompressedPoint(ecdh.PublicKey.ToByteArray());
                byte[] sharedKey;
                // BCRYPT_ECDH_PUBLIC_P256_MAGIC
                using (CngKey serverKey = CngKey.Import(BuildEccPublicBlob(serverPublicPoint, 0x314B4345u), CngKeyBlobFormat.EccPublicBlob))
                    sharedKey = ecdh.DeriveKeyMaterial(serverKey);

                // Each call gets a fresh nonce and a fresh ephemeral key.
                byte[] nonce = GenerateRandomBytes(12);
                byte[] tag;
                byte[] ciphertext = GcmCipher.Encrypt(sharedKey, nonce, compressed, out tag);

                byte[] body = new byte[77 + ciphertext.Length + 16];
                Buffer.BlockCopy(clientPoint, 0, body, 0, 65);
                Buffer.BlockCopy(nonce, 0, body, 65, 12);
                Buffer.BlockCopy(ciphertext, 0, body, 77, ciphertext.Length);
                Buffer.BlockCopy(tag, 0, body, body.Length - 16, 16);
                return RequestPrefix + InsertDashes(EncodeBase32(body));
            }
        }

        /// <summary>
        /// Reads cbKey from the little-endian int at offset 4 of the blob header, then copies X and
        /// Y, which follow the 8-byte header back to back. For P-256 cbKey is 32, so the point is
        /// 65 bytes.
        /// </summary>
        internal static byte[] ToUncompressedPoint(byte[] eccPublicBlob)
        {
            int keyLength = BitConverter.ToInt32(eccPublicBlob, 4);
            byte[] point = new byte[1 + 2 * keyLength];
            point[0] = 0x04;
            Buffer.BlockCopy(eccPublicBlob, 8, point, 1, 2 * keyLength);
            return point;
        }

        /// <summary>
        /// Does the inverse of ToUncompressedPoint, for P-256 only. The blob is an 8-byte header of
        /// magic and cbKey, both little-endian, followed by the 64 bytes of X and Y without the
        /// 0x04 prefix byte.
        /// </summary>
        internal static byte[] BuildEccPublicBlob(byte[] uncompressedPoint65, uint magic)
        {
            if (uncompressedPoint65.Length != 65 || uncompressedPoint65[0] != 0x04)
                throw new ArgumentException("Expected a 65-byte uncompressed P-256 point.", nameof(uncompressedPoint65));

            var blob = new byte[72];
            blob[0] = (byte)magic;
            blob[1] = (byte)(magic >> 8);
            blob[2] = (byte)(magic >> 16);
            blob[3] = (byte)(magic >> 24);
            blob[4] = 32; blob[5] = 0; blob[6] = 0; blob[7] = 0; // cbKey
            Buffer.BlockCopy(uncompressedPoint65, 1, blob, 8, 64);
            return blob;
        }

        /// <summary>
        /// Fills the buffer from the platform's cryptographic random number generator.
        /// </summary>
        internal static byte[] GenerateRandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
                return bytes;
            }
        }

        /// <summary>
        /// Produces Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' is
        /// dropped. Example: the bytes FB FF encode as +/8= and come out as -_8.
        /// </summary>
        internal static string ToBase64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// These fields are declared after the methods, but static initialization builds both
        /// tables before either is first read.
        /// </summary>
        private static readonly sbyte[] Base32Lookup = BuildBase32Lookup();
        private static readonly uint[] Crc32Table = BuildCrc32Table();
    }
}
