/*
 * Keeps clash statuses and clash-pair bookkeeping for the clash list, and decides which model
 * elements fall inside, across or outside the section box. Stored clashes travel as (uid1, uid2,
 * status, isRan) tuples. Status text is parsed and normalized, and pairs are matched in either
 * order through CanonicalClashPair, so stored statuses can be merged onto freshly processed pairs,
 * upserted, or hidden when they were stored as Deleted. BuildRows turns those tuples into table
 * rows, dropping hidden pairs, pairs whose elements are not in GlobalData.Conversion and pairs
 * with no base model element. The section box checks share one six-value layout (MinX, MinY, MinZ,
 * MaxX, MaxY, MaxZ), and some of them write GlobalData.IsPinned or remove elements under
 * GlobalData.Gate. The rejected and hidden-deleted pair sets are static and each has its own lock,
 * while UpdatingGlobalDataForHubaroc runs the instance cleanup methods together under
 * GlobalData.Gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DataStructure.Calvefen;
using RevitPlugin.UI.Views.Samroc;
using Run;
using static Run.Command;
using static Run.GlobalData;



namespace RevitPlugin.UI.Views.Samroc.helpers
{
    /// <summary>
    /// Mixes static helpers with instance methods; the instance methods read and write only
    /// GlobalData, so any instance gives the same result.
    /// </summary>
    public class HubarocHelpers

    {

        /// <summary>
        /// One tracker is created for the process and exposed through a getter only, so every
        /// caller shares the same instance.
        /// </summary>
        public static BufferedElementChangeTracker ElementChangeTracker { get; } = new BufferedElementChangeTracker();
        /// <summary>
        /// Guards RejectedClashPairs; the rejected and hidden-deleted sets use separate locks so
        /// work on one never waits on the other.
        /// </summary>
        private static readonly object RejectedClashPairsGate = new object();
        /// <summary>
        /// Used as a set of canonical pairs: the value is always written as true and only key
        /// presence is read.
        /// </summary>
        private static readonly Dictionary<(string, string), bool> RejectedClashPairs = new Dictionary<(string, string), bool>();
        private static readonly object HiddenDeletedPairsGate = new object();
        /// <summary>
        /// Holds canonical pairs whose stored status was Deleted; CaptureHiddenDeletedPairs
        /// rebuilds it wholesale and UnhideHiddenDeletedPair removes one pair at a time.
        /// </summary>
        private static readonly HashSet<(string, string)> HiddenDeletedPairs = new HashSet<(string, string)>();
        /// <summary>
        /// The six known statuses with their display labels; FindStatusOption hands out these same
        /// instances, so each listed status is one shared object.
        /// </summary>
        public static IReadOnlyList<StatusOption> StatusOptions { get; } = new List<StatusOption>
        {
            new StatusOption { Value = Status.UnResolved, Label = "Unresolved" },
            new StatusOption { Value = Status.Approved, Label = "Approved" },
            new StatusOption { Value = Status.Resolved, Label = "Resolved" },
            new StatusOption { Value = Status.NewClash, Label = "New Clash" },
            new StatusOption { Value = Status.Deleted, Label = "Deleted" },
            new StatusOption { Value = Status.Manual, Label = "Manual" }
        };

        // Categories that cannot be modified (immovable)
        public static HashSet<string> ImmovableCategories = new HashSet<string>
        {
            "Air Terminals",
            "Columns",
            "Mechanical Equipment",
            "Structural Beam Systems",
            "Structural Columns",
            "Structural Framing",
            "Ceilings",
            "Floors",
            "Walls"
        };

        /// <summary>
        /// Returns the Deleted option when one or both clash sides are missing and null when both
        /// are present, so a null result means no status change is implied.
        /// </summary>
        public static StatusOption GetStatusForMissingClashSides(bool side1Missing, bool side2Missing)
        {
            if (side1Missing && side2Missing)
            {
                return FindStatusOption(Status.Deleted);
            }

            if (side1Missing || side2Missing)
            {
                return FindStatusOption(Status.Deleted);
            }

            return null;
        }
        /// <summary>
        /// Linear search over StatusOptions. A value not in the list still gets a fresh option
        /// labelled with the enum name, so the result is never null.
        /// </summary>
        public static StatusOption FindStatusOption(Status value)
        {
            foreach (StatusOption option in StatusOptions)
            {
                if (option.Value == value)
                {
                    return option;
                }
            }

            return new StatusOption
            {
                Value = value,
                Label = value.ToString()
            };
        }

        /// <summary>
        /// A null option becomes Unresolved; otherwise the value is looked up again so the caller
        /// gets the shared list instance.
        /// </summary>
        public static StatusOption NormalizeStatusOption(StatusOption statusOption)
        {
            return FindStatusOption(statusOption?.Value ?? Status.UnResolved);
        }

        /// <summary>
        /// Maps any enum value outside the six listed ones to UnResolved, so values read back from
        /// storage cannot bring in a status the table has no option for.
        /// </summary>
        public static Status NormalizePersistedClashStatus(Status status)
        {
            switch (status)
            {
                case Status.UnResolved:
                case Status.Approved:
                case Status.Resolved:
                case Status.NewClash:
                case Status.Deleted:
                case Status.Manual:
                    return status;
                default:
                    return Status.UnResolved;
            }
        }

        /// <summary>
        /// Combines the null fallback with the persisted-status whitelist; the merge and snapshot
        /// methods below pass stored statuses through this.
        /// </summary>
        public static StatusOption NormalizePersistedClashStatusOption(StatusOption statusOption)
        {
            return FindStatusOption(NormalizePersistedClashStatus(statusOption?.Value ?? Status.UnResolved));
        }

        /// <summary>
        /// Turns stored status text into a Status. Known spellings are matched first while ignoring
        /// case, underscores and spaces, so "New Clash", "NEW_CLASH" and "newclash" all give
        /// NewClash.
        /// </summary>
        public static Status ParseClashStatus(string storedStatus, bool isResolvedFallback = false)
        {
            if (!string.IsNullOrWhiteSpace(storedStatus))
            {
                var trimmed = storedStatus.Trim();
                // Example: " Unresolved_Clash " trims to "Unresolved_Clash" and then becomes
                // "unresolvedclash", which the switch maps to UnResolved.
                var normalized = trimmed.ToLowerInvariant().Replace("_", string.Empty).Replace(" ", string.Empty);

                switch (normalized)
                {
                    case "approved":
                        return Status.Approved;
                    case "resolved":
                        return Status.Resolved;
                    case "unresolved":
                    case "unresolvedclash":
                        return Status.UnResolved;
                    case "newclash":
                        return Status.NewClash;
                    case "deleted":
                        return Status.Deleted;
                    case "manual":
                        return Status.Manual;
                }

                // Fallback for text the switch does not know. Enum.TryParse ignores case here and
                // also accepts numeric text, so "7" parses to (Status)7;
                // NormalizePersistedClashStatus then turns any value outside the six into
                // UnResolved.
                if (Enum.TryParse<Status>(trimmed.Replace(" ", string.Empty), true, out var parsedStatus))
                {
                    return NormalizePersistedClashStatus(parsedStatus);
                }
            }

            // Null, blank or unparseable text falls back to Resolved or UnResolved depending on
            // isResolvedFallback.
            return isResolvedFallback ? Status.Resolved : Status.UnResolved;
        }

        public static StatusOption GetPersistedClashStatusOption(string storedStatus, bool isResolvedFallback = false)
        {
            return FindStatusOption(ParseClashStatus(storedStatus, isResolvedFallback));
        }

        /// <summary>
        /// Orders the two ids so (a, b) and (b, a) give the same key, which lets pairs match
        /// whichever element came first. Null becomes the empty string.
        /// </summary>
        public static (string, string) CanonicalClashPair(string uid1, string uid2)
        {
            uid1 = uid1 ?? string.Empty;
            uid2 = uid2 ?? string.Empty;

            // Order is decided ignoring case, but the strings keep their case, so the tuples
            // compare with default case-sensitive equality. Example: ("B", "a") returns ("a",
            // "B").
            return string.Compare(uid1, uid2, StringComparison.OrdinalIgnoreCase) <= 0
                ? (uid1, uid2)
                : (uid2, uid1);
        }

        /// <summary>
        /// Blank ids are ignored, so a pair with a missing side is never recorded.
        /// </summary>
        public static void RememberRejectedClashPair(string uid1, string uid2)
        {
            if (string.IsNullOrWhiteSpace(uid1) || string.IsNullOrWhiteSpace(uid2))
            {
                return;
            }

            var pair = CanonicalClashPair(uid1, uid2);
            lock (RejectedClashPairsGate)
            {
                RejectedClashPairs[pair] = true;
            }
        }

        /// <summary>
        /// Blank ids always report false, matching RememberRejectedClashPair, which never stores
        /// them.
        /// </summary>
        public static bool IsRejectedClashPair(string uid1, string uid2)
        {
            if (string.IsNullOrWhiteSpace(uid1) || string.IsNullOrWhiteSpace(uid2))
            {
                return false;
            }

            var pair = CanonicalClashPair(uid1, uid2);
            lock (RejectedClashPairsGate)
            {
                return RejectedClashPairs.ContainsKey(pair);
            }
        }

        public static void ClearRejectedClashPairs()
        {
            lock (RejectedClashPairsGate)
            {
                RejectedClashPairs.Clear();
            }
        }

        /// <summary>
        /// Replaces the hidden set with the canonical pairs of stored clashes whose normalized
        /// status is Deleted; a null sequence just clears it, and pairs with a blank side are
        /// skipped.
        /// </summary>
        public static void CaptureHiddenDeletedPairs(IEnumerable<(string uid1, string uid2, StatusOption statusOption, bool isRan)> storedClashes)
        {
            lock (HiddenDeletedPairsGate)
            {
                // Clearing and refilling happen inside one lock, so IsHiddenDeletedPair, which
                // takes the same lock, waits until the set is fully rebuilt.
                HiddenDeletedPairs.Clear();

                foreach (var pair in storedClashes ?? Enumerable.Empty<(string uid1, string uid2, StatusOption statusOption, bool isRan)>())
                {
                    if (string.IsNullOrWhiteSpace(pair.uid1) || string.IsNullOrWhiteSpace(pair.uid2))
                    {
                        continue;
                    }

                    // Normalizing first means unknown or null statuses count as UnResolved and are
                    // never hidden.
                    var normalizedStatus = NormalizePersistedClashStatusOption(pair.statusOption);
                    if (normalizedStatus?.Value != Status.Deleted)
                    {
                        continue;
                    }

                    HiddenDeletedPairs.Add(CanonicalClashPair(pair.uid1, pair.uid2));
                }
            }
        }

        /// <summary>
        /// Checked per pair by ExcludeHiddenDeletedPairs and by both full BuildRows forms; pairs
        /// with a blank side are never hidden.
        /// </summary>
        public static bool IsHiddenDeletedPair(string uid1, string uid2)
        {
            if (string.IsNullOrWhiteSpace(uid1) || string.IsNullOrWhiteSpace(uid2))
            {
                return false;
            }

            var pair = CanonicalClashPair(uid1, uid2);
            lock (HiddenDeletedPairsGate)
            {
                return HiddenDeletedPairs.Contains(pair);
            }
        }

        /// <summary>
        /// PrepareKlashBimWorkingList calls this for every returned pair, so a pair stored as
        /// Deleted that comes back is no longer skipped by IsHiddenDeletedPair.
        /// </summary>
        public static void UnhideHiddenDeletedPair(string uid1, string uid2)
        {
            if (string.IsNullOrWhiteSpace(uid1) || string.IsNullOrWhiteSpace(uid2))
            {
                return;
            }

            var pair = CanonicalClashPair(uid1, uid2);
            lock (HiddenDeletedPairsGate)
            {
                HiddenDeletedPairs.Remove(pair);
            }
        }

        public static void ClearHiddenDeletedPairs()
        {
            lock (HiddenDeletedPairsGate)
            {
                HiddenDeletedPairs.Clear();
            }
        }

        /// <summary>
        /// Takes the hidden-set lock once per pair rather than once for the whole list; a null
        /// input yields an empty list.
        /// </summary>
        public static List<(string uid1, string uid2, StatusOption statusOption, bool isRan)> ExcludeHiddenDeletedPairs(
            IEnumerable<(string uid1, string uid2, StatusOption statusOption, bool isRan)> clashes)
        {
            return clashes?
                .Where(pair => !IsHiddenDeletedPair(pair.uid1, pair.uid2))
                .ToList() ?? new List<(string, string, StatusOption, bool)>();
        }

        /// <summary>
        /// Gives every pair the same default status and isRan false; a default outside the six
        /// known statuses becomes UnResolved. Null input yields an empty list.
        /// </summary>
        public static List<(string uid1, string uid2, StatusOption statusOption, bool isRan)> BuildClashStatusPairs(
            IEnumerable<(string uid1, string uid2)> clashPairs,
            Status defaultStatus = Status.UnResolved)
        {
            var normalizedStatus = FindStatusOption(NormalizePersistedClashStatus(defaultStatus));

            return clashPairs?
                .Select(pair => (pair.uid1, pair.uid2, normalizedStatus, false))
                .ToList() ?? new List<(string, string, StatusOption, bool)>();
        }

        /// <summary>
        /// Treats presence in GlobalData.Coordinates as membership of the collected section box;
        /// both ids must be present, and a null or empty Coordinates map excludes every pair.
        /// </summary>
        public static bool AreBothElementsInCollectedSectionBox(string uid1, string uid2)
        {
            if (string.IsNullOrWhiteSpace(uid1) || string.IsNullOrWhiteSpace(uid2))
            {
                return false;
            }

            if (Run.GlobalData.Coordinates == null || Run.GlobalData.Coordinates.Count == 0)
            {
                return false;
            }

            return Run.GlobalData.Coordinates.ContainsKey(uid1)
                && Run.GlobalData.Coordinates.ContainsKey(uid2);
        }

        /// <summary>
        /// Keeps only clashes whose two elements pass AreBothElementsInCollectedSectionBox,
        /// preserving input order; null gives an empty list.
        /// </summary>
        public static List<(string uid1, string uid2, StatusOption statusOption, bool isRan)> FilterClashesToCurrentSectionBox(
            IEnumerable<(string uid1, string uid2, StatusOption statusOption, bool isRan)> clashes)
        {
            return clashes?
                .Where(pair => AreBothElementsInCollectedSectionBox(pair.uid1, pair.uid2))
                .ToList() ?? new List<(string, string, StatusOption, bool)>();
        }

        /// <summary>
        /// Produces one entry per distinct processed pair, in processed order and orientation,
        /// taking status and isRan from the stored clash with the same canonical pair; unmatched
        /// pairs get UnResolved and isRan false.
        /// </summary>
        public static List<(string uid1, string uid2, StatusOption statusOption, bool isRan)> ApplyStoredStatusesToProcessedClashes(
            IEnumerable<(string uid1, string uid2)> processedClashes,
            IEnumerable<(string uid1, string uid2, StatusOption statusOption, bool isRan)> storedClashes)
        {
            var normalizedStoredClashes = storedClashes?
                .Select(pair => (pair.uid1, pair.uid2, NormalizePersistedClashStatusOption(pair.statusOption), pair.isRan))
                .ToList() ?? new List<(string, string, StatusOption, bool)>();

            // When storage holds the same pair more than once, in either order, the first
            // occurrence supplies the status and isRan.
            var storedStatusLookup = normalizedStoredClashes
                .GroupBy(pair => CanonicalClashPair(pair.uid1, pair.uid2))
                .ToDictionary(
                    group => group.Key,
                    group => (group.First().Item3, group.First().isRan));

            var mergedClashes = new List<(string, string, StatusOption, bool)>();
            var seenPairs = new HashSet<(string, string)>();

            foreach (var pair in processedClashes ?? Enumerable.Empty<(string uid1, string uid2)>())
            {
                var canonicalPair = CanonicalClashPair(pair.uid1, pair.uid2);
                // A processed pair that repeats, even reversed, is dropped after its first
                // appearance. Example: processed (A,B), (B,A), (C,D) gives two entries, (A,B) and
                // (C,D).
                if (!seenPairs.Add(canonicalPair))
                {
                    continue;
                }

                var statusOption = storedStatusLookup.TryGetValue(canonicalPair, out var storedData)
                    ? storedData.Item1
                    : FindStatusOption(Status.UnResolved);
                var isRan = storedStatusLookup.TryGetValue(canonicalPair, out var data) ? data.isRan : false;

                mergedClashes.Add((pair.uid1, pair.uid2, statusOption, isRan));
            }

            return mergedClashes;
        }

        /// <summary>
        /// Prepares a freshly returned list of pairs: each pair is unhidden, stored statuses are
        /// applied, and any pair whose stored status was Deleted is reset to UnResolved while
        /// keeping its isRan flag.
        /// </summary>
        public static List<(string uid1, string uid2, StatusOption statusOption, bool isRan)> PrepareKlashBimWorkingList(
            IEnumerable<(string uid1, string uid2)> klashBimPairs,
            IEnumerable<(string uid1, string uid2, StatusOption statusOption, bool isRan)> storedClashes)
        {
            var returnedPairs = klashBimPairs?.ToList() ?? new List<(string uid1, string uid2)>();

            // Unhiding runs before anything filters the list, so BuildRows, which skips hidden
            // pairs, will show pairs stored as Deleted once they are returned again.
            foreach (var pair in returnedPairs)
            {
                UnhideHiddenDeletedPair(pair.uid1, pair.uid2);
            }

            var unresolvedStatus = FindStatusOption(Status.UnResolved);
            var preparedClashes = ApplyStoredStatusesToProcessedClashes(returnedPairs, storedClashes);

            for (var index = 0; index < preparedClashes.Count; index++)
            {
                var pair = preparedClashes[index];
                if (pair.statusOption?.Value != Status.Deleted)
                {
                    continue;
                }

                // Tuples are values, so the list slot is reassigned with a new tuple rather than
                // edited in place.
                preparedClashes[index] = (pair.uid1, pair.uid2, unresolvedStatus, pair.isRan);
            }

            return preparedClashes;
        }

        /// <summary>
        /// Returns processed pairs with their stored statuses first, then appends each stored clash
        /// whose pair was not processed. Example: processed (A,B) with stored (B,A) Approved and
        /// (C,D) Deleted gives (A,B) Approved followed by (C,D) Deleted.
        /// </summary>
        public static List<(string uid1, string uid2, StatusOption statusOption, bool isRan)> MergeProcessedClashesWithStoredStatuses(
            IEnumerable<(string uid1, string uid2)> processedClashes,
            IEnumerable<(string uid1, string uid2, StatusOption statusOption, bool isRan)> storedClashes)
        {
            // The same normalization runs again inside ApplyStoredStatusesToProcessedClashes;
            // applying it twice gives the same option.
            var normalizedStoredClashes = storedClashes?
                .Select(pair => (pair.uid1, pair.uid2, NormalizePersistedClashStatusOption(pair.statusOption), pair.isRan))
                .ToList() ?? new List<(string, string, StatusOption, bool)>();

            var mergedClashes = ApplyStoredStatusesToProcessedClashes(processedClashes, normalizedStoredClashes);
            // Seeded with the processed pairs, so Add returning false below skips both pairs
            // already processed and later repeats within storage.
            var processedPairSet = new HashSet<(string, string)>(
                mergedClashes.Select(pair => CanonicalClashPair(pair.uid1, pair.uid2)));

            foreach (var storedClash in normalizedStoredClashes)
            {
                var storedPair = CanonicalClashPair(storedClash.uid1, storedClash.uid2);
                if (!processedPairSet.Add(storedPair))
                {
                    continue;
                }

                mergedClashes.Add(storedClash);
            }

            return mergedClashes;
        }

        /// <summary>
        /// Reads each non-null row's ids, current status and isRan flag back into the tuple form
        /// used by the merge methods, normalizing the status on the way.
        /// </summary>
        public static List<(string uid1, string uid2, StatusOption statusOption, bool isRan)> SnapshotClashRows(
            IEnumerable<CalvefenMainRow> rows)
        {
            return rows?
                .Where(row => row != null)
                .Select(row => (row.Element1UID, row.Element2UID, NormalizePersistedClashStatusOption(row.StatusCurrent), row.IsRan))
                .ToList() ?? new List<(string, string, StatusOption, bool)>();
        }

        /// <summary>
        /// Existing entries keep their positions; an incoming clash overwrites the entry with the
        /// same canonical pair, including its orientation, and unmatched ones are appended. Blank
        /// ids are skipped only for incoming items.
        /// </summary>
        public static List<(string uid1, string uid2, StatusOption statusOption, bool isRan)> UpsertClashStatuses(
            IEnumerable<(string uid1, string uid2, StatusOption statusOption, bool isRan)> existing,
            IEnumerable<(string uid1, string uid2, StatusOption statusOption, bool isRan)> incoming)
        {
            var merged = existing?
                .Select(pair => (pair.uid1, pair.uid2, NormalizePersistedClashStatusOption(pair.statusOption), pair.isRan))
                .ToList() ?? new List<(string, string, StatusOption, bool)>();
            var indexByPair = new Dictionary<(string, string), int>();

            for (var index = 0; index < merged.Count; index++)
            {
                var existingPair = CanonicalClashPair(merged[index].uid1, merged[index].uid2);
                // If existing already contains a pair twice, only the first copy is indexed and
                // can be updated; the later copy stays as it is.
                if (!indexByPair.ContainsKey(existingPair))
                {
                    indexByPair[existingPair] = index;
                }
            }

            foreach (var pair in incoming ?? Enumerable.Empty<(string, string, StatusOption, bool)>())
            {
                if (string.IsNullOrWhiteSpace(pair.uid1) || string.IsNullOrWhiteSpace(pair.uid2))
                {
                    continue;
                }

                var normalized = (pair.uid1, pair.uid2, NormalizePersistedClashStatusOption(pair.statusOption), pair.isRan);
                var canonicalPair = CanonicalClashPair(normalized.uid1, normalized.uid2);

                if (indexByPair.TryGetValue(canonicalPair, out var existingIndex))
                {
                    merged[existingIndex] = normalized;
                    continue;
                }

                // Registering the new index lets a later incoming repeat overwrite this appended
                // entry instead of adding another.
                indexByPair[canonicalPair] = merged.Count;
                merged.Add(normalized);
            }

            return merged;
        }

        /// <summary>
        /// Picks one category for a clash by priority, testing both elements at each level:
        /// drainage or sloped pipes, then ducts, pipes, cable trays, mechanical equipment, else
        /// Other. Example: a duct against a pipe gives Ducts because ducts are tested first.
        /// </summary>
        public static string GetClashCategory(string uid1, string uid2)
        {
            if (IsDrainageOrPinnedSlopePipe(uid1) || IsDrainageOrPinnedSlopePipe(uid2))
            {
                return "Drainage";
            }

            var category1 = GetElementCategory(uid1);
            var category2 = GetElementCategory(uid2);

            if (IsDuctCategory(category1) || IsDuctCategory(category2))
            {
                return "Ducts";
            }

            if (IsPipeCategory(category1) || IsPipeCategory(category2))
            {
                return "Pipes";
            }

            if (IsCableTrayCategory(category1) || IsCableTrayCategory(category2))
            {
                return "Cable Trays";
            }

            if (IsMechanicalEquipmentCategory(category1) || IsMechanicalEquipmentCategory(category2))
            {
                return "Mechanical Equipment";
            }

            return "Other";
        }

        /// <summary>
        /// True when the id is in GlobalData.ImmovablePipes or GlobalData.slopedPipes; these are
        /// the elements that make a clash report as Drainage.
        /// </summary>
        private static bool IsDrainageOrPinnedSlopePipe(string uid)
        {
            return !string.IsNullOrWhiteSpace(uid)
                && (Run.GlobalData.ImmovablePipes.Contains(uid) || Run.GlobalData.slopedPipes.Contains(uid));
        }

        /// <summary>
        /// Blank or unknown ids give the empty string, which matches none of the category tests
        /// below.
        /// </summary>
        private static string GetElementCategory(string uid)
        {
            return string.IsNullOrWhiteSpace(uid) || !Run.GlobalData.Categories.TryGetValue(uid, out var category)
                ? string.Empty
                : category;
        }

        // Method to check if element is immovable
        public static bool IsImmovable(string uid)
        {
            // Null or uncategorized ids are not immovable. A known element is immovable when its
            // category is in ImmovableCategories, when it is not a base model element, or when it
            // is a drainage or sloped pipe.
            return uid == null || !Run.GlobalData.Categories.ContainsKey(uid)
                ? false
                : ImmovableCategories.Contains(Run.GlobalData.Categories[uid]) || !Run.GlobalData.BaseModelElements.Contains(uid) || IsDrainageOrPinnedSlopePipe(uid);
        }

        /// <summary>
        /// Category names are compared exactly, including case.
        /// </summary>
        private static bool IsDuctCategory(string category)
        {
            return category == "Ducts"
                || category == "Duct Fittings"
                || category == "Duct Accessories"
                || category == "Air Terminals"
                || category == "Flex Ducts";
        }

        private static bool IsPipeCategory(string category)
        {
            return category == "Pipes"
                || category == "Pipe Fittings"
                || category == "Pipe Accessories"
                || category == "Sprinklers";
        }

        private static bool IsCableTrayCategory(string category)
        {
            return category == "Cable Trays" || category == "Cable Tray Fittings";
        }

        private static bool IsMechanicalEquipmentCategory(string category)
        {
            return category == "Mechanical Equipment";
        }

/// <summary>
/// Maps the element's bounding box into the section box's own coordinates and returns true only
/// when it lies wholly outside. An element straddling the boundary is marked pinned in
/// GlobalData.IsPinned as a side effect and still returns false.
/// </summary>
public static bool IsElementOutsideActualSectionBox(Element element, Transform modelToHostTransform, BoundingBoxXYZ sectionBox)
    {
        // Missing input is treated as outside.
        if (element == null || sectionBox == null)
        {
            return true;
        }

        // A null view asks Revit for the model bounding box; an element without one counts as
        // outside.
        var elementBox = element.get_BoundingBox(null);
        if (elementBox == null)
        {
            return true;
        }

        // Each transform defaults to identity; points go from element box space to host space and
        // then into section box space through the inverse of the section box transform.
        var elementBoxTransform = elementBox.Transform ?? Transform.Identity;
        var modelToHost = modelToHostTransform ?? Transform.Identity;
        var sectionBoxTransform = sectionBox.Transform ?? Transform.Identity;
        var hostToSection = sectionBoxTransform.Inverse;

        var min = elementBox.Min;
        var max = elementBox.Max;
        // All eight corners are transformed because after rotation any corner can become an
        // extreme, and the new bounds are taken over all of them.
        var transformedCorners = new List<XYZ>
        {
            new XYZ(min.X, min.Y, min.Z),
            new XYZ(min.X, min.Y, max.Z),
            new XYZ(min.X, max.Y, min.Z),
            new XYZ(min.X, max.Y, max.Z),
            new XYZ(max.X, min.Y, min.Z),
            new XYZ(max.X, min.Y, max.Z),
            new XYZ(max.X, max.Y, min.Z),
            new XYZ(max.X, max.Y, max.Z),
        }.Select(p => elementBoxTransform.OfPoint(p))
         .Select(p => modelToHost.OfPoint(p))
         .Select(p => hostToSection.OfPoint(p))
         .ToList();

        var transformedMinX = transformedCorners.Min(p => p.X);
        var transformedMinY = transformedCorners.Min(p => p.Y);
        var transformedMinZ = transformedCorners.Min(p => p.Z);
        var transformedMaxX = transformedCorners.Max(p => p.X);
        var transformedMaxY = transformedCorners.Max(p => p.Y);
        var transformedMaxZ = transformedCorners.Max(p => p.Z);

        // Outside means separated on at least one axis; the comparisons are strict, so touching
        // faces do not count as outside. Example: element X range 10..12 against section box Max.X
        // 10 is not outside on X, since 10 > 10 is false.
        var fullyOutside = transformedMaxX < sectionBox.Min.X
            || transformedMinX > sectionBox.Max.X
            || transformedMaxY < sectionBox.Min.Y
            || transformedMinY > sectionBox.Max.Y
            || transformedMaxZ < sectionBox.Min.Z
            || transformedMinZ > sectionBox.Max.Z;

        if (!fullyOutside)
        {
            // Inclusive on all six sides, so an element exactly filling the box is inside and is
            // not pinned.
            var fullyInside = transformedMinX >= sectionBox.Min.X
                && transformedMaxX <= sectionBox.Max.X
                && transformedMinY >= sectionBox.Min.Y
                && transformedMaxY <= sectionBox.Max.Y
                && transformedMinZ >= sectionBox.Min.Z
                && transformedMaxZ <= sectionBox.Max.Z;

            if (!fullyInside)
            {
                // Consider this element as pinned
                GlobalData.IsPinned[element.UniqueId] = 1;
                InputOutput.Log($"Element {element.UniqueId} is pinned because it intersects the actual section box.");
            }
        }

        return fullyOutside;
    }

    /// <summary>
    /// Uses the global section box and the transform stored for the element's document in
    /// GlobalData.Instances, or identity when none is stored. Throws when SectionBoxInstance is not
    /// set, so it must be initialized first.
    /// </summary>
    public static bool IsElementOutsideGlobalSectionBox(Element element)
    {
        if (GlobalData.SectionBoxInstance == null)
        {
            throw new Exception("Section box instance is not initialized");
        }

        return IsElementOutsideActualSectionBox(
            element,
            GlobalData.Instances != null && GlobalData.Instances.TryGetValue(element.Document, out var transform)
                ? transform
                : Transform.Identity,
            GlobalData.SectionBoxInstance);
    }

    /// <summary>
    /// Variant that reads section box bounds from a six-key dictionary. Any failure, including a
    /// missing key, is caught and reported as outside.
    /// </summary>
    public static bool IsElementOutsideSectionBox(Element element, Transform transform, Dictionary<string, double> sectionBoxBbox)
    {
        try
        {
            if (element == null || transform == null || sectionBoxBbox == null)
            {
                return true;
            }

            // GetBoundingBox2 must return six values in the MinX..MaxZ layout; anything else
            // counts as outside.
            var bbox = GetBoundingBox2(element, transform);
            if (bbox == null || bbox.Length != 6)
            {
                return true;
            }

            double[] sectionBox =
            {
                sectionBoxBbox["MinX"], sectionBoxBbox["MinY"], sectionBoxBbox["MinZ"],
                sectionBoxBbox["MaxX"], sectionBoxBbox["MaxY"], sectionBoxBbox["MaxZ"]
            };

            var intersects = IsIntersectsWithSectionBox(sectionBox, bbox);
            var containsFully = IsFullyContainedWithSectionBox(sectionBox, bbox);
            // One helper needs overlap without containment and the other overlap with containment,
            // so this is true exactly when the boxes do not strictly overlap; boxes sharing only a
            // face are outside.
            return !intersects && !containsFully;
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Checks one element box against the global bounds: a box crossing the boundary is pinned and
    /// kept (false), a box with no strict overlap is removed from GlobalData and
    /// BaseFileDeConversion (true), and a box fully inside is kept unchanged (false). Without
    /// usable bounds nothing happens.
    /// </summary>
    public static bool ApplySectionBoxPinningAndRemoval(string uniqueId, int elementId, double[] bbox)
    {
        if (!TryGetSectionBoxBoundingBox(out var sectionBoxBbox))
        {
            return false;
        }

        if (IsIntersectsWithSectionBox(sectionBoxBbox, bbox))
        {
            GlobalData.IsPinned[uniqueId] = 1;
            InputOutput.Log($"Element {uniqueId} is pinned WITH bounding box {bbox[0]} {bbox[1]} {bbox[2]} {bbox[3]} {bbox[4]} {bbox[5]}");
            return false;
        }
        else if (!IsFullyContainedWithSectionBox(sectionBoxBbox, bbox))
        {
            InputOutput.Log($"Element {uniqueId} is not fully contained with section box {bbox[0]} {bbox[1]} {bbox[2]} {bbox[3]} {bbox[4]} {bbox[5]}");
            // Both removals happen under GlobalData.Gate, so other code holding that lock never
            // sees the element in one map but not the other.
            lock (GlobalData.Gate)
            {
                GlobalData.RemoveElement(uniqueId);
                GlobalData.BaseFileDeConversion.Remove(elementId);
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Decides whether an element is skipped. Without section box bounds, or with unusable ones,
    /// nothing is skipped; a missing or malformed element box, or one whose first value is
    /// double.MaxValue, is skipped.
    /// </summary>
    public static bool ShouldSkipElementForSectionBox(string uniqueId, int elementId, double[] bbox)
    {
        // If SectionBoxBbox is null, this is comprehensive analysis without section box. Skip validation.
        if (GlobalData.SectionBoxBbox == null)
        {
            return false;
        }
        if (!TryGetSectionBoxBoundingBox(out var sectionBoxBbox))
        {
            return false;
        }

        if (bbox == null || bbox.Length != 6 || bbox[0] == double.MaxValue)
        {
            return true;
        }

        // Elements wholly outside are skipped here without being removed from GlobalData.
        if (!IsIntersectsWithSectionBox(sectionBoxBbox, bbox) && !IsFullyContainedWithSectionBox(sectionBoxBbox, bbox))
        {
            InputOutput.Log($"Element {uniqueId} {elementId} is outside section box");
            return true;
        }

        // By now the box overlaps the section box, so this call pins it if it crosses the boundary
        // and returns false.
        return ApplySectionBoxPinningAndRemoval(uniqueId, elementId, bbox);
    }

    /// <summary>
    /// Copies the global bounds into the six-value array the other helpers expect; fails with a log
    /// entry when the map is null, a key is missing, or a value is NaN or infinite.
    /// </summary>
    public static bool TryGetSectionBoxBoundingBox(out double[] sectionBoxBbox)
    {
        sectionBoxBbox = null;

        if (GlobalData.SectionBoxBbox == null)
        {
            InputOutput.Log("[TryGetSectionBoxBoundingBox] Section box bounds are not initialized.");
            return false;
        }

        string[] requiredKeys = { "MinX", "MinY", "MinZ", "MaxX", "MaxY", "MaxZ" };
        foreach (var key in requiredKeys)
        {
            if (!GlobalData.SectionBoxBbox.TryGetValue(key, out var value))
            {
                InputOutput.Log($"[TryGetSectionBoxBoundingBox] Missing section box bound '{key}'.");
                return false;
            }

            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                InputOutput.Log($"[TryGetSectionBoxBoundingBox] Section box bound '{key}' is not finite.");
                return false;
            }
        }

        sectionBoxBbox = new[]
        {
            GlobalData.SectionBoxBbox["MinX"],
            GlobalData.SectionBoxBbox["MinY"],
            GlobalData.SectionBoxBbox["MinZ"],
            GlobalData.SectionBoxBbox["MaxX"],
            GlobalData.SectionBoxBbox["MaxY"],
            GlobalData.SectionBoxBbox["MaxZ"]
        };

        return true;
    }

    // --- Helper functions for intersection and containment ---
    public static bool IsIntersectsWithSectionBox(double[] sectionBoxBbox, double[] bbox)
    {
        // True only for a box that overlaps the section box without lying wholly inside it, that
        // is, one crossing the boundary. Invalid input or any exception yields false.
        try
        {
            if (!TryNormalizeBoundingBox(sectionBoxBbox, out var normalizedSectionBox, "section box") ||
                !TryNormalizeBoundingBox(bbox, out var normalizedElementBox, "element"))
            {
                return false;
            }

            var intersects = AreBoundingBoxesIntersecting(normalizedSectionBox, normalizedElementBox);
            var fullyContained = IsBoundingBoxFullyContained(normalizedSectionBox, normalizedElementBox);

            // Example: section box 0..10 on each axis and an element spanning 8..12 on X and 1..2
            // on Y and Z overlaps but sticks out on X, so this returns true.
            return intersects && !fullyContained;
        }
        catch (Exception ex)
        {
            InputOutput.Log($"[{MethodBase.GetCurrentMethod().Name}] Failed to evaluate section box intersection: {ex}");
            return false;
        }
    }

    /// <summary>
    /// True only for a box that overlaps and lies wholly inside; together with
    /// IsIntersectsWithSectionBox this splits overlapping boxes into crossing and contained ones.
    /// </summary>
    public static bool IsFullyContainedWithSectionBox(double[] sectionBoxBbox, double[] bbox)
    {
        try
        {
            if (!TryNormalizeBoundingBox(sectionBoxBbox, out var normalizedSectionBox, "section box") ||
                !TryNormalizeBoundingBox(bbox, out var normalizedElementBox, "element"))
            {
                return false;
            }

            var intersects = AreBoundingBoxesIntersecting(normalizedSectionBox, normalizedElementBox);
            var fullyContained = IsBoundingBoxFullyContained(normalizedSectionBox, normalizedElementBox);

            return intersects && fullyContained;
        }
        catch (Exception ex)
        {
            InputOutput.Log($"[{MethodBase.GetCurrentMethod().Name}] Failed to evaluate section box containment: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Rejects arrays that are null, not six long or holding NaN or infinity, then reorders each
    /// axis so the first three values are minima. Example: [5, 0, 0, 1, 2, 3] becomes [1, 0, 0, 5,
    /// 2, 3].
    /// </summary>
    private static bool TryNormalizeBoundingBox(double[] source, out double[] normalized, string label)
    {
        normalized = null;

        if (source == null || source.Length != 6)
        {
            InputOutput.Log($"[{MethodBase.GetCurrentMethod().Name}] Invalid {label} bounds. Expected 6 values.");
            return false;
        }

        if (source.Any(double.IsNaN) || source.Any(double.IsInfinity))
        {
            InputOutput.Log($"[{MethodBase.GetCurrentMethod().Name}] {label} bounds contain non-finite values.");
            return false;
        }

        normalized = new double[6];
        for (var axis = 0; axis < 3; axis++)
        {
            normalized[axis] = Math.Min(source[axis], source[axis + 3]);
            normalized[axis + 3] = Math.Max(source[axis], source[axis + 3]);
        }

        return true;
    }

    /// <summary>
    /// Strict per-axis overlap on normalized boxes; boxes sharing only a face do not intersect.
    /// Example: X ranges 0..10 and 10..12 fail because 10 &lt;= 10.
    /// </summary>
    private static bool AreBoundingBoxesIntersecting(double[] first, double[] second)
    {
        for (var axis = 0; axis < 3; axis++)
        {
            if (first[axis + 3] <= second[axis] || second[axis + 3] <= first[axis])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Inclusive containment on normalized boxes, so equal bounds count as contained.
    /// </summary>
    private static bool IsBoundingBoxFullyContained(double[] container, double[] candidate)
    {
        for (var axis = 0; axis < 3; axis++)
        {
            if (container[axis] > candidate[axis] || container[axis + 3] < candidate[axis + 3])
            {
                return false;
            }
        }

        return true;
    }

        

        /// <summary>
        /// Replaces infinities in the GlobalData slope maps with double.MaxValue or
        /// double.MinValue, and infinities or NaN in coordinate maps and oriented boxes, where NaN
        /// becomes 0. Any exception is logged and rethrown carrying only its message.
        /// </summary>
        public void CleanUpInfinity()
        {
            try
            {
                // Looping over a ToList copy lets the loop write back into the same dictionary;
                // NaN slopes are left as they are.
                foreach (var kvp in GlobalData.ElementSlope.ToList())
                {
                    if (kvp.Value == double.PositiveInfinity)
                        GlobalData.ElementSlope[kvp.Key] = double.MaxValue;
                    else if (kvp.Value == double.NegativeInfinity)
                        GlobalData.ElementSlope[kvp.Key] = double.MinValue;
                }

                foreach (var kvp in GlobalData.XYSlopes.ToList())
                {
                    if (kvp.Value == double.PositiveInfinity)
                        GlobalData.XYSlopes[kvp.Key] = double.MaxValue;
                    else if (kvp.Value == double.NegativeInfinity)
                        GlobalData.XYSlopes[kvp.Key] = double.MinValue;
                }

                foreach (var kvp in GlobalData.Coordinates.ToList())
                {
                    bool modified = false;
                    // The inner map is copied and written back only when something changed, so
                    // unchanged entries keep their original dictionary.
                    var modifiedDict = new Dictionary<string, double>(kvp.Value);

                    foreach (var innerKey in modifiedDict.Keys.ToList())
                    {
                        if (double.IsInfinity(modifiedDict[innerKey]) || double.IsNaN(modifiedDict[innerKey]))
                        {
                            // Example: {X: +Infinity, Y: NaN} becomes {X: double.MaxValue, Y: 0}.
                            modifiedDict[innerKey] = modifiedDict[innerKey] == double.PositiveInfinity
                                ? double.MaxValue
                                : (modifiedDict[innerKey] == double.NegativeInfinity ? double.MinValue : 0);
                            modified = true;
                        }
                    }

                    if (modified)
                        GlobalData.Coordinates[kvp.Key] = modifiedDict;
                }

                // Oriented boxes are cleaned in place through their lists, so nothing is
                // reassigned.
                foreach (var kvp in GlobalData.ElementOBBs.ToList())
                {
                    if (kvp.Value != null)
                    {
                        CleanOBB(kvp.Value);
                    }
                }

                InputOutput.Log("CleanUpInfinity completed successfully");
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in CleanUpInfinity: " + ex.Message);
                throw new Exception("Error in CleanUpInfinity: " + ex.Message);
            }
        }

        private void CleanOBB(OBBSerializable obb)
        {
            if (obb.Center != null) CleanList(obb.Center);
            if (obb.HalfLengths != null) CleanList(obb.HalfLengths);
            if (obb.Axes != null)
            {
                foreach (var axis in obb.Axes)
                {
                    if (axis != null) CleanList(axis);
                }
            }
        }

        /// <summary>
        /// Same replacement as for coordinates: +Infinity to double.MaxValue, -Infinity to
        /// double.MinValue, NaN to 0.
        /// </summary>
        private void CleanList(List<double> values)
        {
            if (values == null) return;

            for (int i = 0; i < values.Count; i++)
            {
                if (double.IsInfinity(values[i]) || double.IsNaN(values[i]))
                {
                    values[i] = values[i] == double.PositiveInfinity
                        ? double.MaxValue
                        : (values[i] == double.NegativeInfinity ? double.MinValue : 0);
                }
            }
        }

        /// <summary>
        /// Marks each element with coordinates that is not a base model element as pinned; existing
        /// pins stay set.
        /// </summary>
        private void PinElementsNotInBaseFile()
        {
            try
            {
                foreach (var item in GlobalData.Coordinates)
                {
                    if (!GlobalData.BaseModelElements.Contains(item.Key))
                        GlobalData.IsPinned[item.Key] = 1;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error in PinElementsNotInBaseFile: " + ex.Message);
            }
        }


        /// <summary>
        /// Runs the cleanup, pins non-base elements and rebuilds BaseFileDeConversion as an element
        /// id to unique id map for base model elements, all under GlobalData.Gate.
        /// </summary>
        public void UpdatingGlobalDataForHubaroc()
        {
            try
            {
                lock (GlobalData.Gate)
                {
                    CleanUpInfinity();
                    PinElementsNotInBaseFile();

                    // Cleared first so entries from earlier runs or removed elements do not
                    // linger.
                    GlobalData.BaseFileDeConversion.Clear();
                    foreach (var uid in GlobalData.BaseModelElements)
                    {
                        if (GlobalData.Conversion.TryGetValue(uid, out var elementId))
                        {
                            // When two base elements share an element id, the one met first in
                            // BaseModelElements is kept and the other is logged and skipped. Base
                            // elements missing from Conversion are left out.
                            if (GlobalData.BaseFileDeConversion.TryGetValue(elementId, out var existingUid) && existingUid != uid)
                            {
                                InputOutput.Log($"Duplicate ElementId {elementId}: keeping {existingUid}, skipping {uid}");
                                continue;
                            }

                            GlobalData.BaseFileDeConversion[elementId] = uid;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in SantizeGlobalDataForHubaroc: " + ex.Message + "\n" + ex.StackTrace);
                throw new Exception("Error in SantizeGlobalDataForHubaroc: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns uid-based clash tuples into table rows. Each pair is checked in order: hidden as
        /// deleted, both uids in GlobalData.Conversion, then at least one uid a base model element;
        /// rejected pairs are only counted for the log. A null list throws and is rethrown with
        /// only the message.
        /// </summary>
        public static List<CalvefenMainRow> BuildRows(List<(string element1, string element2, StatusOption statusOption, bool isRan)> elementIds)
        {
            try
            {
                var ret = new List<CalvefenMainRow>();
                int rn = 1;
                int missingElementCount = 0;
                int noBaseElementCount = 0;
                int hiddenDeletedCount = 0;

                foreach (var (element1, element2, statusOption, isRan) in elementIds)
                {
                    var normalizedStatus = NormalizeStatusOption(statusOption);

                    // Skip pairs that Huabrock previously deleted in the open viewpoint.
                    if (IsHiddenDeletedPair(element1, element2))
                    {
                        hiddenDeletedCount++;
                        continue;
                    }

                    // get element ids from unique ids
                    if (Run.GlobalData.Conversion.TryGetValue(element1, out var elementId1) &&
                        Run.GlobalData.Conversion.TryGetValue(element2, out var elementId2))
                    {
                        // if atleast one element is base file element, add to HUD
                        if (Run.GlobalData.BaseModelElements.Contains(element1) || Run.GlobalData.BaseModelElements.Contains(element2))
                        {

                            var row = new CalvefenMainRow()
                            .AddUniqueId1(element1)
                            .AddUniqueId2(element2)
                            .AddElement1Id(elementId1)
                            .AddElement2Id(elementId2)
                            .AddElement1VID(element1)
                            .AddElement2VID(element2);

                            // Row numbers count only emitted rows and start at 1. Example: three
                            // pairs where the second has an unknown uid give rows numbered 1 and
                            // 2.
                            row.RowNumber = rn++;
                            row.ClashCategory = GetClashCategory(element1, element2);
                            // The status was normalized above, so a null option shows as
                            // Unresolved.
                            row.ChangeStatus(normalizedStatus);
                            row.IsRan = isRan;
                            ret.Add(row);
                        }
                        else
                        {
                            noBaseElementCount++;
                        }
                    }
                    else
                    {
                        missingElementCount++;
                    }
                }

                // Every input pair lands in exactly one bucket, so rows plus the three skip counts
                // equal the input count.
                Run.InputOutput.Log($"HubarocHelpers.BuildRows UID summary: input clashes={elementIds.Count}, HUD rows={ret.Count}, skipped missing/filtered elements={missingElementCount}, skipped no base model element={noBaseElementCount}, skipped imported deleted={hiddenDeletedCount}");
                return ret;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in BuildRows: " + ex.Message);
            }
        }

        /// <summary>
        /// Same as the four-value form with isRan false for every pair.
        /// </summary>
        public static List<CalvefenMainRow> BuildRows(List<(string element1, string element2, StatusOption statusOption)> elementIds)
        {
            return BuildRows(elementIds
                .Select(x => (x.element1, x.element2, x.statusOption, false))
                .ToList());
        }

        /// <summary>
        /// Element-id variant: ids are mapped back to uids through an inverted Conversion and then
        /// filtered as above, except that the hidden check comes after resolution, so an
        /// unresolvable pair counts as missing even if hidden.
        /// </summary>
        public static List<CalvefenMainRow> BuildRows(List<(int element1, int element2, StatusOption statusOption, bool isRan)> elementIds)
        {
            try
            {
                var ret = new List<CalvefenMainRow>();

                // invert the Conversion dictionary once
                var elementIdToUid = new Dictionary<long, string>();
                // If two uids share an element id, the one enumerated last wins in this inverted
                // map.
                foreach (var kv in Run.GlobalData.Conversion)
                    elementIdToUid[kv.Value] = kv.Key;

                int rn = 1;
                int missingElementCount = 0;
                int noBaseElementCount = 0;
                int hiddenDeletedCount = 0;

                foreach (var (element1, element2, statusOption, isRan) in elementIds)
                {
                    var normalizedStatus = NormalizeStatusOption(statusOption);

                    if (elementIdToUid.TryGetValue(element1, out var uid1) &&
                        elementIdToUid.TryGetValue(element2, out var uid2))
                    {
                        if (IsHiddenDeletedPair(uid1, uid2))
                        {
                            hiddenDeletedCount++;
                        }
                        else if (Run.GlobalData.BaseModelElements.Contains(uid1) || Run.GlobalData.BaseModelElements.Contains(uid2))
                        {
                            // Element ids come straight from the input, while the uids come from
                            // the inverted map.
                            var row = new CalvefenMainRow()
                                .AddUniqueId1(uid1)
                                .AddUniqueId2(uid2)
                                .AddElement1Id(element1)
                                .AddElement2Id(element2)
                                .AddElement1VID(uid1)
                                .AddElement2VID(uid2);

                            row.RowNumber = rn++;
                            row.ClashCategory = GetClashCategory(uid1, uid2);
                            row.ChangeStatus(normalizedStatus);
                            row.IsRan = isRan;
                            ret.Add(row);
                        }
                        else
                        {
                            noBaseElementCount++;
                        }
                    }
                    else
                    {
                        missingElementCount++;
                    }
                }

                Run.InputOutput.Log($"HubarocHelpers.BuildRows ID summary: input clashes={elementIds.Count}, HUD rows={ret.Count}, skipped missing/filtered elements={missingElementCount}, skipped no base model element={noBaseElementCount}, skipped imported deleted={hiddenDeletedCount}");
                return ret;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in BuildRows: " + ex.Message);
            }
        }

        /// <summary>
        /// Same as the four-value id form with isRan false for every pair.
        /// </summary>
        public static List<CalvefenMainRow> BuildRows(List<(int element1, int element2, StatusOption statusOption)> elementIds)
        {
            return BuildRows(elementIds
                .Select(x => (x.element1, x.element2, x.statusOption, false))
                .ToList());
        }
    }
}
