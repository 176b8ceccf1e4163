// Stand-in of Unity's asset side: Resources.Load over the files copied beside the program (Resources/),
// TextAsset, AudioClip (length from the WAV header), Texture2D, Font, Mesh (with .obj loading and the
// primitives' meshes), the placeholder prefab format (<path>.prefab.json), PlayerPrefs and JsonUtility.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine {
/// <summary>
/// Loads assets from files beside the program and keeps small runtime stores: Resources.Load picks
/// a reader from the requested type, builds a text asset, WAV-timed clip, OBJ or primitive mesh, or
/// prefab hierarchy, and caches the result by path and type. PlayerPrefs reads its file once on
/// first use and writes it only when Save is called.
/// </summary>
public class TextAsset : Object {
	public string text { get; internal set; }
	public TextAsset (string text) { this.text = text; }
}
public class AudioClip : Object {
	public float length { get; internal set; }
}
public class Texture : Object { }
public class Texture2D : Texture {
	public static Texture2D whiteTexture { get; } = new Texture2D ();
}
public class Font : Object { }

public class Mesh : Object {
	Vector3[] verts = new Vector3[0]; int[] tris = new int[0];
	/// <summary>
	/// UVs, colours and normals are dropped here, as in SetUVs, SetColors and RecalculateNormals
	/// below; Unity keeps them on the mesh.
	/// </summary>
	public Vector2[] uv { set { } }
	public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }
	public Bounds bounds { get; set; }
	public Vector3[] vertices { get => (Vector3[])verts.Clone (); set { verts = (Vector3[])value.Clone (); RecalculateBounds (); } }
	/// <summary>
	/// Bounds are recomputed here when vertices are set, not when triangles are, while Unity's
	/// triangles setter recomputes them.
	/// </summary>
	public int[] triangles { get => (int[])tris.Clone (); set => tris = (int[])value.Clone (); }
	internal Vector3[] SharedVertices => verts;
	internal int[] SharedTriangles => tris;
	internal int version;
	public int vertexCount => verts.Length;
	public void SetVertices (List<Vector3> v) => vertices = v.ToArray ();
	public void SetUVs (int channel, List<Vector2> v) { }
	public void SetColors (List<Color> c) { }
	/// <summary>
	/// The submesh index is ignored and the whole triangle list replaced; Unity writes only the
	/// given submesh.
	/// </summary>
	public void SetTriangles (List<int> t, int submesh) => triangles = t.ToArray ();
	public void RecalculateBounds () {
		if (verts.Length == 0) { bounds = new Bounds (); return; }
		var b = new Bounds (verts[0], Vector3.zero); foreach (Vector3 p in verts) b.Encapsulate (p); bounds = b; version++;
	}
	public void RecalculateNormals () { }
	internal static Mesh Primitive (PrimitiveType type) {
		var v = new List<Vector3> (); var t = new List<int> ();
		void Quad (Vector3 a, Vector3 b, Vector3 c, Vector3 d) { int i = v.Count; v.AddRange (new[] { a, b, c, d }); t.AddRange (new[] { i, i + 1, i + 2, i, i + 2, i + 3 }); }
		switch (type) {
		case PrimitiveType.Cube:
			foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) {
				Vector3 u = Mathf.Abs (n.y) > .5f ? Vector3.forward : Vector3.up, r = Vector3.Cross (u, n);
				Vector3 c = n * .5f; u *= .5f; r *= .5f;
				Quad (c - r - u, c - r + u, c + r + u, c + r - u);
			}
			break;
		default:
			// Sphere (radius .5) and cylinder (radius .5, height 2) as rings of 16.
			const int seg = 16, rings = 8;
			for (int r = 0; r <= rings; r++) {
				float a = Mathf.PI * r / rings, y = -Mathf.Cos (a) * .5f, rad = Mathf.Sin (a) * .5f;
				if (type == PrimitiveType.Cylinder) { y = r < rings / 2 ? -1 : r > rings / 2 ? 1 : 0; rad = r == 0 || r == rings ? 0 : .5f; }
				for (int s = 0; s < seg; s++) v.Add (new Vector3 (Mathf.Cos (2 * Mathf.PI * s / seg) * rad, y, Mathf.Sin (2 * Mathf.PI * s / seg) * rad));
			}
			for (int r = 0; r < rings; r++) for (int s = 0; s < seg; s++) {
				int a = r * seg + s, b = r * seg + (s + 1) % seg;
				t.AddRange (new[] { a, a + seg, b, b, a + seg, b + seg });
			}
			break;
		}
		return new Mesh { name = type.ToString (), vertices = v.ToArray (), triangles = t.ToArray () };
	}
	internal static Mesh FromObj (string text) {
		var v = new List<Vector3> (); var t = new List<int> ();
		foreach (string line in text.Split ('\n')) {
			string[] p = line.Trim ().Split (' ', StringSplitOptions.RemoveEmptyEntries);
			if (p.Length >= 4 && p[0] == "v") v.Add (new Vector3 (-F (p[1]), F (p[2]), F (p[3])));
			else if (p.Length >= 4 && p[0] == "f") {
				int[] f = p.Skip (1).Select (s => int.Parse (s.Split ('/')[0], CultureInfo.InvariantCulture) - 1).ToArray ();
				// OBJ is right-handed: mirroring x also reverses the winding.
				for (int i = 1; i + 1 < f.Length; i++) t.AddRange (new[] { f[0], f[i + 1], f[i] });
			}
		}
		return new Mesh { vertices = v.ToArray (), triangles = t.ToArray () };
		static float F (string s) => float.Parse (s, CultureInfo.InvariantCulture);
	}
}

