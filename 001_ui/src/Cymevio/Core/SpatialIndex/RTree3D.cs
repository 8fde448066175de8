/*
 * Indexes string ids by 3D bounding boxes in an R-tree that stores its entries in leaf nodes.
 * Insert descends by least volume growth, adds to a leaf, refreshes boxes on the way back up, and
 * splits any leaf over _maxEntries using a quadratic seed choice; the root splits in place. Remove
 * is lazy: the id goes into _removedIds, Query skips it, and its entries stay until the id is
 * inserted again or Compact rebuilds from the caller's live list. Query collects live entries
 * whose box intersects the query box, skipping branches whose box does not.
 */
using System;
using System.Collections.Generic;
using Cymevio.Core.Geometry;

namespace Cymevio.Core.SpatialIndex
{
    public class RTree3D
    {
        /// <summary>
        /// Ids removed but not yet purged; Query filters them out, and a later Insert of the same
        /// id purges its stale entries first.
        /// </summary>
        private readonly HashSet<string> _removedIds = new HashSet<string>();
        /// <summary>
        /// Leaf capacity: a leaf splits on reaching _maxEntries + 1 entries, so 5 with the default
        /// of 4.
        /// </summary>
        private readonly int _maxEntries;
        /// <summary>
        /// Replaced wholesale by Compact; SplitRoot keeps the same object and turns it into an
        /// internal node.
        /// </summary>
        private RTree3DNode _root;

        public RTree3D(int maxEntries = 4)
        {
            _maxEntries = maxEntries;
            // Starts as an empty leaf whose box spans the whole double range; the first Insert
            // shrinks it to that entry's box.
            _root = new RTree3DNode(new BoundingBox(double.MinValue, double.MinValue, double.MinValue, double.MaxValue, double.MaxValue, double.MaxValue), null);
        }

        /// <summary>
        /// Inserting an id that is not pending removal adds another entry beside any existing one,
        /// so queries can return that id twice.
        /// </summary>
        public void Insert(BoundingBox bbox, string elementId)
        {
            // HashSet.Remove returns true only if the id was pending, so the tree-wide purge runs
            // only then, and the id is visible to queries again afterwards.
            if (_removedIds.Remove(elementId))
            {
                RemoveEntries(_root, elementId);
            }
            InsertNode(_root, bbox, elementId);
            
            // If root exceeds capacity, we need to split it
            if (_root.Entries.Count > _maxEntries)
            {
                // Entries are only ever added to leaves, so this fires only while the root is
                // still a leaf; overflow of deeper leaves is handled in InsertNode.
                SplitRoot();
            }
        }

        /// <summary>
        /// Visits every node, so the cost grows with the whole tree rather than with the number of
        /// matching entries.
        /// </summary>
        private static void RemoveEntries(RTree3DNode node, string elementId)
        {
            node.Entries.RemoveAll(e => e.Id == elementId);
            foreach (var child in node.Children)
            {
                RemoveEntries(child, elementId);
            }
        }

        private void InsertNode(RTree3DNode node, BoundingBox bbox, string elementId)
        {
            // If the node has no children, it's a leaf node. Insert the entry here.
            if (node.Children.Count == 0)
            {
                // The leaf's box is recomputed from all its entries after each add.
                node.Entries.Add((bbox, elementId));
                RecalculateBoundingBox(node);
                return;
            }

            // Otherwise, find the best child node to insert into
            var bestChild = ChooseSubtree(node, bbox);
            InsertNode(bestChild, bbox, elementId);
            
            // Refreshed on the way back up so every ancestor's box covers the new entry.
            RecalculateBoundingBox(node);

            // Check if the child node overflowed and needs to be split
            if (bestChild.Entries.Count > _maxEntries)
            {
                // Only the child's entry count is checked; SplitNode swaps that child for two
                // leaves in node, and node's own child count is not held to _maxEntries.
                SplitNode(node, bestChild);
            }
        }

        public void Remove(string elementId)
        {
            // Leaves the tree untouched; the entry disappears from results only through the
            // _removedIds filter in QueryNode.
            _removedIds.Add(elementId);
        }

