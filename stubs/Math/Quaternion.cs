// Stand-in for the host's math library: a unit quaternion (q1 = w, q2..q4 = x, y, z) and its
// Euler ZYX angles in radians (EulerZYX[0] about x, [1] about y, [2] about z; R = Rz * Ry * Rx).
using System;

namespace DRAVEVIO.Robotics.Math
{
    public struct Quaternion
    {
        public double q1;
        public double q2;
        public double q3;
        public double q4;

        public Quaternion(double q1, double q2, double q3, double q4)
        {
            this.q1 = q1;
            this.q2 = q2;
            this.q3 = q3;
            this.q4 = q4;
        }

        // From Euler ZYX angles: rotation about x, then y, then z (fixed axes).
        public Quaternion(double rx, double ry, double rz)
        {
            double cx = System.Math.Cos(rx / 2), sx = System.Math.Sin(rx / 2);
            double cy = System.Math.Cos(ry / 2), sy = System.Math.Sin(ry / 2);
            double cz = System.Math.Cos(rz / 2), sz = System.Math.Sin(rz / 2);
            q1 = cz * cy * cx + sz * sy * sx;
            q2 = cz * cy * sx - sz * sy * cx;
            q3 = cz * sy * cx + sz * cy * sx;
            q4 = sz * cy * cx - cz * sy * sx;
        }

        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return q1;
                    case 1: return q2;
                    case 2: return q3;
                    case 3: return q4;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public Vector3 EulerZYX
        {
            get
            {
                Quaternion n = Normalized();
                double w = n.q1, x = n.q2, y = n.q3, z = n.q4;
                double sinY = 2 * (w * y - z * x);
                sinY = System.Math.Max(-1.0, System.Math.Min(1.0, sinY));
                double rx = System.Math.Atan2(2 * (w * x + y * z), 1 - 2 * (x * x + y * y));
                double ry = System.Math.Asin(sinY);
                double rz = System.Math.Atan2(2 * (w * z + x * y), 1 - 2 * (y * y + z * z));
                return new Vector3(rx, ry, rz);
            }
        }

        public Quaternion Normalized()
        {
            double len = System.Math.Sqrt(q1 * q1 + q2 * q2 + q3 * q3 + q4 * q4);
            if (len == 0)
            {
                return new Quaternion(1, 0, 0, 0);
            }
            return new Quaternion(q1 / len, q2 / len, q3 / len, q4 / len);
        }

        public override string ToString()
        {
            return "[" + q1 + "," + q2 + "," + q3 + "," + q4 + "]";
        }
    }
}
