/*
 * Tests for the clash engine and its geometry helpers. Each test builds a fresh engine through
 * NewEngine, loads box elements with ElementCreated and then reads clashes through ClashList,
 * GetSeverity or CymevioClashInfoList. The last test calls ClashDetection.SeverityParallel
 * directly to check when a triangle counts as contained.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Cymevio.Core.Api;
using Cymevio.Core.Detection;
using Cymevio.Core.Geometry;
using Xunit;

namespace Solvivo.Tests.Cymevio
{
    /// <summary>
    /// Rules the clash jobs rest on. CymevioEngine is a singleton: these tests share one class so they never run in parallel.
    /// </summary>
    public class CymevioEngineTests
    {
        // Box A = [0,100]^3 mm; boxes B below overlap it along X by 100 - x0 mm.
        private static ElementData A(params string[] connected) => BoxElement.Create("A", 0, 0, 0, 100, 100, 100, connected);
        /// <summary>
        /// B spans Y 20..80 and Z 10..90, inside A's range, so only x0 decides overlap: B(100)
        /// touches A's face at x=100, and B(300) sits 200 mm clear.
        /// </summary>
        private static ElementData B(double x0, params string[] connected) => BoxElement.Create("B", x0, 20, 10, x0 + 100, 80, 90, connected);

        private static CymevioEngine NewEngine(params ElementData[] elements)
        {
            // The reset comes before GetInstance because the engine is a singleton shared by every
            // test.
            CymevioEngine.ResetCymevioEngine();
            var engine = CymevioEngine.GetInstance(0, _ => null);
            engine.ElementCreated(new List<ElementData>(elements));
            return engine;
        }

        /// <summary>
        /// Both validators accept every id, so only the severity threshold filters this list.
        /// </summary>
        private static List<(string, string)> Clashes(CymevioEngine engine, double severityMm = 0) =>
            engine.ClashList(severityMm, _ => true, _ => true);

        [Fact]
        public void Overlapping_elements_clash_with_the_computed_severity_and_are_not_listed_above_it()
        {
            ElementData a = A(), b = B(50);
            // The raw depth is computed directly so that it can be checked against the engine's
            // stored severity after rounding up.
            Assert.True(ClashDetection.ComputeClash(a.TriangleList, b.TriangleList, a.Faces, b.Faces,
                a.BoundingBox, b.BoundingBox, 0, a.ElementCategory, b.ElementCategory, out double depth));
            var engine = NewEngine(a, b);

            // B(50) overlaps by 50 mm, and a threshold of exactly 50 still lists the pair, while
            // 51 drops it.
            Assert.Equal(new[] { ("A", "B") }, Clashes(engine, 50));
            Assert.Equal(50, engine.GetSeverity("A", "B"));
            Assert.Equal(System.Math.Ceiling(depth), engine.GetSeverity("A", "B"));
            Assert.Empty(Clashes(engine, 51));
        }

        [Fact]
        public void Touching_and_connected_elements_do_not_clash()
        {
            Assert.Empty(Clashes(NewEngine(A(), B(100))));
            // Each element names the other as connected, so their 50 mm overlap is not reported.
            Assert.Empty(Clashes(NewEngine(A("B"), B(50, "A"))));
        }

        [Fact]
        public void Updated_or_deleted_element_changes_the_next_clash_list()
        {
            var engine = NewEngine(A(), B(50));
            Assert.Single(Clashes(engine));

            engine.ElementUpdated(new List<ElementData> { B(300) });
            Assert.Empty(Clashes(engine));

            // B(90) overlaps A by 10 mm, which is above the threshold of 0.
            engine.ElementUpdated(new List<ElementData> { B(90) });
            Assert.Equal(new[] { ("A", "B") }, Clashes(engine));

            engine.ElementDeleted(new List<string> { "B" });
            Assert.Empty(Clashes(engine));
        }

        [Fact]
        public void Clash_list_keeps_to_its_validators_and_clash_info_puts_each_element_on_the_side_its_validator_picks()
        {
            var engine = NewEngine(A(), B(50));
            Assert.Single(Clashes(engine));
            // A passes neither validator, so the pair is dropped.
            Assert.Empty(engine.ClashList(0, id => id == "B", id => id == "B"));
            Assert.Empty(engine.ClashList("A", 0, _ => true, id => id == "A"));

            // The first validator accepts only B and the second only A, so B is reported as
            // Element1.
            var info = engine.CymevioClashInfoList(0, id => id == "B", id => id == "A");

            Assert.Equal(("B", "A"), (info.Single().Element1Uid, info.Single().Element2Uid));
        }

        [Fact]
        public void A_triangle_is_contained_only_when_no_vertex_lies_outside_a_face_plane()
        {
            bool Contained(Triangle triangle)
            {
                bool clashing = false, contained = false;
                ClashDetection.SeverityParallel((triangle, new Vec3(0, 0, 0)), A().Faces, new ConcurrentDictionary<Vec3, double>(), 1,
                    ref clashing, 0.1, ref contained);
                return contained;
            }

            // The vertex at x = -10 lies outside A's face plane x = 0.
            Assert.False(Contained(new Triangle(new Vec3(-10, 50, 50), new Vec3(10, 50, 50), new Vec3(0, 60, 50), 1)));
            Assert.True(Contained(new Triangle(new Vec3(10, 10, 10), new Vec3(20, 10, 10), new Vec3(10, 20, 10), 1)));
        }
    }
}