        /// <summary>
        /// Rebuild the whole tree based on live entries (used to compact after many updates)
        /// </summary>
        public void Compact(IEnumerable<(BoundingBox Bbox, string Id)> liveEntries)
        {
            // Pending removals are dropped because the rebuilt tree holds only the supplied
            // entries; ids absent from liveEntries are gone for good.
            _removedIds.Clear();
            _root = new RTree3DNode(new BoundingBox(double.MinValue, double.MinValue, double.MinValue, double.MaxValue, double.MaxValue, double.MaxValue), null);
            foreach (var (Bbox, Id) in liveEntries)
            {
                // Goes through Insert, so splits happen as in normal use; a duplicate id in
                // liveEntries gets its own entry each time.
                Insert(Bbox, Id);
            }
        }

        public List<(BoundingBox Bbox, string Id)> Query(BoundingBox bbox)
        {
            var result = new List<(BoundingBox, string)>();
            QueryNode(_root, bbox, result);
            
            return result;
        }

        private void QueryNode(RTree3DNode node, BoundingBox bbox, List<(BoundingBox, string)> result)
        {
            // An exception inside this node is logged and the rest of this node is skipped;
            // results already gathered, including from sibling branches, are still returned.
            try
            {
                // A leaf does not test its own box: a non-root leaf was already tested by its
                // parent, and for a root leaf every entry is checked.
                if (node.Children.Count == 0)
                {
                    // Leaf node
                    foreach (var entry in node.Entries)
                    {
                        if (_removedIds.Contains(entry.Item2)) continue;
                        // The same 1e-05 tolerance is passed to Intersects for entries and branch
                        // boxes, so pruning agrees with the per-entry test.
                        if (entry.Item1.Intersects(bbox, 1e-05))
                        {
                            result.Add(entry);
                        }
                    }

                    return;
                }

                // Check this node's direct entries if the query box intersects this branch's bounding box
                if (node.BoundingBox.Intersects(bbox, 1e-05) && node.Children.Count != 0)
                {
                    foreach (var entry in node.Entries)
                    {
                        if (_removedIds.Contains(entry.Item2)) continue;
                        if (entry.Item1.Intersects(bbox, 1e-05))
                        {
                            result.Add(entry);
                        }
                    }
                }
                
                // Query children branches
                foreach (var child in node.Children)
                {
                    // Branches whose box misses the query box are pruned without visiting any of
                    // their entries.
                    if (child.BoundingBox.Intersects(bbox, 1e-05))
                    {
                        QueryNode(child, bbox, result);
                    }
                }
            }
            catch (Exception ex)
            {
                // If an error occurs while querying a node, skip it
                Cymevio.Core.Api.CymevioLogger.WriteLog("RTree3D.Query error: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the child needing the least volume growth to hold bbox, breaking ties by smaller
        /// current volume; on a full tie the earlier child wins because the comparisons are strict.
        /// Example: children of volume 8 and 27 that both already contain bbox each grow by 0, so
        /// the volume-8 child is chosen.
        /// </summary>
        private RTree3DNode ChooseSubtree(RTree3DNode node, BoundingBox bbox)
        {
            RTree3DNode bestNode = null;
            double minEnlargement = double.MaxValue;
            double minVolume = double.MaxValue;

            foreach (var child in node.Children)
            {
                // Calculate how much the bounding box would grow if we merged this new bbox into the child
                double enlargement = CalculateEnlargement(child.BoundingBox, bbox);
                double volume = CalculateVolume(child.BoundingBox);

                if (enlargement < minEnlargement || 
                   (enlargement == minEnlargement && volume < minVolume))
                {
                    minEnlargement = enlargement;
                    minVolume = volume;
                    bestNode = child;
                }
            }

            if (bestNode == null)
            {
                // This node has no children (it's empty) or something is wrong, create a new branch
                bestNode = new RTree3DNode(bbox, null);
                node.Children.Add(bestNode);
            }

            return bestNode;
        }

        /// <summary>
        /// Returns union volume minus existing volume. Example: existing spans 0..2 on every axis
        /// (volume 8) and bbox spans 1..3 in X and 0..2 in Y and Z, so the union is 3×2×2 = 12 and
        /// the enlargement is 4; a box already inside gives 0.
        /// </summary>
        private double CalculateEnlargement(BoundingBox existing, BoundingBox bbox)
        {
            double existingVolume = CalculateVolume(existing);
            
            double minX = Math.Min(existing.Min.X, bbox.Min.X);
            double minY = Math.Min(existing.Min.Y, bbox.Min.Y);
            double minZ = Math.Min(existing.Min.Z, bbox.Min.Z);

            double maxX = Math.Max(existing.Max.X, bbox.Max.X);
            double maxY = Math.Max(existing.Max.Y, bbox.Max.Y);
            double maxZ = Math.Max(existing.Max.Z, bbox.Max.Z);
            
            double newVolume = (maxX - minX) * (maxY - minY) * (maxZ - minZ);
            return newVolume - existingVolume;
        }

        private static double CalculateVolume(BoundingBox bbox)
        {
            // A box that is flat on any axis has volume 0.
            return (bbox.Max.X - bbox.Min.X) * (bbox.Max.Y - bbox.Min.Y) * (bbox.Max.Z - bbox.Min.Z);
        }

        private void SplitRoot()
        {
            // Starts inverted (min at MaxValue, max at MinValue) so the first recalculation
            // replaces it with the union of its entries.
            var node1 = new RTree3DNode(new BoundingBox(double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue), null);
            var node2 = new RTree3DNode(new BoundingBox(double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue), null);

            // DistributeEntries reads _root.Entries, so the root's entries may only be cleared
            // after this call.
            DistributeEntries(_root, node1, node2);

            // Set up the new root
            _root.Children.Clear();
            // The root object is reused as the new internal node instead of being replaced.
            _root.Children.Add(node1);
            _root.Children.Add(node2);
            _root.Entries.Clear();
            node1.Parent = _root;
            node2.Parent = _root;
            
            // Note: RecalculateBoundingBox requires children to have been assigned
            RecalculateBoundingBox(node1);
            RecalculateBoundingBox(node2);
            // The children's boxes are computed first because the root's box is the union of
            // theirs.
            RecalculateBoundingBox(_root);
        }

        /// <summary>
        /// Replaces the overflowing leaf node under parent with two leaves sharing its entries;
        /// node itself is detached and not reused.
        /// </summary>
        private void SplitNode(RTree3DNode parent, RTree3DNode node)
        {
            var node1 = new RTree3DNode(new BoundingBox(double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue), null);
            var node2 = new RTree3DNode(new BoundingBox(double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue), null);

            DistributeEntries(node, node1, node2);

            parent.Children.Add(node1);
            parent.Children.Add(node2);
            parent.Children.Remove(node);
            node1.Parent = parent;
            node2.Parent = parent;
            
            RecalculateBoundingBox(node1);
            RecalculateBoundingBox(node2);
            // The parent's box is recomputed last, from the two new children's boxes.
            RecalculateBoundingBox(parent);
        }

        /// <summary>
        /// Distributes entries using the Quadratic Split algorithm
        /// </summary>
        private void DistributeEntries(RTree3DNode sourceNode, RTree3DNode newNode1, RTree3DNode newNode2)
        {
            // Only read here; entries are copied into the two new nodes, and the callers then
            // clear or discard sourceNode.
            var entries = sourceNode.Entries;
            int count = entries.Count;
            
            // 1. Find the two entries that would waste the most space if placed in the same node
            double maxWaste = -1;
            int seed1 = -1, seed2 = -1;

            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    var combinedBox = BoundingBox.Union(entries[i].Bbox, entries[j].Bbox);
                    double combinedVolume = CalculateVolume(combinedBox);
                    double vol1 = CalculateVolume(entries[i].Bbox);
                    double vol2 = CalculateVolume(entries[j].Bbox);
                    // Waste is union volume minus both volumes. Example: unit cubes spanning X
                    // 0..1 and 2..3 with the same Y and Z give 3 - 1 - 1 = 1; overlapping boxes
                    // can give negative waste.
                    double waste = combinedVolume - vol1 - vol2;

                    // Strictly greater, starting from -1, so the first pair with the largest waste
                    // is kept; with fewer than two entries, or every pair's waste at -1 or below,
                    // no seed is set.
                    if (waste > maxWaste)
                    {
                        maxWaste = waste;
                        seed1 = i;
                        seed2 = j;
                    }
                }
            }

            // If no seed pair was found, split the entries in half
            if (seed1 == -1)
            {
                // Fallback: the first half goes to node1, the rest to node2; with count 5, half is
                // 2, so node1 gets 2 entries and node2 gets 3.
                int half = count / 2;
                for (int i = 0; i < half; i++) newNode1.Entries.Add(entries[i]);
                for (int i = half; i < count; i++) newNode2.Entries.Add(entries[i]);
                return;
            }

            // 2. Assign seeds
            newNode1.Entries.Add(entries[seed1]);
            newNode2.Entries.Add(entries[seed2]);

            // 3. Distribute remaining entries greedily
            for (int i = 0; i < count; i++)
            {
                if (i == seed1 || i == seed2) continue;

                // Growth is measured against each new node's first entry, its seed box, so entries
                // added earlier do not change later choices.
                var entry = entries[i];
                
                // Calculate how much to expand node1 vs node2
                double enlargement1 = CalculateEnlargement(newNode1.Entries.Count > 0 ? newNode1.Entries[0].Bbox : new BoundingBox(double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue), entry.Bbox);
                double enlargement2 = CalculateEnlargement(newNode2.Entries.Count > 0 ? newNode2.Entries[0].Bbox : new BoundingBox(double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue), entry.Bbox);

                // Add to the node that grows less (node1 if equal)
                if (enlargement1 <= enlargement2)
                {
                    // Ties go to node1, so one node can end up with every non-seed entry and the
                    // other with only its seed.
                    newNode1.Entries.Add(entry);
                }
                else
                {
                    newNode2.Entries.Add(entry);
                }
            }
        }

        /// <summary>
        /// Sets the box to the union of the node's entry boxes and child boxes. With neither, minX
        /// stays above maxX and the old box is kept, which is how an empty root keeps its all-space
        /// box.
        /// </summary>
        private static void RecalculateBoundingBox(RTree3DNode node)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (var entry in node.Entries)
            {
                minX = Math.Min(minX, entry.Bbox.Min.X);
                minY = Math.Min(minY, entry.Bbox.Min.Y);
                minZ = Math.Min(minZ, entry.Bbox.Min.Z);
                maxX = Math.Max(maxX, entry.Bbox.Max.X);
                maxY = Math.Max(maxY, entry.Bbox.Max.Y);
                maxZ = Math.Max(maxZ, entry.Bbox.Max.Z);
            }

            foreach (var child in node.Children)
            {
                minX = Math.Min(minX, child.BoundingBox.Min.X);
                minY = Math.Min(minY, child.BoundingBox.Min.Y);
                minZ = Math.Min(minZ, child.BoundingBox.Min.Z);
                maxX = Math.Max(maxX, child.BoundingBox.Max.X);
                maxY = Math.Max(maxY, child.BoundingBox.Max.Y);
                maxZ = Math.Max(maxZ, child.BoundingBox.Max.Z);
            }

            if (minX <= maxX)
            {
                node.BoundingBox = new BoundingBox(minX, minY, minZ, maxX, maxY, maxZ);
            }
        }

