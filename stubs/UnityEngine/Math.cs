// Stand-in of Unity's math types (Vector2/3, Quaternion, Matrix4x4, Color, Rect, Bounds, Ray, Plane, Mathf,
// Random): plain own code with Unity's conventions (left-handed, degrees, ZXY Euler order).
using System;

namespace UnityEngine {
public struct Vector2 {
	public float x, y;
	public Vector2 (float x, float y) { this.x = x; this.y = y; }
	public static Vector2 zero => new Vector2 (0, 0);
	public static Vector2 one => new Vector2 (1, 1);
	public static Vector2 up => new Vector2 (0, 1);
	public static Vector2 right => new Vector2 (1, 0);
	public static Vector2 left => new Vector2 (-1, 0);
	public float magnitude => MathF.Sqrt (x * x + y * y);
	public float sqrMagnitude => x * x + y * y;
	public static float Distance (Vector2 a, Vector2 b) => (a - b).magnitude;
	public static Vector2 MoveTowards (Vector2 a, Vector2 b, float d) { Vector2 v = b - a; float m = v.magnitude; return m <= d || m == 0 ? b : a + v / m * d; }
	public static implicit operator Vector3 (Vector2 v) => new Vector3 (v.x, v.y, 0);
	public static implicit operator Vector2 (Vector3 v) => new Vector2 (v.x, v.y);
	public static Vector2 operator + (Vector2 a, Vector2 b) => new Vector2 (a.x + b.x, a.y + b.y);
	public static Vector2 operator - (Vector2 a, Vector2 b) => new Vector2 (a.x - b.x, a.y - b.y);
	public static Vector2 operator - (Vector2 a) => new Vector2 (-a.x, -a.y);
	public static Vector2 operator * (Vector2 a, float d) => new Vector2 (a.x * d, a.y * d);
	public static Vector2 operator / (Vector2 a, float d) => new Vector2 (a.x / d, a.y / d);
}

public struct Vector3 : IEquatable<Vector3> {
	public float x, y, z;
	public Vector3 (float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
	public Vector3 (float x, float y) { this.x = x; this.y = y; z = 0; }
	public static Vector3 zero => new Vector3 (0, 0, 0);
	public static Vector3 one => new Vector3 (1, 1, 1);
	public static Vector3 up => new Vector3 (0, 1, 0);
	public static Vector3 down => new Vector3 (0, -1, 0);
	public static Vector3 right => new Vector3 (1, 0, 0);
	public static Vector3 left => new Vector3 (-1, 0, 0);
	public static Vector3 forward => new Vector3 (0, 0, 1);
	public static Vector3 back => new Vector3 (0, 0, -1);
	public float magnitude => MathF.Sqrt (x * x + y * y + z * z);
	public float sqrMagnitude => x * x + y * y + z * z;
	public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
	public void Normalize () { this = normalized; }
	public static float Distance (Vector3 a, Vector3 b) => (a - b).magnitude;
	public static float Dot (Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
	public static Vector3 Cross (Vector3 a, Vector3 b) => new Vector3 (a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
	public static Vector3 Scale (Vector3 a, Vector3 b) => new Vector3 (a.x * b.x, a.y * b.y, a.z * b.z);
	public static Vector3 Lerp (Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01 (t); return a + (b - a) * t; }
	public static Vector3 Min (Vector3 a, Vector3 b) => new Vector3 (MathF.Min (a.x, b.x), MathF.Min (a.y, b.y), MathF.Min (a.z, b.z));
	public static Vector3 Max (Vector3 a, Vector3 b) => new Vector3 (MathF.Max (a.x, b.x), MathF.Max (a.y, b.y), MathF.Max (a.z, b.z));
	public static Vector3 MoveTowards (Vector3 a, Vector3 b, float d) { Vector3 v = b - a; float m = v.magnitude; return m <= d || m == 0 ? b : a + v / m * d; }
	public static Vector3 ClampMagnitude (Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
	public static Vector3 Project (Vector3 v, Vector3 n) { float s = Dot (n, n); return s < 1e-12f ? zero : n * (Dot (v, n) / s); }
	public static Vector3 ProjectOnPlane (Vector3 v, Vector3 n) => v - Project (v, n);
	public static Vector3 SmoothDamp (Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime, float maxSpeed = float.PositiveInfinity) => SmoothDamp (current, target, ref velocity, smoothTime, maxSpeed, Time.deltaTime);
	public static Vector3 SmoothDamp (Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime, float maxSpeed, float deltaTime) {
		Vector3 r;
		float vx = velocity.x, vy = velocity.y, vz = velocity.z;
		r.x = Mathf.SmoothDamp (current.x, target.x, ref vx, smoothTime, maxSpeed, deltaTime);
		r.y = Mathf.SmoothDamp (current.y, target.y, ref vy, smoothTime, maxSpeed, deltaTime);
		r.z = Mathf.SmoothDamp (current.z, target.z, ref vz, smoothTime, maxSpeed, deltaTime);
		velocity = new Vector3 (vx, vy, vz);
		return r;
	}
	public static Vector3 operator + (Vector3 a, Vector3 b) => new Vector3 (a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator - (Vector3 a, Vector3 b) => new Vector3 (a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator - (Vector3 a) => new Vector3 (-a.x, -a.y, -a.z);
	public static Vector3 operator * (Vector3 a, float d) => new Vector3 (a.x * d, a.y * d, a.z * d);
	public static Vector3 operator * (float d, Vector3 a) => new Vector3 (a.x * d, a.y * d, a.z * d);
	public static Vector3 operator / (Vector3 a, float d) => new Vector3 (a.x / d, a.y / d, a.z / d);
	public static bool operator == (Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
	public static bool operator != (Vector3 a, Vector3 b) => !(a == b);
	public bool Equals (Vector3 o) => x == o.x && y == o.y && z == o.z;
	public override bool Equals (object o) => o is Vector3 v && Equals (v);
	public override int GetHashCode () => HashCode.Combine (x, y, z);
	public override string ToString () => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion {
	public float x, y, z, w;
	public Quaternion (float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
	public static Quaternion identity => new Quaternion (0, 0, 0, 1);
	public static Quaternion AngleAxis (float angle, Vector3 axis) {
		axis = axis.normalized; if (axis == Vector3.zero) return identity;
		float h = angle * Mathf.Deg2Rad * .5f, s = MathF.Sin (h);
		return new Quaternion (axis.x * s, axis.y * s, axis.z * s, MathF.Cos (h));
	}
	// Unity applies Z, then X, then Y.
	public static Quaternion Euler (float x, float y, float z) => AngleAxis (y, Vector3.up) * AngleAxis (x, Vector3.right) * AngleAxis (z, Vector3.forward);
	public Quaternion normalized { get { float m = MathF.Sqrt (x * x + y * y + z * z + w * w); return m < 1e-9f ? identity : new Quaternion (x / m, y / m, z / m, w / m); } }
	public static Quaternion Inverse (Quaternion q) => new Quaternion (-q.x, -q.y, -q.z, q.w);
	public static float Dot (Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
	public static float Angle (Quaternion a, Quaternion b) { float d = MathF.Min (MathF.Abs (Dot (a, b)), 1); return d > 1 - 1e-6f ? 0 : MathF.Acos (d) * 2 * Mathf.Rad2Deg; }
	public static Quaternion LookRotation (Vector3 forward) => LookRotation (forward, Vector3.up);
	public static Quaternion LookRotation (Vector3 forward, Vector3 up) {
		forward = forward.normalized; if (forward == Vector3.zero) return identity;
		Vector3 right = Vector3.Cross (up, forward);
		if (right.sqrMagnitude < 1e-10f) right = Vector3.Cross (MathF.Abs (forward.y) < .9f ? Vector3.up : Vector3.forward, forward);
		right = right.normalized; up = Vector3.Cross (forward, right);
		return FromBasis (right, up, forward);
	}
	internal static Quaternion FromBasis (Vector3 r, Vector3 u, Vector3 f) {
		float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z, t = m00 + m11 + m22;
		Quaternion q;
		if (t > 0) { float s = MathF.Sqrt (t + 1) * 2; q = new Quaternion ((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, .25f * s); }
		else if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt (1 + m00 - m11 - m22) * 2; q = new Quaternion (.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
		else if (m11 > m22) { float s = MathF.Sqrt (1 + m11 - m00 - m22) * 2; q = new Quaternion ((m01 + m10) / s, .25f * s, (m12 + m21) / s, (m02 - m20) / s); }
		else { float s = MathF.Sqrt (1 + m22 - m00 - m11) * 2; q = new Quaternion ((m02 + m20) / s, (m12 + m21) / s, .25f * s, (m10 - m01) / s); }
		return q.normalized;
	}
	public static Quaternion Slerp (Quaternion a, Quaternion b, float t) => SlerpUnclamped (a, b, Mathf.Clamp01 (t));
	public static Quaternion SlerpUnclamped (Quaternion a, Quaternion b, float t) {
		float d = Dot (a, b); if (d < 0) { b = new Quaternion (-b.x, -b.y, -b.z, -b.w); d = -d; }
		if (d > .9995f) return Lerp (a, b, t);
		float th = MathF.Acos (d), s = MathF.Sin (th), wa = MathF.Sin ((1 - t) * th) / s, wb = MathF.Sin (t * th) / s;
		return new Quaternion (a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb).normalized;
	}
	public static Quaternion Lerp (Quaternion a, Quaternion b, float t) {
		t = Mathf.Clamp01 (t); if (Dot (a, b) < 0) b = new Quaternion (-b.x, -b.y, -b.z, -b.w);
		return new Quaternion (a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t).normalized;
	}
	public static Quaternion operator * (Quaternion a, Quaternion b) => new Quaternion (
		a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
		a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
	public static Vector3 operator * (Quaternion q, Vector3 v) {
		Vector3 u = new Vector3 (q.x, q.y, q.z), t = 2 * Vector3.Cross (u, v);
		return v + q.w * t + Vector3.Cross (u, t);
	}
}

public struct Matrix4x4 {
	public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
	public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
	public float this [int r, int c] {
		get => r switch { 0 => c switch { 0 => m00, 1 => m01, 2 => m02, _ => m03 }, 1 => c switch { 0 => m10, 1 => m11, 2 => m12, _ => m13 }, 2 => c switch { 0 => m20, 1 => m21, 2 => m22, _ => m23 }, _ => c switch { 0 => m30, 1 => m31, 2 => m32, _ => m33 } };
		set { switch (r * 4 + c) { case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break; case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break; case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break; case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break; } }
	}
	public static Matrix4x4 TRS (Vector3 t, Quaternion q, Vector3 s) {
		Vector3 r = q * new Vector3 (s.x, 0, 0), u = q * new Vector3 (0, s.y, 0), f = q * new Vector3 (0, 0, s.z);
		return new Matrix4x4 { m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z, m02 = f.x, m12 = f.y, m22 = f.z, m03 = t.x, m13 = t.y, m23 = t.z, m33 = 1 };
	}
	public static Matrix4x4 operator * (Matrix4x4 a, Matrix4x4 b) {
		Matrix4x4 m = new Matrix4x4 ();
		for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) { float s = 0; for (int k = 0; k < 4; k++) s += a[r, k] * b[k, c]; m[r, c] = s; }
		return m;
	}
	public Vector3 MultiplyPoint3x4 (Vector3 p) => new Vector3 (m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
	public Vector3 MultiplyVector (Vector3 v) => new Vector3 (m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
	public Matrix4x4 inverse {
		get {
			float[] a = new float[16], inv = new float[16];
			for (int i = 0; i < 16; i++) a[i] = this[i / 4, i % 4];
			// Gauss-Jordan elimination with partial pivoting.
			for (int i = 0; i < 16; i++) inv[i] = i % 5 == 0 ? 1 : 0;
			for (int c = 0; c < 4; c++) {
				int p = c; for (int r = c + 1; r < 4; r++) if (MathF.Abs (a[r * 4 + c]) > MathF.Abs (a[p * 4 + c])) p = r;
				if (MathF.Abs (a[p * 4 + c]) < 1e-12f) return new Matrix4x4 ();
				for (int k = 0; k < 4; k++) { (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]); (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]); }
				float d = a[c * 4 + c]; for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
				for (int r = 0; r < 4; r++) if (r != c) { float f = a[r * 4 + c]; for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; } }
			}
			Matrix4x4 m = new Matrix4x4 (); for (int i = 0; i < 16; i++) m[i / 4, i % 4] = inv[i]; return m;
		}
	}
}

public struct Color {
	public float r, g, b, a;
	public Color (float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
	public static Color white => new Color (1, 1, 1);
	public static Color black => new Color (0, 0, 0);
	public static Color Lerp (Color a, Color b, float t) { t = Mathf.Clamp01 (t); return new Color (a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
}

public static class ColorUtility {
	public static bool TryParseHtmlString (string s, out Color color) {
		color = Color.white;
		if (string.IsNullOrEmpty (s) || s[0] != '#' || (s.Length != 7 && s.Length != 9)) return false;
		if (!uint.TryParse (s.Substring (1), System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
		if (s.Length == 7) v = v << 8 | 0xff;
		color = new Color ((v >> 24 & 255) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
		return true;
	}
}

public struct Rect {
	public float x, y, width, height;
	public Rect (float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	public bool Contains (Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
}

public struct Bounds {
	public Vector3 center, extents;
	public Bounds (Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
	public Vector3 size { get => extents * 2; set => extents = value * .5f; }
	public Vector3 min => center - extents;
	public Vector3 max => center + extents;
	public void Encapsulate (Vector3 p) { Vector3 lo = Vector3.Min (min, p), hi = Vector3.Max (max, p); center = (lo + hi) * .5f; extents = (hi - lo) * .5f; }
}

public struct Ray {
	public Vector3 origin; Vector3 dir;
	public Ray (Vector3 origin, Vector3 direction) { this.origin = origin; dir = direction.normalized; }
	public Vector3 direction { get => dir; set => dir = value.normalized; }
	public Vector3 GetPoint (float d) => origin + dir * d;
}

public struct Plane {
	public Vector3 normal; public float distance;
	public Plane (Vector3 normal, Vector3 point) { this.normal = normal.normalized; distance = -Vector3.Dot (this.normal, point); }
	public bool Raycast (Ray ray, out float enter) {
		float d = Vector3.Dot (ray.direction, normal), n = -Vector3.Dot (ray.origin, normal) - distance;
		if (MathF.Abs (d) < 1e-9f) { enter = 0; return false; }
		enter = n / d; return enter > 0;
	}
}

public static class Mathf {
	public const float PI = MathF.PI, Deg2Rad = MathF.PI / 180, Rad2Deg = 180 / MathF.PI;
	public static float Sin (float f) => MathF.Sin (f);
	public static float Cos (float f) => MathF.Cos (f);
	public static float Tan (float f) => MathF.Tan (f);
	public static float Asin (float f) => MathF.Asin (f);
	public static float Atan2 (float y, float x) => MathF.Atan2 (y, x);
	public static float Sqrt (float f) => MathF.Sqrt (f);
	public static float Abs (float f) => MathF.Abs (f);
	public static float Min (float a, float b) => a < b ? a : b;
	public static int Min (int a, int b) => a < b ? a : b;
	public static float Max (float a, float b) => a > b ? a : b;
	public static int Max (int a, int b) => a > b ? a : b;
	public static float Pow (float f, float p) => MathF.Pow (f, p);
	public static float Exp (float f) => MathF.Exp (f);
	public static int CeilToInt (float f) => (int)MathF.Ceiling (f);
	public static int RoundToInt (float f) => (int)MathF.Round (f);
	public static float Clamp (float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
	public static int Clamp (int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
	public static float Clamp01 (float v) => v < 0 ? 0 : v > 1 ? 1 : v;
	public static float Lerp (float a, float b, float t) => a + (b - a) * Clamp01 (t);
	public static float MoveTowards (float a, float b, float d) => MathF.Abs (b - a) <= d ? b : a + MathF.Sign (b - a) * d;
	public static float Repeat (float t, float length) => Clamp (t - MathF.Floor (t / length) * length, 0, length);
	public static float DeltaAngle (float a, float b) { float d = Repeat (b - a, 360); return d > 180 ? d - 360 : d; }
	public static float SmoothStep (float from, float to, float t) { t = Clamp01 (t); t = -2 * t * t * t + 3 * t * t; return to * t + from * (1 - t); }
	public static float SmoothDamp (float current, float target, ref float velocity, float smoothTime, float maxSpeed, float deltaTime) {
		smoothTime = MathF.Max (.0001f, smoothTime);
		float omega = 2 / smoothTime, x = omega * deltaTime, e = 1 / (1 + x + .48f * x * x + .235f * x * x * x);
		float change = current - target, original = target, maxChange = maxSpeed * smoothTime;
		change = Clamp (change, -maxChange, maxChange); target = current - change;
		float temp = (velocity + omega * change) * deltaTime;
		velocity = (velocity - omega * temp) * e;
		float output = target + (change + temp) * e;
		if (original - current > 0 == output > original) { output = original; velocity = deltaTime > 0 ? (output - original) / deltaTime : 0; }
		return output;
	}
}

public static class Random {
	static System.Random random = new System.Random ();
	public static float Range (float min, float max) => min + (max - min) * (float)random.NextDouble ();
	public static int Range (int min, int max) => max <= min ? min : random.Next (min, max);
}
}
