/*
 * Provides an axis-aligned 3D box type and an in-memory R-tree that indexes items by such boxes.
 * The box gives union, volume, containment and overlap tests, both against other boxes and against
 * oriented boxes that arrive as lists of center, axes and half-lengths. Each inserted item is
 * wrapped in its own node and added under a leaf-level group node. Insertion descends by least
 * volume growth and splits any node that passes ten children into two groups, seeded by the most
 * wasteful pair. It then walks upward, finding each parent again from the root, to refresh bounds
 * and pass splits on. Queries descend only into nodes whose boxes overlap the search box.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Run
{
    /// <summary>
    /// Represents a 3D bounding box for spatial indexing and OBB/AABB operations
    /// </summary>
    public class BoundingBox3D
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }

        public BoundingBox3D(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            MinX = minX;
            MinY = minY;
            MinZ = minZ;
            MaxX = maxX;
            MaxY = maxY;
            MaxZ = maxZ;
        }

        /// <summary>
        /// Union of two bounding boxes
        /// </summary>
        public BoundingBox3D Union(BoundingBox3D other)
        {
            // A null argument returns this same instance rather than a new box.
            if (other == null) return this;

            // Each minimum takes the smaller value and each maximum the larger, so (0,0,0)-(1,1,1)
            // united with (2,-1,0)-(3,0,2) gives (0,-1,0)-(3,1,2).
            return new BoundingBox3D(
                Math.Min(MinX, other.MinX),
                Math.Min(MinY, other.MinY),
                Math.Min(MinZ, other.MinZ),
                Math.Max(MaxX, other.MaxX),
                Math.Max(MaxY, other.MaxY),
                Math.Max(MaxZ, other.MaxZ)
            );
        }

        /// <summary>
        /// AABB vs AABB intersection
        /// </summary>
        public bool Intersects(BoundingBox3D other)
        {
            if (other == null) return false;

            // Boxes are disjoint only when one lies wholly past the other on some axis; the
            // comparisons are strict, so boxes that just touch count as intersecting, e.g. MaxX 1
            // against another MinX 1.
            return !(MinX > other.MaxX || MaxX < other.MinX ||
                     MinY > other.MaxY || MaxY < other.MinY ||
                     MinZ > other.MaxZ || MaxZ < other.MinZ);
        }

        /// <summary>
        /// AABB vs OBB intersection using Separating Axis Theorem
        /// </summary>
        public bool Intersects(OBBSerializable obb)
        {
            // Malformed oriented-box data yields false, so it is treated as no overlap rather than
            // raising an error.
            if (obb == null || obb.Center == null || obb.Axes == null || obb.HalfLengths == null)
                return false;

            if (obb.Center.Count != 3 || obb.Axes.Count != 3 || obb.HalfLengths.Count != 3)
                return false;

            // Ensure all axes have 3 components
            for (int i = 0; i < 3; i++)
            {
                if (obb.Axes[i] == null || obb.Axes[i].Count != 3)
                    return false;
            }

            // AABB center and half-extents
            double aabbCenterX = (MinX + MaxX) * 0.5;
            double aabbCenterY = (MinY + MaxY) * 0.5;
            double aabbCenterZ = (MinZ + MaxZ) * 0.5;

            // Half-extents come from the same min/max pair as the center: MinX 2 and MaxX 6 give
            // center 4 and half-extent 2.
            double aabbHalfX = (MaxX - MinX) * 0.5;
            double aabbHalfY = (MaxY - MinY) * 0.5;
            double aabbHalfZ = (MaxZ - MinZ) * 0.5;

            // OBB properties
            double obbCenterX = obb.Center[0];
            double obbCenterY = obb.Center[1];
            double obbCenterZ = obb.Center[2];

            // Translation vector between centers
            double tx = obbCenterX - aabbCenterX;
            double ty = obbCenterY - aabbCenterY;
            double tz = obbCenterZ - aabbCenterZ;

            // OBB rotation matrix (rows are axes)
            double[,] R = new double[3, 3]
            {
                { obb.Axes[0][0], obb.Axes[0][1], obb.Axes[0][2] },
                { obb.Axes[1][0], obb.Axes[1][1], obb.Axes[1][2] },
                { obb.Axes[2][0], obb.Axes[2][1], obb.Axes[2][2] }
            };

            // Absolute rotation matrix with epsilon to handle near-parallel axes
            double[,] absR = new double[3, 3];
            // R[i, j] is component j of oriented axis i; for unit axes this equals the dot product
            // with world axis j. Because the box's own axes are the world axes, the center offset
            // stays in world coordinates and needs no rotation.
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // Padding every absolute entry makes each projected radius slightly larger, so
                    // cross-product axes built from nearly parallel edges do not report a false
                    // gap; the padding can only turn a separation into an overlap.
                    absR[i, j] = Math.Abs(R[i, j]) + 1e-6;
                }
            }

            // Get extents
            double ra, rb;
            var obbHalf = obb.HalfLengths;
            double aDim = aabbHalfX;
            double bDim = aabbHalfY;
            double cDim = aabbHalfZ;

            // Test AABB X axis (world X)
            ra = aDim;
            // On a world axis the box radius is its half-extent, and the oriented box radius sums
            // each half-length times that axis component's magnitude. An unrotated oriented box
            // with half-lengths 1,2,3 gives rb about 1 on X; with aDim 2 and tx 4, 4 > 3 separates
            // them.
            rb = obbHalf[0] * absR[0, 0] + obbHalf[1] * absR[1, 0] + obbHalf[2] * absR[2, 0];
            if (Math.Abs(tx) > ra + rb) return false;

            // Test AABB Y axis (world Y)
            ra = bDim;
            rb = obbHalf[0] * absR[0, 1] + obbHalf[1] * absR[1, 1] + obbHalf[2] * absR[2, 1];
            if (Math.Abs(ty) > ra + rb) return false;

            // Test AABB Z axis (world Z)
            ra = cDim;
            rb = obbHalf[0] * absR[0, 2] + obbHalf[1] * absR[1, 2] + obbHalf[2] * absR[2, 2];
            if (Math.Abs(tz) > ra + rb) return false;

            // Test OBB X axis
            ra = aDim * absR[0, 0] + bDim * absR[0, 1] + cDim * absR[0, 2];
            // On an oriented box's own axis the roles swap: the world box's half-extents are
            // projected onto that axis, and the center offset is dotted with the axis row.
            rb = obbHalf[0];
            if (Math.Abs(tx * R[0, 0] + ty * R[0, 1] + tz * R[0, 2]) > ra + rb) return false;

            // Test OBB Y axis
            ra = aDim * absR[1, 0] + bDim * absR[1, 1] + cDim * absR[1, 2];
            rb = obbHalf[1];
            if (Math.Abs(tx * R[1, 0] + ty * R[1, 1] + tz * R[1, 2]) > ra + rb) return false;

            // Test OBB Z axis
            ra = aDim * absR[2, 0] + bDim * absR[2, 1] + cDim * absR[2, 2];
            rb = obbHalf[2];
            if (Math.Abs(tx * R[2, 0] + ty * R[2, 1] + tz * R[2, 2]) > ra + rb) return false;

            // Test cross product axes (9 combinations)
            // X cross X
            ra = bDim * absR[0, 2] + cDim * absR[0, 1];
            // The nine remaining axes are cross products of a world axis with an oriented axis.
            // Each test projects both radii and the offset onto that cross product using only
            // two-term combinations of R entries, and the first gap found ends the test.
            rb = obbHalf[1] * absR[2, 0] + obbHalf[2] * absR[1, 0];
            if (Math.Abs(ty * R[0, 2] - tz * R[0, 1]) > ra + rb) return false;

            // X cross Y
            ra = bDim * absR[1, 2] + cDim * absR[1, 1];
            rb = obbHalf[2] * absR[0, 0] + obbHalf[0] * absR[2, 0];
            if (Math.Abs(ty * R[1, 2] - tz * R[1, 1]) > ra + rb) return false;

            // X cross Z
            ra = bDim * absR[2, 2] + cDim * absR[2, 1];
            rb = obbHalf[0] * absR[1, 0] + obbHalf[1] * absR[0, 0];
            if (Math.Abs(ty * R[2, 2] - tz * R[2, 1]) > ra + rb) return false;

            // Y cross X
            ra = aDim * absR[0, 2] + cDim * absR[0, 0];
            rb = obbHalf[1] * absR[2, 1] + obbHalf[2] * absR[1, 1];
            if (Math.Abs(tz * R[0, 0] - tx * R[0, 2]) > ra + rb) return false;

            // Y cross Y
            ra = aDim * absR[1, 2] + cDim * absR[1, 0];
            rb = obbHalf[2] * absR[0, 1] + obbHalf[0] * absR[2, 1];
            if (Math.Abs(tz * R[1, 0] - tx * R[1, 2]) > ra + rb) return false;

            // Y cross Z
            ra = aDim * absR[2, 2] + cDim * absR[2, 0];
            rb = obbHalf[0] * absR[1, 1] + obbHalf[1] * absR[0, 1];
            if (Math.Abs(tz * R[2, 0] - tx * R[2, 2]) > ra + rb) return false;

            // Z cross X
            ra = aDim * absR[0, 1] + bDim * absR[0, 0];
            rb = obbHalf[1] * absR[2, 2] + obbHalf[2] * absR[1, 2];
            if (Math.Abs(tx * R[0, 1] - ty * R[0, 0]) > ra + rb) return false;

            // Z cross Y
            ra = aDim * absR[1, 1] + bDim * absR[1, 0];
            rb = obbHalf[2] * absR[0, 2] + obbHalf[0] * absR[2, 2];
            if (Math.Abs(tx * R[1, 1] - ty * R[1, 0]) > ra + rb) return false;

            // Z cross Z
            ra = aDim * absR[2, 1] + bDim * absR[2, 0];
            rb = obbHalf[0] * absR[1, 2] + obbHalf[1] * absR[0, 2];
            if (Math.Abs(tx * R[2, 1] - ty * R[2, 0]) > ra + rb) return false;

            // Reaching here means all fifteen candidate axes showed overlap; separated boxes
            // usually exit at one of the earlier returns.
            return true; // No separating axis found - boxes intersect
        }

        /// <summary>
        /// Check if this bounding box fully contains another bounding box (AABB)
        /// </summary>
        public bool Contains(BoundingBox3D other)
        {
            if (other == null) return false;

            // Containment is inclusive, so a box contains an identical box and boxes sharing a
            // face.
            return MinX <= other.MinX &&
                   MaxX >= other.MaxX &&
                   MinY <= other.MinY &&
                   MaxY >= other.MaxY &&
                   MinZ <= other.MinZ &&
                   MaxZ >= other.MaxZ;
        }

        /// <summary>
        /// Calculate volume of the bounding box
        /// </summary>
        public double Volume()
        {
            // A box that is flat in any dimension, such as a point, has zero volume, so the
            // enlargement and waste figures in the tree treat it as costing nothing.
            return (MaxX - MinX) * (MaxY - MinY) * (MaxZ - MinZ);
        }

        public string ToString()
        {
            // Every coordinate is multiplied by the same fixed factor before formatting, so the
            // text is not in the stored units.
            return $"Bounding Box {MinX * 304.8} {MinY * 304.8} {MinZ * 304.8} {MaxX * 304.8} {MaxY * 304.8} {MaxZ * 304.8}";
        }
    }
    /// <summary>
    /// Simple R-Tree node for spatial indexing
    /// </summary>
    internal class RTreeNode<T>
    {
        /// <summary>
        /// One node type fills three roles: internal nodes (IsLeaf false, children are nodes),
        /// leaf-level groups (IsLeaf true, children are item nodes) and item nodes (IsLeaf true,
        /// Item and Bounds set, no children).
        /// </summary>
        public BoundingBox3D Bounds { get; set; }
        public List<RTreeNode<T>> Children { get; set; } = new List<RTreeNode<T>>();
        public T Item { get; set; }
        public bool IsLeaf { get; set; }

        public void UpdateBounds()
        {
            // With no children, Bounds keeps its current value rather than being cleared.
            if (Children == null || Children.Count == 0) return;

            // The running extremes start from the first child's box; the loop then skips children
            // whose Bounds is null.
            var firstChild = Children[0];
            double minX = firstChild.Bounds.MinX;
            double minY = firstChild.Bounds.MinY;
            double minZ = firstChild.Bounds.MinZ;
            double maxX = firstChild.Bounds.MaxX;
            double maxY = firstChild.Bounds.MaxY;
            double maxZ = firstChild.Bounds.MaxZ;

            foreach (var child in Children)
            {
                if (child.Bounds != null)
                {
                    minX = Math.Min(minX, child.Bounds.MinX);
                    minY = Math.Min(minY, child.Bounds.MinY);
                    minZ = Math.Min(minZ, child.Bounds.MinZ);
                    maxX = Math.Max(maxX, child.Bounds.MaxX);
                    maxY = Math.Max(maxY, child.Bounds.MaxY);
                    maxZ = Math.Max(maxZ, child.Bounds.MaxZ);
                }
            }

            // A fresh box is built, so the children's boxes are neither shared nor changed.
            Bounds = new BoundingBox3D(minX, minY, minZ, maxX, maxY, maxZ);
        }
    }

    /// <summary>
    /// Simple R-Tree implementation for efficient spatial queries using bounding boxes
    /// </summary>
    public class RTree3D<T>
    {
        /// <summary>
        /// The root is replaced by a new internal node whenever the current root splits.
        /// </summary>
        private RTreeNode<T> _root;
        private int _count;
        /// <summary>
        /// A node splits once it holds 11 children; MinEntries is used only while distributing
        /// children during a split.
        /// </summary>
        private const int MaxEntries = 10;
        private const int MinEntries = 3;

        /// <summary>
        /// Counts successful inserts; nothing here decrements it.
        /// </summary>
        public int Count => _count;

        public RTree3D()
        {
            _root = new RTreeNode<T> { IsLeaf = true };
            _count = 0;
        }

        /// <summary>
        /// Simple R-Tree Insert operation for bounding boxes
        /// </summary>
        public void Insert(BoundingBox3D bounds, T item)
        {
            // A null item is accepted; only the bounds are required.
            if (bounds == null) throw new ArgumentNullException(nameof(bounds));

            var leaf = new RTreeNode<T>
            {
                Bounds = bounds,
                Item = item,
                IsLeaf = true
            };

            InsertNode(leaf);
            _count++;
        }

        private void InsertNode(RTreeNode<T> node)
        {
            // On the first insert the empty root adopts the node directly and shares its Bounds
            // instance instead of recomputing.
            if (_root.IsLeaf && _root.Children.Count == 0)
            {
                _root.Children.Add(node);
                _root.Bounds = node.Bounds;
                _root.IsLeaf = true;
                return;
            }

            // The new item goes into the leaf group chosen by least enlargement, and that group's
            // bounds are refreshed before any overflow check.
            var leaf = ChooseLeaf(_root, node.Bounds);
            leaf.Children.Add(node);
            leaf.UpdateBounds();

            // Eleven or more children trigger a split, and AdjustTree then puts the two halves in
            // the old node's place.
            if (leaf.Children.Count > MaxEntries)
            {
                var splits = SplitNode(leaf);
                AdjustTree(leaf, splits[0], splits[1]);
            }
            else
            {
                AdjustTree(leaf, null, null);
            }
        }

        private RTreeNode<T> ChooseLeaf(RTreeNode<T> node, BoundingBox3D bounds)
        {
            // Descent stops at the first leaf-flagged node; item nodes are not reached because
            // they only sit under leaf groups.
            if (node.IsLeaf)
                return node;

            double minVolume = double.MaxValue;
            RTreeNode<T> bestChild = null;

            foreach (var childNode in node.Children)
            {
                double currentVolume = childNode.Bounds.Volume();
                double unionVolume = childNode.Bounds.Union(bounds).Volume();
                double enlargement = unionVolume - currentVolume;

                // Enlargement is union volume minus current volume: a child of volume 8 whose
                // union with the new box is 12 costs 4. Ties keep the earlier child because the
                // comparison is strict.
                if (enlargement < minVolume)
                {
                    minVolume = enlargement;
                    bestChild = childNode;
                }
            }

            return ChooseLeaf(bestChild, bounds);
        }

        private RTreeNode<T>[] SplitNode(RTreeNode<T> node)
        {
            // Both new groups inherit the split node's IsLeaf flag, so a split leaf group yields
            // two leaf groups.
            var seeds = PickSeeds(node.Children);
            var group1 = new RTreeNode<T> { IsLeaf = node.IsLeaf };
            var group2 = new RTreeNode<T> { IsLeaf = node.IsLeaf };

            group1.Children.Add(seeds.Item1);
            group2.Children.Add(seeds.Item2);
            group1.UpdateBounds();
            group2.UpdateBounds();

            // Except uses default equality, which for this class is reference identity, so only
            // the two seed nodes themselves are dropped.
            var remaining = node.Children.Except(new[] { seeds.Item1, seeds.Item2 }).ToList();

            foreach (var child in remaining)
            {
                // remaining.Count is the size of the whole leftover list, fixed before the loop;
                // with 11 children it is 9, so 1 + 9 < 3 fails and placement is decided by
                // enlargement.
                if (group1.Children.Count + remaining.Count < MinEntries)
                {
                    group1.Children.Add(child);
                    group1.UpdateBounds();
                }
                else if (group2.Children.Count + remaining.Count < MinEntries)
                {
                    group2.Children.Add(child);
                    group2.UpdateBounds();
                }
                else
                {
                    double group1Enlargement = group1.Bounds.Union(child.Bounds).Volume() - group1.Bounds.Volume();
                    double group2Enlargement = group2.Bounds.Union(child.Bounds).Volume() - group2.Bounds.Volume();

                    // When both enlargements are equal, the child goes to group2.
                    if (group1Enlargement < group2Enlargement)
                    {
                        group1.Children.Add(child);
                        group1.UpdateBounds();
                    }
                    else
                    {
                        group2.Children.Add(child);
                        group2.UpdateBounds();
                    }
                }
            }

            return new[] { group1, group2 };
        }

        private (RTreeNode<T>, RTreeNode<T>) PickSeeds(List<RTreeNode<T>> nodes)
        {
            // Starting at double.MinValue guarantees that the first pair is taken whenever there
            // are at least two nodes. Every pair is compared, which is 55 pairs for 11 children.
            double worstWaste = double.MinValue;
            RTreeNode<T> seed1 = null, seed2 = null;

            for (int i = 0; i < nodes.Count; i++)
            {
                for (int j = i + 1; j < nodes.Count; j++)
                {
                    var bounds1 = nodes[i].Bounds;
                    var bounds2 = nodes[j].Bounds;
                    var combined = bounds1.Union(bounds2);

                    // Waste is the empty space a shared box would add: two unit cubes whose union
                    // spans 3x1x1 waste 3 - 1 - 1 = 1.
                    double waste = combined.Volume() - bounds1.Volume() - bounds2.Volume();

                    if (waste > worstWaste)
                    {
                        worstWaste = waste;
                        seed1 = nodes[i];
                        seed2 = nodes[j];
                    }
                }
            }

            return (seed1, seed2);
        }

        private void AdjustTree(RTreeNode<T> node, RTreeNode<T> newNode1, RTreeNode<T> newNode2)
        {
            // Splitting the root puts both halves under a new non-leaf root, so the tree grows one
            // level taller.
            if (node == _root)
            {
                if (newNode2 != null)
                {
                    var newRoot = new RTreeNode<T> { IsLeaf = false };
                    newRoot.Children.Add(newNode1);
                    newRoot.Children.Add(newNode2);
                    newRoot.UpdateBounds();
                    _root = newRoot;
                }
                return;
            }

            // Nodes keep no parent link, so the parent is found by a depth-first search from the
            // root at every level. The search only enters non-leaf-flagged children, because
            // leaf-flagged ones hold items.
            var stack = new Stack<RTreeNode<T>>();
            stack.Push(_root);
            RTreeNode<T> parent = null;

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current.Children.Contains(node))
                {
                    parent = current;
                    break;
                }

                foreach (var child in current.Children.Where(c => !c.IsLeaf))
                {
                    stack.Push(child);
                }
            }

            // If no node lists this one as a child, adjustment stops here.
            if (parent == null)
                return;

            parent.UpdateBounds();

            // After a split the old node is replaced by its two halves, which can overflow the
            // parent and make the split cascade upward.
            if (newNode2 != null)
            {
                parent.Children.Remove(node);
                parent.Children.Add(newNode1);
                parent.Children.Add(newNode2);

                if (parent.Children.Count > MaxEntries)
                {
                    var splits = SplitNode(parent);
                    AdjustTree(parent, splits[0], splits[1]);
                }
                else
                {
                    AdjustTree(parent, null, null);
                }
            }
            else
            {
                // Without a split the walk still continues to the root so that every ancestor's
                // bounds are recomputed.
                AdjustTree(parent, null, null);
            }
        }

        /// <summary>
        /// Simple R-Tree query operation for bounding box intersections
        /// </summary>
        public List<T> Query(BoundingBox3D searchBounds)
        {
            var results = new List<T>();
            // A null search box returns an empty list rather than throwing.
            if (searchBounds == null) return results;

            QueryRecursive(_root, searchBounds, results);
            return results;
        }

        private void QueryRecursive(RTreeNode<T> node, BoundingBox3D searchBounds, List<T> results)
        {
            // An empty tree has a root with null Bounds, so it returns no results; any subtree
            // whose box misses the search box is skipped entirely.
            if (node == null || node.Bounds == null || !node.Bounds.Intersects(searchBounds))
                return;

            if (node.IsLeaf)
            {
                foreach (var child in node.Children)
                {
                    // Each item's own box is tested too, since the group's box only guarantees
                    // that some child might overlap.
                    if (child.Bounds != null && child.Bounds.Intersects(searchBounds))
                    {
                        results.Add(child.Item);
                    }
                }
            }
            else
            {
                foreach (var child in node.Children)
                {
                    QueryRecursive(child, searchBounds, results);
                }
            }
        }
    }
}
