// Stand-in for UnityEngine's value types: vectors, rotations, matrices, colours and rectangles with
// Unity's conventions (left-handed, Y up, rotation order Z-X-Y), computed with System.Numerics.
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0f, 0f);
        public readonly float magnitude => System.MathF.Sqrt(x * x + y * y);
        public readonly float sqrMagnitude => x * x + y * y;
        public readonly Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override readonly string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 back => new(0f, 0f, -1f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 left => new(-1f, 0f, 0f);
        public readonly float magnitude => System.MathF.Sqrt(sqrMagnitude);
        public readonly float sqrMagnitude => x * x + y * y + z * z;
        public readonly Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
        {
            float square = Dot(normal, normal);
            return square < 1e-10f ? v : v - normal * (Dot(v, normal) / square);
        }
        internal readonly Num.Vector3 N => new(x, y, z);
        internal static Vector3 From(Num.Vector3 v) => new(v.X, v.Y, v.Z);
        public override readonly string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector4(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        internal readonly Num.Quaternion N => new(x, y, z, w);
        internal static Quaternion From(Num.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(Num.Quaternion.Concatenate(b.N, a.N));
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(Num.Vector3.Transform(v.N, q.N));
        public static Quaternion Inverse(Quaternion q) => From(Num.Quaternion.Inverse(q.N));
        public static Quaternion AngleAxis(float degrees, Vector3 axis) =>
            From(Num.Quaternion.CreateFromAxisAngle(Num.Vector3.Normalize(axis.N), degrees * Mathf.Deg2Rad));
        // Unity turns about Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 angles) => Euler(angles.x, angles.y, angles.z);
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
            From(Num.Quaternion.Slerp(a.N, b.N, Mathf.Clamp01(t)));
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 z = forward.normalized;
            if (z.sqrMagnitude < 1e-10f) return identity;
            Vector3 x = Vector3.Cross(up, z).normalized;
            if (x.sqrMagnitude < 1e-10f) x = Vector3.Cross(Mathf.Abs(z.y) < 0.9f ? Vector3.up : Vector3.right, z).normalized;
            Vector3 y = Vector3.Cross(z, x);
            // Columns x, y, z form the rotation; System.Numerics stores them as rows.
            Num.Matrix4x4 m = new(x.x, x.y, x.z, 0f, y.x, y.y, y.z, 0f, z.x, z.y, z.z, 0f, 0f, 0f, 0f, 1f);
            return From(Num.Quaternion.Normalize(Num.Quaternion.CreateFromRotationMatrix(m)));
        }
    }

    public struct Matrix4x4
    {
        // Row-vector form as System.Numerics keeps it: a point p maps to p * M.
        internal Num.Matrix4x4 M;
        public static Matrix4x4 identity => new() { M = Num.Matrix4x4.Identity };
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new()
        {
            M = Num.Matrix4x4.CreateScale(scale.N) * Num.Matrix4x4.CreateFromQuaternion(rotation.N) *
                Num.Matrix4x4.CreateTranslation(position.N)
        };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new() { M = b.M * a.M };
        public readonly Matrix4x4 inverse => new() { M = Num.Matrix4x4.Invert(M, out Num.Matrix4x4 i) ? i : Num.Matrix4x4.Identity };
        public readonly Vector3 MultiplyPoint3x4(Vector3 p) => Vector3.From(Num.Vector3.Transform(p.N, M));
        public readonly Vector3 MultiplyVector(Vector3 v) => Vector3.From(Num.Vector3.TransformNormal(v.N, M));
    }

    public struct Color(float r, float g, float b, float a = 1f)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f);
        public static Color clear => new(0f, 0f, 0f, 0f);
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(Color c, Color d) => new(c.r * d.r, c.g * d.g, c.b * d.b, c.a * d.a);
        public static Color operator +(Color c, Color d) => new(c.r + d.r, c.g + d.g, c.b + d.b, c.a + d.a);
        public static Color operator -(Color c, Color d) => new(c.r - d.r, c.g - d.g, c.b - d.b, c.a - d.a);
        /// <summary>
        /// Compares every channel exactly in this stub, unlike Unity, which compares colours as
        /// Vector4 and counts them equal when the squared difference is below 1e-10.
        /// </summary>
        public static bool operator ==(Color c, Color d) => c.r == d.r && c.g == d.g && c.b == d.b && c.a == d.a;
        public static bool operator !=(Color c, Color d) => !(c == d);
        public static Color Lerp(Color c, Color d, float t) => c + (d - c) * Mathf.Clamp01(t);
        public static Color HSVToRGB(float h, float s, float v)
        {
            float sector = (h - System.MathF.Floor(h)) * 6f, f = sector - System.MathF.Floor(sector);
            float p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
            return (int)sector switch
            {
                0 => new(v, t, p), 1 => new(q, v, p), 2 => new(p, v, t),
                3 => new(p, q, v), 4 => new(t, p, v), _ => new(v, p, q),
            };
        }
        public static implicit operator Color32(Color c) => new(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        private static byte Byte(float f) => (byte)System.MathF.Round(Mathf.Clamp01(f) * 255f);
        public override readonly string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public struct Color32(byte r, byte g, byte b, byte a)
    {
        public byte r = r, g = g, b = b, a = a;
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        /// <summary>
        /// Gives hex digits such as #FF8000FF in this stub, unlike Unity, which prints RGBA(255,
        /// 128, 0, 255).
        /// </summary>
        public override readonly string ToString() => $"#{r:X2}{g:X2}{b:X2}{a:X2}";
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
        public readonly float xMin => x;
        public readonly float yMin => y;
        public readonly float xMax => x + width;
        public readonly float yMax => y + height;
        public readonly Vector2 center => new(x + width / 2f, y + height / 2f);
        public readonly bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override readonly string ToString() => $"(x:{x:0}, y:{y:0}, width:{width:0}, height:{height:0})";
    }

    public struct Bounds(Vector3 center, Vector3 size)
    {
        public Vector3 center = center, size = size;
        public readonly Vector3 extents => size * 0.5f;
        public readonly Vector3 min => center - extents;
        public readonly Vector3 max => center + extents;
        public void Encapsulate(Vector3 point)
        {
            Vector3 low = new(Mathf.Min(min.x, point.x), Mathf.Min(min.y, point.y), Mathf.Min(min.z, point.z));
            Vector3 high = new(Mathf.Max(max.x, point.x), Mathf.Max(max.y, point.y), Mathf.Max(max.z, point.z));
            center = (low + high) * 0.5f;
            size = high - low;
        }
        public readonly Vector3 ClosestPoint(Vector3 p) => new(
            Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
    }

    public struct Ray(Vector3 origin, Vector3 direction)
    {
        public Vector3 origin = origin, direction = direction.normalized;
        public readonly Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// Takes the collider's transform, unlike Unity, which gives the attached Rigidbody's
        /// transform when there is one.
        /// </summary>
        public readonly Transform transform => collider?.transform;
    }

    public static class Mathf
    {
        public const float PI = System.MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float low, float high) => v < low ? low : v > high ? high : v;
        public static int Clamp(int v, int low, int high) => v < low ? low : v > high ? high : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Abs(float v) => System.MathF.Abs(v);
        public static float Sin(float v) => System.MathF.Sin(v);
        public static float Cos(float v) => System.MathF.Cos(v);
        public static float Tan(float v) => System.MathF.Tan(v);
        public static float Exp(float v) => System.MathF.Exp(v);
        public static float Sqrt(float v) => System.MathF.Sqrt(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp01((v - a) / (b - a));
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static float MoveTowards(float current, float target, float step) =>
            Abs(target - current) <= step ? target : current + System.MathF.Sign(target - current) * step;
        public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime) =>
            SmoothDamp(current, target, ref velocity, smoothTime, float.PositiveInfinity, Time.deltaTime);
        public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime,
            float maxSpeed, float deltaTime)
        {
            // Critically damped spring, as a game engine's smoothing follows it.
            smoothTime = Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, x = omega * deltaTime;
            float decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = Clamp(current - target, -maxSpeed * smoothTime, maxSpeed * smoothTime);
            float temp = (velocity + omega * change) * deltaTime;
            velocity = (velocity - omega * temp) * decay;
            float result = current - change + (change + temp) * decay;
            if (target - current > 0f == result > target)
            {
                result = target;
                velocity = 0f;
            }
            return result;
        }
        public static int RoundToInt(float v) => (int)System.MathF.Round(v);
        public static int CeilToInt(float v) => (int)System.MathF.Ceiling(v);
        public static int FloorToInt(float v) => (int)System.MathF.Floor(v);
    }
}
