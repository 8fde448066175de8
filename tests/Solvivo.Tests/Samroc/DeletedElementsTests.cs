/*
 * Tests the deleted-element error log and Auto connect on samroc.json. xUnit builds a new instance
 * for each test, so each test opens the model on a fresh host. Each test also works on its own
 * temp copy of errorlog.json, loaded into a ProjectConfigurationManager and set as
 * GlobalData.configManager, which is where ErrorLogStore looks for it. Dispose clears those
 * statics and deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin.UI.Views.Samroc.EventHandlers;
using RevitPlugin.UI.Views.Samroc.helpers;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using Run;
using Xunit;

namespace Solvivo.Tests.Samroc
{
    /// <summary>Deleted-element diagnosis on samroc.json: the error log of the project file and Auto connect.</summary>
    public class DeletedElementsTests : IDisposable
    {
        readonly RevitHost.Host _host = new RevitHost.Host();
        readonly Document _doc;
        /// <summary>
        /// A GUID in the name gives each test its own copy, so saving never changes the
        /// errorlog.json fixture.
        /// </summary>
        readonly string _file = Path.Combine(Path.GetTempPath(), "samroc-errorlog-" + Guid.NewGuid() + ".json");
        readonly ProjectConfigurationManager _config = new ProjectConfigurationManager();

        public DeletedElementsTests()
        {
            _doc = SamrocModel.Open(_host);
            File.Copy(SamrocModel.Path("errorlog.json"), _file);
            Assert.True(_config.LoadFromFile(_file));
            // ErrorLogStore reaches the project file only through this static; while it is null,
            // Refresh returns no rows.
            GlobalData.configManager = _config;
        }

        public void Dispose()
        {
            GlobalData.configManager = null;
            GlobalData.Reset();
            GlobalData.HostDoc = null;
            File.Delete(_file);
        }

        [Fact]
        public void The_error_log_tab_shows_the_open_rows_of_the_project_file_and_saves_their_resolution()
        {
            var published = new List<string>();
            // Each event is recorded as its rows in DeletedElement:IsResolved form, so the order
            // and content of both publications can be checked.
            EventHandler<ErrorLogUpdatedEventArgs> listen = (s, e) => published.Add(string.Join(",", e.Entries.Select(r => r.DeletedElement + ":" + r.IsResolved)));
            ErrorLogStore.ErrorLogUpdated += listen;
            try
            {
                // Refresh: rows whose elements are gone, already joined (DSU) or that name one element are not shown
                List<DeletedElementErrorLogEntry> rows = ErrorLogStore.Refresh(_doc, reloadFromDisk: true, raiseEvent: true);
                Assert.Equal(new[] { "fitting-1" }, rows.Select(r => r.DeletedElement));
                Assert.Equal(1, ErrorLogStore.GetUnresolvedCount());

                // Resolve, then save as the tab does (TryPersistErrorLogToProjectConfig)
                rows[0].IsResolved = true;
                // This writes the rows back to the temp file and raises ErrorLogUpdated a second
                // time.
                _config.ReplaceDeletedElementErrorLogRows(rows);
            }
            finally { ErrorLogStore.ErrorLogUpdated -= listen; }

            // The first event comes from Refresh with raiseEvent set, and the second from the
            // save.
            Assert.Equal(new[] { "fitting-1:False", "fitting-1:True" }, published);
            Assert.Equal(0, ErrorLogStore.GetUnresolvedCount());
            var saved = new ProjectConfigurationManager();
            Assert.True(saved.LoadFromFile(_file));
            // A fresh manager reloads the file to show that the resolution reached disk.
            Assert.True(saved.GetDeletedElementErrorLogRows().Single(r => r.DeletedElement == "fitting-1").IsResolved);
        }

        [Fact]
        public void Refresh_reads_the_project_file_again_only_when_asked_and_shows_nothing_without_one()
        {
            // Pointing fitting-2 at pipe-d, which is in the model, instead of not-in-model lets
            // its row show once the file is read again.
            File.WriteAllText(_file, File.ReadAllText(_file).Replace("\"pipe-a\", \"not-in-model\"", "\"pipe-a\", \"pipe-d\""));

            // Without a reload, the rows already loaded are used, so fitting-2 stays hidden.
            Assert.Equal(new[] { "fitting-1" }, ErrorLogStore.Refresh(_doc, reloadFromDisk: false, raiseEvent: false).Select(r => r.DeletedElement));
            Assert.Equal(new[] { "fitting-1", "fitting-2" }, ErrorLogStore.Refresh(_doc, reloadFromDisk: true, raiseEvent: false).Select(r => r.DeletedElement));

            GlobalData.configManager = null;
            Assert.Empty(ErrorLogStore.Refresh(_doc, reloadFromDisk: true, raiseEvent: false));
        }

        [Fact]
        public void Auto_connect_joins_the_open_ends_of_two_collinear_pipes_with_a_new_pipe()
        {
            Element first = _doc.GetElement("gap-1"), second = _doc.GetElement("gap-2");

            // The tab's Auto connect button: two selected elements to the connect handler, run on Revit's next idle
            ErrorrDiagnosisEventManager.ErrorLogConnectHandler.SetParameters(_doc, first, second);
            // TryRaise only queues the request; the connect handler runs when the host goes idle
            // on the next line.
            Assert.True(ErrorrDiagnosisEventManager.TryRaise(ErrorrDiagnosisEventManager.ErrorLogConnectEvent, "Auto connect", out _));
            _host.Idle();

            // The open ends are the connectors at X 10 and X 12 ft, the two sides of the gap.
            Connector end1 = first.ConnectorManager().Single(c => c.Origin.X == 10), end2 = second.ConnectorManager().Single(c => c.Origin.X == 12);
            Element joint = Assert.Single(end1.AllRefs.Cast<Connector>()).Owner;
            Assert.Equal("Pipes", joint.Category.Name);
            Assert.Same(joint, Assert.Single(end2.AllRefs.Cast<Connector>()).Owner);
            // The new pipe's endpoints, sorted by X, span exactly the gap from 10 to 12 ft.
            Assert.Equal(new[] { 10.0, 12.0 }, ((LocationCurve)joint.Location).Curve.Tessellate().Select(p => p.X).OrderBy(x => x));
        }
    }

    static class Connectors
    {
        /// <summary>
        /// The element is cast to MEPCurve, so calling this on any other kind of element throws
        /// InvalidCastException.
        /// </summary>
        public static IEnumerable<Connector> ConnectorManager(this Element element) => ((MEPCurve)element).ConnectorManager.Connectors;
    }
}
