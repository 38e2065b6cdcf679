/*
 * Checks a chart pin value against its data type. The value loses underscores and any letter-led
 * type prefix first. Bool, Real/LReal and the integer types are then validated; any other type
 * passes. On failure, problem holds the text to report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace FunctionChartExport
{
    /// <summary>Whether a pin value of a chart file fits the pin's data type.</summary>
    internal static class PinValues
    {
        /// <summary>
        /// Ranges by type name, ignoring case; BigInteger holds ULInt's maximum, and compares any
        /// parsed value without overflow.
        /// </summary>
        static readonly Dictionary<string, (BigInteger Min, BigInteger Max)> Integers = new Dictionary<string, (BigInteger, BigInteger)>(StringComparer.OrdinalIgnoreCase)
        {
            ["SInt"] = (sbyte.MinValue, sbyte.MaxValue), ["USInt"] = (0, byte.MaxValue), ["Byte"] = (0, byte.MaxValue),
            ["Int"] = (short.MinValue, short.MaxValue), ["UInt"] = (0, ushort.MaxValue), ["Word"] = (0, ushort.MaxValue),
            ["DInt"] = (int.MinValue, int.MaxValue), ["UDInt"] = (0, uint.MaxValue), ["DWord"] = (0, uint.MaxValue),
            ["LInt"] = (long.MinValue, long.MaxValue), ["ULInt"] = (0, ulong.MaxValue), ["LWord"] = (0, ulong.MaxValue),
        };

        /// <summary>Bool, the integer types (decimal or 2#/8#/16# literals) and Real/LReal are checked; other types pass.</summary>
        internal static bool Fits(string dataType, string value, out string problem)
        {
            // Underscore separators vanish, e.g. "1_000" becomes "1000".
            string text = value.Trim().Replace("_", "");
            // A typed literal such as INT#5 or W#16#FF is read without its type prefix.
            int hash = text.IndexOf('#');
            // "W#16#FF" becomes "16#FF" and "INT#5" becomes "5"; "16#FF" stays as is, since it
            // starts with a digit.
            if (hash > 0 && char.IsLetter(text[0])) text = text.Substring(hash + 1);
            problem = null;
            string type = dataType.Trim();
            if (type.Equals("Bool", StringComparison.OrdinalIgnoreCase))
            {
                // problem is set before the result is known and is meaningful only when the method
                // returns false.
                problem = "a Bool is 0, 1, TRUE or FALSE";
                // bool.TryParse accepts "true" and "false" in any letter case.
                return text == "0" || text == "1" || bool.TryParse(text, out _);
            }
            if (type.Equals("Real", StringComparison.OrdinalIgnoreCase) || type.Equals("LReal", StringComparison.OrdinalIgnoreCase))
            {
                problem = "not a number";
                // The invariant culture means "1.5" parses and "1,5" does not.
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            }
            // Types absent from the table pass, with problem left null.
            if (!Integers.TryGetValue(type, out var range)) return true;
            problem = "not a whole number from " + range.Min + " to " + range.Max;
            // E.g. Int with "40000" fails, since 40000 exceeds 32767.
            return TryParseInteger(text, out BigInteger number) && number >= range.Min && number <= range.Max;
        }

        static bool TryParseInteger(string text, out BigInteger number)
        {
            number = 0;
            int hash = text.IndexOf('#');
            // A decimal literal may carry a leading sign but no spaces; values of any size parse
            // and fail only the range check.
            if (hash < 0) return BigInteger.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number);
            // The base must be 2, 8 or 16 and digits must follow, so "16#" and "10#5" fail; a
            // based literal takes no sign.
            if (!int.TryParse(text.Substring(0, hash), out int radix) || (radix != 2 && radix != 8 && radix != 16) || hash == text.Length - 1) return false;
            foreach (char c in text.Substring(hash + 1).ToUpperInvariant())
            {
                int digit = "0123456789ABCDEF".IndexOf(c);
                // Each digit must be below the base, so "8#9" fails; lowercase hex digits were
                // uppercased first.
                if (digit < 0 || digit >= radix) return false;
                // E.g. "16#FF" gives 15*16+15 = 255.
                number = number * radix + digit;
            }
            return true;
        }
    }
}
