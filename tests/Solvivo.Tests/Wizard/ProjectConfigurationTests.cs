/*
 * Tests ProjectConfigurationManager and ProjectConfigurationMerger on JSON files copied into a
 * temporary folder. Also tests WizardIntegration.PopulateGlobalDataFromConfig, which turns a
 * loaded configuration into the static GlobalData the wizard reads. xUnit builds one instance per
 * test, so each test gets its own folder. Dispose deletes the folder and clears every GlobalData
 * collection, plus the hidden deleted clash pairs these calls fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataStructure.Calvefen;
using RevitPlugin.features;
using RevitPlugin.UI.Views.Samroc.helpers;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using Run;
using Xunit;

namespace Solvivo.Tests.Wizard
{
    /// <summary>
    /// Wizard project configuration: create/update/save/load, merge of several files, GlobalData from the config.
    /// Input files are copied to a temporary folder: loading and syncing may write them back.
    /// </summary>
    public class ProjectConfigurationTests : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory adds a random suffix to the prefix, so concurrent runs never
        /// share a folder.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("solvivo-wizard-").FullName;

        string Copy(string name)
        {
            string path = Path.Combine(_dir, name);
            // File.Copy without overwrite throws if the name already exists, so each fixture can
            // be copied only once per test.
            File.Copy(Path.Combine(HostRun.Root, "tests", "Solvivo.Tests", "Wizard", name), path);
            return path;
        }

        ProjectConfigurationManager Load(string name)
        {
            var manager = new ProjectConfigurationManager();
            // Success is asserted here, so a broken fixture stops the test at this point rather
            // than later.
            Assert.True(manager.LoadFromFile(Copy(name)));
            return manager;
        }

        [Fact]
        public void New_configuration_keeps_every_update_through_save_and_load()
        {
            string path = Path.Combine(_dir, "Model_project_config.json");
            var manager = new ProjectConfigurationManager();
            // Created with a target path, so the later Save() needs no argument and the reload can
            // use the same path.
            Assert.True(manager.CreateNewConfiguration(path));

            manager.UpdateConfiguration(c => { c.ProximityRangeMm = 25; c.BranchingFactor = 7; c.IncludeWaterPipes = true; });
            // Positional clearance values. The load check reads back 0.2 as the Pipes maintenance
            // gap, 60 as the Cable Tray bend angle and the final true as
            // MoveAirTerminalsWithDucts.
            manager.UpdateClearanceSettings(0.1, 0.2, 0.3, 30, 45, 60, 5, 6, 7, true);
            manager.AddElementGroup(new ElementGroup { GroupName = "Group 1", ElementUniqueIds = { "u1", "u2" } });
            manager.SaveClashPairs(new List<(long, long)> { (1001, 2001) }, "clashes.csv", "clashes.csv");
            manager.SaveMHATResults(new List<MHATErrorEntry> { new MHATErrorEntry { ElementId = 11, ConnectedElementIdsInt = { 11, 12 } } }, 25);
            manager.MergeAppendDeletedElementErrorLog(new[] { new DeletedElementErrorLogEntry { DeletedElement = "u9", ElementId = 9 } });
            manager.UpdateConfiguration(c => c.LoggicallyPinnedElements.Add(1001));
            Assert.True(manager.Save());

            var loaded = new ProjectConfigurationManager();
            Assert.True(loaded.LoadFromFile(path));
            ProjectConfiguration c = loaded.CurrentConfiguration;
            Assert.Equal((25.0, 7, true), (c.ProximityRangeMm, c.BranchingFactor, c.IncludeWaterPipes));
            Assert.Equal(0.2, c.ClearanceSettings.MaintenanceGapeSetting["Pipes"]);
            Assert.Equal(60, c.ClearanceSettings.BendAngleSetting["Cable Tray"]);
            Assert.True(c.ClearanceSettings.MoveAirTerminalsWithDucts);
            Assert.Equal(new[] { "u1", "u2" }, Assert.Single(loaded.GetElementGroups()).ElementUniqueIds);
            Assert.Equal(new[] { (1001L, 2001L) }, loaded.GetClashPairsAsIntTuples());
            // One MHAT entry, not yet accepted, gives Total 1, Resolved 0 and Unresolved 1.
            Assert.Equal((1, 0, 1), (loaded.GetMHATSummary().Total, loaded.GetMHATSummary().Resolved, loaded.GetMHATSummary().Unresolved));
            Assert.Equal("u9", Assert.Single(loaded.GetDeletedElementErrorLogRows()).DeletedElement);
            Assert.Equal(new[] { 1001L }, c.LoggicallyPinnedElements);
        }

        [Fact]
        public void Merge_takes_settings_from_the_clearance_source_groups_from_the_chosen_files_and_drops_duplicates()
        {
            Assert.True(ProjectConfigurationMerger.TryReadSources(new[] { Copy("config_a.json"), Copy("config_b.json") },
                out var sources, out _));

            // Index 1 (config_b) is the clearance source, and index 0 is the only file whose
            // groups are taken. The project name and proximity range also come from config_b, as
            // the next assertion shows.
            var result = ProjectConfigurationMerger.Merge(sources.Select(s => s.Config).ToList(), 1, new[] { 0 });
            ProjectConfiguration merged = result.Configuration;

            Assert.Equal(("Tower B", 50.0), (merged.ProjectName, merged.ProximityRangeMm));
            Assert.Equal(0.5, merged.ClearanceSettings.MaintenanceGapeSetting["Duct"]);
            Assert.Equal("g1", Assert.Single(merged.Grouping.Groups).GroupId);
            Assert.Equal(new[] { "Approved", "Deleted" }, merged.Clashes.ClashPairs.Select(p => p.Status));
            Assert.False(Assert.Single(merged.MHAT.CurrentRun.Errors).AcceptConnectivity);
            Assert.Equal(new[] { 1001L, 1002L }, merged.LoggicallyPinnedElements);
            // Clash pairs, MHAT pairs and pins each had one duplicate across the two files, and
            // each was counted once.
            Assert.Equal((1, 1, 1), (result.Stats.ClashPairsDeduped, result.Stats.MhatPairsDeduped, result.Stats.PinsDeduped));
        }

        [Fact]
        public void Populate_global_data_fills_clashes_groups_accepted_connections_and_clearance()
        {
            var manager = Load("config_a.json");

            new WizardIntegration(null).PopulateGlobalDataFromConfig(manager);

            Assert.Same(manager, GlobalData.configManager);
            var clash = Assert.Single(GlobalData.clashFile);   // the Deleted pair is hidden
            Assert.Equal(("u1", "u2", Status.Approved), (clash.Item1, clash.Item2, clash.Item3.Value));
            Assert.Equal(new[] { "u1", "u2" }, Assert.Single(GlobalData.GroupedElementGroups));
            // The accepted MHAT pair u5–u6 is added both to u5's connected elements and to u6's
            // logical connections.
            Assert.Contains("u6", GlobalData.ConnectedElements["u5"].Split(';'));
            Assert.Contains("u5", GlobalData.LogicalConnection["u6"].Split(';'));
            // legacy keys "Ducts"/"Pipe" are read, the missing cable tray gap gets its default
            Assert.Equal((0.2, 0.1, 5.0), (GlobalData.MaintenanceGaps["Ducts"], GlobalData.MaintenanceGaps["Pipes"], GlobalData.MaintenanceGaps["Cable Trays"]));
        }

        [Fact]
        public void Live_wizard_clashes_take_stored_statuses_and_new_ones_start_unresolved()
        {
            // The live pairs are given reversed. ("u2","u1") still finds its stored Approved
            // status, ("u4","u3") is absent from the result, and ("u9","u10") has no stored
            // status.
            new WizardIntegration(null).PopulateGlobalDataFromConfig(Load("config_a.json"),
                new List<(string, string)> { ("u2", "u1"), ("u4", "u3"), ("u9", "u10") });

            // The rows keep the live pair order, not the stored one.
            Assert.Equal(new[] { ("u2", "u1", Status.Approved), ("u9", "u10", Status.UnResolved) },
                GlobalData.clashFile.Select(c => (c.Item1, c.Item2, c.Item3.Value)));
        }

        [Fact]
        public void Fresh_mhat_run_keeps_accepted_pairs_in_either_order_and_archives_the_last_run()
        {
            var manager = Load("config_a.json");

            // The second entry lists 12 and 11 in reverse yet matches the pair accepted in
            // config_a, so it stays accepted. The 21–22 entry is new and starts unaccepted.
            manager.SaveMHATResults(new List<MHATErrorEntry>
            {
                new MHATErrorEntry { ElementId = 21, ConnectedElementIdsInt = { 21, 22 } },
                new MHATErrorEntry { ElementId = 12, ConnectedElementIdsInt = { 12, 11 } },
            }, 30);

            Assert.Equal(new[] { (21L, false), (12L, true) }, manager.GetMHATErrors().Select(e => (e.ElementId, e.AcceptConnectivity)));
            Assert.Equal((2, 1, 1), (manager.GetMHATSummary().Total, manager.GetMHATSummary().Resolved, manager.GetMHATSummary().Unresolved));
            // The run that was current before the save moves into RunHistory, leaving one entry
            // there.
            Assert.Single(manager.GetMHATConfiguration().RunHistory);
        }

        [Fact]
        public void Clash_ledger_unions_pairs_in_either_order_and_session_statuses_win()
        {
            var manager = Load("config_a.json");

            // (1001, 2001) and (2001, 1001) count as one pair, which becomes the third row,
            // UnResolved.
            manager.SaveClashPairs(new List<(long, long)> { (1001, 2001), (2001, 1001) }, "a.csv", "a.csv");
            // The session's Resolved status for u2–u1, given in reverse, replaces the stored
            // status in the first row.
            manager.WriteExactClashData(new[] { ("u2", "u1", HubarocHelpers.FindStatusOption(Status.Resolved), true) });

            Assert.Equal(new[] { "Resolved", "Deleted", "UnResolved" }, manager.GetClashPairs().Select(p => p.Status));
            Assert.Equal((3, 1), (manager.GetClashSummary().Total, manager.GetClashSummary().Resolved));
        }

        [Fact]
        public void Unreadable_file_is_reported_and_leaves_the_loaded_configuration()
        {
            var manager = Load("config_a.json");
            string bad = Path.Combine(_dir, "bad.json");
            File.WriteAllText(bad, "{ \"projectName\": ");
            var errors = new List<string>();
            manager.ErrorOccurred += (_, e) => errors.Add(e.Message);

            // Both calls fail without replacing CurrentConfiguration, so Tower A from config_a is
            // still loaded afterwards.
            Assert.False(manager.LoadFromFile(bad));
            Assert.False(manager.LoadFromFile(Path.Combine(_dir, "missing.json")));

            Assert.Equal(2, errors.Count);
            Assert.StartsWith("Invalid JSON", errors[0]);
            Assert.Equal("Tower A", manager.CurrentConfiguration.ProjectName);
        }

        public void Dispose()
        {
            // The recursive delete also removes files written during the test, such as
            // Model_project_config.json.
            Directory.Delete(_dir, true);
            GlobalData.Reset();
            GlobalData.ResetExtractionData();
            GlobalData.configManager = null;
            GlobalData.GroupedElementGroups.Clear();
            GlobalData.LogicalConnection.Clear();
            GlobalData.MaintenanceGaps.Clear();
            GlobalData.BendAngleMaximums.Clear();
            GlobalData.MaxMovementAllowed.Clear();
            // Hidden deleted pairs are held by HubarocHelpers, not GlobalData, so they need their
            // own clearing call.
            HubarocHelpers.ClearHiddenDeletedPairs();
        }
    }
}
