// Stand-in of Unity's physics (PLACEHOLDER: members compile and do nothing yet; the real geometry comes with the
// physics issue).
using System;

namespace UnityEngine {
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
[Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }

public class PhysicsMaterial : Object {
	public float dynamicFriction = .6f, staticFriction = .6f, bounciness;
	public PhysicsMaterialCombine frictionCombine, bounceCombine;
	public PhysicsMaterial (string name) { this.name = name; }
}

public struct RaycastHit {
	public Vector3 point, normal;
	public float distance;
	public Collider collider;
	public Transform transform => collider ? collider.transform : null;
	public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
}

public class Collision {
	public Vector3 relativeVelocity;
	public Collider collider;
	public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
	public GameObject gameObject => collider ? collider.gameObject : null;
	public Transform transform => collider ? collider.transform : null;
}

public class ControllerColliderHit {
	public CharacterController controller;
	public Collider collider;
	public Vector3 point, normal, moveDirection;
	public float moveLength;
	public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
	public GameObject gameObject => collider ? collider.gameObject : null;
	public Transform transform => collider ? collider.transform : null;
}

public class Collider : Component {
	public bool enabled { get; set; } = true;
	public bool isTrigger { get; set; }
	public PhysicsMaterial material { get; set; }
	public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody> ();
	public virtual Bounds bounds => new Bounds (transform.position, Vector3.zero);
}
public class BoxCollider : Collider {
	public Vector3 center { get; set; }
	public Vector3 size { get; set; } = Vector3.one;
}
public class SphereCollider : Collider {
	public Vector3 center { get; set; }
	public float radius { get; set; } = .5f;
}
public class CapsuleCollider : Collider {
	public Vector3 center { get; set; }
	public float radius { get; set; } = .5f;
	public float height { get; set; } = 2;
	public int direction { get; set; } = 1;
}
public class MeshCollider : Collider {
	public Mesh sharedMesh { get; set; }
	public bool convex { get; set; }
}
public class CharacterController : Collider {
	public Vector3 center { get; set; }
	public float radius { get; set; } = .5f;
	public float height { get; set; } = 2;
	public float skinWidth { get; set; } = .08f;
	public float stepOffset { get; set; } = .3f;
	public float slopeLimit { get; set; } = 45;
	public float minMoveDistance { get; set; } = .001f;
	public bool isGrounded { get; private set; }
	public CollisionFlags collisionFlags { get; private set; }
	public Vector3 velocity { get; private set; }
	public CollisionFlags Move (Vector3 motion) { transform.position += motion; return CollisionFlags.None; }
}
public class Rigidbody : Component {
	public bool isKinematic { get; set; }
	public bool useGravity { get; set; } = true;
	public float mass { get; set; } = 1;
	public float linearDamping { get; set; }
	public float drag { get => linearDamping; set => linearDamping = value; }
	public float angularDamping { get; set; } = .05f;
	public RigidbodyInterpolation interpolation { get; set; }
	public CollisionDetectionMode collisionDetectionMode { get; set; }
	public Vector3 linearVelocity { get; set; }
	public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
	public Vector3 angularVelocity { get; set; }
	public Vector3 position { get => transform.position; set => transform.position = value; }
	public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
	public void MovePosition (Vector3 p) { transform.position = p; }
	public void AddForce (Vector3 force, ForceMode mode = ForceMode.Force) { }
}

public static class Physics {
	public static Vector3 gravity = new Vector3 (0, -9.81f, 0);
	public static int defaultSolverIterations = 6, defaultSolverVelocityIterations = 1;
	public static void SyncTransforms () { }
	public static bool Raycast (Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { hit = default; return false; }
	public static bool SphereCast (Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { hit = default; return false; }
	public static RaycastHit[] SphereCastAll (Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => new RaycastHit[0];
	public static RaycastHit[] CapsuleCastAll (Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => new RaycastHit[0];
	public static Collider[] OverlapCapsule (Vector3 point0, Vector3 point1, float radius, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => new Collider[0];
	internal static void Simulate (float dt) { }
	internal static void Reset () { }
}
}
