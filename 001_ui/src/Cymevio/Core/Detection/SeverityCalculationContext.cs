using Cymevio.Core.Geometry;
using System.Collections.Generic;

namespace Cymevio.Core.Detection
{
    /// <summary>
    /// Context object containing the geometry data needed for severity calculation of a clash pair.
    /// </summary>
    internal class SeverityCalculationContext
    {
        /// <summary>
        /// Gets source element's triangle mesh.
        /// </summary>
        public List<(Triangle Triangle, Vec3 Normal, List<(Vec3 P1, Vec3 P2)> LineSegments)> SourceTriangles { get; set; }

        /// <summary>
        /// Gets target element's triangle mesh.
        /// </summary>
        public List<(Triangle Triangle, Vec3 Normal, List<(Vec3 P1, Vec3 P2)> LineSegments)> TargetTriangles { get; set; }

        /// <summary>
        /// Gets source element's faces.
        /// </summary>
        public List<FaceData> SourceFaces { get; set; }

        /// <summary>
        /// Gets target element's faces.
        /// </summary>
        public List<FaceData> TargetFaces { get; set; }

        /// <summary>
        /// Gets the normal dictionary used during severity calculation.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<Vec3, double> NormalDict { get; set; }

        /// <summary>
        /// Gets base tolerance in millimeters.
        /// </summary>
        public double ToleranceMm { get; set; }

        /// <summary>
        /// Gets source element ID.
        /// </summary>
        public string SourceElementId { get; set; }

        /// <summary>
        /// Gets target element ID.
        /// </summary>
        public string TargetElementId { get; set; }

        /// <summary>
        /// Gets source element's category.
        /// </summary>
        public string SourceCategory { get; set; }

        /// <summary>
        /// Gets target element's category.
        /// </summary>
        public string TargetCategory { get; set; }

        /// <summary>
        /// Gets a value indicating whether either element is a complex geometry.
        /// </summary>
        public bool IsComplexGeometry { get; set; }

        /// <summary>
        /// Gets source element bounding box.
        /// </summary>
        public Geometry.BoundingBox SourceBbox { get; set; }

        /// <summary>
        /// Gets target element bounding box.
        /// </summary>
        public Geometry.BoundingBox TargetBbox { get; set; }
    }
}
