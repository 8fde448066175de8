/*
 * Builds clash rows from the sample model the way the wizard does. Elements of relevant categories
 * go through GeometryExtractor into the CymevioEngine, and the internal CymevioUIIntegration,
 * reached through reflection, turns the engine's clash list into a payload. TestClashTable then
 * turns those clashes into numbered rows. The engine is a singleton, so Payload resets it first
 * and Dispose resets it and GlobalData again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Cymevio.Core.Api;
using Cymevio.Core.DTO;
using RevitPlugin.features;
using Run;
using SyraVio.UI.Views.SyraVio;
using Xunit;

namespace Solvivo.Tests.Wizard
{
    /// <summary>
    /// SyraVio test table: sample model → GeometryExtractor → CymevioEngine → CymevioUIIntegration payload →
    /// TestClashTable, whose rows are what Generate CSV writes (S.No.,ElementToDisplay1,ElementToDisplay2).
    /// </summary>
    public class SyraVioTests : System.IDisposable
    {
        // The wizard's KlashBIM path: payload of the engine's clashes (CymevioUIIntegration is internal)
        static (Dictionary<(string, string), double> Clashes, Dictionary<string, long> Conversion) Payload()
        {
            // Starting the session fills relevantCategories, which the filter below relies on.
            Document doc = WizardSession.Start(new RevitHost.Host(), Path.Combine(HostRun.Root, "stubs", "models", "sample.json"));
            var data = new List<ElementData>();
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (e.Category == null || !GlobalData.relevantCategories.Contains(e.Category.Name)) continue;
                GlobalData.Categories[e.UniqueId] = Command.GetCategoryName(e);
                // An identity transform leaves coordinates in the model's own space.
                data.Add(Run.CymevioRevit.GeometryExtractor.Extract(e, Transform.Identity));
            }
            CymevioEngine.ResetCymevioEngine();
            CymevioEngine engine = CymevioEngine.GetInstance(0, _ => null);
            engine.ElementCreated(data);
            // background detection (RunDataExtraction's validators), then the wizard's refresh before KlashBIM opens
            engine.ClashList(0, WizardIntegration.IsMEPCategoryElement, WizardIntegration.IsRelevantCategoryElement);
            // The severity threshold is GlobalData.CymevioClashSeverityMm and both filters accept
            // everything, so only severity limits this list.
            List<CymevioClashInfo> infos = engine.CymevioClashInfoList(GlobalData.CymevioClashSeverityMm, _ => true, _ => true);

            var type = typeof(WizardIntegration).Assembly.GetType("RevitPlugin_Solvivo_rest.UI.Views.Wizard.CymevioUIIntegration");
            // Slot 2 is an out parameter. Invoke writes the built payload back into args, which is
            // why it is read from args[2] afterwards.
            object[] args = { infos, doc.Title, null, null, engine, null };
            // CreateInstance with nonPublic true reaches the non-public constructor of the
            // internal type.
            Assert.True((bool)type.GetMethod("TryBuildPayload").Invoke(System.Activator.CreateInstance(type, true), args));
            object payload = args[2];
            T Get<T>(string name) => (T)payload.GetType().GetProperty(name).GetValue(payload);
            return (Get<Dictionary<(string, string), double>>("AllClashList"), Get<Dictionary<string, long>>("Conversion"));
        }

        [Fact]
        public void Clash_of_the_sample_model_is_a_row_of_the_test_table_with_Revit_ids()
        {
            var (clashes, conversion) = Payload();
            // RunTest with all files selected: every clash, none verified
            var table = new TestClashTable(clashes.ToDictionary(c => c.Key, c => (c.Value, false)), 0, conversion);

            var row = Assert.Single(table.ClashList);
            Assert.Equal("Clash 1", row.Name);
            // The order within the pair is not fixed, so the ids are sorted before comparing.
            Assert.Equal(new[] { 1001L, 2001L }, new[] { row.ElementToDisplay1, row.ElementToDisplay2 }.OrderBy(i => i));
            Assert.True(row.Severity >= GlobalData.CymevioClashSeverityMm);
            Assert.Equal(ClashStatus.Active, row.Status);
        }

        [Fact]
        public void Table_keeps_clashes_at_or_above_the_tolerance_and_marks_verified_ones()
        {
            var conversion = new Dictionary<string, long> { ["a"] = 1, ["b"] = 2, ["c"] = 3 };
            var clashes = new Dictionary<(string, string), (double, bool)>
            {
                [("a", "b")] = (5, false), [("a", "c")] = (20, true), [("b", "c")] = (10, false),
            };

            // Worked through: a-b at 5 is below the tolerance of 10 and is dropped. a-c at 20
            // (verified) and b-c at exactly 10 stay, as Clash 1 and Clash 2, with their uids
            // mapped to ids 1/3 and 2/3.
            var rows = new TestClashTable(clashes, 10, conversion).ClashList;

            Assert.Equal(new[] { "Clash 1", "Clash 2" }, rows.Select(r => r.Name));
            Assert.Equal(new[] { (1L, 3L, ClashStatus.Verified), (2L, 3L, ClashStatus.Active) },
                rows.Select(r => (r.ElementToDisplay1, r.ElementToDisplay2, r.Status)));
        }

        public void Dispose()
        {
            // Reset again so the next test does not inherit this engine's elements.
            CymevioEngine.ResetCymevioEngine();
            GlobalData.ResetExtractionData();
            GlobalData.Reset();
            GlobalData.HostDoc = null;
        }
    }
}
