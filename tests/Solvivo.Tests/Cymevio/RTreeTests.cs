/*
 * Checks two R-tree implementations against a brute-force overlap scan, and checks that removing
 * and re-inserting an element moves it. The first test fills a string-keyed tree and a generic int
 * tree with the same 300 random boxes. It then compares what each returns for 50 random query
 * boxes with a plain list filter. The second test removes one element and inserts it again at a
 * new box, then queries both its old and its new place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cymevio.Core.Geometry;
using Run;
using CymevioRTree = Cymevio.Core.SpatialIndex.RTree3D;
using BoundingBox = Cymevio.Core.Geometry.BoundingBox;
using Xunit;

namespace Solvivo.Tests.Cymevio
{
    public class RTreeTests
    {
        [Fact]
        public void R_trees_find_exactly_the_boxes_that_intersect_a_query()
        {
            // The fixed seed makes the 300 boxes and 50 queries the same on every run, so a
            // failure can be reproduced.
            var random = new Random(7);
            double Next(double max) => random.NextDouble() * max;
            double[] RandomBox() { double x = Next(1000), y = Next(1000), z = Next(1000);
                                   // Each edge is 1 to 151 units long, so no box is degenerate.
                                   // Min corners lie in [0, 1000) on each axis, and boxes overlap
                                   // often enough to exercise the tree.
                                   return new[] { x, y, z, x + 1 + Next(150), y + 1 + Next(150), z + 1 + Next(150) }; }
            var boxes = Enumerable.Range(0, 300).Select(_ => RandomBox()).ToList();

            var tree = new CymevioRTree(4);
            var generic = new RTree3D<int>();
            for (int i = 0; i < boxes.Count; i++)
            {
                var b = boxes[i];
                // Ids are stored as strings so that the query results can be parsed back to
                // indexes and compared with the brute-force list.
                tree.Insert(new BoundingBox(b[0], b[1], b[2], b[3], b[4], b[5]), i.ToString());
                generic.Insert(new BoundingBox3D(b[0], b[1], b[2], b[3], b[4], b[5]), i);
            }

            for (int n = 0; n < 50; n++)
            {
                var q = RandomBox();
                var query = new BoundingBox(q[0], q[1], q[2], q[3], q[4], q[5]);
                var query3D = new BoundingBox3D(q[0], q[1], q[2], q[3], q[4], q[5]);
                // Strict less-than on every axis means boxes that only touch a face do not count
                // as overlapping; both trees must follow the same rule. Range yields indexes in
                // ascending order, which is why tree results are sorted before comparing.
                var expected = Enumerable.Range(0, boxes.Count).Where(i =>
                    boxes[i][0] < q[3] && q[0] < boxes[i][3] && boxes[i][1] < q[4] && q[1] < boxes[i][4] &&
                    boxes[i][2] < q[5] && q[2] < boxes[i][5]).ToList();

                Assert.Equal(expected, tree.Query(query).Select(e => int.Parse(e.Id)).OrderBy(i => i));
                Assert.Equal(expected, generic.Query(query3D).OrderBy(i => i));
            }
        }

        [Fact]
        public void An_element_removed_and_inserted_again_is_found_only_at_its_new_box()
        {
            var tree = new CymevioRTree(4);
            // Box i spans x from 10i to 10i+5, leaving a gap of 5 between neighbours, so a query
            // on one slot can hit only that element.
            for (int i = 0; i < 20; i++)
                tree.Insert(new BoundingBox(i * 10, 0, 0, i * 10 + 5, 5, 5), i.ToString());

            tree.Remove("3");
            tree.Insert(new BoundingBox(500, 0, 0, 505, 5, 5), "3");

            // This query covers exactly the old slot of "3" (30..35), so any leftover entry from
            // before the removal would show up here.
            Assert.Empty(tree.Query(new BoundingBox(30, 0, 0, 35, 5, 5)));
            // The query is widened by 10 on x and 5 on y and z around the new box. A stale
            // duplicate of "3" would fail the single-element match.
            Assert.Equal(new[] { "3" }, tree.Query(new BoundingBox(490, -5, -5, 510, 10, 10)).Select(e => e.Id));
        }
    }
}
