/*
 * Turns a list of clash results into the collections the CYMEVIO window takes. TryBuildPayload
 * walks the clashes and keeps the highest severity for each ordered element pair. Through
 * AddElementMetadata it records each element UniqueId's file, category and numeric element ID. It
 * then merges extra file names, gives every file the fixed SupportedCategories and picks one base
 * file. CreateWindow hands the finished CymevioUiPayload to the window constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyraVioViews = global::SyraVio.UI.Views.SyraVio;
using Cymevio.Core.Api;
using Cymevio.Core.DTO;

namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    // DTO class to hold data for CYMEVIO UI window
    internal sealed class CymevioUiPayload
    {
        /// <summary>
        /// Keyed by the ordered pair of element UniqueIds, so (A, B) and (B, A) are separate
        /// entries; values come from SeverityMm.
        /// </summary>
        public Dictionary<(string, string), double> AllClashList { get; } = new();
        /// <summary>
        /// File names compare case-insensitively here and in FileCategories, while the
        /// UniqueId-keyed dictionaries use the default case-sensitive comparer.
        /// </summary>
        public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> BaseFiles { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> BelongsToFile { get; } = new();
        public Dictionary<string, string> ElementCategory { get; } = new();
        public Dictionary<string, HashSet<string>> FileCategories { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<(string, string)> VerifiedClashList { get; } = new();
        public Dictionary<string, long> Conversion { get; } = new();
    }

    // Cymevio UI integration helper
    internal sealed class CymevioUIIntegration
    {
        /// <summary>
        /// TryBuildPayload adds these to every file's category set, including files that have no
        /// clashing elements.
        /// </summary>
        private static readonly string[] SupportedCategories =
        {
            "Air Terminals",
            "Cable Trays",
            "Cable Tray Fittings",
            "Columns",
            "Ducts",
            "Duct Fittings",
            "Duct Accessories",
            "Mechanical Equipment",
            "Pipes",
            "Pipe Fittings",
            "Pipe Accessories",
            "Sprinklers",
            "Structural Columns",
            "Structural Beam Systems",
            "Structural Framing"
        };

        public bool TryBuildPayload(
            IReadOnlyList<CymevioClashInfo> clashInfoList, 
            string baseFileName,
            out CymevioUiPayload payload,
            out string errorMessage,
            CymevioEngine? engine = null,
            IEnumerable<string>? additionalFileNames = null)
        {
            // On failure payload stays null and errorMessage says why; on success errorMessage
            // stays empty.
            payload = null;
            errorMessage = string.Empty;

            if (clashInfoList == null || clashInfoList.Count == 0)
            {
                errorMessage = "KlashBIM did not find any clashes.";
                return false;
            }

            var result = new CymevioUiPayload();

            foreach (var clash in clashInfoList)
            {
                // Entries that are null or lack either UniqueId are skipped without a message.
                if (string.IsNullOrWhiteSpace(clash?.Element1Uid) || string.IsNullOrWhiteSpace(clash.Element2Uid))
                {
                    continue;
                }

                var pairKey = (clash.Element1Uid, clash.Element2Uid);
                // A duplicate pair keeps the larger severity: 12 then 30 stores 30, and 30 then 12
                // keeps 30.
                if (result.AllClashList.TryGetValue(pairKey, out var existingSeverity))
                {
                    result.AllClashList[pairKey] = Math.Max(existingSeverity, clash.SeverityMm);
                }
                else
                {
                    result.AllClashList[pairKey] = clash.SeverityMm;
                }

                // Metadata is written per element, so an element seen in several clashes ends up
                // with the file, category and ID from its last clash.
                AddElementMetadata(result, clash.Element1Uid, clash.File1, clash.Category1, clash.Element1Id);
                AddElementMetadata(result, clash.Element2Uid, clash.File2, clash.Category2, clash.Element2Id);
            }

            // This is reached when every entry was skipped.
            if (result.AllClashList.Count == 0)
            {
                errorMessage = "KlashBIM returned no usable clash pairs.";
                return false;
            }

            if (engine != null)
            {
                AddFileNames(result, engine.GetAllFileNames());
            }

            AddFileNames(result, additionalFileNames);

            // Files now also holds names added only from the engine or the extra list, so their
            // FileCategories set may not exist yet.
            foreach (var fileName in result.Files)
            {
                if (!result.FileCategories.TryGetValue(fileName, out var categories))
                {
                    categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    result.FileCategories[fileName] = categories;
                }

                categories.UnionWith(SupportedCategories);
            }

            // The requested base file counts only if it is among Files, matched
            // case-insensitively.
            if (!string.IsNullOrWhiteSpace(baseFileName) && result.Files.Contains(baseFileName))
            {
                result.BaseFiles.Add(baseFileName);
            }

            // Every kept clash adds at least one file, so Files is non-empty here and a successful
            // payload always ends with exactly one base file; the fallback takes whichever name
            // the set enumerates first.
            if (result.BaseFiles.Count == 0 && result.Files.Count > 0)
            {
                result.BaseFiles.Add(result.Files.First());
            }

            payload = result;
            return true;
        }

        public SyraVioViews.CYMEVIO CreateWindow(CymevioUiPayload payload)
        {
            return new SyraVioViews.CYMEVIO(
                payload.AllClashList,
                payload.Files,
                payload.BaseFiles,
                payload.BelongsToFile,
                payload.ElementCategory,
                payload.FileCategories,
                payload.VerifiedClashList,
                payload.Conversion);
        }

        // Add element metadata to payload - file names, categories and unique id to revit element id maps
        private static void AddElementMetadata(CymevioUiPayload payload, string elementUid, string fileName, string categoryName, long elementId)
        {
            // Blank file names are grouped under Unknown; blank categories are stored as an empty
            // string in ElementCategory but are not added to the file's category set.
            var normalizedFileName = string.IsNullOrWhiteSpace(fileName) ? "Unknown" : fileName;
            var normalizedCategory = string.IsNullOrWhiteSpace(categoryName) ? string.Empty : categoryName;

            payload.Files.Add(normalizedFileName);
            payload.BelongsToFile[elementUid] = normalizedFileName;
            payload.ElementCategory[elementUid] = normalizedCategory;
            payload.Conversion[elementUid] = elementId;

            if (!payload.FileCategories.TryGetValue(normalizedFileName, out var categories))
            {
                categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                payload.FileCategories[normalizedFileName] = categories;
            }

            if (!string.IsNullOrWhiteSpace(normalizedCategory))
            {
                categories.Add(normalizedCategory);
            }
        }

        private static void AddFileNames(CymevioUiPayload payload, IEnumerable<string>? fileNames)
        {
            // A null list does nothing, so callers can pass the optional argument straight
            // through.
            if (payload == null || fileNames == null)
            {
                return;
            }

            foreach (var fileName in fileNames)
            {
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    payload.Files.Add(fileName);
                }
            }
        }
    }
}
