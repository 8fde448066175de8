/*
 * Merges several project configuration JSON files into one configuration. Files are read and
 * deserialized first, and TryReadSources can turn them into picker rows whose configs and chosen
 * indexes later go to Merge. Merge copies the top-level and clearance settings of one chosen
 * source into a fresh configuration. It then walks the sources in list order and unions their
 * grouping, clash, MHAT, deleted-element error log and pin lists, so the first occurrence of a
 * duplicate wins. Kept and dropped counts go into a shared stats object that is logged, and totals
 * and timestamps are recomputed from the merged content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RevitPlugin.UI.Views.Samroc.helpers;
using RevitPlugin_Solvivo_rest.data.dto;

namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    /// <summary>
    /// Union-merges multiple full ProjectConfiguration JSON files into one.
    /// Duplicate-ID deduping per layer; primary clearance settings; per-feature source selection.
    /// </summary>
    public class ProjectConfigurationMergeStats
    {
        /// <summary>
        /// Counts the non-null configurations that Merge actually used, which can be fewer than the
        /// paths or list entries given.
        /// </summary>
        public int SourceFileCount { get; set; }
        public int GroupingKept { get; set; }
        /// <summary>
        /// Also counts groups dropped because they have neither a group id nor any usable member
        /// id.
        /// </summary>
        public int GroupingDeduped { get; set; }
        public int ClashPairsKept { get; set; }
        /// <summary>
        /// Derived after the union as raw source pair total minus kept pairs; for example 10 source
        /// pairs leaving 7 in the ledger gives 3.
        /// </summary>
        public int ClashPairsDeduped { get; set; }
        public int MhatPairsKept { get; set; }
        /// <summary>
        /// Covers only the current-run error entries, including ones skipped for a blank or "0"
        /// key; the three element-pair lists are not counted.
        /// </summary>
        public int MhatPairsDeduped { get; set; }
        public int ErrorLogKept { get; set; }
        /// <summary>
        /// Null rows are counted here too, alongside rows that intersect an already kept row.
        /// </summary>
        public int ErrorLogDeduped { get; set; }
        public int PinsKept { get; set; }
        /// <summary>
        /// Counts repeated pins only; zero pins are skipped without being counted anywhere.
        /// </summary>
        public int PinsDeduped { get; set; }

        /// <summary>
        /// Builds the single-line text that Merge writes to the log; the closing sentence is fixed
        /// text and is printed whatever the counts are.
        /// </summary>
        public string FormatSummary()
        {
            return $"Merged {SourceFileCount} config(s): " +
                   $"grouping {GroupingKept} (removed {GroupingDeduped} duplicates), " +
                   $"clashes {ClashPairsKept} (removed {ClashPairsDeduped} duplicates), " +
                   $"MHAT {MhatPairsKept} (removed {MhatPairsDeduped} duplicates), " +
                   $"error log {ErrorLogKept} (removed {ErrorLogDeduped} duplicates), " +
                   $"pins {PinsKept} (removed {PinsDeduped} duplicates). " +
                   "Clash statuses were kept. MHAT accepted flags were reset.";
        }
    }

    public class ProjectConfigurationMergeResult
    {
        public ProjectConfiguration Configuration { get; set; }
        /// <summary>
        /// Initialized so callers can read Stats without a null check, even for an empty merge.
        /// </summary>
        public ProjectConfigurationMergeStats Stats { get; set; } = new ProjectConfigurationMergeStats();
    }

    /// <summary>
    /// Holds no state; every method works only on its arguments and the objects it creates.
    /// </summary>
    public static class ProjectConfigurationMerger
    {
        /// <summary>
        /// Reads a full portal config file into ProjectConfiguration.
        /// </summary>
        public static bool TryReadFile(string filePath, out ProjectConfiguration config, out string error)
        {
            // Both out values are cleared first, so a failed read always leaves config null and an
            // error message set.
            config = null;
            error = null;
            // A blank path or a path that File.Exists rejects fails early with a message instead
            // of throwing.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                error = "Configuration file not found: " + filePath;
                return false;
            }

            try
            {
                string json = File.ReadAllText(filePath);
                // Null options mean the default System.Text.Json settings, so property names in
                // the file must match the DTO names exactly, including case.
                config = JsonSerializer.Deserialize<ProjectConfiguration>(json, (JsonSerializerOptions)null);
                // A file whose whole content is the JSON literal null deserializes without
                // throwing but yields null, so it is reported as invalid here.
                if (config == null)
                {
                    error = "Failed to parse configuration file. Invalid JSON format.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // I/O errors and JSON syntax errors land here and are flattened into the message
                // text; the exception itself is not passed on.
                error = "Error loading configuration: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Loads merge source rows for picker UI (grid data source).
        /// </summary>
        public static bool TryReadSources(
            IReadOnlyList<string> filePaths,
            out List<ProjectConfigMergeSourceRow> sources,
            out string error)
        {
            // The list is created before any check so callers get an empty list, not null, on
            // every failure path.
            sources = new List<ProjectConfigMergeSourceRow>();
            error = null;

            if (filePaths == null || filePaths.Count == 0)
            {
                error = "No configuration files were provided.";
                return false;
            }

            foreach (string path in filePaths)
            {
                // The first unreadable file aborts the whole load with that file's error, and rows
                // already built are cleared, so the result is all or nothing.
                if (!TryReadFile(path, out ProjectConfiguration config, out error))
                {
                    sources.Clear();
                    return false;
                }

                sources.Add(CreateRow(path, config));
            }

            // Reaching this line means every path produced one row, so the row count equals the
            // path count.
            return sources.Count > 0;
        }

        /// <summary>
        /// Builds one picker row; a null config is accepted and all its counts become 0.
        /// </summary>
        public static ProjectConfigMergeSourceRow CreateRow(string filePath, ProjectConfiguration config)
        {
            // Computed once because it feeds both the displayed count and the default grouping
            // choice.
            int groupCount = config?.Grouping?.Groups?.Count ?? 0;

            // Grouping inclusion starts on only for files that contain groups, and UseClearance
            // starts off for every row.
            var include = new ProjectConfigMergeSourceRow
            {
                FilePath = filePath,
                FileName = string.IsNullOrWhiteSpace(filePath)
                    ? "Unknown"
                    : Path.GetFileName(filePath),
                Config = config,
                GroupCount = groupCount,
                ClashCount = config?.Clashes?.ClashPairs?.Count ?? 0,
                MhatCount = CountMhatErrors(config),
                ErrorLogCount = config?.DeletedElementsErrorLog?.Rows?.Count ?? 0,
                PinCount = config?.LoggicallyPinnedElements?.Count ?? 0,
                IncludeGrouping = groupCount > 0,
                UseClearance = false
            };

            return include;
        }

        /// <summary>
        /// Counts by walking the sequence from EnumerateMhatErrors, which never returns null, so a
        /// null config simply yields 0.
        /// </summary>
        private static int CountMhatErrors(ProjectConfiguration config)
        {
            int total = 0;

            foreach (MHATErrorEntry _ in EnumerateMhatErrors(config))
            {
                total++;
            }

            return total;
        }

    /// <summary>
    /// Reads and merges config files from disk.
    /// </summary>
    public static bool TryMergeFromFiles(
        IReadOnlyList<string> filePaths,
        out ProjectConfigurationMergeResult result,
        out string error,
        int clearanceSourceIndex = 0)
        {
            result = null;
            error = null;

            if (filePaths == null || filePaths.Count == 0)
            {
                error = "No configuration files were provided.";
                return false;
            }

            // Unlike TryReadSources no partial data is exposed: on the first failing file result
            // stays null and the error is that file's message.
            var configs = new List<ProjectConfiguration>();
            foreach (string path in filePaths)
            {
                if (!TryReadFile(path, out ProjectConfiguration config, out error))
                {
                    return false;
                }

                configs.Add(config);
            }

            // No grouping indexes are passed, so grouping from every file is merged.
            result = Merge(configs, clearanceSourceIndex);
            return true;
        }

        /// <summary>
        /// Builds a merged configuration; the clearance index picks the settings source and the
        /// grouping indexes limit which sources contribute groups, with null meaning all.
        /// </summary>
        public static ProjectConfigurationMergeResult Merge(
            IReadOnlyList<ProjectConfiguration> configs,
            int clearanceSourceIndex = 0,
            IReadOnlyCollection<int> groupingSourceIndexes = null)
        {
            // Null entries are removed first, so both index arguments refer to positions in this
            // filtered list; with [A, null, B], index 1 means B and index 2 is out of range.
            var sources = new List<ProjectConfiguration>();
            if (configs != null)
            {
                foreach (ProjectConfiguration config in configs)
                {
                    if (config != null)
                    {
                        sources.Add(config);
                    }
                }
            }

            var stats = new ProjectConfigurationMergeStats
            {
                SourceFileCount = sources.Count
            };

            // With no usable source the default configuration is returned with a source count of
            // 0, and nothing is logged.
            if (sources.Count == 0)
            {
                return new ProjectConfigurationMergeResult
                {
                    Configuration = ProjectConfiguration.CreateDefault(),
                    Stats = stats
                };
            }

            // An out-of-range index falls back to the first source; in the [A, null, B] example
            // index 2 is at least the filtered count of 2, so A supplies the settings.
            int clearanceIndex = clearanceSourceIndex;
            if (clearanceIndex < 0 || clearanceIndex >= sources.Count)
            {
                clearanceIndex = 0;
            }

            // The settings copy must come first because it creates the empty containers that every
            // later merge step appends to.
            var merged = CopySettingsFrom(sources[clearanceIndex]);
            // Extension data is merged with the same clearance source taking priority over the
            // others.
            MergeExtensionData(merged, sources, clearanceIndex);

            var groupingIndexes = ResolveGroupingIndexes(sources.Count, groupingSourceIndexes);
            MergeGrouping(merged, sources, groupingIndexes, stats);
            MergeClashes(merged, sources, stats);
            MergeMhat(merged, sources, stats);
            MergeErrorLog(merged, sources, stats);
            MergePins(merged, sources, stats);

            // Counters are recomputed from the merged lists instead of summing source counters, so
            // dropped duplicates are not counted twice.
            if (merged.Clashes != null)
            {
                merged.Clashes.TotalClashPairs = merged.Clashes.ClashPairs?.Count ?? 0;
                // Each kept pair's status is parsed from its Status text and IsResolved flag, and
                // only pairs that parse as Resolved are counted.
                merged.Clashes.ResolvedCount = merged.Clashes.ClashPairs?.Count(e =>
                    HubarocHelpers.ParseClashStatus(e.Status, e.IsResolved) == DataStructure.Calvefen.Status.Resolved) ?? 0;
                merged.Clashes.LastUploadDate = DateTime.Now;
                // The merged clash data is labelled as merged, and its path is cleared because it
                // no longer comes from one file.
                merged.Clashes.SourceFileName = "merged";
                merged.Clashes.SourceFilePath = null;
            }

            if (merged.Grouping != null)
            {
                merged.Grouping.TotalGroups = merged.Grouping.Groups?.Count ?? 0;
                merged.Grouping.LastModified = DateTime.Now;
            }

            if (merged.MHAT != null)
            {
                // Totals come from the current run only, and resolved counts are set to 0 because
                // MergeMhat cleared IsResolved on every kept error.
                int mhatErrorCount = merged.MHAT.CurrentRun?.Errors?.Count ?? 0;
                merged.MHAT.TotalDisconnections = mhatErrorCount;
                merged.MHAT.ResolvedDisconnections = 0;
                merged.MHAT.LastRunDate = DateTime.Now;
                if (merged.MHAT.CurrentRun != null)
                {
                    merged.MHAT.CurrentRun.TotalErrorsFound = mhatErrorCount;
                    merged.MHAT.CurrentRun.ResolvedCount = 0;
                    merged.MHAT.CurrentRun.RunDate = DateTime.Now;
                    // The current run takes its proximity range from the merged settings, which
                    // came from the clearance source.
                    merged.MHAT.CurrentRun.ProximityRangeMm = merged.ProximityRangeMm;
                }
            }

            if (merged.DeletedElementsErrorLog != null)
            {
                merged.DeletedElementsErrorLog.LastModified = DateTime.Now;
            }

            merged.LastModified = DateTime.Now;
            // The summary is logged only for a non-empty merge; the empty case above returns
            // before this line.
            Run.InputOutput.Log("ProjectConfigurationMerger: " + stats.FormatSummary());

            return new ProjectConfigurationMergeResult
            {
                Configuration = merged,
                Stats = stats
            };
        }

        /// <summary>
        /// A null selection means every source; otherwise out-of-range and repeated indexes are
        /// dropped and the given order is kept, so for count 3, [2, 5, 2, 0] becomes [2, 0].
        /// </summary>
        private static IReadOnlyCollection<int> ResolveGroupingIndexes(
            int count,
            IReadOnlyCollection<int> groupingSourceIndexes)
        {
            if (groupingSourceIndexes == null)
            {
                return Enumerable.Range(0, count).ToList();
            }

            var indexes = new List<int>();
            foreach (int index in groupingSourceIndexes)
            {
                if (index >= 0 && index < count && !indexes.Contains(index))
                {
                    indexes.Add(index);
                }
            }

            // An empty selection yields an empty list, so no source contributes groups and the
            // merged grouping stays empty.
            return indexes;
        }

        /// <summary>
        /// Copies scalar settings from one source into a new configuration, with fallbacks for a
        /// blank name, version or strategy; all merged collections start empty.
        /// </summary>
        private static ProjectConfiguration CopySettingsFrom(ProjectConfiguration source)
        {
            return new ProjectConfiguration
            {
                ProjectName = string.IsNullOrWhiteSpace(source.ProjectName) ? "Untitled Project" : source.ProjectName,
                Version = string.IsNullOrWhiteSpace(source.Version) ? "2.0" : source.Version,
                CreatedAt = source.CreatedAt,
                LastModified = DateTime.Now,
                DefaultStrategy = source.DefaultStrategy ?? "BEND",
                ProximityRangeMm = source.ProximityRangeMm,
                BranchingFactor = source.BranchingFactor,
                LastClashReportPath = source.LastClashReportPath,
                OutputDirectory = source.OutputDirectory,
                AutoSaveEnabled = source.AutoSaveEnabled,
                RunMHATByDefault = source.RunMHATByDefault,
                BaseFileType = source.BaseFileType,
                IncludeDrainagePipes = source.IncludeDrainagePipes,
                IncludeWaterPipes = source.IncludeWaterPipes,
                IncludeSprinklerPipes = source.IncludeSprinklerPipes,
                MHAT = new MHATConfiguration
                {
                    CurrentRun = new MHATRunData { ProximityRangeMm = source.ProximityRangeMm },
                    RunHistory = new List<MHATRunData>()
                },
                Clashes = new ClashConfiguration(),
                Grouping = new GroupingConfiguration(),
                DeletedElementsErrorLog = new DeletedElementsErrorLogConfiguration(),
                ClearanceSettings = CloneClearanceSettings(source.ClearanceSettings),
                LoggicallyPinnedElements = new List<long>(),
                ExtensionData = new Dictionary<string, JsonElement>()
            };
        }

        /// <summary>
        /// A missing clearance block is replaced by defaults; otherwise each dictionary is copied
        /// so the merged settings do not share instances with the source.
        /// </summary>
        private static ClearanceSettingsConfiguration CloneClearanceSettings(ClearanceSettingsConfiguration source)
        {
            if (source == null)
            {
                return ClearanceSettingsConfiguration.CreateDefault();
            }

            return new ClearanceSettingsConfiguration
            {
                MaintenanceGapeSetting = CloneDoubleDictionary(
                    source.MaintenanceGapeSetting,
                    ClearanceSettingsConfiguration.CreateDefaultMaintenanceGapSettings()),
                BendAngleSetting = CloneDoubleDictionary(
                    source.BendAngleSetting,
                    ClearanceSettingsConfiguration.CreateDefaultBendAngleSettings()),
                MaxMovement = CloneDoubleDictionary(
                    source.MaxMovement,
                    ClearanceSettingsConfiguration.CreateDefaultMaxMovementSettings()),
                MoveAirTerminalsWithDucts = source.MoveAirTerminalsWithDucts
            };
        }

        /// <summary>
        /// Returns a new dictionary either way, taken from the source when present and from the
        /// defaults when the source is null.
        /// </summary>
        private static Dictionary<string, double> CloneDoubleDictionary(
            Dictionary<string, double> source,
            Dictionary<string, double> defaults)
        {
            if (source == null)
            {
                return new Dictionary<string, double>(defaults);
            }

            return new Dictionary<string, double>(source);
        }

        /// <summary>
        /// Adds groups from the selected sources in selection order and drops a group when either
        /// its id or its member set has already been kept.
        /// </summary>
        private static void MergeGrouping(
            ProjectConfiguration target,
            IReadOnlyList<ProjectConfiguration> sources,
            IReadOnlyCollection<int> groupingIndexes,
            ProjectConfigurationMergeStats stats)
        {
            target.Grouping = target.Grouping ?? new GroupingConfiguration();
            target.Grouping.Groups = target.Grouping.Groups ?? new List<ElementGroup>();

            // Both sets ignore case, so ids "g1" and "G1" count as the same group.
            var seenGroupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenGroupMembers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For example, if "g1" with members x,y is kept, a later "G1" is dropped on id, and a
            // later "g2" with members y,x is dropped on members.
            foreach (int index in groupingIndexes)
            {
                List<ElementGroup> groups = sources[index]?.Grouping?.Groups;
                if (groups == null)
                {
                    continue;
                }

                foreach (ElementGroup group in groups)
                {
                    if (group == null)
                    {
                        continue;
                    }

                    string groupId = group.GroupId;
                    string memberKey = BuildGroupMemberKey(group);
                    bool hasGroupId = !string.IsNullOrWhiteSpace(groupId);
                    bool hasMembers = !string.IsNullOrEmpty(memberKey);

                    // A group with neither key cannot be compared, so it is dropped and counted as
                    // a duplicate.
                    if (!hasGroupId && !hasMembers)
                    {
                        stats.GroupingDeduped++;
                        continue;
                    }

                    if (hasGroupId && seenGroupIds.Contains(groupId))
                    {
                        stats.GroupingDeduped++;
                        continue;
                    }

                    if (hasMembers && seenGroupMembers.Contains(memberKey))
                    {
                        stats.GroupingDeduped++;
                        continue;
                    }

                    // Keys are recorded only after both checks pass, so a dropped group never
                    // blocks later groups.
                    if (hasGroupId)
                    {
                        seenGroupIds.Add(groupId);
                    }

                    if (hasMembers)
                    {
                        seenGroupMembers.Add(memberKey);
                    }

                    target.Grouping.Groups.Add(CloneGroup(group));
                    stats.GroupingKept++;
                }
            }
        }

        /// <summary>
        /// Makes an order-independent key from the member ids, preferring unique ids over numeric
        /// ids and returning null when neither has a usable value.
        /// </summary>
        private static string BuildGroupMemberKey(ElementGroup group)
        {
            if (group.ElementUniqueIds != null &&
                group.ElementUniqueIds.Any(id => !string.IsNullOrWhiteSpace(id)))
            {
                // Blank unique ids are removed, the rest trimmed and sorted ignoring case; [" b",
                // "A", ""] becomes "u:A,b".
                string ids = string.Join(",", group.ElementUniqueIds
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Select(id => id.Trim())
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase));
                return "u:" + ids;
            }

            // Numeric fallback skips zeros and sorts numerically, so [30, 0, 4] becomes "i:4,30";
            // repeated ids stay in the key, so [1, 1] and [1] differ.
            if (group.ElementIds != null && group.ElementIds.Any(id => id != 0))
            {
                string ids = string.Join(",", group.ElementIds
                    .Where(id => id != 0)
                    .OrderBy(id => id));
                return "i:" + ids;
            }

            return null;
        }

        /// <summary>
        /// Copies the member lists so the merged groups do not share list instances with the source
        /// configurations.
        /// </summary>
        private static ElementGroup CloneGroup(ElementGroup source)
        {
            return new ElementGroup
            {
                GroupId = source.GroupId,
                GroupName = source.GroupName,
                CreatedAt = source.CreatedAt,
                ElementUniqueIds = source.ElementUniqueIds != null
                        ? new List<string>(source.ElementUniqueIds)
                        : new List<string>(),
                ElementIds = source.ElementIds != null
                        ? new List<long>(source.ElementIds)
                        : new List<long>(),
                IsFromLinkedFile = source.IsFromLinkedFile,
                LinkedFileName = source.LinkedFileName,
                Category = source.Category
            };
        }

        /// <summary>
        /// Folds each source's clash pairs into a ledger with UnionClashLedger, starting from an
        /// empty list and replacing the ledger with each call's result.
        /// </summary>
        private static void MergeClashes(
            ProjectConfiguration target,
            IReadOnlyList<ProjectConfiguration> sources,
            ProjectConfigurationMergeStats stats)
        {
            target.Clashes = target.Clashes ?? new ClashConfiguration();

            var ledger = new List<ClashEntry>();
            int sourceClashPairTotal = 0;

            foreach (ProjectConfiguration source in sources)
            {
                List<ClashEntry> clashes = source?.Clashes?.ClashPairs;
                if (clashes == null)
                {
                    continue;
                }

                // Raw entries are counted before the union, for the duplicate count below.
                sourceClashPairTotal += clashes.Count;
                ledger = ProjectConfigurationManager.UnionClashLedger(ledger, clashes, false);
            }

            target.Clashes.ClashPairs = ledger;
            stats.ClashPairsKept = ledger.Count;
            // Math.Max keeps the duplicate count from going negative.
            stats.ClashPairsDeduped = Math.Max(0, sourceClashPairTotal - ledger.Count);
        }

        /// <summary>
        /// Builds an order-independent pair key, using unique ids when both are present and numeric
        /// ids otherwise; useUniqueIds tells the caller which form was produced.
        /// </summary>
        internal static bool TryBuildClashKey(ClashEntry entry, out string key, out bool useUniqueIds)
        {
            key = null;
            useUniqueIds = false;

            if (entry == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(entry.UniqueId1) &&
                !string.IsNullOrWhiteSpace(entry.UniqueId2))
            {
                // CanonicalClashPair puts the two ids in a fixed order so that A|B and B|A give
                // the same key.
                var canonical = HubarocHelpers.CanonicalClashPair(entry.UniqueId1, entry.UniqueId2);
                key = "u:" + canonical.Item1 + "|" + canonical.Item2;
                useUniqueIds = true;
                return true;
            }

            return TryBuildIntClashKey(entry, out key);
        }

        /// <summary>
        /// Requires both numeric ids to be non-zero; putting the smaller first makes (42, 7) and
        /// (7, 42) both give "i:7|42".
        /// </summary>
        internal static bool TryBuildIntClashKey(ClashEntry entry, out string key)
        {
            key = null;
            if (entry == null || entry.ElementId1 == 0 || entry.ElementId2 == 0)
            {
                return false;
            }

            long min = Math.Min(entry.ElementId1, entry.ElementId2);
            long max = Math.Max(entry.ElementId1, entry.ElementId2);
            key = "i:" + min + "|" + max;
            return true;
        }

        /// <summary>
        /// Merges MHAT errors from every source through one shared seen-key set, then merges the
        /// three element-pair lists separately for each source.
        /// </summary>
        private static void MergeMhat(
            ProjectConfiguration target,
            IReadOnlyList<ProjectConfiguration> sources,
            ProjectConfigurationMergeStats stats)
        {
            // Each container is made non-null so the adds below cannot fail on a target built
            // elsewhere.
            target.MHAT = target.MHAT ?? new MHATConfiguration();
            target.MHAT.CurrentRun = target.MHAT.CurrentRun ?? new MHATRunData();
            target.MHAT.CurrentRun.Errors = target.MHAT.CurrentRun.Errors ?? new List<MHATErrorEntry>();
            target.MHAT.InvalidLocatedElements = target.MHAT.InvalidLocatedElements ?? new List<ElementPairDto>();
            target.MHAT.WallClashingElementPairs = target.MHAT.WallClashingElementPairs ?? new List<ElementPairDto>();
            target.MHAT.WallEnclosedElements = target.MHAT.WallEnclosedElements ?? new List<ElementPairDto>();

            var seenConversionPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (ProjectConfiguration source in sources)
            {
                foreach (MHATErrorEntry error in EnumerateMhatErrors(source))
                {
                    string key = ProjectConfigurationManager.BuildErrorPairKey(error);
                    // Entries whose pair key is blank or "0" cannot be matched, so they are
                    // dropped and counted as duplicates.
                    if (string.IsNullOrWhiteSpace(key) || key == "0")
                    {
                        stats.MhatPairsDeduped++;
                        continue;
                    }

                    // HashSet.Add returns false for a key already seen from this or an earlier
                    // source.
                    if (!seenConversionPairs.Add(key))
                    {
                        stats.MhatPairsDeduped++;
                        continue;
                    }

                    // Kept errors are cloned with resolved and accepted flags cleared, so merged
                    // errors start unreviewed.
                    MHATErrorEntry clone = CloneMhatError(error);
                    clone.IsResolved = false;
                    clone.AcceptConnectivity = false;
                    target.MHAT.CurrentRun.Errors.Add(clone);
                    stats.MhatPairsKept++;
                }

                // Element pairs are not tracked in stats, and their keys are rebuilt from the
                // target list on each call.
                MergeElementPairs(target.MHAT.InvalidLocatedElements, source?.MHAT?.InvalidLocatedElements);
                MergeElementPairs(target.MHAT.WallClashingElementPairs, source?.MHAT?.WallClashingElementPairs);
                MergeElementPairs(target.MHAT.WallEnclosedElements, source?.MHAT?.WallEnclosedElements);
            }
        }

        /// <summary>
        /// Takes the current run's errors if there are any, otherwise the last history run's
        /// errors, and otherwise an empty array, so it never returns null.
        /// </summary>
        private static IEnumerable<MHATErrorEntry> EnumerateMhatErrors(ProjectConfiguration source)
        {
            List<MHATErrorEntry> currentErrors = source?.MHAT?.CurrentRun?.Errors;
            if (currentErrors != null && currentErrors.Count > 0)
            {
                return currentErrors;
            }

            List<MHATRunData> runHistory = source?.MHAT?.RunHistory;
            if (runHistory != null && runHistory.Count > 0)
            {
                // Only the newest history run is used; with an empty current run and three history
                // runs, the third run's errors are returned.
                MHATRunData lastRun = runHistory[runHistory.Count - 1];
                if (lastRun?.Errors != null)
                {
                    return lastRun.Errors;
                }
            }

            return Array.Empty<MHATErrorEntry>();
        }

        /// <summary>
        /// Copies both connection lists and always sets the two flags to false.
        /// </summary>
        private static MHATErrorEntry CloneMhatError(MHATErrorEntry source)
        {
            return new MHATErrorEntry
            {
                ElementId = source.ElementId,
                ConnectedElements = source.ConnectedElements != null
                        ? new List<string>(source.ConnectedElements)
                        : new List<string>(),
                ConnectedElementIdsInt = source.ConnectedElementIdsInt != null
                        ? new List<long>(source.ConnectedElementIdsInt)
                        : new List<long>(),
                Category = source.Category,
                Conversion = source.Conversion,
                IsResolved = false,
                AcceptConnectivity = false
            };
        }

        /// <summary>
        /// Appends incoming pairs whose key is new to the target list; the target must be non-null,
        /// which MergeMhat ensures.
        /// </summary>
        private static void MergeElementPairs(List<ElementPairDto> target, List<ElementPairDto> incoming)
        {
            if (incoming == null || incoming.Count == 0)
            {
                return;
            }

            // Keys are taken from what the target already holds, so pairs kept from earlier
            // sources block later copies.
            var existingKeys = new HashSet<string>(
                target.Select(BuildElementPairKey).Where(key => key != null),
                StringComparer.OrdinalIgnoreCase);

            foreach (ElementPairDto pair in incoming)
            {
                string key = BuildElementPairKey(pair);
                // Pairs with no usable key are skipped rather than kept.
                if (key == null || !existingKeys.Add(key))
                {
                    continue;
                }

                // Stored pairs are new copies with accepted cleared.
                target.Add(new ElementPairDto
                {
                    elementA_uid = pair.elementA_uid,
                    elementB_uid = pair.elementB_uid,
                    elementA_int = pair.elementA_int,
                    elementB_int = pair.elementB_int,
                    accepted = false
                });
            }
        }

        /// <summary>
        /// Uses the same u:/i: key format as the clash keys, with unique ids preferred and both
        /// numeric ids required to be non-zero for the fallback.
        /// </summary>
        private static string BuildElementPairKey(ElementPairDto pair)
        {
            if (pair == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(pair.elementA_uid) &&
                !string.IsNullOrWhiteSpace(pair.elementB_uid))
            {
                var canonical = HubarocHelpers.CanonicalClashPair(pair.elementA_uid, pair.elementB_uid);
                return "u:" + canonical.Item1 + "|" + canonical.Item2;
            }

            if (pair.elementA_int != 0 && pair.elementB_int != 0)
            {
                int min = Math.Min(pair.elementA_int, pair.elementB_int);
                int max = Math.Max(pair.elementA_int, pair.elementB_int);
                return "i:" + min + "|" + max;
            }

            return null;
        }

        /// <summary>
        /// Each incoming row is checked against every row already kept with
        /// DeletedElementErrorRowsIntersect, so the earlier row wins and the cost grows with the
        /// square of the row count.
        /// </summary>
        private static void MergeErrorLog(
            ProjectConfiguration target,
            IReadOnlyList<ProjectConfiguration> sources,
            ProjectConfigurationMergeStats stats)
        {
            target.DeletedElementsErrorLog = target.DeletedElementsErrorLog ?? new DeletedElementsErrorLogConfiguration();
            target.DeletedElementsErrorLog.Rows = target.DeletedElementsErrorLog.Rows ?? new List<DeletedElementErrorLogEntry>();

            foreach (ProjectConfiguration source in sources)
            {
                List<DeletedElementErrorLogEntry> rows = source?.DeletedElementsErrorLog?.Rows;
                if (rows == null)
                {
                    continue;
                }

                foreach (DeletedElementErrorLogEntry row in rows)
                {
                    // Null rows are counted as duplicates and skipped.
                    if (row == null)
                    {
                        stats.ErrorLogDeduped++;
                        continue;
                    }

                    bool duplicate = target.DeletedElementsErrorLog.Rows.Any(existing =>
                        ProjectConfigurationManager.DeletedElementErrorRowsIntersect(existing, row));

                    if (duplicate)
                    {
                        stats.ErrorLogDeduped++;
                        continue;
                    }

                    // Unlike MHAT errors, IsResolved is copied unchanged here.
                    target.DeletedElementsErrorLog.Rows.Add(new DeletedElementErrorLogEntry
                    {
                        DeletedElement = row.DeletedElement,
                        ConnectedElements = row.ConnectedElements != null
                                ? new List<string>(row.ConnectedElements)
                                : new List<string>(),
                        Category = row.Category,
                        ElementId = row.ElementId,
                        IsResolved = row.IsResolved
                    });
                    stats.ErrorLogKept++;
                }
            }
        }

        /// <summary>
        /// Replaces the target's pin list rather than appending to it, then adds each distinct
        /// non-zero pin in source order.
        /// </summary>
        private static void MergePins(
            ProjectConfiguration target,
            IReadOnlyList<ProjectConfiguration> sources,
            ProjectConfigurationMergeStats stats)
        {
            var seenPins = new HashSet<long>();
            target.LoggicallyPinnedElements = new List<long>();

            foreach (ProjectConfiguration source in sources)
            {
                List<long> pins = source?.LoggicallyPinnedElements;
                if (pins == null)
                {
                    continue;
                }

                foreach (long pin in pins)
                {
                    int intPin = (int)pin;
                    if (intPin == 0 || !seenPins.Add(intPin))
                    {
                        if (intPin != 0)
                        {
                            stats.PinsDeduped++;
                        }
                        continue;
                    }

                    target.LoggicallyPinnedElements.Add(intPin);
                    stats.PinsKept++;
                }
            }
        }

        /// <summary>
        /// Copies extension keys from the clearance source first and then from the others in list
        /// order, so the first value seen for a key is kept.
        /// </summary>
        private static void MergeExtensionData(
            ProjectConfiguration target,
            IReadOnlyList<ProjectConfiguration> sources,
            int clearanceIndex)
        {
            target.ExtensionData = target.ExtensionData ?? new Dictionary<string, JsonElement>();

            // With clearance index 1 of three sources the order is [1, 0, 2].
            var order = new List<ProjectConfiguration> { sources[clearanceIndex] };
            for (int i = 0; i < sources.Count; i++)
            {
                if (i != clearanceIndex)
                {
                    order.Add(sources[i]);
                }
            }

            foreach (ProjectConfiguration source in order)
            {
                if (source?.ExtensionData == null)
                {
                    continue;
                }

                foreach (KeyValuePair<string, JsonElement> pair in source.ExtensionData)
                {
                    // Blank keys are skipped, and a key already present is never overwritten.
                    if (string.IsNullOrWhiteSpace(pair.Key) || target.ExtensionData.ContainsKey(pair.Key))
                    {
                        continue;
                    }

                    target.ExtensionData[pair.Key] = pair.Value;
                }
            }
        }
    }
}
