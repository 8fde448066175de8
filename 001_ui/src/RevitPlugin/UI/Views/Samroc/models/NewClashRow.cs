/*
 * Defines a mutable new-clash row implementing IClashRow with the same ten properties as
 * CymevioClashRow, with DueTo declared last. Its DueTo value can be turned into a label and a
 * tooltip by NewClashDueToDisplay.
 */
using RevitPlugin.UI.Views.Samroc.models;

namespace RevitPlugin.UI.Views.Samroc.models
{
    /// <summary>
    /// New clash row.
    /// </summary>
    public sealed class NewClashRow : IClashRow
    {
        public string Element1Uid { get; set; }

        public string Element2Uid { get; set; }

        public long Element1Id { get; set; }

        public long Element2Id { get; set; }

        public double SeverityMm { get; set; }

        public string File1 { get; set; }

        public string File2 { get; set; }

        public string Category1 { get; set; }

        public string Category2 { get; set; }

        public NewClashDueTo DueTo { get; set; }
    }
}
