/*
 * Defines the JSON shape of saved clash results. ClashConfiguration holds the upload metadata, the
 * stored totals and a list of ClashEntry pairs. Each ClashEntry records two clashing elements with
 * a status. FromIntPair fills only the numeric element IDs and FromStringPair fills only the
 * UniqueIds; both derive Status and IsResolved from the same status lookup.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RevitPlugin.UI.Views.Samroc.helpers;
using DataStructure.Calvefen;


namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    public class ClashEntry
    {

        // Revit element IDs — unreliable after model reload, kept for backward compatibility
        [JsonPropertyName("elementId1")]
        public long ElementId1 { get; set; }

        [JsonPropertyName("elementId2")]
        public long ElementId2 { get; set; }

        // Stable Revit element UniqueIds — populated for new entries, null for loaded legacy entries
        [JsonPropertyName("uniqueId1")]
        public string UniqueId1 { get; set; }

        [JsonPropertyName("uniqueId2")]
        public string UniqueId2 { get; set; }

        [JsonPropertyName("isResolved")]
        public bool IsResolved { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("isRan")]
        public bool IsRan { get; set; }
        /// <summary>Creates a ClashEntry from two integer Revit element IDs.</summary>
        public static ClashEntry FromIntPair(long id1, long id2,
            DataStructure.Calvefen.Status status = DataStructure.Calvefen.Status.UnResolved,
            bool isRan = false)
        {
            // Status text and IsResolved both come from the option the helper returns, so they
            // always agree; Status holds the enum name, e.g. Resolved.
            StatusOption statusOption = HubarocHelpers.FindStatusOption(status);

            // UniqueId1 and UniqueId2 stay null on entries built here.
            return new ClashEntry
            {
                ElementId1 = id1,
                ElementId2 = id2,
                IsResolved = statusOption.Value == DataStructure.Calvefen.Status.Resolved,
                Status     = statusOption.Value.ToString(),
                IsRan      = isRan,
            };
        }

        /// <summary>Creates a ClashEntry from two Revit UniqueId strings.</summary>
        public static ClashEntry FromStringPair(string uid1, string uid2,
            DataStructure.Calvefen.Status status = DataStructure.Calvefen.Status.UnResolved,
            bool isRan = false)
        {
            StatusOption statusOption = HubarocHelpers.FindStatusOption(status);
            // ElementId1 and ElementId2 stay 0 on entries built here.
            return new ClashEntry
            {
                UniqueId1  = uid1,
                UniqueId2  = uid2,
                IsResolved = statusOption.Value == DataStructure.Calvefen.Status.Resolved,
                Status     = statusOption.Value.ToString(),
                IsRan      = isRan,
            };
        }
    }

    public class ClashConfiguration
    {
        [JsonPropertyName("lastUploadDate")]
        public DateTime? LastUploadDate { get; set; }

        [JsonPropertyName("sourceFileName")]
        public string SourceFileName { get; set; }

        [JsonPropertyName("sourceFilePath")]
        public string SourceFilePath { get; set; }

        [JsonPropertyName("totalClashPairs")]
        public int TotalClashPairs { get; set; }

        [JsonPropertyName("resolvedCount")]
        public int ResolvedCount { get; set; }

        [JsonPropertyName("clashPairs")]
        public List<ClashEntry> ClashPairs { get; set; } = new List<ClashEntry>();

        /// <summary>
        /// This needs both an upload date and at least one pair; a configuration with a date but an
        /// empty list counts as having no data.
        /// </summary>
        [JsonIgnore]
        public bool HasData => LastUploadDate.HasValue && ClashPairs != null && ClashPairs.Count > 0;

        /// <summary>
        /// The count is computed from the stored totals, not from ClashPairs; e.g. 10 total and 4
        /// resolved gives 6. JsonIgnore keeps it out of the saved file.
        /// </summary>
        [JsonIgnore]
        public int UnresolvedCount => TotalClashPairs - ResolvedCount;
    }
}
