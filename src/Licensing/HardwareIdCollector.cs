/*
 * Builds a hardware fingerprint from four machine values and compares fingerprints: the registry
 * MachineGuid, the WMI baseboard serial and processor id, and the system volume serial. Each raw
 * value passes through SafeProbe, which turns any exception into null, and then through
 * ComputeShortHash, which turns null or blank into EmptyComponent, so a failing probe never stops
 * ReadFingerprint. ComputeKey condenses the four digests into a dashed Base32 machine key through
 * LicenseKeyCodec. CountMatchingComponents and MeetsThreshold let a fingerprint be accepted with
 * some components changed.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Licensing
{
    /// <summary>
    /// Immutable holder for the four 16-hex-digit component digests, all fixed at construction.
    /// </summary>
    internal sealed class HardwareFingerprint
    {
        /// <summary>
        /// All four values equal MachineIdentity.EmptyComponent, so this instance matches no
        /// component of any fingerprint in CountMatchingComponents.
        /// </summary>
        internal static readonly HardwareFingerprint Unavailable =
            new HardwareFingerprint("0000000000000000", "0000000000000000", "0000000000000000", "0000000000000000");

        private readonly string _machineGuid;
        private readonly string _baseboardSerial;
        private readonly string _processorId;
        private readonly string _volumeSerial;

        internal HardwareFingerprint(string machineGuid, string baseboardSerial, string processorId, string volumeSerial)
        {
            _machineGuid = machineGuid;
            _baseboardSerial = baseboardSerial;
            _processorId = processorId;
            _volumeSerial = volumeSerial;
        }

        internal string GetMachineGuid() { return _machineGuid; }
        internal string GetBaseboardSerial() { return _baseboardSerial; }
        internal string GetProcessorId() { return _processorId; }
        internal string GetVolumeSerial() { return _volumeSerial; }
    }

    /// <summary>
    /// Live readings go through virtual probe methods, so a subclass can replace any of them. The
    /// static helpers work on fingerprints alone.
    /// </summary>
    internal class MachineIdentity
    {
        // Digest used for a component whose probe returned nothing.
        internal const string EmptyComponent = "0000000000000000";

        // Number of fingerprint components that must match for a
        // fingerprint to be accepted.
        internal const int DefaultThreshold = 3;

        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(
            string lpRootPathName,
            StringBuilder lpVolumeNameBuffer,
            int nVolumeNameSize,
            out uint lpVolumeSerialNumber,
            out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            StringBuilder lpFileSystemNameBuffer,
            int nFileSystemNameSize);

        /// <summary>
        /// Runs the probes in a fixed order and hashes each result on its own. An absent value
        /// becomes EmptyComponent rather than an error.
        /// </summary>
        internal HardwareFingerprint ReadFingerprint()
        {
            return new HardwareFingerprint(
                ComputeShortHash(SafeProbe(ReadMachineGuid)),
                ComputeShortHash(SafeProbe(ReadBaseboardSerial)),
                ComputeShortHash(SafeProbe(ReadProcessorId)),
                ComputeShortHash(SafeProbe(ReadVolumeSerial)));
        }

        internal string GetMachineKey()
        {
            return ComputeKey(ReadFingerprint());
        }

        // Hash of the four component digests in fixed order (machine guid,
        // baseboard, processor, volume).
        internal static string ComputeKey(HardwareFingerprint fingerprint)
        {
            // Lowercasing makes the key independent of the letter case of the digest text. The bar
            // separators keep adjacent values from running together.
            string material = fingerprint.GetMachineGuid().ToLowerInvariant() + "|" +
                              fingerprint.GetBaseboardSerial().ToLowerInvariant() + "|" +
                              fingerprint.GetProcessorId().ToLowerInvariant() + "|" +
                              fingerprint.GetVolumeSerial().ToLowerInvariant();

            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(material));

            // The 32-byte hash encodes to 52 Base32 characters. The first 20 (100 bits) are kept
            // and grouped as XXXXX-XXXXX-XXXXX-XXXXX.
            return LicenseKeyCodec.InsertDashes(LicenseKeyCodec.EncodeBase32(hash).Substring(0, 20));
        }

        // SHA-256 over a single raw WMI/registry value, truncated to 16 hex
        // digits.
        internal static string ComputeShortHash(string raw)
        {
            // Null, empty or whitespace-only input maps to the sentinel instead of a hash of
            // nothing.
            if (string.IsNullOrWhiteSpace(raw))
                return EmptyComponent;

            using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder(16);
                // Uses only the first 8 of the 32 hash bytes, each as two lowercase hex digits,
                // giving 16 characters.
                for (int i = 0; i < 8; i++)
                    sb.Append(buffer[i].ToString("x2"));
                return sb.ToString();
            }
        }

        // Fixed-order component match count. An EmptyComponent never
        // matches, so two hosts that both fail to read a value cannot collide.
        internal static int CountMatchingComponents(HardwareFingerprint expected, HardwareFingerprint actual)
        {
            int matches = 0;
            if (ComponentsMatch(expected.GetMachineGuid(), actual.GetMachineGuid())) matches++;
            if (ComponentsMatch(expected.GetBaseboardSerial(), actual.GetBaseboardSerial())) matches++;
            if (ComponentsMatch(expected.GetProcessorId(), actual.GetProcessorId())) matches++;
            if (ComponentsMatch(expected.GetVolumeSerial(), actual.GetVolumeSerial())) matches++;
            return matches;
        }

        /// <summary>
        /// Clamps the threshold to 1..4, so 0 is raised to 1 and 9 is lowered to 4. Example: with 3
        /// of 4 components matching, threshold 3 passes and threshold 4 fails.
        /// </summary>
        internal static bool MeetsThreshold(HardwareFingerprint expected, HardwareFingerprint actual, int threshold)
        {
            if (threshold < 1) threshold = 1;
            if (threshold > 4) threshold = 4;
            return CountMatchingComponents(expected, actual) >= threshold;
        }

        private static bool ComponentsMatch(string expected, string actual)
        {
            return expected != EmptyComponent &&
                   actual != EmptyComponent &&
                   string.Equals(expected, actual, StringComparison.Ordinal);
        }

        // MachineGuid from the 64-bit registry view.
        internal virtual string ReadMachineGuid()
        {
            // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same key
            // rather than the WOW64-redirected one. A missing key, a missing value or a non-string
            // value yields null.
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                return key?.GetValue("MachineGuid") as string;
        }

        internal virtual string ReadBaseboardSerial()
        {
            // A WMI exception propagates from here, and SafeProbe turns it into null.
            return QuerySingle("Win32_BaseBoard", "SerialNumber");
        }

        internal virtual string ReadProcessorId()
        {
            return QuerySingle("Win32_Processor", "ProcessorId");
        }

        // Volume serial of the Windows system volume.
        internal virtual string ReadVolumeSerial()
        {
            // Takes the root of the system directory, for example C:\ for C:\Windows\System32. The
            // fallback applies when GetPathRoot returns null.
            string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            uint serial;
            // Only the serial is wanted, so the name buffers are passed as null with size 0 and
            // the other outputs are discarded.
            if (!GetVolumeInformation(root, null, 0, out serial,
                    out _, out _, null, 0))
                return null;
            // Formats the serial as 8 uppercase hex digits; for example, 0x1A2B3C4D gives
            // 1A2B3C4D.
            return serial.ToString("X8");
        }

        /// <summary>
        /// Returns the first instance whose property is not blank, or null if there is none. Each
        /// enumerated ManagementObject is disposed in the finally block, including the one whose
        /// value is returned.
        /// </summary>
        private static string QuerySingle(string wmiClass, string property)
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    try
                    {
                        string value = obj[property]?.ToString();
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                    finally { obj.Dispose(); }
                }
            }
            return null;
        }

        /// <summary>
        /// Any exception from a probe, of any type, becomes null, which ComputeShortHash then maps
        /// to EmptyComponent.
        /// </summary>
        private static string SafeProbe(Func<string> reader)
        {
            try { return reader(); }
            catch { return null; }
        }
    }
}
