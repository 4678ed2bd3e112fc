// Stand-in for UnityEngine's Mathf, Quaternion and Matrix4x4: the float maths the plug-in and the
// Transform stand-in use (Unity's conventions: left-handed, Euler order Z then X then Y, column vectors).
using System;

namespace UnityEngine
{
    /// <summary>Float helpers with Unity's names.</summary>
    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float NegativeInfinity = float.NegativeInfinity;
        public const float Epsilon = float.Epsilon;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int v) => Math.Abs(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Floor(float f) => MathF.Floor(f);
        public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) =>
            MathF.Abs(b - a) < MathF.Max(1E-06f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), Epsilon * 8f);
    }

    /// <summary>Rotation quaternion.</summary>
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Rotation by z degrees about Z, then x about X, then y about Y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }
        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n > 0 ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
        }
        public Vector3 eulerAngles
        {
            get
            {
                // Inverse of Euler(): R = Ry * Rx * Rz.
                float sx = 2f * (w * x - y * z);
                float ex = MathF.Abs(sx) >= 1f ? MathF.CopySign(MathF.PI / 2f, sx) : MathF.Asin(sx);
                float ey = MathF.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                float ez = MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                return new Vector3(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
            }
        }
        static float Wrap(float a) { a %= 360f; return a < 0 ? a + 360f : a; }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
        /// <summary>
        /// Unlike Unity's operator ==, which compares the raw dot product with 1 - 1e-6, this takes
        /// its absolute value, so q and -q compare equal here but not in Unity.
        /// </summary>
        public static bool operator ==(Quaternion a, Quaternion b) => MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public bool Equals(Quaternion o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object o) => o is Quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"({x:F5}, {y:F5}, {z:F5}, {w:F5})";
    }

    /// <summary>4x4 matrix acting on column vectors (mRowCol).</summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        public float this[int row, int col]
        {
            get => this[row + col * 4];
            set => this[row + col * 4] = value;
        }
        /// <summary>Column-major index, as in Unity.</summary>
        public float this[int i]
        {
            // An index outside 0 to 15 falls into the default arm and reads m33 (the setter writes
            // it), where Unity throws IndexOutOfRangeException for an invalid matrix index.
            get => i switch
            {
                0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, _ => m33,
            };
            set
            {
                switch (i)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; default: m33 = value; break;
                }
            }
        }
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public static Matrix4x4 zero => new Matrix4x4();
        public Vector4 GetColumn(int i) => new Vector4(this[0, i], this[1, i], this[2, i], this[3, i]);
        public Vector4 GetRow(int i) => new Vector4(this[i, 0], this[i, 1], this[i, 2], this[i, 3]);

        public static Matrix4x4 Translate(Vector3 v) { var m = identity; m.m03 = v.x; m.m13 = v.y; m.m23 = v.z; return m; }
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1 };
        public static Matrix4x4 Rotate(Quaternion q)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            var m = identity;
            m.m00 = 1 - 2 * (y * y + z * z); m.m01 = 2 * (x * y - z * w); m.m02 = 2 * (x * z + y * w);
            m.m10 = 2 * (x * y + z * w); m.m11 = 1 - 2 * (x * x + z * z); m.m12 = 2 * (y * z - x * w);
            m.m20 = 2 * (x * z - y * w); m.m21 = 2 * (y * z + x * w); m.m22 = 1 - 2 * (x * x + y * y);
            return m;
        }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => Translate(pos) * Rotate(q) * Scale(s);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }
        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new Vector4(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
            m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
        public Vector3 MultiplyPoint3x4(Vector3 p) => this * new Vector4(p.x, p.y, p.z, 1);

        /// <summary>Length of each basis column (negative x when the basis is mirrored).</summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 c0 = GetColumn(0), c1 = GetColumn(1), c2 = GetColumn(2);
                float det = Vector3.Dot(Vector3.Cross(c0, c1), c2);
                return new Vector3(det < 0 ? -c0.magnitude : c0.magnitude, c1.magnitude, c2.magnitude);
            }
        }
        /// <summary>Rotation part of the basis.</summary>
        public Quaternion rotation
        {
            get
            {
                Vector3 s = lossyScale;
                Vector3 c0 = (Vector3)GetColumn(0) / (s.x == 0 ? 1 : s.x), c1 = (Vector3)GetColumn(1) / (s.y == 0 ? 1 : s.y), c2 = (Vector3)GetColumn(2) / (s.z == 0 ? 1 : s.z);
                float tr = c0.x + c1.y + c2.z;
                Quaternion q;
                if (tr > 0)
                {
                    float k = MathF.Sqrt(tr + 1f) * 2f;
                    q = new Quaternion((c1.z - c2.y) / k, (c2.x - c0.z) / k, (c0.y - c1.x) / k, 0.25f * k);
                }
                else if (c0.x > c1.y && c0.x > c2.z)
                {
                    float k = MathF.Sqrt(1f + c0.x - c1.y - c2.z) * 2f;
                    q = new Quaternion(0.25f * k, (c1.x + c0.y) / k, (c2.x + c0.z) / k, (c1.z - c2.y) / k);
                }
                else if (c1.y > c2.z)
                {
                    float k = MathF.Sqrt(1f + c1.y - c0.x - c2.z) * 2f;
                    q = new Quaternion((c1.x + c0.y) / k, 0.25f * k, (c2.y + c1.z) / k, (c2.x - c0.z) / k);
                }
                else
                {
                    float k = MathF.Sqrt(1f + c2.z - c0.x - c1.y) * 2f;
                    q = new Quaternion((c2.x + c0.z) / k, (c2.y + c1.z) / k, 0.25f * k, (c0.y - c1.x) / k);
                }
                return q;
            }
        }
        public override string ToString() => $"{GetRow(0)}\n{GetRow(1)}\n{GetRow(2)}\n{GetRow(3)}";
    }
}
