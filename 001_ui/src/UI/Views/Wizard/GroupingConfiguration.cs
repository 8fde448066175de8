/*
 * JSON models for saved element groups: GroupingConfiguration holds the list and its stored total,
 * and each ElementGroup lists its members both by UniqueId and by numeric ID, with optional
 * linked-file details.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    public class GroupingConfiguration
    {
        [JsonPropertyName("lastModified")]
        public DateTime? LastModified { get; set; }

        [JsonPropertyName("totalGroups")]
        public int TotalGroups { get; set; }

        [JsonPropertyName("groups")]
        public List<ElementGroup> Groups { get; set; } = new List<ElementGroup>();

        /// <summary>
        /// This checks the list itself, not the stored TotalGroups.
        /// </summary>
        [JsonIgnore]
        public bool HasGroups => Groups != null && Groups.Count > 0;
    }

    public class ElementGroup
    {
        /// <summary>
        /// Each new instance gets a fresh GUID and the current time; values read from JSON
        /// overwrite them.
        /// </summary>
        [JsonPropertyName("groupId")]
        public string GroupId { get; set; } = Guid.NewGuid().ToString();

        [JsonPropertyName("groupName")]
        public string GroupName { get; set; }

        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        [JsonPropertyName("elementUniqueIds")]
        public List<string> ElementUniqueIds { get; set; } = new List<string>();

        [JsonPropertyName("elementIds")]
        public List<long> ElementIds { get; set; } = new List<long>();

        [JsonPropertyName("isFromLinkedFile")]
        public bool IsFromLinkedFile { get; set; }

        [JsonPropertyName("linkedFileName")]
        public string LinkedFileName { get; set; }

        [JsonPropertyName("category")]
        public string Category { get; set; }

        /// <summary>
        /// Without a name this falls back to Group plus the first six characters of GroupId, e.g.
        /// Group 3f2a9c (4 elements); the count comes from ElementUniqueIds only.
        /// </summary>
        [JsonIgnore]
        public string DisplayText => $"{GroupName ?? "Group " + GroupId.Substring(0, 6)} ({ElementUniqueIds.Count} elements)";
    }
}
