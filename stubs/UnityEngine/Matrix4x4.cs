// Stand-in for UnityEngine.Matrix4x4 (engine): plain working 4x4 transform matrix (column vectors, like Unity).
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public float this[int row, int column] { get => this[row + column * 4]; set => this[row + column * 4] = value; }
        public float this[int index]
        {
            get => index switch
            {
                0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33,
                _ => throw new IndexOutOfRangeException("Invalid matrix index!")
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero => default;
        public static Matrix4x4 identity => new(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));

        public Vector4 GetColumn(int index) => new(this[0, index], this[1, index], this[2, index], this[3, index]);
        public Vector4 GetRow(int index) => new(this[index, 0], this[index, 1], this[index, 2], this[index, 3]);
        public void SetColumn(int index, Vector4 column) { for (int r = 0; r < 4; r++) this[r, index] = column[r]; }
        public void SetRow(int index, Vector4 row) { for (int c = 0; c < 4; c++) this[index, c] = row[c]; }
        public Vector3 GetPosition() => new(m03, m13, m23);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * new Vector3(s.x, 0, 0), y = q * new Vector3(0, s.y, 0), z = q * new Vector3(0, 0, s.z);
            return new Matrix4x4(new Vector4(x.x, x.y, x.z, 0), new Vector4(y.x, y.y, y.z, 0), new Vector4(z.x, z.y, z.z, 0), new Vector4(pos.x, pos.y, pos.z, 1));
        }
        public static Matrix4x4 Translate(Vector3 vector) => TRS(vector, Quaternion.identity, Vector3.one);
        public static Matrix4x4 Rotate(Quaternion q) => TRS(Vector3.zero, q, Vector3.one);
        public static Matrix4x4 Scale(Vector3 vector) => TRS(Vector3.zero, Quaternion.identity, vector);
        public void SetTRS(Vector3 pos, Quaternion q, Vector3 s) => this = TRS(pos, q, s);

        public Vector3 lossyScale => new(((Vector3)GetColumn(0)).magnitude * (determinant < 0f ? -1f : 1f), ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
        public Quaternion rotation
        {
            get
            {
                Vector3 f = ((Vector3)GetColumn(2)).normalized, u = ((Vector3)GetColumn(1)).normalized;
                if (f == Vector3.zero || u == Vector3.zero) return Quaternion.identity;
                return Quaternion.LookRotation(f, u);
            }
        }
        public bool isIdentity => this == identity;
        public Matrix4x4 transpose { get { Matrix4x4 t = default; for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = this[c, r]; return t; } }

        public float determinant
        {
            get
            {
                float s0 = m00 * m11 - m10 * m01, s1 = m00 * m12 - m10 * m02, s2 = m00 * m13 - m10 * m03;
                float s3 = m01 * m12 - m11 * m02, s4 = m01 * m13 - m11 * m03, s5 = m02 * m13 - m12 * m03;
                float c5 = m22 * m33 - m32 * m23, c4 = m21 * m33 - m31 * m23, c3 = m21 * m32 - m31 * m22;
                float c2 = m20 * m33 - m30 * m23, c1 = m20 * m32 - m30 * m22, c0 = m20 * m31 - m30 * m21;
                return s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
            }
        }
        public Matrix4x4 inverse
        {
            get
            {
                // Cofactor expansion over 2x2 sub-determinants (rows 0-1 and rows 2-3).
                float s0 = m00 * m11 - m10 * m01, s1 = m00 * m12 - m10 * m02, s2 = m00 * m13 - m10 * m03;
                float s3 = m01 * m12 - m11 * m02, s4 = m01 * m13 - m11 * m03, s5 = m02 * m13 - m12 * m03;
                float c5 = m22 * m33 - m32 * m23, c4 = m21 * m33 - m31 * m23, c3 = m21 * m32 - m31 * m22;
                float c2 = m20 * m33 - m30 * m23, c1 = m20 * m32 - m30 * m22, c0 = m20 * m31 - m30 * m21;
                float det = s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
                if (Math.Abs(det) < 1e-30f) return zero;
                float k = 1f / det;
                Matrix4x4 r;
                r.m00 = (m11 * c5 - m12 * c4 + m13 * c3) * k;
                r.m01 = (-m01 * c5 + m02 * c4 - m03 * c3) * k;
                r.m02 = (m31 * s5 - m32 * s4 + m33 * s3) * k;
                r.m03 = (-m21 * s5 + m22 * s4 - m23 * s3) * k;
                r.m10 = (-m10 * c5 + m12 * c2 - m13 * c1) * k;
                r.m11 = (m00 * c5 - m02 * c2 + m03 * c1) * k;
                r.m12 = (-m30 * s5 + m32 * s2 - m33 * s1) * k;
                r.m13 = (m20 * s5 - m22 * s2 + m23 * s1) * k;
                r.m20 = (m10 * c4 - m11 * c2 + m13 * c0) * k;
                r.m21 = (-m00 * c4 + m01 * c2 - m03 * c0) * k;
                r.m22 = (m30 * s4 - m31 * s2 + m33 * s0) * k;
                r.m23 = (-m20 * s4 + m21 * s2 - m23 * s0) * k;
                r.m30 = (-m10 * c3 + m11 * c1 - m12 * c0) * k;
                r.m31 = (m00 * c3 - m01 * c1 + m02 * c0) * k;
                r.m32 = (-m30 * s3 + m31 * s1 - m32 * s0) * k;
                r.m33 = (m20 * s3 - m21 * s1 + m22 * s0) * k;
                return r;
            }
        }
        public static Matrix4x4 Inverse(Matrix4x4 m) => m.inverse;

        public Vector3 MultiplyPoint(Vector3 p)
        {
            Vector3 v = MultiplyPoint3x4(p);
            float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
            // When w is 0 this stub returns the 3x4 product without dividing, whereas Unity
            // multiplies by 1/w anyway and so yields infinite or NaN components.
            return w == 0f ? v : v / w;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 v) => new(
            m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 r = default;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }
        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w, m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w, m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) => a.GetColumn(0) == b.GetColumn(0) && a.GetColumn(1) == b.GetColumn(1) && a.GetColumn(2) == b.GetColumn(2) && a.GetColumn(3) == b.GetColumn(3);
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !(a == b);

        public bool Equals(Matrix4x4 o) { for (int i = 0; i < 16; i++) if (!this[i].Equals(o[i])) return false; return true; }
        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));
        /// <summary>
        /// Each row is printed with Vector4's own text on its own line, whereas Unity prints all
        /// sixteen entries with five decimals and separates the entries within a row by tabs.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}\n{1}\n{2}\n{3}", GetRow(0), GetRow(1), GetRow(2), GetRow(3));
    }
}