        /// <summary>
        /// Inclusive containment test on all three axes; a null box on either side yields false,
        /// and equal boxes count as inside.
        /// </summary>
        public static bool IsBoundingBoxInside(BoundingBox inner, BoundingBox outer)
        {
            if (inner == null || outer == null) return false;

            return inner.Min.X >= outer.Min.X && inner.Max.X <= outer.Max.X &&
                   inner.Min.Y >= outer.Min.Y && inner.Max.Y <= outer.Max.Y &&
                   inner.Min.Z >= outer.Min.Z && inner.Max.Z <= outer.Max.Z;
        }
    }

    /// <summary>
    /// BoundingBox covers the node's entries and children, Entries holds (box, id) pairs, and
    /// Children holds subnodes; a node with no children is treated as a leaf.
    /// </summary>
    public class RTree3DNode
    {
        public BoundingBox BoundingBox { get; set; }
        public List<(BoundingBox Bbox, string Id)> Entries { get; }
        public List<RTree3DNode> Children { get; }
        public RTree3DNode Parent { get; set; }

        public RTree3DNode(BoundingBox boundingBox, RTree3DNode parent = null)
        {
            BoundingBox = boundingBox;
            Entries = new List<(BoundingBox Bbox, string Id)>();
            Children = new List<RTree3DNode>();
            Parent = parent;
        }
    }
}
