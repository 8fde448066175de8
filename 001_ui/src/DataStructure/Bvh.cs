/*
 * Builds a bounding volume hierarchy over triangles tagged with element UIDs and answers which
 * elements overlap an axis-aligned box or an oriented box. BvhTree flattens mesh DTOs into
 * Triangle3d instances and recursively splits them at the centroid median along the widest axis
 * until leaves hold at most ten, storing an enclosing box on every node. Queries walk down from
 * the root, skip subtrees whose box misses the query, run a separating-axis test on each triangle
 * in the leaves they reach, and collect the distinct UIDs. Triangle3d carries the vertices and
 * both exact overlap tests. The root is set only in the constructors.
 */
using Run;
using System;
using System.Collections.Generic;
using System.Linq;
using g3;

namespace DataStructure
{
    /// <summary>
    /// A node is either a leaf, with a non-null Triangles list and no children, or an inner node,
    /// with Left and Right set and Triangles left null. IsLeaf depends only on Triangles.
    /// </summary>
    public class BvhNode
    {
        /// <summary>
        /// Encloses every triangle stored at or below this node; BuildTree sets it on each node it
        /// creates.
        /// </summary>
        public BoundingBox3D Bounds { get; set; }
        public BvhNode Left { get; set; }
        public BvhNode Right { get; set; }
        public List<Triangle3d> Triangles { get; set; } // For leaf nodes

        public bool IsLeaf => Triangles != null;

        public BvhNode()
        {
            Triangles = null;
            Left = null;
            Right = null;
        }
    }

    public class BvhTree
    {
        private BvhNode root;
        /// <summary>
        /// A list of up to ten triangles stays a single leaf; eleven or more is split in two.
        /// </summary>
        private const int MaxTrianglesPerLeaf = 10; // Adjust based on performance

        /// <summary>
        /// A null list gives an empty tree. Null DTOs are skipped, and a DTO whose conversion
        /// throws, for example on an index outside its Vertices, is dropped entirely while the
        /// others still load.
        /// </summary>
        public BvhTree(List<TriangleMeshDTO> triangles)
        {
            var allTriangles = new List<Triangle3d>();
            
                if(triangles != null)
                {
                    foreach (var t in triangles)
                    {
                        if (t != null)
                        {
                            try
                            {
                                var current = t.getTriangle3ds();
                                if (current != null && current.Count > 0)
                                {
                                    allTriangles.AddRange(current);
                                }
                            }
                            catch
                            {
                                continue;
                            }
                            
                        }
                    }
                }
                // If nothing was collected, root stays null and both query methods return an empty
                // set.
                root = BuildTree(allTriangles);
            }

            /// <summary>
            /// When the list has ten or fewer triangles, the root leaf keeps a reference to this
            /// same list instance.
            /// </summary>
            public BvhTree(List<Triangle3d> triangles)
        {
            root = BuildTree(triangles);
        }

