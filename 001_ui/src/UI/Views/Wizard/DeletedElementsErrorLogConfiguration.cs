/*
 * JSON models for the deleted-elements error log. DeletedElementsErrorLogConfiguration holds a
 * last-modified time and Rows of DeletedElementErrorLogEntry. Each entry names a deleted element,
 * its category and ID, the elements it was connected to, and whether it is resolved.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{


    public class DeletedElementErrorLogEntry
    {
        [JsonPropertyName("deletedElement")]
        public string DeletedElement { get; set; }

        [JsonPropertyName("category")]
        public string Category { get; set; }

        [JsonPropertyName("elementId")]
        public long ElementId { get; set; }

        /// <summary>
        /// The list starts empty, so new entries serialize as an empty array.
        /// </summary>
        [JsonPropertyName("connectedElements")]
        public List<string> ConnectedElements { get; set; } = new List<string>();

        [JsonPropertyName("isResolved")]
        public bool IsResolved { get; set; }
    }

    public class DeletedElementsErrorLogConfiguration
    {
        [JsonPropertyName("lastModified")]
        public DateTime? LastModified { get; set; }

        [JsonPropertyName("rows")]
        public List<DeletedElementErrorLogEntry> Rows { get; set; } = new List<DeletedElementErrorLogEntry>();
    }
}
