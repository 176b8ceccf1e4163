// Stand-in of Unity's physics: plain own code that computes the geometry for real. Colliders (box, sphere,
// capsule, mesh triangles in a bounding-volume tree, the CharacterController's upright capsule) are rebuilt in
// world space from their transforms whenever something moved. A cast finds each collider's first contact by
// Newton steps on the (convex) distance between the swept sphere or capsule and a box, capsule or triangle.
// CharacterController.Move collides and slides in an up (step), a side and a down pass. Dynamic Rigidbodies get
// gravity, forces and damping, and resolve contacts (separating axes, impulses with friction), sending
// OnCollisionEnter; kinematic bodies move by MovePosition at the next step. Bodies do not rotate.
using System;
using System.Collections.Generic;

namespace UnityEngine {
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
[Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }

public class PhysicsMaterial : Object {
	/// <summary>
	/// Only dynamicFriction and frictionCombine reach the contacts here, so staticFriction and
	/// bounciness change nothing. Unity uses them for sticking and bouncing.
	/// </summary>
	public float dynamicFriction = .6f, staticFriction = .6f, bounciness;
	public PhysicsMaterialCombine frictionCombine;
	public PhysicsMaterial (string name) { this.name = name; }
}

public struct RaycastHit {
	public Vector3 point, normal;
	public float distance;
	public Collider collider;
	public Transform transform => collider ? collider.transform : null;
}

/// <summary>
/// Only the relative velocity is filled in here. Unity's Collision also gives the other collider,
/// its GameObject and the contact points.
/// </summary>
public class Collision {
	public Vector3 relativeVelocity;
}

public class ControllerColliderHit {
	public Collider collider;
	public Vector3 point, normal, moveDirection;
	public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
}

public class Collider : Component {
	public bool enabled { get; set; } = true;
	public PhysicsMaterial material { get; set; }
	public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody> ();
	internal Physics.Shape shape;
	internal override void Created () => Physics.Add (this);
	internal override void Copied (Component from) { shape = null; Physics.Add (this); }
}
public class BoxCollider : Collider {
	Vector3 c, s = Vector3.one;
	public Vector3 center { get => c; set { c = value; Physics.changes++; } }
	public Vector3 size { get => s; set { s = value; Physics.changes++; } }
}
public class SphereCollider : Collider {
	Vector3 c; float r = .5f;
	public Vector3 center { get => c; set { c = value; Physics.changes++; } }
	public float radius { get => r; set { r = value; Physics.changes++; } }
}
public class CapsuleCollider : Collider {
	Vector3 c; float r = .5f, h = 2; int d = 1;
	public Vector3 center { get => c; set { c = value; Physics.changes++; } }
	public float radius { get => r; set { r = value; Physics.changes++; } }
	public float height { get => h; set { h = value; Physics.changes++; } }
	public int direction { get => d; set { d = value; Physics.changes++; } }
}
public class MeshCollider : Collider {
	Mesh m;
	public Mesh sharedMesh { get => m; set { m = value; Physics.changes++; } }
	/// <summary>
	/// convex is only stored in this stub, and the mesh is always hit as its triangles. Unity uses
	/// a convex hull when it is set.
	/// </summary>
	public bool convex { get; set; }
}
public class CharacterController : Collider {
	Vector3 c; float r = .5f, h = 2;
	public Vector3 center { get => c; set { c = value; Physics.changes++; } }
	public float radius { get => r; set { r = value; Physics.changes++; } }
	public float height { get => h; set { h = value; Physics.changes++; } }
	public float skinWidth { get; set; } = .08f;
	public float stepOffset { get; set; } = .3f;
	public float slopeLimit { get; set; } = 45;
	public float minMoveDistance { get; set; } = .001f;
	public bool isGrounded { get; internal set; }
	public CollisionFlags Move (Vector3 motion) => Physics.Move (this, motion);
}
public class Rigidbody : Component {
	public bool isKinematic { get; set; }
	public bool useGravity { get; set; } = true;
	public float mass { get; set; } = 1;
	public float linearDamping { get; set; }
	/// <summary>
	/// angularDamping, interpolation and collisionDetectionMode are stored but have no effect here.
	/// In Unity they slow rotation, smooth the rendered pose and choose continuous collision
	/// checks.
	/// </summary>
	public float angularDamping { get; set; } = .05f;
	public RigidbodyInterpolation interpolation { get; set; }
	public CollisionDetectionMode collisionDetectionMode { get; set; }
	public Vector3 linearVelocity { get; set; }
	public Vector3 position { get => transform.position; set => transform.position = value; }
	// Taken at the next simulation step: a kinematic body gets the velocity that carries it there.
	public void MovePosition (Vector3 p) { target = p; }
	public void AddForce (Vector3 force, ForceMode mode = ForceMode.Force) {
		if (isKinematic) return;
		if (mode == ForceMode.Force) pushForce += force;
		else if (mode == ForceMode.Acceleration) pushAcceleration += force;
		else linearVelocity += mode == ForceMode.Impulse ? force / mass : force;
	}
	internal Vector3 pushForce, pushAcceleration;
	internal Vector3? target;
	internal int slot = -1;
	internal override void Created () => Physics.Add (this);
	internal override void Copied (Component from) { target = null; Physics.Add (this); }
}

public static class Physics {
	public static Vector3 gravity = new Vector3 (0, -9.81f, 0);
	public static int defaultSolverIterations = 6, defaultSolverVelocityIterations = 1;
	// Every query reads the current transforms (Refresh), so there is nothing to sync.
	public static void SyncTransforms () { }
	/// <summary>
	/// This query and the ones below ignore layerMask and the trigger setting, so every usable
	/// collider can be hit. Unity filters by both.
	/// </summary>
	public static bool Raycast (Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First (origin, origin, 0, direction, maxDistance, out hit);
	public static bool SphereCast (Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First (origin, origin, radius, direction, maxDistance, out hit);
	public static RaycastHit[] SphereCastAll (Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => All (origin, origin, radius, direction, maxDistance);
	public static RaycastHit[] CapsuleCastAll (Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => All (point1, point2, radius, direction, maxDistance);
	public static Collider[] OverlapCapsule (Vector3 point0, Vector3 point1, float radius, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) {
		Refresh ();
		V a = point0, b = point1, lo = V.Min (a, b) - V.All (radius), hi = V.Max (a, b) + V.All (radius);
		var list = new List<Collider> ();
		foreach (Collider c in colliders)
			if (Overlaps (c.shape, lo, hi) && Usable (c))
				foreach (Part p in Near (c.shape, lo, hi)) if (Dist (p, a, b, out _, out _) < radius + p.r) { list.Add (c); break; }
		return list.ToArray ();
	}

	// Unity's single casts skip colliders that the shape already overlaps at its start.
	static bool First (V p, V q, float r, Vector3 direction, float max, out RaycastHit hit) {
		hit = default; V dir = ((V)direction).Unit; double best = double.MaxValue;
		if (Dot (dir, dir) == 0 || !(max >= 0)) return false;
		foreach (Found f in Cast (p, q, r, dir, max))
			if (f.t > 0 && f.t < best) { best = f.t; hit = Hit (f); }
		return best < double.MaxValue;
	}
	// The *All casts report a start overlap at distance 0, with the normal against the sweep and point zero.
	static RaycastHit[] All (V p, V q, float r, Vector3 direction, float max) {
		V dir = ((V)direction).Unit;
		if (Dot (dir, dir) == 0 || !(max >= 0)) return new RaycastHit[0];
		var list = new List<RaycastHit> ();
		foreach (Found f in Cast (p, q, r, dir, max))
			list.Add (f.t > 0 ? Hit (f) : new RaycastHit { normal = (Vector3)(-dir), collider = f.s.c });
		return list.ToArray ();
	}
	static RaycastHit Hit (Found f) => new RaycastHit { point = (Vector3)f.p, normal = (Vector3)f.n, distance = (float)f.t, collider = f.s.c };

	// ---- World-space shapes ----
	internal struct V {
		public double x, y, z;
		public V (double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
		public static implicit operator V (Vector3 v) => new V (v.x, v.y, v.z);
		public static explicit operator Vector3 (V v) => new Vector3 ((float)v.x, (float)v.y, (float)v.z);
		public static V operator + (V a, V b) => new V (a.x + b.x, a.y + b.y, a.z + b.z);
		public static V operator - (V a, V b) => new V (a.x - b.x, a.y - b.y, a.z - b.z);
		public static V operator - (V a) => new V (-a.x, -a.y, -a.z);
		public static V operator * (V a, double d) => new V (a.x * d, a.y * d, a.z * d);
		public static V operator / (V a, double d) => new V (a.x / d, a.y / d, a.z / d);
		public double this [int i] => i == 0 ? x : i == 1 ? y : z;
		public double Length => Math.Sqrt (x * x + y * y + z * z);
		public V Unit { get { double l = Length; return l > 1e-12 ? this / l : new V (); } }
		public static V Min (V a, V b) => new V (Math.Min (a.x, b.x), Math.Min (a.y, b.y), Math.Min (a.z, b.z));
		public static V Max (V a, V b) => new V (Math.Max (a.x, b.x), Math.Max (a.y, b.y), Math.Max (a.z, b.z));
		public static V All (double d) => new V (d, d, d);
	}
	static double Dot (V a, V b) => a.x * b.x + a.y * b.y + a.z * b.z;
	static V Cross (V a, V b) => new V (a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

	// One convex piece: kind 0 a segment a–b with radius r (sphere, capsule, controller), 1 a box (centre a,
	// unit axes u v w, half extents h), 2 a triangle a b c with unit normal n (zero when degenerate).
	internal sealed class Part {
		public int kind; public V a, b, c, n, u, v, w, h, lo, hi; public double r;
		public Part Bound () {
			if (kind == 1) { V e = new V (Ext (0), Ext (1), Ext (2)); lo = a - e; hi = a + e; return this; }
			V last = kind == 2 ? c : a;
			lo = V.Min (V.Min (a, b), last) - V.All (r); hi = V.Max (V.Max (a, b), last) + V.All (r); return this;
		}
		double Ext (int i) => Math.Abs (u[i]) * h.x + Math.Abs (v[i]) * h.y + Math.Abs (w[i]) * h.z;
	}
	static Part Seg (V a, V b, double r) => new Part { kind = 0, a = a, b = b, r = r }.Bound ();
	static Part Tri (V a, V b, V c) => new Part { kind = 2, a = a, b = b, c = c, n = Cross (b - a, c - a).Unit }.Bound ();
	internal sealed class Node { public V lo, hi; public Node l, r; public Part[] leaf; }
	internal sealed class Shape {
		public Collider c; public Rigidbody body; public Part[] parts = new Part[0]; public Node tree; public V lo, hi;
		public Matrix4x4 m; public object verts, tris; public int version;
	}

	static readonly List<Collider> colliders = new List<Collider> ();
	static readonly List<Rigidbody> bodies = new List<Rigidbody> ();
	internal static int changes;
	static int seenTransforms = -1, seenChanges = -1;
	internal static void Add (Collider c) { colliders.Add (c); changes++; }
	internal static void Add (Rigidbody b) { bodies.Add (b); changes++; }
	internal static void Reset () { colliders.Clear (); bodies.Clear (); touching.Clear (); seenTransforms = seenChanges = -1; }

	// Rebuilds the world-space shapes when any transform or collider setting changed since the last look.
	internal static void Refresh () {
		if (seenTransforms == Engine.transformVersion && seenChanges == changes) return;
		seenTransforms = Engine.transformVersion; seenChanges = changes;
		colliders.RemoveAll (c => c.destroyed);
		foreach (Collider c in colliders) if (!c.gameObject.isAsset) Build (c);
	}
	static V Column (Matrix4x4 m, int i) => new V (m[0, i], m[1, i], m[2, i]);
	static V Point (Matrix4x4 m, Vector3 p) {
		double x = p.x, y = p.y, z = p.z;
		return new V (m.m00 * x + m.m01 * y + m.m02 * z + m.m03, m.m10 * x + m.m11 * y + m.m12 * z + m.m13, m.m20 * x + m.m21 * y + m.m22 * z + m.m23);
	}
	static bool Same (Matrix4x4 a, Matrix4x4 b) { for (int i = 0; i < 12; i++) if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false; return true; }
	// The controller's capsule stays upright; its offsets are from transform.position.
	static void Upright (CharacterController k, out V low, out V high, out double r) {
		Vector3 s = k.transform.lossyScale;
		r = k.radius * Math.Max (Math.Abs (s.x), Math.Abs (s.z));
		var half = new V (0, Math.Max (0, k.height * Math.Abs (s.y) / 2 - r), 0);
		V c = Vector3.Scale (k.center, s); low = c - half; high = c + half;
	}
	static void Build (Collider c) {
		Shape s = c.shape ??= new Shape { c = c };
		s.body = c.attachedRigidbody;
		Matrix4x4 m = c.transform.localToWorldMatrix;
		V x = Column (m, 0), y = Column (m, 1), z = Column (m, 2);
		double sx = x.Length, sy = y.Length, sz = z.Length;
		switch (c) {
		case BoxCollider b:
			var h = new V (Math.Abs (b.size.x) * sx, Math.Abs (b.size.y) * sy, Math.Abs (b.size.z) * sz) * .5;
			s.parts = new[] { new Part { kind = 1, a = Point (m, b.center), u = x.Unit, v = y.Unit, w = z.Unit, h = h }.Bound () };
			break;
		case SphereCollider b: { V p = Point (m, b.center); s.parts = new[] { Seg (p, p, Math.Abs (b.radius) * Math.Max (sx, Math.Max (sy, sz))) }; break; }
		case CapsuleCollider b: {
			int d = Math.Clamp (b.direction, 0, 2);
			V axis = d == 0 ? x : d == 1 ? y : z, p = Point (m, b.center);
			double r = Math.Abs (b.radius) * (d == 0 ? Math.Max (sy, sz) : d == 1 ? Math.Max (sx, sz) : Math.Max (sx, sy));
			V half = axis.Unit * Math.Max (0, Math.Abs (b.height) * axis.Length / 2 - r);
			s.parts = new[] { Seg (p - half, p + half, r) }; break;
		}
		case CharacterController k: { Upright (k, out V low, out V high, out double r); V p = k.transform.position; s.parts = new[] { Seg (p + low, p + high, r) }; break; }
		case MeshCollider b: {
			Mesh mesh = b.sharedMesh;
			if (!mesh) { s.parts = new Part[0]; s.tree = null; s.verts = null; break; }
			if (s.verts == mesh.SharedVertices && s.tris == mesh.SharedTriangles && s.version == mesh.version && Same (s.m, m)) return;
			Vector3[] vs = mesh.SharedVertices; int[] ts = mesh.SharedTriangles;
			var w = new V[vs.Length]; for (int i = 0; i < vs.Length; i++) w[i] = Point (m, vs[i]);
			var parts = new Part[ts.Length / 3];
			for (int i = 0; i < parts.Length; i++) parts[i] = Tri (w[ts[3 * i]], w[ts[3 * i + 1]], w[ts[3 * i + 2]]);
			s.parts = parts; s.tree = parts.Length == 0 ? null : Tree (parts, new double[parts.Length], 0, parts.Length);
			s.m = m; s.verts = vs; s.tris = ts; s.version = mesh.version;
			break;
		}
		}
		s.lo = V.All (double.MaxValue); s.hi = V.All (double.MinValue);
		foreach (Part p in s.parts) { s.lo = V.Min (s.lo, p.lo); s.hi = V.Max (s.hi, p.hi); }
	}
	// A bounding-volume tree over a mesh's triangles: median split along the longest side, 8 to a leaf.
	static Node Tree (Part[] p, double[] keys, int from, int count) {
		var n = new Node { lo = p[from].lo, hi = p[from].hi };
		for (int i = from + 1; i < from + count; i++) { n.lo = V.Min (n.lo, p[i].lo); n.hi = V.Max (n.hi, p[i].hi); }
		if (count <= 8) { n.leaf = new Part[count]; Array.Copy (p, from, n.leaf, 0, count); return n; }
		V e = n.hi - n.lo; int axis = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
		for (int i = from; i < from + count; i++) keys[i] = p[i].lo[axis] + p[i].hi[axis];
		Array.Sort (keys, p, from, count);
		n.l = Tree (p, keys, from, count / 2); n.r = Tree (p, keys, from + count / 2, count - count / 2);
		return n;
	}
	static bool Overlaps (V alo, V ahi, V blo, V bhi) => alo.x <= bhi.x && ahi.x >= blo.x && alo.y <= bhi.y && ahi.y >= blo.y && alo.z <= bhi.z && ahi.z >= blo.z;
	static bool Overlaps (Shape s, V lo, V hi) => s != null && Overlaps (s.lo, s.hi, lo, hi);
	static readonly List<Part> near = new List<Part> ();
	// The pieces of a shape whose bounds meet lo–hi (one shared list: not re-entrant).
	static List<Part> Near (Shape s, V lo, V hi) {
		near.Clear ();
		if (s.tree != null) Gather (s.tree, lo, hi); else foreach (Part p in s.parts) if (Overlaps (p.lo, p.hi, lo, hi)) near.Add (p);
		return near;
	}
	static void Gather (Node n, V lo, V hi) {
		if (!Overlaps (n.lo, n.hi, lo, hi)) return;
		if (n.leaf == null) { Gather (n.l, lo, hi); Gather (n.r, lo, hi); return; }
		foreach (Part p in n.leaf) if (Overlaps (p.lo, p.hi, lo, hi)) near.Add (p);
	}
	static bool Usable (Collider c) => c.enabled && !c.destroyed && c.shape != null && !c.gameObject.isAsset && c.gameObject.activeInHierarchy;
	static bool Owned (Collider c, Transform own) => own is object && (c.transform == own || c.transform.IsChildOf (own));

	// ---- Distances (closest points pa on the segment p–q, pb on the piece's core) ----
	static double Dist (Part t, V p, V q, out V pa, out V pb) => t.kind == 0 ? SegSeg (p, q, t.a, t.b, out pa, out pb) : t.kind == 1 ? SegBox (p, q, t, out pa, out pb) : SegTri (p, q, t, out pa, out pb);
	static double Clamp01 (double v) => v < 0 ? 0 : v > 1 ? 1 : v;
	static double SegSeg (V p1, V q1, V p2, V q2, out V c1, out V c2) {
		V d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
		double a = Dot (d1, d1), e = Dot (d2, d2), f = Dot (d2, r), s = 0, t = 0;
		if (a <= 1e-18) t = e <= 1e-18 ? 0 : Clamp01 (f / e);
		else {
			double c = Dot (d1, r);
			if (e <= 1e-18) s = Clamp01 (-c / a);
			else {
				double b = Dot (d1, d2), denom = a * e - b * b;
				s = denom > 1e-12 * a * e ? Clamp01 ((b * f - c * e) / denom) : 0;
				t = (b * s + f) / e;
				if (t < 0) { t = 0; s = Clamp01 (-c / a); } else if (t > 1) { t = 1; s = Clamp01 ((b - c) / a); }
			}
		}
		c1 = p1 + d1 * s; c2 = p2 + d2 * t; return (c1 - c2).Length;
	}
	static V Local (Part b, V p) { V d = p - b.a; return new V (Dot (d, b.u), Dot (d, b.v), Dot (d, b.w)); }
	static V Clamp (V l, V h) => new V (Math.Clamp (l.x, -h.x, h.x), Math.Clamp (l.y, -h.y, h.y), Math.Clamp (l.z, -h.z, h.z));
	static double Outside (V l, V h) { V d = l - Clamp (l, h); return Dot (d, d); }
	// The distance from a point on the segment to the box is convex along it: a ternary search finds its least.
	static double SegBox (V p, V q, Part b, out V pa, out V pb) {
		V lp = Local (b, p), e = Local (b, q) - lp; double lo = 0, hi = 1;
		if (Dot (e, e) > 0) while (hi - lo > 1e-10) {
			double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
			if (Outside (lp + e * m1, b.h) < Outside (lp + e * m2, b.h)) hi = m2; else lo = m1;
		}
		double s = (lo + hi) / 2; V l = lp + e * s, c = Clamp (l, b.h);
		pa = p + (q - p) * s; pb = b.a + b.u * c.x + b.v * c.y + b.w * c.z; return (l - c).Length;
	}
	static bool Inside (Part t, V x) => Dot (Cross (t.b - t.a, x - t.a), t.n) >= 0 && Dot (Cross (t.c - t.b, x - t.b), t.n) >= 0 && Dot (Cross (t.a - t.c, x - t.c), t.n) >= 0;
	static double SegTri (V p, V q, Part t, out V pa, out V pb) {
		double best = double.MaxValue; pa = pb = p;
		if (Dot (t.n, t.n) > 0) {
			double dp = Dot (p - t.a, t.n), dq = Dot (q - t.a, t.n);
			if (dp * dq <= 0 && dp != dq) { V x = p + (q - p) * (dp / (dp - dq)); if (Inside (t, x)) { pa = pb = x; return 0; } }
			if (Inside (t, p - t.n * dp)) { best = Math.Abs (dp); pb = p - t.n * dp; }
			if (Math.Abs (dq) < best && Inside (t, q - t.n * dq)) { best = Math.Abs (dq); pa = q; pb = q - t.n * dq; }
		}
		for (int i = 0; i < 3; i++) {
			double d = SegSeg (p, q, i == 0 ? t.a : i == 1 ? t.b : t.c, i == 0 ? t.b : i == 1 ? t.c : t.a, out V c1, out V c2);
			if (d < best) { best = d; pa = c1; pb = c2; }
		}
		return best;
	}

	// ---- Sweeps ----
	// First time in [0, len] at which segment p–q of radius r, moving along unit dir, touches the piece. The
	// distance is convex in time, so Newton steps from the start never pass the first contact. n points from
	// the piece to the moving shape; gap0 is the starting clearance.
	static bool Toi (Part t, V p, V q, double r, V dir, double len, out double time, out V n, out V at, out double gap0) {
		double R = r + t.r; time = gap0 = 0; n = -dir; at = p;
		for (int i = 0; i < 64; i++) {
			V o = dir * time;
			double d = Dist (t, p + o, q + o, out V pa, out V pb), gap = d - R;
			if (i == 0) gap0 = gap;
			n = d > 1e-9 ? (pa - pb) / d : -dir; at = pb + n * t.r;
			if (gap < 2e-6) return true;
			double rate = -Dot (dir, n);
			if (rate < 1e-9 || (time += (gap - 1e-6) / rate) > len) return false;
		}
		return true;
	}
	struct Found { public Shape s; public double t; public V n, p; }
	static readonly List<Found> found = new List<Found> ();
	// Each usable collider's first contact; with leave, pieces touched at the start that the motion leaves are
	// passed over (the controller's slide).
	static List<Found> Cast (V p, V q, double r, V dir, double len, Transform own = null, bool leave = false) {
		Refresh (); found.Clear ();
		double reach = Math.Min (len, 1e5);
		V lo = V.Min (V.Min (p, q), V.Min (p, q) + dir * reach) - V.All (r), hi = V.Max (V.Max (p, q), V.Max (p, q) + dir * reach) + V.All (r);
		foreach (Collider c in colliders) {
			if (!Overlaps (c.shape, lo, hi) || !Usable (c) || Owned (c, own)) continue;
			var best = new Found { t = double.MaxValue };
			foreach (Part part in Near (c.shape, lo, hi))
				if (Toi (part, p, q, r, dir, len, out double t, out V n, out V at, out double gap) && t < best.t && !(leave && t == 0 && Dot (n, dir) >= 0))
					best = new Found { s = c.shape, t = t, n = n, p = at };
			if (best.s != null) found.Add (best);
		}
		return found;
	}

	// ---- CharacterController ----
	static readonly List<ControllerColliderHit> hits = new List<ControllerColliderHit> ();
	// Collide and slide with the capsule grown by skinWidth: up by stepOffset (when walking on the ground) and
	// any rise, then the horizontal part, then down by the step and any fall.
	internal static CollisionFlags Move (CharacterController k, Vector3 motion) {
		if (!k || !k.enabled || !k.gameObject.activeInHierarchy) return CollisionFlags.None;
		Transform own = k.transform; V pos = own.position, m = motion;
		if (m.Length < k.minMoveDistance) return CollisionFlags.None;
		Upright (k, out V low, out V high, out double r);
		double skin = Math.Max (0, k.skinWidth), limit = Math.Cos (k.slopeLimit * Math.PI / 180);
		var flags = CollisionFlags.None; hits.Clear ();
		Refresh ();
		Depenetrate (own, ref pos, low, high, r);
		V flat = new V (m.x, 0, m.z);
		double lift = k.isGrounded && m.y <= 0 && flat.Length > 1e-9 ? Math.Max (0, k.stepOffset) : 0, y0 = pos.y;
		Slide (k, ref pos, new V (0, lift + Math.Max (m.y, 0), 0), 0, low, high, r + skin, limit, m.y > 0, ref flags);
		double rose = lift > 0 ? pos.y - y0 : 0;
		Slide (k, ref pos, flat, 1, low, high, r + skin, limit, true, ref flags);
		Slide (k, ref pos, new V (0, -(rose + Math.Max (-m.y, 0)), 0), 2, low, high, r + skin, limit, true, ref flags);
		own.position = (Vector3)pos;
		k.isGrounded = (flags & CollisionFlags.Below) != 0;
		foreach (ControllerColliderHit h in hits.ToArray ()) Engine.SendToObject (k.gameObject, "OnControllerColliderHit", h);
		return flags;
	}
	// pass 0 up, 1 side, 2 down. A walkable floor ends the down pass; steeper faces slide the side pass
	// horizontally, so they cannot be climbed.
	static void Slide (CharacterController k, ref V pos, V move, int pass, V low, V high, double r, double limit, bool above, ref CollisionFlags flags) {
		for (int i = 0; i < 5; i++) {
			double len = move.Length; if (len < 1e-7) return;
			V dir = move / len; var best = new Found { t = double.MaxValue };
			foreach (Found f in Cast (pos + low, pos + high, r, dir, len, k.transform, true)) if (f.t < best.t) best = f;
			if (best.s == null) { pos += move; return; }
			double go = Math.Max (0, best.t - 2e-4); pos += dir * go; move -= dir * go;
			V n = best.n;
			CollisionFlags side = n.y > .01 ? CollisionFlags.Below : n.y < -.01 ? CollisionFlags.Above : CollisionFlags.Sides;
			if (side != CollisionFlags.Above || above) flags |= side;
			hits.Add (new ControllerColliderHit { collider = best.s.c, point = (Vector3)best.p, normal = (Vector3)n, moveDirection = (Vector3)dir });
			if (pass == 0 || pass == 2 && n.y >= limit) return;
			if (pass == 1 && n.y < limit) { V h = new V (n.x, 0, n.z); if (h.Length > 1e-6) n = h.Unit; }
			move -= n * Dot (move, n);
		}
	}
	// Pushes the capsule out of pieces its core radius overlaps (not those its axis passes through).
	static void Depenetrate (Transform own, ref V pos, V low, V high, double r) {
		for (int i = 0; i < 4; i++) {
			V a = pos + low, b = pos + high, lo = V.Min (a, b) - V.All (r), hi = V.Max (a, b) + V.All (r), push = new V ();
			foreach (Collider c in colliders) {
				if (!Overlaps (c.shape, lo, hi) || !Usable (c) || Owned (c, own)) continue;
				foreach (Part p in Near (c.shape, lo, hi)) {
					double d = Dist (p, a, b, out V pa, out V pb), need = r + p.r - d;
					if (need <= 1e-4 || d < 1e-9) continue;
					V n = (pa - pb) / d; need += 1e-3 - Dot (push, n);
					if (need > 0) push += n * need;
				}
			}
			if (Dot (push, push) == 0) return;
			pos += push;
		}
	}

	// ---- Rigidbodies ----
	sealed class Contact { public int a, b; public Collider ca, cb; public V n, rel, pt; public double depth, mu, pn, ia, ib; }
	static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)> ();
	internal static void Simulate (float dt) {
		bodies.RemoveAll (b => b.destroyed);
		foreach (Rigidbody b in bodies) b.slot = -1;
		List<Rigidbody> live = bodies.FindAll (b => !b.gameObject.isAsset && b.gameObject.activeInHierarchy);
		var vel = new V[live.Count];
		for (int i = 0; i < live.Count; i++) {
			Rigidbody b = live[i]; b.slot = i; vel[i] = b.isKinematic ? new V () : (V)b.linearVelocity;
			if (b.target is Vector3 goal) { if (b.isKinematic) vel[i] = ((V)goal - b.transform.position) / dt; b.transform.position = goal; b.target = null; }
			if (!b.isKinematic) vel[i] = (vel[i] + ((V)(b.useGravity ? gravity : Vector3.zero) + (V)b.pushForce / Math.Max (1e-6, b.mass) + b.pushAcceleration) * dt) / (1 + dt * Math.Max (0, b.linearDamping));
			b.pushForce = b.pushAcceleration = Vector3.zero;
		}
		Refresh ();
		// Contacts within what this step's motion could close (speculative), found from the moving body.
		double fastest = 0; foreach (V v in vel) fastest = Math.Max (fastest, v.Length);
		var contacts = new List<Contact> ();
		for (int i = 0; i < live.Count; i++) {
			if (live[i].isKinematic) continue;
			double reach = (vel[i].Length + fastest) * dt + .02;
			foreach (Collider c in colliders) {
				if (c.shape?.body != live[i] || c is CharacterController || !Usable (c)) continue;
				foreach (Part pa in c.shape.parts) {
					V lo = pa.lo - V.All (reach), hi = pa.hi + V.All (reach);
					foreach (Collider o in colliders) {
						Shape s = o.shape;
						// CharacterControllers are left out of rigidbody contacts, so dynamic
						// bodies pass through them in this stub. In Unity the controller's capsule
						// blocks rigidbodies.
						if (!Overlaps (s, lo, hi) || o is CharacterController || s.body == live[i] || !Usable (o)) continue;
						int j = s.body ? s.body.slot : -1;
						if (j >= 0 && !live[j].isKinematic && j < i) continue;
						V vb = j >= 0 ? vel[j] : new V ();
						foreach (Part pb in Near (s, lo, hi))
							if (Sat (pa, pb, reach, out V n, out double depth))
								contacts.Add (new Contact { a = i, b = j, ca = c, cb = o, n = n, depth = depth, mu = Friction (c, o), rel = vel[i] - vb,
									ia = 1 / Math.Max (1e-6, live[i].mass), ib = j >= 0 && !live[j].isKinematic ? 1 / Math.Max (1e-6, live[j].mass) : 0 });
					}
				}
			}
		}
		// Sequential impulses: no approach beyond the gap, no pull, Coulomb friction.
		for (int it = 0; it < defaultSolverVelocityIterations; it++)
			foreach (Contact k in contacts) {
				double vn = Dot (Relative (vel, k), k.n), pn = Math.Max (0, k.pn + (Math.Min (0, k.depth) / dt - vn) / (k.ia + k.ib));
				Apply (vel, k, k.n * (pn - k.pn)); k.pn = pn;
				V rel = Relative (vel, k), pt = k.pt - (rel - k.n * Dot (rel, k.n)) / (k.ia + k.ib);
				if (pt.Length > k.mu * k.pn) pt = pt.Unit * (k.mu * k.pn);
				Apply (vel, k, pt - k.pt); k.pt = pt;
			}
		// Left-over penetration is projected out (8 mm of it per step), shared by inverse mass.
		var push = new V[live.Count];
		for (int it = 0; it < defaultSolverIterations; it++)
			foreach (Contact k in contacts) {
				double over = k.depth - Dot (Relative (push, k), k.n) - .002;
				if (over > 0) Apply (push, k, k.n * (Math.Min (over, .008) / (k.ia + k.ib)));
			}
		for (int i = 0; i < live.Count; i++) if (!live[i].isKinematic) {
			live[i].transform.position = (Vector3)((V)live[i].transform.position + vel[i] * dt + push[i]);
			live[i].linearVelocity = (Vector3)vel[i];
		}
		var now = new HashSet<(Collider, Collider)> (); var enter = new List<Contact> ();
		foreach (Contact k in contacts) if ((k.depth > -.01 || k.pn > 0) && now.Add ((k.ca, k.cb)) && !touching.Contains ((k.ca, k.cb))) enter.Add (k);
		touching = now;
		// Only OnCollisionEnter is sent here. Unity also sends OnCollisionStay while a pair keeps
		// touching and OnCollisionExit when it parts.
		foreach (Contact k in enter) { Enter (k.ca, k.rel); Enter (k.cb, -k.rel); }
	}
	static V Relative (V[] vel, Contact k) => vel[k.a] - (k.b >= 0 ? vel[k.b] : new V ());
	static void Apply (V[] vel, Contact k, V impulse) { vel[k.a] += impulse * k.ia; if (k.ib > 0) vel[k.b] -= impulse * k.ib; }
	static void Enter (Collider self, V rel) {
		if (!self) return;
		Rigidbody body = self.shape?.body;
		Engine.SendToObject (body ? body.gameObject : self.gameObject, "OnCollisionEnter", new Collision { relativeVelocity = (Vector3)rel });
	}
	// Unity's combine priority: Average < Minimum < Multiply < Maximum; no material is .6 averaged.
	static double Friction (Collider a, Collider b) {
		PhysicsMaterial x = a.material, y = b.material;
		double fa = x ? x.dynamicFriction : .6, fb = y ? y.dynamicFriction : .6;
		static int Rank (PhysicsMaterial m) => !m ? 0 : m.frictionCombine == PhysicsMaterialCombine.Minimum ? 1 : m.frictionCombine == PhysicsMaterialCombine.Multiply ? 2 : m.frictionCombine == PhysicsMaterialCombine.Maximum ? 3 : 0;
		switch (Math.Max (Rank (x), Rank (y))) { case 1: return Math.Min (fa, fb); case 2: return fa * fb; case 3: return Math.Max (fa, fb); default: return (fa + fb) / 2; }
	}
	static void Project (Part p, V ax, out double min, out double max) {
		if (p.kind == 1) {
			double c = Dot (p.a, ax), e = Math.Abs (Dot (p.u, ax)) * p.h.x + Math.Abs (Dot (p.v, ax)) * p.h.y + Math.Abs (Dot (p.w, ax)) * p.h.z;
			min = c - e; max = c + e; return;
		}
		double a = Dot (p.a, ax), b = Dot (p.b, ax), c2 = p.kind == 2 ? Dot (p.c, ax) : a;
		min = Math.Min (a, Math.Min (b, c2)) - p.r; max = Math.Max (a, Math.Max (b, c2)) + p.r;
	}
	static V[] Faces (Part p) => p.kind == 1 ? new[] { p.u, p.v, p.w } : p.kind == 2 ? new[] { p.n } : new V[0];
	static V[] Edges (Part p) => p.kind == 1 ? new[] { p.u, p.v, p.w } : p.kind == 2 ? new[] { p.b - p.a, p.c - p.b, p.a - p.c } : new[] { p.b - p.a };
	// Separating axes (faces, edge pairs, and the closest-point direction for round pieces): the least overlap
	// within margin of separation; n pushes a out of b, depth < 0 is a gap.
	static bool Sat (Part a, Part b, double margin, out V n, out double depth) {
		n = default; depth = double.MaxValue;
		var axes = new List<V> (Faces (a)); axes.AddRange (Faces (b));
		foreach (V e in Edges (a)) foreach (V f in Edges (b)) { V x = Cross (e, f); if (Dot (x, x) > 1e-12 * Dot (e, e) * Dot (f, f)) axes.Add (x); }
		if (a.kind == 0 || b.kind == 0) { Part round = a.kind == 0 ? a : b; if (Dist (round == a ? b : a, round.a, round.b, out V pa, out V pb) > 1e-9) axes.Add (pa - pb); }
		foreach (V raw in axes) {
			V ax = raw.Unit; if (Dot (ax, ax) == 0) continue;
			Project (a, ax, out double amin, out double amax); Project (b, ax, out double bmin, out double bmax);
			double up = bmax - amin, down = amax - bmin, o = Math.Min (up, down);
			if (o < -margin) return false;
			if (o < depth) { depth = o; n = up < down ? ax : -ax; }
		}
		return depth < double.MaxValue;
	}
}
}