        /// <summary>
        /// Recursively builds the hierarchy, so each node's box covers all its triangles. Small
        /// lists become leaves, and larger ones are sorted by centroid along the widest axis and
        /// halved. The sort produces a new list, so the caller's list keeps its order. For 25
        /// triangles the root splits 12/13, then 12 splits 6/6 and 13 splits 6/7, giving four
        /// leaves. Every triangle ends up in exactly one leaf.
        /// </summary>
        private BvhNode BuildTree(List<Triangle3d> triangles)
        {
            // Reached with an empty or null list only at the root; a split always hands both
            // children at least five triangles.
            if (triangles == null || triangles.Count == 0) return null;

            var node = new BvhNode();
            node.Bounds = CalculateBounds(triangles);

            if (triangles.Count <= MaxTrianglesPerLeaf)
            {
                node.Triangles = triangles;
                return node;
            }

            // Determine split axis (largest dimension)
            double dx = node.Bounds.MaxX - node.Bounds.MinX;
            double dy = node.Bounds.MaxY - node.Bounds.MinY;
            double dz = node.Bounds.MaxZ - node.Bounds.MinZ;

            // Y is chosen only when it is strictly the widest extent, and Z likewise. Any tie for
            // widest falls back to X, so extents 1, 5, 5 split on X.
            int axis = 0; // 0=X, 1=Y, 2=Z
            if (dy > dx && dy > dz) axis = 1;
            else if (dz > dx && dz > dy) axis = 2;

            // Sort triangles along chosen axis
            triangles = triangles.OrderBy(t => GetCentroid(t, axis)).ToList();

            // Integer division puts the extra triangle on the right: 25 gives 12 left and 13
            // right.
            int mid = triangles.Count / 2;
            var leftTris = triangles.GetRange(0, mid);
            var rightTris = triangles.GetRange(mid, triangles.Count - mid);

            node.Left = BuildTree(leftTris);
            node.Right = BuildTree(rightTris);

            return node;
        }
        /// <summary>
        /// Seeded with the extreme doubles so the first triangle's bounds replace them. BuildTree
        /// calls this only with a non-empty list.
        /// </summary>
        private BoundingBox3D CalculateBounds(List<Triangle3d> triangles)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (var tri in triangles)
            {
                var bounds = tri.GetBounds();
                minX = Math.Min(minX, bounds.MinX);
                minY = Math.Min(minY, bounds.MinY);
                minZ = Math.Min(minZ, bounds.MinZ);
                maxX = Math.Max(maxX, bounds.MaxX);
                maxY = Math.Max(maxY, bounds.MaxY);
                maxZ = Math.Max(maxZ, bounds.MaxZ);
            }

            return new BoundingBox3D(minX, minY, minZ, maxX, maxY, maxZ);
        }
        /// <summary>
        /// Axis 0 gives the centroid's x and 1 gives y; any other value gives z.
        /// </summary>
        private double GetCentroid(Triangle3d triangle, int axis)
        {
            var centroid = triangle.GetCentroid();
            switch (axis)
            {
                case 0: return centroid.x;
                case 1: return centroid.y;
                default: return centroid.z;
            }
        }

        /// <summary>
        /// Collects every triangle in leaves whose box meets the query box. These are candidates
        /// only, and query filters them with the exact test. Each triangle appears at most once,
        /// because the leaves do not share triangles.
        /// </summary>
        private List<Triangle3d> queryForTriangles(BoundingBox3D boundingBox)
        {
            var result = new List<Triangle3d>();
            if (root != null)
            {
                QueryNode(root, boundingBox, result);
            }
            return result;
        }

        /// <summary>
        /// A null OBB, a null root or incomplete OBB data all give an empty candidate list.
        /// </summary>
        private List<Triangle3d> queryForTriangles(OBBSerializable obb)
        {
            var result = new List<Triangle3d>();
            if (root == null || obb == null)
            {
                return result;
            }

            // Null when the OBB lacks three centre values, three half-lengths or three axes of
            // three components each.
            var queryBox = GetEnclosingBounds(obb);
            if (queryBox == null)
            {
                return result;
            }

            QueryNode(root, queryBox, obb, result);
            return result;
        }

        /// <summary>
        /// Prunes a whole subtree as soon as its box misses the query box; a null node ends that
        /// branch.
        /// </summary>
        private void QueryNode(BvhNode node, BoundingBox3D queryBox, List<Triangle3d> result)
        {
            if (node == null) return;

            // Check if node bounds intersect with query bounding box
            if (!node.Bounds.Intersects(queryBox)) return;

            // Leaf triangles are added without a per-triangle test; query does that filtering
            // afterwards.
            if (node.IsLeaf)
            {
                // Add all triangles in leaf node
                result.AddRange(node.Triangles);
                return;
            }

            // Recursively search children
            QueryNode(node.Left, queryBox, result);
            QueryNode(node.Right, queryBox, result);
        }

        /// <summary>
        /// Uses a cheap axis-aligned check against the OBB's enclosing box first, then an OBB check
        /// on the node box. Only leaves that pass both have their triangles tested one by one.
        /// </summary>
        private void QueryNode(BvhNode node, BoundingBox3D queryBox, OBBSerializable obb, List<Triangle3d> result)
        {
            if (node == null) return;

            // First rough check using AABB overlap
            if (!node.Bounds.Intersects(queryBox)) return;

            // Second check using exact OBB overlap
            if (!node.Bounds.Intersects(obb)) return;

            // Triangles are already tested exactly against the OBB here, so query(OBB) needs no
            // second filter.
            if (node.IsLeaf)
            {
                foreach (var tri in node.Triangles)
                {
                    if (tri.ClashesWithObb(obb))
                    {
                        result.Add(tri);
                    }
                }
                return;
            }

            // Recursively search children
            QueryNode(node.Left, queryBox, obb, result);
            QueryNode(node.Right, queryBox, obb, result);
        }

