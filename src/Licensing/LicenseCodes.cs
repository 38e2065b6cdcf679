/*
 * Gathers licensing values: a package id, a product slug, string reason codes for license
 * failures, and enums for item kinds, transfer phases, access permission bits and license states.
 * Only constants and values are defined here, with no logic.
 */
using System;

namespace Licensing
{
    public enum ItemKind
    {
        Folder,
        FolderAlt,
        Program,
        ProgramAlt,
        Block,
        BlockAlt,
        Tag,
        TagAlt,
        Variable,
        VariableAlt,
        Connection,
        ConnectionAlt,
        Document,
        DocumentAlt
    }

    internal static class LicenseCodes
    {
        internal const string PackageId = "ExampleVendor.tia-import";

        internal const string ProductSlug = "tia-import";

        /// <summary>
        /// Each reason code is its member name in upper snake case, so codes compare as plain
        /// strings.
        /// </summary>
        internal const string LicenseRequired = "LICENSE_REQUIRED";

        internal const string LicenseExpired = "LICENSE_EXPIRED";

        internal const string LicenseLimitExceeded = "LICENSE_LIMIT_EXCEEDED";

        internal const string LicenseCooldown = "LICENSE_COOLDOWN";

        internal const string LicenseHwidMismatch = "LICENSE_HWID_MISMATCH";

        internal const string LicenseInvalid = "LICENSE_INVALID";

        internal const string LicenseRevoked = "LICENSE_REVOKED";

        internal const string LicenseTamper = "LICENSE_TAMPER";

        internal const string LicenseSeatsExceeded = "LICENSE_SEATS_EXCEEDED";

        internal const string LicenseBlocked = "LICENSE_BLOCKED";
    }

    internal enum TransferPhase : int
    {
        /// <summary>
        /// Start is fixed at 0 and the later members count up from it: Resume 1, Finish 2, Abort 3.
        /// </summary>
        Start = 0,
        Resume,
        Finish,
        Abort
    }

    /// <summary>
    /// Flags combine by bitwise OR, so Read | Write | Compile gives 1 + 2 + 16 = 19.
    /// </summary>
    [Flags]
    internal enum AccessFlags : uint
    {
        None = 0u,
        Read = 1u,
        Write = 2u,
        Execute = 4u,
        Compile = 16u,
        Download = 32u,
        Upload = 64u,
        Debug = 128u,
        Monitor = 256u,
        Backup = 512u,
        Restore = 1024u,
        Archive = 2048u,
        Export = 4096u,
        Import = 8192u,
        Lock = 16384u,
        /// <summary>
        /// Reserved is bit 31, which is above int.MaxValue and so needs the uint base type.
        /// </summary>
        Reserved = 2147483648u
    }

    internal enum LicenseState2
    {
        None,
        Active,
        /// <summary>
        /// Each alias repeats the value before it: Valid equals Active (1), ExpiredButValid equals
        /// Grace (2), and Tampered equals Tamper (4).
        /// </summary>
        Valid = Active,
        Grace,
        ExpiredButValid = Grace,
        Expired,
        Tamper,
        Tampered = Tamper,
        Blocked,
        Suspicious,
        Invalid,
        Init,
        InitRetry,
        Load,
        LoadRetry,
        Verify,
        VerifyRetry
    }
}
