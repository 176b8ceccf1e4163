// Stand-in of Unity's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour and the
// scene. Plain own code: messages are found by reflection, Destroy takes effect at the end of the frame, and
// assets (prefabs from Resources) never join the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

[AttributeUsage (AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute {
	public readonly Type m_Type0;
	public RequireComponent (Type type) { m_Type0 = type; }
}

public class Object {
	internal bool destroyed;
	string ownName = "";
	// A component's name is its GameObject's, as in Unity.
	public string name { get => this is Component c && c.gameObject is object ? c.gameObject.name : ownName; set { if (this is Component c && c.gameObject is object) c.gameObject.name = value; else ownName = value; } }
	static bool Alive (Object o) => o is object && !o.destroyed;
	public static implicit operator bool (Object o) => Alive (o);
	public static bool operator == (Object a, Object b) => Alive (a) || Alive (b) ? ReferenceEquals (a, b) : true;
	public static bool operator != (Object a, Object b) => !(a == b);
	public override bool Equals (object o) => o is Object other ? this == other : o == null && !Alive (this);
	public override int GetHashCode () => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode (this);
	public override string ToString () => name + " (" + GetType ().Name + ")";

	public static void Destroy (Object o) { if (o is object && !o.destroyed) Engine.pendingDestroy.Add (o); }
	public static T Instantiate<T> (T original) where T : Object => (T)Instantiate ((Object)original, null);
	public static T Instantiate<T> (T original, Transform parent) where T : Object => (T)Instantiate ((Object)original, parent);
	static Object Instantiate (Object original, Transform parent) {
		if (original is GameObject g) return GameObject.Clone (g, parent);
		if (original is Component c) { GameObject copy = GameObject.Clone (c.gameObject, parent); return copy.GetComponents<Component> ()[Array.IndexOf (c.gameObject.GetComponents<Component> (), c)]; }
		Object o = (Object)original.MemberwiseClone (); o.destroyed = false; return o;
	}
	internal virtual void OnDestroyed () { }
}

public class GameObject : Object {
	readonly List<Component> components = new List<Component> ();
	bool active = true;
	internal bool isAsset;
	/// <summary>
	/// The tag is a plain field here, so any string is stored and compared as it is. Unity throws
	/// when a tag that is not defined in the project is set.
	/// </summary>
	public string tag = "Untagged";
	public GameObject (string name) : this (name, Engine.loadingAsset) { }
	GameObject (string name, bool asset) {
		this.name = name; isAsset = asset;
		var t = new Transform (); Attach (t);
		if (!asset) Engine.roots.Add (this);
	}
	void Attach (Component c) { c.gameObject = this; components.Add (c); }
	public Transform transform => (Transform)components[0];
	public bool activeSelf => active;
	public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
	/// <summary>
	/// Deactivating sends nothing to the components in this stub. Unity calls OnDisable on each
	/// enabled behaviour under the object.
	/// </summary>
	public void SetActive (bool value) {
		if (active == value) return;
		active = value;
		if (value) foreach (Component c in GetComponentsInChildren<Component> ()) Engine.Activated (c);
	}
	public T AddComponent<T> () where T : Component => (T)AddComponent (typeof (T));
	public Component AddComponent (Type type) {
		foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent> (true))
			if (!GetComponent (r.m_Type0)) AddComponent (r.m_Type0);
		var c = (Component)Activator.CreateInstance (type, true);
		Attach (c); c.Created ();
		if (!isAsset && activeInHierarchy) Engine.Activated (c);
		return c;
	}
	public Component GetComponent (Type type) => components.FirstOrDefault (c => type.IsInstanceOfType (c) && !c.destroyed);
	public T GetComponent<T> () => (T)(object)GetComponent (typeof (T));
	public T[] GetComponents<T> () => components.Where (c => !c.destroyed).OfType<T> ().ToArray ();
	public T GetComponentInChildren<T> (bool includeInactive = false) => GetComponentsInChildren<T> (includeInactive).FirstOrDefault ();
	public T[] GetComponentsInChildren<T> (bool includeInactive = false) {
		var list = new List<T> (); Collect (transform, list, includeInactive); return list.ToArray ();
	}
	static void Collect<T> (Transform t, List<T> list, bool inactive) {
		if (!inactive && !t.gameObject.activeSelf) return;
		list.AddRange (t.gameObject.GetComponents<T> ());
		foreach (Transform child in t.children.ToArray ()) Collect (child, list, inactive);
	}
	/// <summary>
	/// Every ancestor is searched here, whether it is active or not. Unity's overload without
	/// includeInactive skips components on inactive GameObjects.
	/// </summary>
	public T GetComponentInParent<T> () { for (Transform t = transform; t; t = t.parent) { T c = t.gameObject.GetComponent<T> (); if (c != null && (object)c is Component k && k) return c; } return default; }
	internal void RemoveComponent (Component c) { components.Remove (c); }
	/// <summary>
	/// In this stub only Sphere, Cylinder and Cube get a collider. Unity gives Capsule a
	/// CapsuleCollider, and Plane and Quad a MeshCollider.
	/// </summary>
	public static GameObject CreatePrimitive (PrimitiveType type) {
		var g = new GameObject (type.ToString ());
		g.AddComponent<MeshFilter> ().sharedMesh = Mesh.Primitive (type);
		g.AddComponent<MeshRenderer> ().sharedMaterial = new Material (Shader.Find ("Standard"));
		switch (type) {
		case PrimitiveType.Sphere: g.AddComponent<SphereCollider> (); break;
		case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider> (); break;
		case PrimitiveType.Cube: g.AddComponent<BoxCollider> (); break;
		}
		return g;
	}
	// Clones a hierarchy with its components' fields; references inside the copied hierarchy point at the copies.
	internal static GameObject Clone (GameObject source, Transform parent) {
		var map = new Dictionary<object, object> ();
		GameObject copy = CloneTree (source, map, parent == null ? Engine.loadingAsset : parent.gameObject.isAsset);
		foreach (var pair in map) if (pair.Key is Component from && from is not Transform) {
			var to = (Component)pair.Value;
			// Every instance field of each copied component is copied here, public or private,
			// serialized or not. Unity's Instantiate copies only serialized fields and leaves the
			// rest at their defaults.
			for (Type t = from.GetType (); t != null && t != typeof (Component); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					object v = f.GetValue (from);
					f.SetValue (to, v != null && map.TryGetValue (v, out object mapped) ? mapped : v);
				}
			to.Copied (from);
		}
		copy.transform.SetParent (parent, false);
		if (!copy.isAsset) foreach (Component c in copy.GetComponentsInChildren<Component> (true)) if (c.gameObject.activeInHierarchy) Engine.Activated (c);
		return copy;
	}
	static GameObject CloneTree (GameObject source, Dictionary<object, object> map, bool asset) {
		var copy = new GameObject (source.name + (map.Count == 0 ? "(Clone)" : ""), asset) { active = source.active, tag = source.tag };
		map[source] = copy; map[source.transform] = copy.transform;
		Transform t = copy.transform;
		t.localPosition = source.transform.localPosition; t.localRotation = source.transform.localRotation; t.localScale = source.transform.localScale;
		foreach (Component c in source.components.Skip (1)) {
			var n = (Component)Activator.CreateInstance (c.GetType (), true);
			copy.Attach (n); map[c] = n;
		}
		foreach (Transform child in source.transform.children) {
			GameObject g = CloneTree (child.gameObject, map, asset);
			Engine.roots.Remove (g);
			g.transform.SetParent (t, false);
		}
		return copy;
	}
	internal override void OnDestroyed () {
		foreach (Transform child in transform.children.ToArray ()) Engine.DestroyNow (child.gameObject);
		foreach (Component c in components.ToArray ()) { c.destroyed = true; c.OnDestroyed (); }
		transform.parent?.children.Remove (transform);
		Engine.roots.Remove (this);
	}
}

public class Component : Object {
	public GameObject gameObject { get; internal set; }
	public Transform transform => gameObject.transform;
	public bool CompareTag (string t) => gameObject.tag == t;
	public T GetComponent<T> () => gameObject.GetComponent<T> ();
	public T[] GetComponentsInChildren<T> (bool includeInactive = false) => gameObject.GetComponentsInChildren<T> (includeInactive);
	public T GetComponentInParent<T> () => gameObject.GetComponentInParent<T> ();
	internal virtual void Created () { }
	internal virtual void Copied (Component from) { }
	internal override void OnDestroyed () { if (gameObject) gameObject.RemoveComponent (this); }
}

public class Behaviour : Component {
	/// <summary>
	/// Setting enabled only stores the flag in this stub. In Unity it also calls OnEnable or
	/// OnDisable on an active object.
	/// </summary>
	public bool enabled { get; set; } = true;
	public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy && !destroyed;
}

public class MonoBehaviour : Behaviour {
	internal bool awoken, started;
}

public class Transform : Component {
	internal readonly List<Transform> children = new List<Transform> ();
	Transform parentTransform;
	Vector3 localPos, scale = Vector3.one;
	Quaternion localRot = Quaternion.identity;
	public Transform parent { get => parentTransform; set => SetParent (value, true); }
	public Transform root { get { Transform t = this; while (t.parentTransform) t = t.parentTransform; return t; } }
	void Touch () => Engine.transformVersion++;
	public Vector3 localPosition { get => localPos; set { localPos = value; Touch (); } }
	public Quaternion localRotation { get => localRot; set { localRot = value.normalized; Touch (); } }
	public Vector3 localScale { get => scale; set { scale = value; Touch (); } }
	public Matrix4x4 localToWorldMatrix => parentTransform ? parentTransform.localToWorldMatrix * Matrix4x4.TRS (localPos, localRot, scale) : Matrix4x4.TRS (localPos, localRot, scale);
	public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
	public Vector3 position {
		get => parentTransform ? parentTransform.localToWorldMatrix.MultiplyPoint3x4 (localPos) : localPos;
		set => localPosition = parentTransform ? parentTransform.worldToLocalMatrix.MultiplyPoint3x4 (value) : value;
	}
	public Quaternion rotation {
		get => parentTransform ? parentTransform.rotation * localRot : localRot;
		set => localRotation = parentTransform ? Quaternion.Inverse (parentTransform.rotation) * value : value;
	}
	public Vector3 lossyScale => parentTransform ? Vector3.Scale (parentTransform.lossyScale, scale) : scale;
	public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation (value); }
	public Vector3 up => rotation * Vector3.up;
	public Vector3 right => rotation * Vector3.right;
	public void SetPositionAndRotation (Vector3 p, Quaternion r) { rotation = r; position = p; }
	public void SetParent (Transform p) => SetParent (p, true);
	public void SetParent (Transform p, bool worldPositionStays) {
		Transform np = p ? p : null;
		if (p == this || ReferenceEquals (np, parentTransform)) return;
		Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
		parentTransform?.children.Remove (this);
		parentTransform = np;
		if (parentTransform) { parentTransform.children.Add (this); Engine.roots.Remove (gameObject); }
		else if (!gameObject.isAsset && !Engine.roots.Contains (gameObject)) Engine.roots.Add (gameObject);
		if (worldPositionStays) {
			rotation = wr; position = wp;
			Vector3 ps = parentTransform ? parentTransform.lossyScale : Vector3.one;
			localScale = new Vector3 (ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
		}
		Touch ();
	}
	public Transform Find (string path) {
		Transform t = this;
		foreach (string part in path.Split ('/')) { t = t.children.FirstOrDefault (c => c.name == part); if (!t) return null; }
		return t;
	}
	public bool IsChildOf (Transform p) { for (Transform t = this; t; t = t.parentTransform) if (t == p) return true; return false; }
	public Vector3 TransformPoint (Vector3 p) => localToWorldMatrix.MultiplyPoint3x4 (p);
	public Vector3 InverseTransformPoint (Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4 (p);
	public Vector3 InverseTransformDirection (Vector3 d) => Quaternion.Inverse (rotation) * d;
	public Vector3 InverseTransformVector (Vector3 v) => worldToLocalMatrix.MultiplyVector (v);
	public void LookAt (Vector3 target) => LookAt (target, Vector3.up);
	public void LookAt (Vector3 target, Vector3 worldUp) { Vector3 d = target - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation (d, worldUp); }
}
}
