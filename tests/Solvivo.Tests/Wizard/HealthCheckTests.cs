/*
 * Runs HealthCheckService.RunAnalysis on the mhat_gap.json model after Extract fills GlobalData
 * for every element of a relevant category. It checks which gaps become errors, and that an
 * accepted error saved through ProjectConfigurationManager comes back as a connection when
 * WizardIntegration repopulates GlobalData. GlobalData is static and shared, so Extract resets it
 * first and Dispose clears each part the tests touch.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using RevitPlugin.features;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using Run;
using Xunit;

namespace Solvivo.Tests.Wizard
{
    /// <summary>
    /// MHAT: HealthCheckService.RunAnalysis on a pipe run with a gap. GlobalData is filled per element the way
    /// Command.GetAllElements fills the keys the health check reads (its progress window cannot open here).
    /// </summary>
    public class HealthCheckTests : System.IDisposable
    {
        static Document Extract(string model)
        {
            GlobalData.Reset();
            // Starting the session fills relevantCategories and HostDoc, which the loop below and
            // the wizard test read.
            Document doc = WizardSession.Start(new RevitHost.Host(), Path.Combine(HostRun.Root, "tests", "Solvivo.Tests", "Wizard", model));
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (e.Category == null || !GlobalData.relevantCategories.Contains(e.Category.Name)) continue;
                GlobalData.ConnectedElements[e.UniqueId] = Command.UnionConnectionStrings(e.UniqueId, Command.GetConnectedElements(doc, e), "");
                GlobalData.Categories[e.UniqueId] = Command.GetCategoryName(e);
                GlobalData.Conversion[e.UniqueId] = e.Id.Value;
                GlobalData.Documents[e.UniqueId] = doc;
            }
            return doc;
        }

        static HealthCheckState Run(double proximityMm)
        {
            // Converts millimetres to feet: 30 mm × 0.00328084 ≈ 0.0984 ft, and 9 mm ≈ 0.0295 ft.
            var state = new HealthCheckState { ProximityRangeFeet = proximityMm * 0.00328084 };
            int count = new HealthCheckService(Extract("mhat_gap.json"), state).RunAnalysis();
            // RunAnalysis returns its error count, which must match the list it filled.
            Assert.Equal(count, state.Errors.Count);
            return state;
        }

        [Fact]
        public void Disconnected_pipe_run_is_reported_as_one_error()
        {
            // a-b connected, 15 mm gap b|c, 152 mm gap c|d, duct end 15 mm from pipe a (no pipe-duct rule)
            HealthCheckState state = Run(30);

            var error = Assert.Single(state.Errors);
            // Only the b|c gap is reported. The duct end near pipe a is ignored, and the c|d gap
            // of 152 mm exceeds the cap of 1.5 × 30 = 45 mm.
            Assert.Equal(new[] { 2L, 3L }, error.ConnectedElementIdsInt.OrderBy(i => i));
            Assert.Equal(new[] { "pipe-b", "pipe-c" }, error.ConnectedElements.OrderBy(s => s));
            Assert.Equal("Pipes", error.Category);
            Assert.Equal(4, state.ConnectedComponentGraph.Count);
        }

        [Fact]
        public void Gap_wider_than_the_proximity_range_is_not_reported()
        {
            // adaptive tolerance is capped at 1.5 x the range: 15 mm gap > 1.5 x 9 mm
            Assert.Empty(Run(9).Errors);
        }

        [Fact]
        public void The_wizard_command_starts_the_session_on_the_active_document()
        {
            GlobalData.Reset();
            var host = new RevitHost.Host();
            WizardSession.Start(host, Path.Combine(HostRun.Root, "stubs", "models", "sample.json"));
            Assert.Same(host.Application.ActiveUIDocument.Document, GlobalData.HostDoc);
            Assert.Contains("Pipes", GlobalData.relevantCategories);
        }

        [Fact]
        public void Accepted_error_connects_its_pair_when_the_wizard_populates_global_data()
        {
            var error = Assert.Single(Run(30).Errors);
            // Before acceptance, pipe-b's connection string does not list pipe-c, so the later
            // Contains shows the link comes from the saved configuration.
            Assert.DoesNotContain("pipe-c", GlobalData.ConnectedElements["pipe-b"].Split(';'));
            var manager = new ProjectConfigurationManager();
            manager.CreateNewConfiguration();
            // saved as the wizard saves an MHAT run, then accepted as the diagnosis window's button does
            manager.SaveMHATResults(new List<MHATErrorEntry> { new MHATErrorEntry { ElementId = error.ElementId,
                ConnectedElements = error.ConnectedElements, ConnectedElementIdsInt = error.ConnectedElementIdsInt,
                Category = error.Category, Conversion = error.Conversion } }, 30);
            manager.UpdateMHATError((int)error.ElementId, error.ConnectedElements, false, true);

            // Constructed with null; this call writes the accepted pair back into
            // GlobalData.ConnectedElements.
            new WizardIntegration(null).PopulateGlobalDataFromConfig(manager);

            Assert.Contains("pipe-c", GlobalData.ConnectedElements["pipe-b"].Split(';'));
        }

        public void Dispose()
        {
            GlobalData.ResetExtractionData();
            GlobalData.Reset();
            // Cleared by hand as well, so a later test does not see this test's document or
            // configuration manager.
            GlobalData.HostDoc = null;
            GlobalData.configManager = null;
            GlobalData.LogicalConnection.Clear();
        }
    }
}
