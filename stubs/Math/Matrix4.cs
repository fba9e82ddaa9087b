// Stand-in for the host's math library: a 4x4 homogeneous transform (rotation and translation),
// with products, inverse and conversion to and from a position and a quaternion.
using System;

namespace DRAVEVIO.Robotics.Math
{
    public class Matrix4
    {
        private readonly double[,] _m = new double[4, 4];

        // The identity.
        public Matrix4()
        {
            for (int i = 0; i < 4; i++)
            {
                _m[i, i] = 1;
            }
        }

        // The frame at the given position with the given orientation.
        public Matrix4(Vector3 translation, Quaternion rotation) : this()
        {
            Quaternion q = rotation.Normalized();
            double w = q.q1, x = q.q2, y = q.q3, z = q.q4;
            _m[0, 0] = 1 - 2 * (y * y + z * z);
            _m[0, 1] = 2 * (x * y - w * z);
            _m[0, 2] = 2 * (x * z + w * y);
            _m[1, 0] = 2 * (x * y + w * z);
            _m[1, 1] = 1 - 2 * (x * x + z * z);
            _m[1, 2] = 2 * (y * z - w * x);
            _m[2, 0] = 2 * (x * z - w * y);
            _m[2, 1] = 2 * (y * z + w * x);
            _m[2, 2] = 1 - 2 * (x * x + y * y);
            _m[0, 3] = translation.x;
            _m[1, 3] = translation.y;
            _m[2, 3] = translation.z;
        }

        public double this[int row, int column]
        {
            get { return _m[row, column]; }
            set { _m[row, column] = value; }
        }

        public Vector3 Translation
        {
            get { return new Vector3(_m[0, 3], _m[1, 3], _m[2, 3]); }
        }

        // The rotation part as a unit quaternion with q1 >= 0.
        public Quaternion Quaternion
        {
            get
            {
                double trace = _m[0, 0] + _m[1, 1] + _m[2, 2];
                Quaternion q;
                if (trace > 0)
                {
                    double s = System.Math.Sqrt(trace + 1) * 2;
                    q = new Quaternion(s / 4, (_m[2, 1] - _m[1, 2]) / s, (_m[0, 2] - _m[2, 0]) / s, (_m[1, 0] - _m[0, 1]) / s);
                }
                else if (_m[0, 0] > _m[1, 1] && _m[0, 0] > _m[2, 2])
                {
                    double s = System.Math.Sqrt(1 + _m[0, 0] - _m[1, 1] - _m[2, 2]) * 2;
                    q = new Quaternion((_m[2, 1] - _m[1, 2]) / s, s / 4, (_m[0, 1] + _m[1, 0]) / s, (_m[0, 2] + _m[2, 0]) / s);
                }
                else if (_m[1, 1] > _m[2, 2])
                {
                    double s = System.Math.Sqrt(1 + _m[1, 1] - _m[0, 0] - _m[2, 2]) * 2;
                    q = new Quaternion((_m[0, 2] - _m[2, 0]) / s, (_m[0, 1] + _m[1, 0]) / s, s / 4, (_m[1, 2] + _m[2, 1]) / s);
                }
                else
                {
                    double s = System.Math.Sqrt(1 + _m[2, 2] - _m[0, 0] - _m[1, 1]) * 2;
                    q = new Quaternion((_m[1, 0] - _m[0, 1]) / s, (_m[0, 2] + _m[2, 0]) / s, (_m[1, 2] + _m[2, 1]) / s, s / 4);
                }
                q = q.Normalized();
                if (q.q1 < 0)
                {
                    q = new Quaternion(-q.q1, -q.q2, -q.q3, -q.q4);
                }
                return q;
            }
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            var r = new Matrix4();
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a._m[i, k] * b._m[k, j];
                    }
                    r._m[i, j] = sum;
                }
            }
            return r;
        }

        // Gauss-Jordan elimination with partial pivoting.
        public Matrix4 Inverse()
        {
            var a = (double[,])_m.Clone();
            var inv = new Matrix4();
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                {
                    if (System.Math.Abs(a[row, col]) > System.Math.Abs(a[pivot, col]))
                    {
                        pivot = row;
                    }
                }
                if (a[pivot, col] == 0)
                {
                    throw new InvalidOperationException("The matrix is singular.");
                }
                if (pivot != col)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        double t = a[col, k]; a[col, k] = a[pivot, k]; a[pivot, k] = t;
                        t = inv._m[col, k]; inv._m[col, k] = inv._m[pivot, k]; inv._m[pivot, k] = t;
                    }
                }
                double d = a[col, col];
                for (int k = 0; k < 4; k++)
                {
                    a[col, k] /= d;
                    inv._m[col, k] /= d;
                }
                for (int row = 0; row < 4; row++)
                {
                    if (row != col && a[row, col] != 0)
                    {
                        double f = a[row, col];
                        for (int k = 0; k < 4; k++)
                        {
                            a[row, k] -= f * a[col, k];
                            inv._m[row, k] -= f * inv._m[col, k];
                        }
                    }
                }
            }
            return inv;
        }
    }
}
