namespace App.MultiLingual
{
    #region Imports

    using System;

    #endregion


    /// <summary>
    /// Decides what happens to an item that already exists in the project.
    /// </summary>
    internal static class ExistenceRules
    {
        #region Methods

        /// <summary>
        /// Order matters: a missing item is Created whatever the flags say, and an identical item
        /// counts as Unchanged only when overwriting is on.
        /// </summary>
        internal static ExportCounts DecideOutcome(bool exists, bool overwriteExisting, bool identical)
        {
            if (!exists)
            {
                return ExportCounts.Created;
            }

            if (!overwriteExisting)
            {
                return ExportCounts.Kept;
            }

            if (!identical)
            {
                return ExportCounts.Overwritten;
            }

            return ExportCounts.Unchanged;
        }


        internal static bool IsKept(bool exists, bool overwriteExisting)
        {
            // Returns true when the item exists and overwriting is off, which is the Kept case.
            return DecideOutcome(exists, overwriteExisting, false) == ExportCounts.Kept;
        }


        /// <summary>
        /// The name is concatenated as given, so a null name shows as empty quotes.
        /// </summary>
        internal static String BuildExistsMessage(String kind, String? name)
        {
            return kind + " '" + name + "' already exists - kept (overwriteExisting is off)";
        }

        #endregion
    }
}