public static class Resources {
	static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object> ();
	internal static string Root => Path.Combine (AppContext.BaseDirectory, "Resources");
	public static T Load<T> (string path) where T : Object => (T)Load (path, typeof (T));
	public static Object Load (string path, Type type) {
		if (cache.TryGetValue ((path, type), out Object o) && o) return o;
		string file = Path.Combine (Root, path);
		string Find (params string[] extensions) => extensions.Select (e => file + e).FirstOrDefault (File.Exists);
		string f;
		// Only .json files become text assets here; Unity also loads .txt, .bytes and other text
		// extensions.
		if (type == typeof (TextAsset) && (f = Find (".json")) != null) o = new TextAsset (File.ReadAllText (f));
		else if (type == typeof (AudioClip) && (f = Find (".wav")) != null) o = Wav (f);
		else if (type == typeof (Texture2D) && (f = Find (".png")) != null) o = new Texture2D ();
		else if (type == typeof (Font) && (f = Find (".ttf")) != null) o = new Font ();
		else if (type == typeof (Mesh) && (f = Find (".obj")) != null) o = Mesh.FromObj (File.ReadAllText (f));
		else if (type == typeof (GameObject) && (f = Find (".prefab.json")) != null) o = Prefab (JsonNode.Parse (File.ReadAllText (f)));
		if (o is null) return null;
		o.name = Path.GetFileName (path);
		return cache[(path, type)] = o;
	}
	static AudioClip Wav (string file) {
		using var r = new BinaryReader (File.OpenRead (file));
		r.ReadBytes (12); int channels = 1, rate = 44100, bits = 16; long data = 0;
		while (r.BaseStream.Position + 8 <= r.BaseStream.Length) {
			string id = new string (r.ReadChars (4)); int size = r.ReadInt32 ();
			if (id == "fmt ") { r.ReadInt16 (); channels = r.ReadInt16 (); rate = r.ReadInt32 (); r.ReadInt32 (); r.ReadInt16 (); bits = r.ReadInt16 (); r.BaseStream.Seek (size - 16, SeekOrigin.Current); }
			else if (id == "data") { data = size; break; }
			else r.BaseStream.Seek (size, SeekOrigin.Current);
		}
		return new AudioClip { length = (float)data / (channels * bits / 8) / rate };
	}
	// The placeholder prefab: {name, position, scale, primitive?, materials?, children?}.
	static GameObject Prefab (JsonNode node) {
		Engine.loadingAsset = true;
		try { return Node (node, null); } finally { Engine.loadingAsset = false; }
	}
	static GameObject Node (JsonNode node, Transform parent) {
		Vector3 V (string key, Vector3 fallback) { var a = node[key]?.AsArray (); return a == null ? fallback : new Vector3 ((float)a[0], (float)a[1], (float)a[2]); }
		var g = new GameObject ((string)node["name"] ?? "Node");
		g.transform.SetParent (parent, false);
		g.transform.localPosition = V ("position", Vector3.zero); g.transform.localScale = V ("scale", Vector3.one);
		string primitive = (string)node["primitive"];
		if (primitive != null) {
			g.AddComponent<MeshFilter> ().sharedMesh = Mesh.Primitive (Enum.Parse<PrimitiveType> (primitive));
			var materials = node["materials"]?.AsArray ().Select (m => new Material (Shader.Find ("Standard")) { name = (string)m }).ToArray () ?? new[] { new Material (Shader.Find ("Standard")) };
			g.AddComponent<MeshRenderer> ().sharedMaterials = materials;
		}
		foreach (JsonNode child in node["children"]?.AsArray () ?? new JsonArray ()) Node (child, g.transform);
		return g;
	}
}

