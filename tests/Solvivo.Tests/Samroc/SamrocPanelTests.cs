/*
 * Checks the Samroc panel's logic on samroc.json: rows and a HubarocTree built from
 * GlobalData.clashFile, the immovable rule, the status filter specifications and the change
 * monitor. Each test opens the model on a fresh host through SamrocModel.Open. Dispose resets
 * GlobalData, the hidden deleted pairs and the three HubarocUpdationDto sets, since all of them
 * are static and would otherwise carry into the next test. The monitor is found by reflection,
 * attached for one edit and detached on the next idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using DataStructure.Calvefen;
using RevitPlugin.commands;
using RevitPlugin.UI.Views.Samroc.components;
using RevitPlugin.UI.Views.Samroc.helpers;
using Run;
using Xunit;

namespace Solvivo.Tests.Samroc
{
    /// <summary>The Samroc panel's logic on samroc.json: rows and tree from the clash file, status filters, the change monitor.</summary>
    public class SamrocPanelTests : IDisposable
    {
        readonly RevitHost.Host _host = new RevitHost.Host();
        readonly Document _doc;

        public SamrocPanelTests() { _doc = SamrocModel.Open(_host); }

        public void Dispose()
        {
            GlobalData.Reset();
            GlobalData.HostDoc = null;
            HubarocHelpers.ClearHiddenDeletedPairs();
            lock (HubarocUpdationDto.Gate) { HubarocUpdationDto.AddedUids.Clear(); HubarocUpdationDto.ModifiedUids.Clear(); HubarocUpdationDto.DeletedUids.Clear(); }
        }

        // What the samroc window's constructor does with GlobalData.clashFile (LoadInitialRowsAsync)
        static List<CalvefenMainRow> OpenPanelRows()
        {
            // UpdatingGlobalDataForHubaroc has to run before BuildRows, because it fills lookups
            // such as BaseFileDeConversion, which maps id 1001 back to pipe-a.
            new HubarocHelpers().UpdatingGlobalDataForHubaroc();
            // Each stored status passes through NormalizeStatusOption before rows are built, since
            // a tuple may carry a null option.
            return HubarocHelpers.BuildRows(GlobalData.clashFile
                .Select(x => (x.Item1, x.Item2, HubarocHelpers.NormalizeStatusOption(x.Item3), x.Item4)).ToList());
        }

        [Fact]
        public void Opening_the_panel_builds_a_row_per_clash_of_the_model_and_a_tree_of_its_elements()
        {
            GlobalData.clashFile = HubarocHelpers.BuildClashStatusPairs(
                new List<(string, string)> { ("pipe-a", "duct"), ("pipe-b", "duct"), ("pipe-a", "not-in-model") });

            List<CalvefenMainRow> rows = OpenPanelRows();
            var tree = new HubarocTree(rows);

            // The pair with not-in-model is dropped, and the remaining rows are numbered from 1 in
            // clash-file order, with element ids looked up from the uids.
            Assert.Equal(new[] { (1, "pipe-a", 1001L, "duct", 2001L), (2, "pipe-b", 1002L, "duct", 2001L) },
                rows.Select(r => (r.RowNumber, r.Element1UID, r.element1Id, r.Element2UID, r.element2Id)));
            Assert.All(rows, r => Assert.Equal((Status.UnResolved, "Ducts", false), (r.StatusCurrent.Value, r.ClashCategory, r.IsRan)));
            Assert.Equal("pipe-a", GlobalData.BaseFileDeConversion[1001]);
            // -1 marks an element that was never split from another.
            Assert.Equal("-1", tree.GetUltimateParent("duct"));
            // Before any split, the only element under pipe-a present in the document is pipe-a
            // itself, id 1001.
            Assert.Equal(new[] { 1001L }, tree.GetChildrenElementPresentInDocument("pipe-a", _doc).Select(e => e.Id.Value));
        }

        [Fact]
        public void Walls_floors_and_ceilings_of_the_base_model_are_immovable_and_its_ducts_are_not()
        {
            OpenPanelRows();
            foreach (string category in new[] { "Walls", "Floors", "Ceilings" })
            {
                GlobalData.Categories["structure"] = category;
                GlobalData.BaseModelElements.Add("structure");
                // The category is passed as the assert message, so a failure names the one that
                // was not treated as immovable.
                Assert.True(HubarocHelpers.IsImmovable("structure"), category);
            }
            Assert.False(HubarocHelpers.IsImmovable("duct"));
        }

        [Fact]
        public void Rows_skip_pairs_outside_the_base_model_and_hidden_deleted_pairs_and_keep_stored_statuses()
        {
            // With pipe-c and pipe-d out of the base model, the pipe-c and pipe-d pair is skipped.
            // The pipe-a and pipe-c pair is still kept, with pipe-a still in the base model.
            GlobalData.BaseModelElements.Remove("pipe-c");
            GlobalData.BaseModelElements.Remove("pipe-d");
            // The hidden pair is given as duct, pipe-b, the reverse of the clash entry, and still
            // removes that row.
            HubarocHelpers.CaptureHiddenDeletedPairs(new[] { ("duct", "pipe-b", HubarocHelpers.FindStatusOption(Status.Deleted), false) });
            // The persisted string approved maps to Approved, and its true fourth item becomes
            // IsRan. An unknown string with isResolvedFallback true falls back to Resolved. The
            // null option belongs to the pipe-c, pipe-d pair, which is skipped anyway.
            GlobalData.clashFile = new List<(string, string, StatusOption, bool)>
            {
                ("pipe-a", "duct", HubarocHelpers.GetPersistedClashStatusOption("approved"), true),
                ("pipe-b", "duct", HubarocHelpers.FindStatusOption(Status.UnResolved), false),
                ("pipe-c", "pipe-d", null, false),
                ("pipe-a", "pipe-c", HubarocHelpers.GetPersistedClashStatusOption("no such status", isResolvedFallback: true), false),
            };

            List<CalvefenMainRow> rows = OpenPanelRows();

            Assert.Equal(new[] { ("pipe-a", "duct", Status.Approved, true, "Ducts"), ("pipe-a", "pipe-c", Status.Resolved, false, "Pipes") },
                rows.Select(r => (r.Element1UID, r.Element2UID, r.StatusCurrent.Value, r.IsRan, r.ClashCategory)));
            // Rows are numbered after skipping, so the two kept rows are 1 and 2 rather than 1 and
            // 4.
            Assert.Equal(new[] { 1, 2 }, rows.Select(r => r.RowNumber));
            // pipe-c, outside the base model yet in a kept row, is entered in IsPinned with 1.
            Assert.Equal(1, GlobalData.IsPinned["pipe-c"]);
        }

        [Fact]
        public void Each_status_filter_keeps_only_its_rows()
        {
            var statuses = new[] { Status.UnResolved, Status.Approved, Status.Resolved, Status.NewClash, Status.Deleted, Status.Manual };
            // ChangeStatus returns the row, which gives six rows that each hold one status.
            var rows = statuses.Select(s => new CalvefenMainRow().ChangeStatus(HubarocHelpers.FindStatusOption(s))).ToList();
            var filters = new (ISamrocFilterStrategy<CalvefenMainRow>, Status)[]
            {
                (new UnresolvedElementSpecs(), Status.UnResolved), (new ApprovedElementSpecs(), Status.Approved),
                (new ResolvedElementSpecs(), Status.Resolved), (new NewClashElementSpecs(), Status.NewClash),
                (new DeletedElementSpecs(), Status.Deleted), (new ManualElementSpecs(), Status.Manual),
            };

            foreach (var (filter, status) in filters)
                Assert.Equal(new[] { status }, rows.Where(filter.IsSatified).Select(r => r.StatusCurrent.Value));
            // Or matches a row that meets either spec, which is the Deleted row and the Manual
            // row.
            Assert.Equal(2, rows.Count(new OrSpecification<CalvefenMainRow>(new DeletedElementSpecs(), new ManualElementSpecs()).IsSatified));
            // And matches nothing, because no row has two statuses.
            Assert.Empty(rows.Where(new AndSpecification<CalvefenMainRow>(new DeletedElementSpecs(), new ManualElementSpecs()).IsSatified));
        }

        [Fact]
        public void The_tree_follows_split_elements_to_their_original_clash_element()
        {
            GlobalData.clashFile = HubarocHelpers.BuildClashStatusPairs(new List<(string, string)> { ("pipe-a", "duct") });
            var tree = new HubarocTree(OpenPanelRows());
            string part;
            using (Transaction t = new Transaction(_doc, "bend"))
            {
                t.Start();
                // BreakCurve cuts pipe 1001 at (20,5,10) ft and returns the id of the new piece,
                // while the original element keeps uid pipe-a.
                part = _doc.GetElement(PlumbingUtils.BreakCurve(_doc, new ElementId(1001L), new XYZ(20, 5, 10))).UniqueId;
                t.Commit();
            }

            // The bend reports each cut element with its parts; the cut keeps one part under the original uid
            tree.AddNewElements(new Dictionary<string, List<string>> { ["duct"] = new List<string> { "duct" }, ["pipe-a"] = new List<string> { "pipe-a", part } });

            // The new piece and pipe-a both map to pipe-a, while the duct, never cut, has no
            // parent.
            Assert.Equal("pipe-a", tree.GetUltimateParent(part));
            Assert.Equal("pipe-a", tree.GetUltimateParent("pipe-a"));
            Assert.Equal("-1", tree.GetUltimateParent("duct"));
            Assert.Equal(new[] { "pipe-a", part }, tree.GetChildrenElementPresentInDocument("pipe-a", _doc).Select(e => e.UniqueId));

            // Once the element has two or more parts, its next bend replaces them
            tree.AddNewElements(new Dictionary<string, List<string>> { ["pipe-a"] = new List<string> { "pipe-a-2" } });
            tree.AddNewElements(new Dictionary<string, List<string>> { ["pipe-a"] = new List<string> { "pipe-a-3" } });
            // After the two later bends, the first cut piece is no longer under pipe-a.
            Assert.Equal("-1", tree.GetUltimateParent(part));
            Assert.Equal("pipe-a", tree.GetUltimateParent("pipe-a-3"));
        }

        /// <summary>
        /// The monitor type is looked up by its full name, and Attach and RequestDetach are then
        /// called as static methods through reflection.
        /// </summary>
        static readonly Type Monitor = typeof(ElementChangeNotifier).Assembly.GetType("RevitPlugin.commands.HubarocChangeMonitor");

        // Attaches the monitor, runs the edit, detaches on the next idle
        readonly List<string> _heard = new List<string>();

        /// <summary>
        /// The four handlers append to the field _heard, which is also the returned list, so an
        /// edit can look at what was heard so far, as the suppression test does. They are removed
        /// in finally, because the events are static and would otherwise keep writing into this
        /// test's list.
        /// </summary>
        List<string> Watch(Action edit)
        {
            var heard = _heard;
            EventHandler<RevitPlugin.UI.Views.Samroc.ElementEventArgs.ElementCreatedEventArgs> created = (s, e) => heard.Add("created " + string.Join(",", e.ElementIds));
            EventHandler<RevitPlugin.UI.Views.Samroc.ElementEventArgs.ElementModifiedEventArgs> modified = (s, e) => heard.Add("modified " + string.Join(",", e.ElementIds));
            EventHandler<RevitPlugin.UI.Views.Samroc.ElementEventArgs.ElementDeletedEventArgs> deleted = (s, e) => heard.Add("deleted " + string.Join(",", e.ElementIds));
            EventHandler<ChangeMetaData> changed = (s, e) => heard.Add("changed undo=" + e.IsUndo);
            ElementChangeNotifier.ElementCreated += created; ElementChangeNotifier.ElementModified += modified;
            ElementChangeNotifier.ElementDeleted += deleted; ElementChangeNotifier.ModelChanged += changed;
            Monitor.GetMethod("Attach").Invoke(null, new object[] { _host.Application });
            try { edit(); }
            finally
            {
                Monitor.GetMethod("RequestDetach").Invoke(null, null);
                _host.Idle();
                ElementChangeNotifier.ElementCreated -= created; ElementChangeNotifier.ElementModified -= modified;
                ElementChangeNotifier.ElementDeleted -= deleted; ElementChangeNotifier.ModelChanged -= changed;
            }
            return heard;
        }

        /// <summary>
        /// Renders the added, modified and deleted uid sets as added|modified|deleted, each set
        /// joined by commas.
        /// </summary>
        static string Updation() => string.Join("|", new[] { HubarocUpdationDto.AddedUids, HubarocUpdationDto.ModifiedUids, HubarocUpdationDto.DeletedUids }
            .Select(set => string.Join(",", set)));

        /// <summary>
        /// Revit allows model changes only inside a started transaction, and committing it is what
        /// makes the edit a finished change.
        /// </summary>
        void Commit(Action<Document> edit)
        {
            using Transaction t = new Transaction(_doc, "edit");
            t.Start();
            edit(_doc);
            t.Commit();
        }

        [Fact]
        public void A_committed_edit_becomes_the_updation_sets_and_a_model_changed_event()
        {
            new HubarocHelpers().UpdatingGlobalDataForHubaroc();
            string added = null;
            List<string> heard = Watch(() => Commit(doc =>
            {
                // Moving pipe-b (id 1002) is to be reported as a modification, and deleting the
                // duct (id 2001) as a deletion.
                ElementTransformUtils.MoveElement(doc, new ElementId(1002L), new XYZ(0, 1, 0));
                doc.Delete(new ElementId(2001L));
                // Pipe.Create takes the system type, pipe type and level ids; 311 is the level,
                // and this pipe lies inside the section box, X 0 to 30 ft at Y 25.
                added = Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, new ElementId(311L), new XYZ(0, 25, 10), new XYZ(30, 25, 10)).UniqueId;
                // This second pipe runs from X 100 to 130 ft, outside the section box that ends at
                // X 50, and the assert below shows no event for it.
                Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, new ElementId(311L), new XYZ(100, 25, 10), new XYZ(130, 25, 10));
            }));

            // Element events arrive as created, modified, deleted, followed by one model-changed
            // event that is not an undo.
            Assert.Equal(new[] { "created " + added, "modified pipe-b", "deleted duct", "changed undo=False" }, heard);
            Assert.Equal(added + "|pipe-b|duct", Updation());
            // The created pipe also joins GlobalData.BaseModelElements.
            Assert.Contains(added, GlobalData.BaseModelElements);
        }

        [Fact]
        public void Edits_while_suppressed_raise_one_model_changed_when_the_suppression_ends()
        {
            new HubarocHelpers().UpdatingGlobalDataForHubaroc();
            // With pipe-a missing from Coordinates, its later move is reported as a creation
            // rather than a modification.
            GlobalData.Coordinates.Remove("pipe-a");
            var heard = Watch(() =>
            {
                using (ChangeNotificationSuppressor.Suspend())
                {
                    Commit(doc => ElementTransformUtils.MoveElement(doc, new ElementId(1001L), new XYZ(0, 1, 0)));
                    Commit(doc => doc.Delete(new ElementId(1002L)));
                    // This checks _heard inside the suppression, where neither commit has raised a
                    // model-changed event yet.
                    Assert.DoesNotContain(_heard, h => h.StartsWith("changed"));
                }
            });

            // Ending the suppression raises the single model-changed event after the element
            // events.
            Assert.Equal(new[] { "created pipe-a", "created pipe-a", "deleted pipe-b", "changed undo=False" }, heard);
            // pipe-a lands in the added set, the modified set stays empty and pipe-b is in the
            // deleted set.
            Assert.Equal("pipe-a||pipe-b", Updation());
        }
    }
}
