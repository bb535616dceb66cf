// Stand-in for the Unity engine's maths types (Vector2/3/4, Quaternion, Matrix4x4, Mathf, Color,
// Rect, BoneWeight). The maths is real: the plug-in derives its results from it.
using System;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 right => new(1f, 0f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b)
        => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        => vector - planeNormal * (Dot(vector, planeNormal) / Dot(planeNormal, planeNormal));

    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        var n = axis.normalized;
        var half = angle * Mathf.Deg2Rad * 0.5f;
        var s = MathF.Sin(half);
        return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
    }

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        var a = fromDirection.normalized;
        var b = toDirection.normalized;
        var d = Vector3.Dot(a, b);
        if (d < -0.999999f)
        {
            var axis = Vector3.Cross(Vector3.right, a);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
            return AngleAxis(180f, axis);
        }
        var c = Vector3.Cross(a, b);
        return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
    }

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        var z = forward.normalized;
        // A zero forward gives a zero basis, and FromBasis then returns (0, 0, 0.5, 0), which is
        // not a rotation; Unity logs a warning and returns identity.
        var x = Vector3.Cross(upwards, z).normalized;
        return FromBasis(x, Vector3.Cross(z, x), z);
    }

    /// <summary>The rotation that turns the unit axes into the orthonormal columns x, y, z.</summary>
    internal static Quaternion FromBasis(Vector3 x, Vector3 y, Vector3 z)
    {
        float trace = x.x + y.y + z.z;
        if (trace > 0f)
        {
            var s = MathF.Sqrt(trace + 1f) * 2f;
            return new Quaternion((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, 0.25f * s);
        }
        if (x.x > y.y && x.x > z.z)
        {
            var s = MathF.Sqrt(1f + x.x - y.y - z.z) * 2f;
            return new Quaternion(0.25f * s, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s);
        }
        if (y.y > z.z)
        {
            var s = MathF.Sqrt(1f + y.y - x.x - z.z) * 2f;
            return new Quaternion((y.x + x.y) / s, 0.25f * s, (z.y + y.z) / s, (z.x - x.z) / s);
        }
        var t = MathF.Sqrt(1f + z.z - x.x - y.y) * 2f;
        return new Quaternion((z.x + x.z) / t, (z.y + y.z) / t, 0.25f * t, (x.y - y.x) / t);
    }

    static Quaternion Normalize(Quaternion q)
    {
        var n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
    }
}

/// <summary>A 4x4 matrix; the flat indexer is column-major (element row r, column c is [r + 4c]).</summary>
public unsafe struct Matrix4x4
{
    fixed float e[16];

    public float this[int index] { get => e[index]; set => e[index] = value; }

    public static Matrix4x4 identity
    {
        get { var m = new Matrix4x4(); m[0] = m[5] = m[10] = m[15] = 1f; return m; }
    }

    public static Matrix4x4 Translate(Vector3 vector)
    {
        var m = identity;
        m[12] = vector.x; m[13] = vector.y; m[14] = vector.z;
        return m;
    }

    public Vector4 GetColumn(int index) => new(e[4 * index], e[4 * index + 1], e[4 * index + 2], e[4 * index + 3]);

    public Vector3 MultiplyVector(Vector3 v) => new(
        e[0] * v.x + e[4] * v.y + e[8] * v.z,
        e[1] * v.x + e[5] * v.y + e[9] * v.z,
        e[2] * v.x + e[6] * v.y + e[10] * v.z);

    /// <summary>The rotation part, with any scale divided out of the first three columns.</summary>
    public Quaternion rotation => Quaternion.FromBasis(
        ((Vector3)GetColumn(0)).normalized, ((Vector3)GetColumn(1)).normalized, ((Vector3)GetColumn(2)).normalized);

    /// <summary>Gauss-Jordan elimination with partial pivoting; a singular matrix gives zero.</summary>
    public Matrix4x4 inverse
    {
        get
        {
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++) a[r, c] = e[r + 4 * c];
                a[r, 4 + r] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-12) return new Matrix4x4();
                for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
                var pivot = a[c, c];
                for (int k = 0; k < 8; k++) a[c, k] /= pivot;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    var f = a[r, c];
                    for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                }
            }
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++) m[r + 4 * c] = (float)a[r, 4 + c];
            return m;
        }
    }
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f;

    public static float Max(float a, float b) => a > b ? a : b;

    /// <summary>IEEE 754 binary16 bits to a float.</summary>
    public static float HalfToFloat(ushort val)
    {
        int exponent = (val >> 10) & 0x1f, mantissa = val & 0x3ff;
        float magnitude = exponent == 0 ? mantissa * MathF.Pow(2f, -24f)
            : exponent == 31 ? (mantissa == 0 ? float.PositiveInfinity : float.NaN)
            : (1f + mantissa / 1024f) * MathF.Pow(2f, exponent - 15);
        return (val & 0x8000) != 0 ? -magnitude : magnitude;
    }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color black => new(0f, 0f, 0f, 1f);
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public struct BoneWeight
{
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
}
