/*
 * Defines a mutable clash row implementing IClashRow, holding two identifiers of each kind, a
 * severity, a cause, and a file and category for each element. A static helper turns a
 * NewClashDueTo value into a short label and a tooltip.
 */
using RevitPlugin.UI.Views.Samroc.models;

namespace RevitPlugin.UI.Views.Samroc.models
{
    /// <summary>
    /// Clash row.
    /// </summary>
    public sealed class CymevioClashRow : IClashRow
    {
        public string Element1Uid { get; set; }

        public string Element2Uid { get; set; }

        public long Element1Id { get; set; }

        public long Element2Id { get; set; }

        public double SeverityMm { get; set; }

        public NewClashDueTo DueTo { get; set; }

        public string File1 { get; set; }

        public string File2 { get; set; }

        public string Category1 { get; set; }

        public string Category2 { get; set; }
    }

    // Display helpers for NewClashDueTo values
    public static class NewClashDueToDisplay
    {
        /// <summary>
        /// Algo gives "Review" and Deletion gives "Id change". Any other value gives an empty
        /// string, never null.
        /// </summary>
        public static string GetDisplayText(NewClashDueTo dueTo)
        {
            switch (dueTo)
            {
                case NewClashDueTo.Algo:
                    return "Review";
                case NewClashDueTo.Deletion:
                    return "Id change";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns null for any value other than Algo and Deletion. Unlike GetDisplayText, which
        /// gives an empty string, callers that show this tooltip must allow for null.
        /// </summary>
        public static string? GetTooltip(NewClashDueTo dueTo)
        {
            switch (dueTo)
            {
                case NewClashDueTo.Algo:
                    return "Caused by Hubaroc. Requires review to determine if it is an approved or a true new clash.";
                case NewClashDueTo.Deletion:
                    return "This isn't a new clash. A geometry modification (bend or cut) changed the element ID, but the clash remains. Add this to the Active Clash list to resolve.";
                default:
                    return null;
            }
        }
    }
}
