/*
 * Counts succeeded, failed and skipped items, with Sum giving their total.
 */
namespace HmiExport
{
    public class ValueTotals
    {
        public int succeeded;

        public int failed;

        public int skipped;

        public int Sum()
        {
            return succeeded + failed + skipped;
        }
    }
}
