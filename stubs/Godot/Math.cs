// Stand-in for the Godot engine's C# API: the value types (vectors, colours, rectangles,
// quaternions, bases, transforms) and Mathf, with the members the mod calls.
using System;

namespace Godot
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Zero => new Vector2(0, 0);
        public float DistanceTo(Vector2 to) => MathF.Sqrt((X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y));
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public bool Equals(Vector2 o) => this == o;
        public override bool Equals(object? o) => o is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Vector2I
    {
        public int X, Y;
        public Vector2I(int x, int y) { X = x; Y = y; }
        public static implicit operator Vector2(Vector2I v) => new Vector2(v.X, v.Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Zero => new Vector3(0, 0, 0);
        public float LengthSquared() => X * X + Y * Y + Z * Z;
        public float Length() => MathF.Sqrt(LengthSquared());
        public float DistanceSquaredTo(Vector3 to) => (this - to).LengthSquared();
        public float DistanceTo(Vector3 to) => (this - to).Length();
        public Vector3 Normalized() { float l = Length(); return l == 0 ? this : this / l; }
        public Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
        public float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
        public Vector3 Cross(Vector3 b) => new Vector3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(float s, Vector3 a) => a * s;
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => this == o;
        public override bool Equals(object? o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public struct Vector3I : IEquatable<Vector3I>
    {
        public int X, Y, Z;
        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
        public static bool operator ==(Vector3I a, Vector3I b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3I a, Vector3I b) => !(a == b);
        public bool Equals(Vector3I o) => this == o;
        public override bool Equals(object? o) => o is Vector3I v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public struct Color : IEquatable<Color>
    {
        public float R, G, B, A;
        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        public Color(Color c, float a) { R = c.R; G = c.G; B = c.B; A = a; }
        /// <summary>Parses "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA" (the '#' is optional).</summary>
        public Color(string code)
        {
            string h = code.TrimStart('#');
            if (h.Length == 3 || h.Length == 4) { var x = ""; foreach (char ch in h) x += new string(ch, 2); h = x; }
            if (h.Length != 6 && h.Length != 8) throw new ArgumentException("Invalid color code: " + code);
            float P(int i) => Convert.ToInt32(h.Substring(i, 2), 16) / 255f;
            R = P(0); G = P(2); B = P(4); A = h.Length == 8 ? P(6) : 1f;
        }
        public string ToHtml(bool includeAlpha = true)
        {
            static string B8(float v) => ((int)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("x2");
            return B8(R) + B8(G) + B8(B) + (includeAlpha ? B8(A) : "");
        }
        public Color Lerp(Color to, float w) => new Color(R + (to.R - R) * w, G + (to.G - G) * w, B + (to.B - B) * w, A + (to.A - A) * w);
        public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public bool Equals(Color o) => this == o;
        public override bool Equals(object? o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override string ToString() => $"({R}, {G}, {B}, {A})";
    }

    public static class Colors
    {
        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(1, 1, 1);
        public static Color Red => new Color(1, 0, 0);
        public static Color Lime => new Color(0, 1, 0);
    }

    public struct Rect2
    {
        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
        public Vector2 End => Position + Size;
        public bool HasPoint(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y && p.X < Position.X + Size.X && p.Y < Position.Y + Size.Y;
        public Vector2 GetCenter() => Position + Size * 0.5f;
        public Rect2 Expand(Vector2 to)
        {
            var b = Position; var e = End;
            b = new Vector2(MathF.Min(b.X, to.X), MathF.Min(b.Y, to.Y));
            e = new Vector2(MathF.Max(e.X, to.X), MathF.Max(e.Y, to.Y));
            return new Rect2(b, e - b);
        }
        public override string ToString() => $"[P: {Position}, S: {Size}]";
    }

    public struct Rect2I
    {
        public Vector2I Position { get; set; }
        public Vector2I Size { get; set; }
        public Rect2I(int x, int y, int width, int height) { Position = new Vector2I(x, y); Size = new Vector2I(width, height); }
    }

    public struct Aabb
    {
        public Vector3 Position { get; set; }
        public Vector3 Size { get; set; }
        public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
        public bool HasPoint(Vector3 p)
        {
            Vector3 a = Position, b = Position + Size;
            return p.X >= MathF.Min(a.X, b.X) && p.X <= MathF.Max(a.X, b.X) && p.Y >= MathF.Min(a.Y, b.Y)
                && p.Y <= MathF.Max(a.Y, b.Y) && p.Z >= MathF.Min(a.Z, b.Z) && p.Z <= MathF.Max(a.Z, b.Z);
        }
    }

    public struct Quaternion
    {
        public float X, Y, Z, W;
        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static Quaternion Identity => new Quaternion(0, 0, 0, 1);
        public float Dot(Quaternion q) => X * q.X + Y * q.Y + Z * q.Z + W * q.W;
        public Quaternion Normalized()
        {
            float l = MathF.Sqrt(Dot(this));
            return l == 0 ? Identity : new Quaternion(X / l, Y / l, Z / l, W / l);
        }
        public Quaternion Slerp(Quaternion to, float weight)
        {
            float cos = Dot(to);
            if (cos < 0) { cos = -cos; to = new Quaternion(-to.X, -to.Y, -to.Z, -to.W); }
            float s0, s1;
            if (1 - cos > 1e-6f)
            {
                float om = MathF.Acos(cos), sin = MathF.Sin(om);
                s0 = MathF.Sin((1 - weight) * om) / sin; s1 = MathF.Sin(weight * om) / sin;
            }
            else { s0 = 1 - weight; s1 = weight; }
            return new Quaternion(s0 * X + s1 * to.X, s0 * Y + s1 * to.Y, s0 * Z + s1 * to.Z, s0 * W + s1 * to.W);
        }
    }

    /// <summary>3x3 matrix stored as three rows.</summary>
    public struct Basis
    {
        public Vector3 Row0, Row1, Row2;
        public Basis(Vector3 row0, Vector3 row1, Vector3 row2) { Row0 = row0; Row1 = row1; Row2 = row2; }
        public Basis(Quaternion q)
        {
            float d = q.Dot(q), s = d == 0 ? 0 : 2f / d;
            float xs = q.X * s, ys = q.Y * s, zs = q.Z * s, wx = q.W * xs, wy = q.W * ys, wz = q.W * zs;
            float xx = q.X * xs, xy = q.X * ys, xz = q.X * zs, yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
            Row0 = new Vector3(1 - (yy + zz), xy - wz, xz + wy);
            Row1 = new Vector3(xy + wz, 1 - (xx + zz), yz - wx);
            Row2 = new Vector3(xz - wy, yz + wx, 1 - (xx + yy));
        }
        public static Basis Identity => new Basis(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));
        /// <summary>Rotation from Euler angles in radians, applied Y, then X, then Z (Godot's default order).</summary>
        public static Basis FromEuler(Vector3 e)
        {
            float cx = MathF.Cos(e.X), sx = MathF.Sin(e.X), cy = MathF.Cos(e.Y), sy = MathF.Sin(e.Y), cz = MathF.Cos(e.Z), sz = MathF.Sin(e.Z);
            var x = new Basis(new Vector3(1, 0, 0), new Vector3(0, cx, -sx), new Vector3(0, sx, cx));
            var y = new Basis(new Vector3(cy, 0, sy), new Vector3(0, 1, 0), new Vector3(-sy, 0, cy));
            var z = new Basis(new Vector3(cz, -sz, 0), new Vector3(sz, cz, 0), new Vector3(0, 0, 1));
            return y * x * z;
        }
        public Vector3 Column(int i) => i == 0 ? new Vector3(Row0.X, Row1.X, Row2.X) : i == 1 ? new Vector3(Row0.Y, Row1.Y, Row2.Y) : new Vector3(Row0.Z, Row1.Z, Row2.Z);
        public Basis Transposed() => new Basis(Column(0), Column(1), Column(2));
        public float Determinant() => Row0.Dot(Row1.Cross(Row2));
        public Basis Inverse()
        {
            // A zero determinant is not checked in this stub, so a singular basis yields infinite
            // or NaN entries instead of the InvalidOperationException that Godot's Basis.Inverse
            // throws.
            float det = Determinant();
            var c0 = Row1.Cross(Row2) / det; var c1 = Row2.Cross(Row0) / det; var c2 = Row0.Cross(Row1) / det;
            return new Basis(c0, c1, c2).Transposed();
        }
        public Quaternion GetRotationQuaternion()
        {
            // Orthonormalise the columns first so that scale does not leak into the rotation.
            Vector3 a = Column(0).Normalized(), b = Column(1), c;
            b = (b - a * a.Dot(b)).Normalized(); c = a.Cross(b);
            float m00 = a.X, m11 = b.Y, m22 = c.Z, tr = m00 + m11 + m22;
            Quaternion q;
            if (tr > 0) { float s = MathF.Sqrt(tr + 1) * 2; q = new Quaternion((b.Z - c.Y) / s, (c.X - a.Z) / s, (a.Y - b.X) / s, 0.25f * s); }
            else if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt(1 + m00 - m11 - m22) * 2; q = new Quaternion(0.25f * s, (b.X + a.Y) / s, (c.X + a.Z) / s, (b.Z - c.Y) / s); }
            else if (m11 > m22) { float s = MathF.Sqrt(1 + m11 - m00 - m22) * 2; q = new Quaternion((b.X + a.Y) / s, 0.25f * s, (c.Y + b.Z) / s, (c.X - a.Z) / s); }
            else { float s = MathF.Sqrt(1 + m22 - m00 - m11) * 2; q = new Quaternion((c.X + a.Z) / s, (c.Y + b.Z) / s, 0.25f * s, (a.Y - b.X) / s); }
            return q.Normalized();
        }
        public static Basis operator *(Basis a, Basis b)
        {
            Vector3 c0 = b.Column(0), c1 = b.Column(1), c2 = b.Column(2);
            return new Basis(new Vector3(a.Row0.Dot(c0), a.Row0.Dot(c1), a.Row0.Dot(c2)),
                             new Vector3(a.Row1.Dot(c0), a.Row1.Dot(c1), a.Row1.Dot(c2)),
                             new Vector3(a.Row2.Dot(c0), a.Row2.Dot(c1), a.Row2.Dot(c2)));
        }
        public static Vector3 operator *(Basis a, Vector3 v) => new Vector3(a.Row0.Dot(v), a.Row1.Dot(v), a.Row2.Dot(v));
    }

    public struct Transform3D
    {
        public Basis Basis;
        public Vector3 Origin;
        public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
        public static Transform3D Identity => new Transform3D(Basis.Identity, Vector3.Zero);
        public Transform3D AffineInverse() { var inv = Basis.Inverse(); return new Transform3D(inv, inv * -Origin); }
        public Transform3D TranslatedLocal(Vector3 offset) => new Transform3D(Basis, Origin + Basis * offset);
        public static Transform3D operator *(Transform3D a, Transform3D b) => new Transform3D(a.Basis * b.Basis, a * b.Origin);
        public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
    }

    public static class Mathf
    {
        public const float Pi = MathF.PI;
        public static float RadToDeg(float rad) => rad * (180f / Pi);
        public static float DegToRad(float deg) => deg * (Pi / 180f);
        public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
        public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
        public static float AngleDifference(float from, float to)
        {
            float d = (to - from) % (2 * Pi);
            return (2 * d) % (2 * Pi) - d;
        }
    }
}
