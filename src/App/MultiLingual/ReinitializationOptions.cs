/*
 * Converts between the text form of the data-block reinitialization choice and ReinitOption, and
 * merges a per-request answer with a fallback. Parsing and formatting use the same three
 * constants, so a parsed value formats back to its canonical spelling.
 */
namespace App.MultiLingual
{
    #region Imports

    using System;
    using System.Linq;

    #endregion


    /// <summary>
    /// Maps the dataBlockReinitialization API value onto the data-block reinitialization option.
    /// </summary>
    internal static class ReinitializationOptions
    {
        #region Constants

        /// <summary>
        /// The accepted spellings: parsing compares against them ignoring case, and formatting
        /// writes them exactly as given here.
        /// </summary>
        internal const String NoActionValue = "noAction";
        internal const String ReinitializeValue = "reinitialize";
        internal const String KeepActualValuesText = "keepActualValues";

        internal const String ReinitializeNotAllowedMessage =
            "TIA Portal must reinitialize data blocks for this download (their structure in the PLC differs from "
            + "the project). Reinitializing was not allowed, so nothing was downloaded.";

        #endregion


        #region Methods

        /// <summary>
        /// Parses the user's answer value. Lenient (case-insensitive); an empty value counts as noAction.
        /// </summary>
        internal static bool TryParseReinitialization(String? answer, out ReinitOption value, out String? error)
        {
            error = null;
            // Surrounding whitespace is ignored, so " Reinitialize " parses as reinitialize, and
            // null behaves like an empty answer.
            String trimmed = (answer ?? String.Empty).Trim();

            if (trimmed.Length == 0 || String.Equals(trimmed, NoActionValue, StringComparison.OrdinalIgnoreCase))
            {
                value = ReinitOption.noAction;
                return true;
            }

            if (String.Equals(trimmed, ReinitializeValue, StringComparison.OrdinalIgnoreCase))
            {
                value = ReinitOption.reinitialize;
                return true;
            }

            if (String.Equals(trimmed, KeepActualValuesText, StringComparison.OrdinalIgnoreCase))
            {
                value = ReinitOption.keepActualValues;
                return true;
            }

            // On failure the value is still set to noAction, and the message quotes the answer
            // untrimmed, as it was given.
            value = ReinitOption.noAction;
            error =
                "Invalid dataBlockReinitialization '" + answer + "'. Expected: " + NoActionValue + " | " + ReinitializeValue + " | "
                + KeepActualValuesText;
            return false;
        }


        /// <summary>
        /// Any value other than reinitialize or keepActualValues is written as noAction.
        /// </summary>
        internal static String FormatReinitialization(ReinitOption value)
        {
            switch (value)
            {
                case ReinitOption.reinitialize:
                    return ReinitializeValue;
                case ReinitOption.keepActualValues:
                    return KeepActualValuesText;
                default:
                    return NoActionValue;
            }
        }


        /// <summary>
        /// Reduces an option to reinitialize or noAction.
        /// </summary>
        internal static ReinitOption NormalizeReinitialization(ReinitOption value)
        {
            // keepActualValues, like any other value that is not reinitialize, becomes noAction.
            return value == ReinitOption.reinitialize ? ReinitOption.reinitialize : ReinitOption.noAction;
        }


        /// <summary>
        /// Combines an answer with the fallback: no answer takes the fallback, a noAction on either side wins,
        /// reinitialize when either side asks for it, otherwise keepActualValues.
        /// </summary>
        internal static ReinitOption ResolveReinitialization(ReinitOption? answer, ReinitOption fallback)
        {
            if (!answer.HasValue)
            {
                return fallback;
            }

            // Examples: answer reinitialize with fallback noAction gives noAction;
            // keepActualValues with reinitialize gives reinitialize; keepActualValues with
            // keepActualValues gives keepActualValues; no answer with fallback reinitialize gives
            // reinitialize.
            if (answer.Value == ReinitOption.noAction || fallback == ReinitOption.noAction)
            {
                return ReinitOption.noAction;
            }

            if (answer.Value != ReinitOption.reinitialize && fallback != ReinitOption.reinitialize)
            {
                return ReinitOption.keepActualValues;
            }

            return ReinitOption.reinitialize;
        }

        #endregion
    }
}
