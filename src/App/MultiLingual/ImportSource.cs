/*
 * Immutable value holding an import's input as either two values or one. The private constructor
 * means only FromPair and FromSingle create instances, and IsPairSource tells which fields carry
 * data.
 */
namespace App.MultiLingual
{
    /// <summary>
    /// The source of an import: either a pair of values or a single value.
    /// </summary>
    public class ImportSource
    {
        private readonly bool isPairSource;
        private readonly string firstValue;
        private readonly string secondValue;
        private readonly string singleValue;

        private ImportSource(bool isPairSource, string firstValue, string secondValue, string singleValue)
        {
            this.isPairSource = isPairSource;
            this.firstValue = firstValue;
            this.secondValue = secondValue;
            this.singleValue = singleValue;
        }

        public bool IsPairSource
        {
            get { return this.isPairSource; }
        }

        public string FirstValue
        {
            get { return this.firstValue; }
        }

        public string SecondValue
        {
            get { return this.secondValue; }
        }

        public string SingleValue
        {
            get { return this.singleValue; }
        }

        public static ImportSource FromPair(string firstValue, string secondValue)
        {
            // The single value stays null for a pair source.
            return new ImportSource(true, firstValue, secondValue, null);
        }

        public static ImportSource FromSingle(string value)
        {
            // Both pair values are null here, so only SingleValue carries data when IsPairSource
            // is false.
            return new ImportSource(false, null, null, value);
        }
    }
}
