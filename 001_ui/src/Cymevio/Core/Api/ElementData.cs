/*
 * Carries one element's geometry and metadata, which the clash engine copies into its per-ID
 * stores when it indexes the element.
 */
using Cymevio.Core.Geometry;
using System.Collections.Generic;

namespace Cymevio.Core.Api
{
    /// <summary>
    /// Geometry and metadata of an element used for clash detection.
    /// </summary>
    public class ElementData
    {
		/// <summary>
		/// Key for every engine lookup; elements with a null ID are skipped.
		/// </summary>
		public string ElementId { get; set; }
        public long ElementIdInt { get; set; }
        public List<(Triangle Face, Vec3 Normal, List<(Vec3 P1, Vec3 P2)> LineSegments)> TriangleList { get; set; }
        public List<FaceData> Faces { get; set; }
        /// <summary>
        /// A null box is stored but never inserted into the spatial index.
        /// </summary>
        public BoundingBox BoundingBox { get; set; }
        /// <summary>
        /// Pairs with an element listed here are cached as non-clashing.
        /// </summary>
        public HashSet<string> ConnectedElements { get; set; }
        public string ElementCategory { get; set; }
        public string FileName { get; set; }
    }
}
