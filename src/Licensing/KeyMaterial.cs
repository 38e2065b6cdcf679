/*
 * Builds the key lookup table by concatenating the four byte arrays, in order, into one 65-byte
 * value (17 + 16 + 16 + 16) stored under KeyVersion 2.
 */
using System;
using System.Collections.Generic;

namespace Licensing
{
    internal static class KeyMaterial
    {
        internal const string DeploymentStage = "production";
        internal const string ProductName = "TiaAI";
        internal const int KeyVersion = 2;

        private static readonly byte[] KeyPart1 = new byte[17];
        private static readonly byte[] KeyPart2 = new byte[16];
        private static readonly byte[] KeyPart3 = new byte[16];
        private static readonly byte[] KeyPart4 = new byte[16];

        /// <summary>
        /// Each part is copied at the running offset, so the result holds first, second, third and
        /// fourth back to back, and the inputs are left unchanged.
        /// </summary>
        private static byte[] Combine(byte[] first, byte[] second, byte[] third, byte[] fourth)
        {
            byte[] result = new byte[first.Length + second.Length + third.Length + fourth.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            Buffer.BlockCopy(third, 0, result, first.Length + second.Length, third.Length);
            Buffer.BlockCopy(fourth, 0, result, first.Length + second.Length + third.Length, fourth.Length);
            return result;
        }

        /// <summary>
        /// Creates a new dictionary and a new combined array on every call, so changes a caller
        /// makes never reach the static parts.
        /// </summary>
        internal static IReadOnlyDictionary<int, byte[]> GetKeyTable()
        {
            return new Dictionary<int, byte[]>
            {
                { KeyVersion, Combine(KeyPart1, KeyPart2, KeyPart3, KeyPart4) }
            };
        }
    }
}