        // Query method that handles single bounding box
        public HashSet<string> query(BoundingBox3D boundingBox)
        {
            // The candidates are filtered with the exact triangle-box test, so a triangle in an
            // overlapping leaf that misses the box itself is not reported.
            var potentialClashes = queryForTriangles(boundingBox);

            HashSet<string> clashingElementIds = new HashSet<string>();
            foreach (var tri in potentialClashes)
            {
                if (tri.ClashesWithBoundingBox(boundingBox))
                {
                    // The set keeps each element once, even when several of its triangles hit the
                    // box.
                    clashingElementIds.Add(tri.ElementUid);
                }
            }

            return clashingElementIds;
        }
        // Query method that handles single OBB
        public HashSet<string> query(OBBSerializable obb)
        {
            // These triangles have already passed ClashesWithObb, so only their UIDs are gathered.
            var potentialClashes = queryForTriangles(obb);

            HashSet<string> clashingElementIds = new HashSet<string>();
            foreach (var tri in potentialClashes)
            {
                clashingElementIds.Add(tri.ElementUid);
            }

            return clashingElementIds;
        }
        // Helper method to calculate enclosing bounding box from OBB
        // This method computes the axis-aligned bounding box that encloses the OBB
        // by finding the min/max extremes of the rotated box corners
        private BoundingBox3D GetEnclosingBounds(OBBSerializable obb)
        {
            // Validate OBB data
            if (obb == null || obb.Center == null || obb.Axes == null || obb.HalfLengths == null)
            {
                return null; // Invalid OBB data
            }

            // Each of Center, Axes and HalfLengths needs at least three entries; extra entries are
            // ignored.
            if (obb.Center.Count < 3 || obb.Axes.Count < 3 || obb.HalfLengths.Count < 3)
            {
                return null; // Insufficient data
            }

            // Validate axes dimensions
            for (int i = 0; i < 3; i++)
            {
                if (obb.Axes[i] == null || obb.Axes[i].Count < 3)
                {
                    return null; // Invalid axis data
                }
            }

            // Each corner is the centre plus or minus each half-length times its axis. An
            // identity-axis OBB at the origin with half-lengths (1, 2, 3) gives the box (-1,-2,-3)
            // to (1,2,3).
            double centerX = obb.Center[0];
            double centerY = obb.Center[1];
            double centerZ = obb.Center[2];

            // Calculate the 8 corners of the OBB
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            // Generate all 8 corner combinations: (-1 or +1) * halfLength * axis
            for (int sign1 = -1; sign1 <= 1; sign1 += 2)
            {
                for (int sign2 = -1; sign2 <= 1; sign2 += 2)
                {
                    // For a unit cube rotated 45 degrees about Z, with axes (0.7071, 0.7071, 0)
                    // and (-0.7071, 0.7071, 0) and half-lengths 1, the corner x values reach
                    // ±1.414. The enclosing box is therefore wider than the OBB itself.
                    for (int sign3 = -1; sign3 <= 1; sign3 += 2)
                    {
                        // Calculate corner position
                        double cornerX = centerX +
                            sign1 * obb.HalfLengths[0] * obb.Axes[0][0] +
                            sign2 * obb.HalfLengths[1] * obb.Axes[1][0] +
                            sign3 * obb.HalfLengths[2] * obb.Axes[2][0];

                        double cornerY = centerY +
                            sign1 * obb.HalfLengths[0] * obb.Axes[0][1] +
                            sign2 * obb.HalfLengths[1] * obb.Axes[1][1] +
                            sign3 * obb.HalfLengths[2] * obb.Axes[2][1];

                        double cornerZ = centerZ +
                            sign1 * obb.HalfLengths[0] * obb.Axes[0][2] +
                            sign2 * obb.HalfLengths[1] * obb.Axes[1][2] +
                            sign3 * obb.HalfLengths[2] * obb.Axes[2][2];

                        // Update bounds
                        minX = Math.Min(minX, cornerX);
                        minY = Math.Min(minY, cornerY);
                        minZ = Math.Min(minZ, cornerZ);
                        maxX = Math.Max(maxX, cornerX);
                        maxY = Math.Max(maxY, cornerY);
                        maxZ = Math.Max(maxZ, cornerZ);
                    }
                }
            }

            // Because it can be larger than the OBB, this box serves only as the first, coarse
            // filter in QueryNode.
            return new BoundingBox3D(minX, minY, minZ, maxX, maxY, maxZ);
        }
        }
    /// <summary>
    /// Holds three vertices plus the UID of the element the triangle belongs to. All four are
    /// assigned only in the constructor.
    /// </summary>
    public class Triangle3d
    {
        Vector3d v0;
        Vector3d v1;
        Vector3d v2;
        private string elementUid;
        public string ElementUid
        {
            get => elementUid;
        }
        
        /// <summary>
        /// The parameters are shifted by one name, so the first argument is stored as v0, the
        /// second as v1 and the third as v2.
        /// </summary>
        public Triangle3d(Vector3d v1, Vector3d v2, Vector3d v3, string elementUid)
        {
            this.v0 = v1;
            this.v1 = v2;
            this.v2 = v3;
            this.elementUid = elementUid;
        }

        /// <summary>
        /// Returns the smallest axis-aligned box holding the three vertices. BuildTree uses it
        /// through CalculateBounds.
        /// </summary>
        public BoundingBox3D GetBounds()
        {
            // Calculate bounding box of the triangle
            double minX = Math.Min(Math.Min(v0.x, v1.x), v2.x);
            double minY = Math.Min(Math.Min(v0.y, v1.y), v2.y);
            double minZ = Math.Min(Math.Min(v0.z, v1.z), v2.z);

            double maxX = Math.Max(Math.Max(v0.x, v1.x), v2.x);
            double maxY = Math.Max(Math.Max(v0.y, v1.y), v2.y);
            double maxZ = Math.Max(Math.Max(v0.z, v1.z), v2.z);

            return new BoundingBox3D(minX, minY, minZ, maxX, maxY, maxZ);
        }

        /// <summary>
        /// The average of the three vertices. For (0,0,0), (3,0,0) and (0,3,0) it gives (1,1,0).
        /// </summary>
        public Vector3d GetCentroid()
        {
            return new Vector3d(
                (v0.x + v1.x + v2.x) / 3.0,
                (v0.y + v1.y + v2.y) / 3.0,
                (v0.z + v1.z + v2.z) / 3.0);
        }
        /// <summary>
        /// Separating-axis test between this triangle and an axis-aligned box. The triangle is
        /// reported clear as soon as any one axis separates the two shapes. The axes tried are the
        /// three box axes, the triangle normal and the nine cross products of the edges with X, Y
        /// and Z.
        /// </summary>
        public bool ClashesWithBoundingBox(BoundingBox3D box)
        {

            // Calculate box center and half-extents
            double boxCenterX = (box.MinX + box.MaxX) / 2.0;
            // Working relative to the box centre lets the box be described by half-extents alone.
            // For example, the box (0,0,0) to (4,2,2) gives centre (2,1,1) and half-extents
            // (2,1,1).
            double boxCenterY = (box.MinY + box.MaxY) / 2.0;
            double boxCenterZ = (box.MinZ + box.MaxZ) / 2.0;

            double boxHalfLengthX = (box.MaxX - box.MinX) / 2.0;
            double boxHalfLengthY = (box.MaxY - box.MinY) / 2.0;
            double boxHalfLengthZ = (box.MaxZ - box.MinZ) / 2.0;

            // Transform triangle vertices relative to box center
            Vector3d v0Rel = new Vector3d(v0.x - boxCenterX, v0.y - boxCenterY, v0.z - boxCenterZ);
            Vector3d v1Rel = new Vector3d(v1.x - boxCenterX, v1.y - boxCenterY, v1.z - boxCenterZ);
            Vector3d v2Rel = new Vector3d(v2.x - boxCenterX, v2.y - boxCenterY, v2.z - boxCenterZ);

            // Triangle edges
            Vector3d e0 = v1Rel - v0Rel;
            // e1 and e2 follow the triangle around, so all three edges are covered by the
            // cross-product tests.
            Vector3d e1 = v2Rel - v1Rel;
            Vector3d e2 = v0Rel - v2Rel;
            

            //Test overlap on x, y, z axes (AABB test)
            if (Math.Max(Math.Max(v0Rel.x, v1Rel.x), v2Rel.x) < -boxHalfLengthX ||
                Math.Min(Math.Min(v0Rel.x, v1Rel.x), v2Rel.x) > boxHalfLengthX)
            {
                return false;
            }
            // Each axis check separates only when the triangle lies entirely on one side beyond
            // the box's half-extent.
            if (Math.Max(Math.Max(v0Rel.y, v1Rel.y), v2Rel.y) < -boxHalfLengthY ||
                Math.Min(Math.Min(v0Rel.y, v1Rel.y), v2Rel.y) > boxHalfLengthY)
            {
                return false;
            }
            if (Math.Max(Math.Max(v0Rel.z, v1Rel.z), v2Rel.z) < -boxHalfLengthZ ||
                Math.Min(Math.Min(v0Rel.z, v1Rel.z), v2Rel.z) > boxHalfLengthZ)
            {
                return false;
            }
            //Test triangle normal axis
            Vector3d triangleNormal = Cross(e0, e1);
            // n·x + d = 0 is the triangle's plane, and the box's projected radius on n is the sum
            // of h_i·|n_i|. The test separates when the box centre (the origin) is farther from
            // the plane than that radius.
            double triNormalDist = -Dot(triangleNormal, v0Rel);
            double triangleProjRadius = boxHalfLengthX * Math.Abs(triangleNormal.x) +
                                        boxHalfLengthY * Math.Abs(triangleNormal.y) +
                                        boxHalfLengthZ * Math.Abs(triangleNormal.z);

            // With n = (0,0,1), the triangle at z = 5 and half-extent 1 in z, |d| = 5 > 1, so
            // there is no clash. A degenerate triangle gives n = 0 and passes this test.
            if (Math.Abs(triNormalDist) > triangleProjRadius)
            {
                return false;
            }

            // Test axes from cross products of edges and box axes (X, Y, Z)
            if (!TestAxis(e0.z, -e0.y, v0Rel.y, v0Rel.z, v2Rel.y, v2Rel.z, boxHalfLengthY, boxHalfLengthZ))
                return false;
            // The e0 tests cross e0 with X, Y and Z; each resulting axis has only two non-zero
            // components, which are passed to TestAxis with the matching coordinates of two
            // vertices. v1 is left out because, as an endpoint of e0, it projects to the same
            // value as v0.
            if (!TestAxis(-e0.z, e0.x, v0Rel.x, v0Rel.z, v2Rel.x, v2Rel.z, boxHalfLengthX, boxHalfLengthZ))
                return false;
            if (!TestAxis(e0.y, -e0.x, v0Rel.x, v0Rel.y, v2Rel.x, v2Rel.y, boxHalfLengthX, boxHalfLengthY))
                return false;

            // For e1 = v2 − v1, v1 and v2 project equally, so v0 and v2 are enough.
            if (!TestAxis(e1.z, -e1.y, v0Rel.y, v0Rel.z, v2Rel.y, v2Rel.z, boxHalfLengthY, boxHalfLengthZ))
                return false;
            if (!TestAxis(-e1.z, e1.x, v0Rel.x, v0Rel.z, v2Rel.x, v2Rel.z, boxHalfLengthX, boxHalfLengthZ))
                return false;
            if (!TestAxis(e1.y, -e1.x, v0Rel.x, v0Rel.y, v2Rel.x, v2Rel.y, boxHalfLengthX, boxHalfLengthY))
                return false;

            // For e2 = v0 − v2, v0 and v2 project equally, so v0 and v1 are enough.
            if (!TestAxis(e2.z, -e2.y, v0Rel.y, v0Rel.z, v1Rel.y, v1Rel.z, boxHalfLengthY, boxHalfLengthZ))
                return false;
            if (!TestAxis(-e2.z, e2.x, v0Rel.x, v0Rel.z, v1Rel.x, v1Rel.z, boxHalfLengthX, boxHalfLengthZ))
                return false;
            if (!TestAxis(e2.y, -e2.x, v0Rel.x, v0Rel.y, v1Rel.x, v1Rel.y, boxHalfLengthX, boxHalfLengthY))
                return false;

            // Touching counts as a clash, because every separation check uses strict comparisons.
            return true; // Clash found if all overlaps exist
        }

        /// <summary>
        /// Projects two vertices onto the axis (a, b), given in two box coordinates, and compares
        /// them with the box's radius on that axis. For a = b = 1, vertices (2,2) and (3,1) both
        /// project to 4, while half-extents of 1 give r = 2. Since 4 &gt; 2 the axis separates and
        /// the method returns false.
        /// </summary>
        private bool TestAxis(double a, double b, double va, double vb, double wa, double wb, double ea, double eb)
        {
            double pa = a * va + b * vb;
            double pb = a * wa + b * wb;
            double min = Math.Min(pa, pb);
            double max = Math.Max(pa, pb);

            double r = Math.Abs(a) * ea + Math.Abs(b) * eb;

            // An interval ending exactly at ±r still overlaps. A zero axis gives r = 0 with both
            // projections 0, so it never separates.
            return !(min > r || max < -r);
        }

        // Helper: dot product of Vector3d
        private double Dot(Vector3d a, Vector3d b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        // Helper: cross product of Vector3d
        private Vector3d Cross(Vector3d a, Vector3d b)
        {
            return new Vector3d(
                a.y * b.z - a.z * b.y,
                a.z * b.x - a.x * b.z,
                a.x * b.y - a.y * b.x);
        }
        /// <summary>
        /// Checks if this triangle clashes with the given OBB using Separating Axis Theorem (SAT)
        /// </summary>
        /// <param name="obb">OBB with rotation matrix</param>
        /// <returns>True if triangle intersects the OBB</returns>
        public bool ClashesWithObb(Run.OBBSerializable obb)
        {
            // Validate OBB data
            if (obb == null || obb.Center == null || obb.Axes == null || obb.HalfLengths == null)
            {
                return false; // Invalid OBB data
            }

            // Incomplete OBB data makes this return false, meaning no clash is reported.
            if (obb.Center.Count < 3 || obb.Axes.Count < 3 || obb.HalfLengths.Count < 3)
            {
                return false; // Insufficient data
            }

            // Validate axes dimensions
            for (int i = 0; i < 3; i++)
            {
                if (obb.Axes[i] == null || obb.Axes[i].Count < 3)
                {
                    return false; // Invalid axis data
                }
            }

            // Convert OBB data to usable format
            Vector3d obbCenter = new Vector3d(obb.Center[0], obb.Center[1], obb.Center[2]);

            // Convert rotation matrix to axes vectors (assuming Axes contains the rotation matrix)
            Vector3d axis1 = new Vector3d(obb.Axes[0][0], obb.Axes[0][1], obb.Axes[0][2]);
            // Dot products with these axes give true local coordinates only when the axes are unit
            // length and mutually perpendicular. With identity axes, the local coordinates equal
            // the vertex positions minus the centre.
            Vector3d axis2 = new Vector3d(obb.Axes[1][0], obb.Axes[1][1], obb.Axes[1][2]);
            Vector3d axis3 = new Vector3d(obb.Axes[2][0], obb.Axes[2][1], obb.Axes[2][2]);

            // Transform triangle vertices to OBB local space
            Vector3d v0Rel = v0 - obbCenter;
            Vector3d v1Rel = v1 - obbCenter;
            Vector3d v2Rel = v2 - obbCenter;

            // Project triangle vertices onto OBB axes (rotate to OBB space)
            Vector3d v0Local = new Vector3d(
                Dot(v0Rel, axis1),
                Dot(v0Rel, axis2),
                Dot(v0Rel, axis3));

            Vector3d v1Local = new Vector3d(
                Dot(v1Rel, axis1),
                Dot(v1Rel, axis2),
                Dot(v1Rel, axis3));

            Vector3d v2Local = new Vector3d(
                Dot(v2Rel, axis1),
                Dot(v2Rel, axis2),
                Dot(v2Rel, axis3));

            // OBB half-lengths
            double halfLength1 = obb.HalfLengths[0];
            // These act as the OBB's half-extents in its own frame, playing the role of the box
            // half-extents in ClashesWithBoundingBox.
            double halfLength2 = obb.HalfLengths[1];
            double halfLength3 = obb.HalfLengths[2];

            // Triangle edges in OBB space
            Vector3d e0 = v1Local - v0Local;
            // Edges are built from the local-space vertices, so the remaining tests mirror the
            // axis-aligned version with the OBB axes as X, Y and Z.
            Vector3d e1 = v2Local - v1Local;
            Vector3d e2 = v0Local - v2Local;

            // Test 1: Basic AABB test in OBB local space
            if (Math.Max(Math.Max(v0Local.x, v1Local.x), v2Local.x) < -halfLength1 ||
                Math.Min(Math.Min(v0Local.x, v1Local.x), v2Local.x) > halfLength1)
                return false;
            if (Math.Max(Math.Max(v0Local.y, v1Local.y), v2Local.y) < -halfLength2 ||
                Math.Min(Math.Min(v0Local.y, v1Local.y), v2Local.y) > halfLength2)
                return false;
            if (Math.Max(Math.Max(v0Local.z, v1Local.z), v2Local.z) < -halfLength3 ||
                Math.Min(Math.Min(v0Local.z, v1Local.z), v2Local.z) > halfLength3)
                return false;

            // Test 2: Triangle normal separation axis
            Vector3d triangleNormal = Cross(e0, e1);
            // Same plane test as the box case, done in the OBB's frame with its half-lengths as
            // the radius weights.
            double triangleNormalDist = -Dot(triangleNormal, v0Local);
            double triangleProjRadius = halfLength1 * Math.Abs(triangleNormal.x) +
                                       halfLength2 * Math.Abs(triangleNormal.y) +
                                       halfLength3 * Math.Abs(triangleNormal.z);

            if (Math.Abs(triangleNormalDist) > triangleProjRadius)
                return false;

            // Test 3: Cross product of triangle edges with OBB axes (9 tests total)
            // Edge 0 cross OBB axes
            if (!TestAxis(e0.z, -e0.y, v0Local.y, v0Local.z, v2Local.y, v2Local.z, halfLength2, halfLength3))
                return false;
            if (!TestAxis(-e0.z, e0.x, v0Local.x, v0Local.z, v2Local.x, v2Local.z, halfLength1, halfLength3))
                return false;
            if (!TestAxis(e0.y, -e0.x, v0Local.x, v0Local.y, v2Local.x, v2Local.y, halfLength1, halfLength2))
                return false;

            // Edge 1 cross OBB axes
            if (!TestAxis(e1.z, -e1.y, v0Local.y, v0Local.z, v2Local.y, v2Local.z, halfLength2, halfLength3))
                return false;
            if (!TestAxis(-e1.z, e1.x, v0Local.x, v0Local.z, v2Local.x, v2Local.z, halfLength1, halfLength3))
                return false;
            if (!TestAxis(e1.y, -e1.x, v0Local.x, v0Local.y, v2Local.x, v2Local.y, halfLength1, halfLength2))
                return false;

            // Edge 2 cross OBB axes
            if (!TestAxis(e2.z, -e2.y, v0Local.y, v0Local.z, v1Local.y, v1Local.z, halfLength2, halfLength3))
                return false;
            if (!TestAxis(-e2.z, e2.x, v0Local.x, v0Local.z, v1Local.x, v1Local.z, halfLength1, halfLength3))
                return false;
            if (!TestAxis(e2.y, -e2.x, v0Local.x, v0Local.y, v1Local.x, v1Local.y, halfLength1, halfLength2))
                return false;

            return true; // All SAT tests passed - collision detected
        }
    }


}
