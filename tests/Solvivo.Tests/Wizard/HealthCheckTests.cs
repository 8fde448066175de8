using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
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
            Document doc = ModelFile.Read(Path.Combine(HostRun.Root, "tests", "Solvivo.Tests", "Wizard", model));
            GlobalData.Reset();
            GlobalData.InitializeSessionDefaults(doc);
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
            var state = new HealthCheckState { ProximityRangeFeet = proximityMm * 0.00328084 };
            int count = new HealthCheckService(Extract("mhat_gap.json"), state).RunAnalysis();
            Assert.Equal(count, state.Errors.Count);
            return state;
        }

        [Fact]
        public void Disconnected_pipe_run_is_reported_as_one_error()
        {
            // a-b connected, 15 mm gap b|c, 152 mm gap c|d, duct end 15 mm from pipe a (no pipe-duct rule)
            HealthCheckState state = Run(30);

            var error = Assert.Single(state.Errors);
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

        public void Dispose()
        {
            GlobalData.ResetExtractionData();
            GlobalData.Reset();
            GlobalData.HostDoc = null;
        }
    }
}
