namespace HmiExport
{
    public class ValueTotals
    {
        public int firstPart;

        public int secondPart;

        public int thirdPart;

        /// <summary>
        /// Adds the three parts as int, with no overflow check.
        /// </summary>
        public int Sum()
        {
            return firstPart + secondPart + thirdPart;
        }
    }
}
