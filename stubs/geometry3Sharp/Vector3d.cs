// Stand-in for geometry3Sharp (g3.Vector3d only): not the real library.
// Only the members that 001_ui calls are here.
using System;

namespace g3
{
    public struct Vector3d
    {
        public double x;
        public double y;
        public double z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double Length => Math.Sqrt(x * x + y * y + z * z);

        public Vector3d Normalized
        {
            get
            {
                // Zero only at length 0; g3 also gives zero for lengths below its epsilon.
                double length = Length;
                return length > 0 ? new Vector3d(x / length, y / length, z / length) : new Vector3d(0, 0, 0);
            }
        }

        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    }
}