public static class PlayerPrefs {
	static Dictionary<string, JsonElement> values;
	static string File => Path.Combine (Application.persistentDataPath, "prefs.json");
	static Dictionary<string, JsonElement> Values {
		get {
			if (values != null) return values;
			try { values = System.IO.File.Exists (File) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>> (System.IO.File.ReadAllText (File)) : null; } catch (JsonException) { values = null; }
			return values ??= new Dictionary<string, JsonElement> ();
		}
	}
	static void Set (string key, object value) => Values[key] = JsonSerializer.SerializeToElement (value);
	public static bool HasKey (string key) => Values.ContainsKey (key);
	public static void SetString (string key, string value) => Set (key, value);
	public static void SetInt (string key, int value) => Set (key, value);
	public static string GetString (string key, string fallback = "") => Values.TryGetValue (key, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString () : fallback;
	public static int GetInt (string key, int fallback = 0) => Values.TryGetValue (key, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32 (out int v) ? v : fallback;
	public static void DeleteKey (string key) => Values.Remove (key);
	public static void Save () { Directory.CreateDirectory (Path.GetDirectoryName (File)); System.IO.File.WriteAllText (File, JsonSerializer.Serialize (Values)); }
	/// <summary>Forgets what was read, so the next call reads the file again (tests).</summary>
	public static void Reload () => values = null;
}

public static class JsonUtility {
	// Public fields of [Serializable] types (and Vector3), as Unity's serializer writes them.
	static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new UnityFields<Vector3> () } };
	static readonly JsonSerializerOptions pretty = new JsonSerializerOptions (options) { WriteIndented = true };
	/// <summary>
	/// System.Text.Json also writes and reads public properties, skips private [SerializeField]
	/// fields and does not require [Serializable], whereas Unity's serializer keeps to serializable
	/// fields.
	/// </summary>
	public static string ToJson (object o, bool prettyPrint = false) => o == null ? "" : JsonSerializer.Serialize (o, o.GetType (), prettyPrint ? pretty : options);
	public static T FromJson<T> (string json) => (T)FromJson (json, typeof (T));
	public static object FromJson (string json, Type type) {
		if (string.IsNullOrEmpty (json)) return null;
		object o = JsonSerializer.Deserialize (json, type, options) ?? throw new ArgumentException ("JSON parse error: not an object");
		Fill (o);
		return o;
	}
	// Unity never leaves a serialized array or object field null: missing ones come back empty.
	static void Fill (object o) {
		if (o == null || o.GetType ().IsPrimitive || o is string) return;
		if (o is System.Collections.IList list) { foreach (object item in list) Fill (item); return; }
		foreach (var f in o.GetType ().GetFields (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)) {
			object v = f.GetValue (o);
			if (v == null && f.FieldType.IsArray) f.SetValue (o, Array.CreateInstance (f.FieldType.GetElementType (), 0));
			else if (v == null && f.FieldType == typeof (string)) f.SetValue (o, "");
			else if (v == null && f.FieldType.IsClass && Attribute.IsDefined (f.FieldType, typeof (SerializableAttribute)) && f.FieldType.GetConstructor (Type.EmptyTypes) != null) f.SetValue (o, Activator.CreateInstance (f.FieldType));
			else Fill (v);
		}
	}
	sealed class UnityFields<T> : System.Text.Json.Serialization.JsonConverter<T> where T : struct {
		static readonly System.Reflection.FieldInfo[] fields = typeof (T).GetFields (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
		public override T Read (ref Utf8JsonReader reader, Type type, JsonSerializerOptions o) {
			object v = default (T);
			if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException ();
			while (reader.Read () && reader.TokenType != JsonTokenType.EndObject) {
				string key = reader.GetString (); reader.Read ();
				var f = fields.FirstOrDefault (x => x.Name == key);
				if (f != null) f.SetValue (v, reader.GetSingle ()); else reader.Skip ();
			}
			return (T)v;
		}
		public override void Write (Utf8JsonWriter writer, T value, JsonSerializerOptions o) {
			writer.WriteStartObject ();
			foreach (var f in fields) writer.WriteNumber (f.Name, (float)f.GetValue (value));
			writer.WriteEndObject ();
		}
	}
}
}
