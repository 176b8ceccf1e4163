// Stand-in of Unity's rendering side. Nothing is drawn: Material, Shader, Renderers, Mesh holders, LineRenderer,
// ParticleSystem, Light, RenderSettings and QualitySettings keep their values. Shader.Find reads the
// `Shader "Name"` files copied beside the program (Shaders/); Camera does real perspective maths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.Rendering {
public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
public enum IndexFormat { UInt16, UInt32 }
public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17, Vulkan = 21, Metal = 16 }
}

namespace UnityEngine {
using UnityEngine.Rendering;

public class Shader : Object {
	static Dictionary<string, Shader> shaders;
	internal HashSet<string> properties = new HashSet<string> ();
	static readonly Dictionary<string, object> globals = new Dictionary<string, object> ();
	public bool isSupported => true;
	public static Shader Find (string name) {
		if (shaders == null) {
			shaders = new Dictionary<string, Shader> { ["Standard"] = new Shader { name = "Standard", properties = { "_Color", "_MainTex" } } };
			string dir = Path.Combine (AppContext.BaseDirectory, "Shaders");
			if (Directory.Exists (dir)) foreach (string file in Directory.GetFiles (dir, "*.shader")) {
				string text = File.ReadAllText (file);
				Match m = Regex.Match (text, "Shader\\s+\"([^\"]+)\""); if (!m.Success) continue;
				var s = new Shader { name = m.Groups[1].Value };
				int at = text.IndexOf ("Properties"); if (at >= 0) {
					int open = text.IndexOf ('{', at), depth = 0, end = open;
					for (; end < text.Length; end++) { if (text[end] == '{') depth++; else if (text[end] == '}' && --depth == 0) break; }
					foreach (Match p in Regex.Matches (text.Substring (open, end - open), "(?m)^\\s*(?:\\[[^\\]]*\\]\\s*)*(_\\w+)\\s*\\(")) s.properties.Add (p.Groups[1].Value);
				}
				shaders[s.name] = s;
			}
		}
		return shaders.TryGetValue (name, out Shader found) ? found : null;
	}
	public static void SetGlobalColor (string name, Color c) => globals[name] = c;
}

public class Material : Object {
	readonly Dictionary<string, object> values = new Dictionary<string, object> ();
	public Shader shader { get; set; }
	public Material (Shader shader) { this.shader = shader ?? throw new ArgumentNullException (nameof (shader)); name = shader.name; }
	public Material (Material source) { shader = source.shader; name = source.name; foreach (var p in source.values) values[p.Key] = p.Value; }
	public Color color { get => GetColor ("_Color"); set => SetColor ("_Color", value); }
	public Texture mainTexture { get => GetTexture ("_MainTex"); set => SetTexture ("_MainTex", value); }
	public bool HasProperty (string name) => shader.properties.Contains (name);
	public void SetColor (string name, Color c) => values[name] = c;
	public void SetFloat (string name, float f) => values[name] = f;
	public void SetInt (string name, int i) => values[name] = (float)i;
	public void SetVector (string name, Vector4 v) => values[name] = v;
	public void SetTexture (string name, Texture t) => values[name] = t;
	public Color GetColor (string name) => values.TryGetValue (name, out object v) && v is Color c ? c : Color.white;
	public Texture GetTexture (string name) => values.TryGetValue (name, out object v) ? v as Texture : null;
}

public class MaterialPropertyBlock {
	internal readonly Dictionary<string, object> values = new Dictionary<string, object> ();
	public void SetColor (string name, Color c) => values[name] = c;
	public void SetFloat (string name, float f) => values[name] = f;
	public void SetVector (string name, Vector4 v) => values[name] = v;
	public void Clear () => values.Clear ();
}

public class MeshFilter : Component {
	public Mesh sharedMesh { get; set; }
	public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public class Renderer : Component {
	Material[] materials = new Material[0];
	MaterialPropertyBlock block;
	Material instance;
	public bool enabled { get; set; } = true;
	public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
	public bool receiveShadows { get; set; } = true;
	public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
	public Material[] sharedMaterials { get => (Material[])materials.Clone (); set => materials = (Material[])value.Clone (); }
	// The first read of material gives this renderer its own copy, as Unity does.
	public Material material { get { if (materials.Length > 0 && materials[0] && materials[0] != instance) materials[0] = instance = new Material (materials[0]) { name = materials[0].name + " (Instance)" }; return sharedMaterial; } set => sharedMaterial = value; }
	internal override void Copied (Component from) { materials = (Material[])materials.Clone (); instance = null; }
	public void SetPropertyBlock (MaterialPropertyBlock b) { block = new MaterialPropertyBlock (); foreach (var p in b.values) block.values[p.Key] = p.Value; }
	public virtual Bounds bounds {
		get {
			Mesh m = GetComponent<MeshFilter> ()?.sharedMesh;
			if (!m) return new Bounds (transform.position, Vector3.zero);
			Bounds local = m.bounds; Matrix4x4 w = transform.localToWorldMatrix;
			var b = new Bounds (w.MultiplyPoint3x4 (local.center), Vector3.zero);
			for (int i = 0; i < 8; i++) b.Encapsulate (w.MultiplyPoint3x4 (local.center + Vector3.Scale (local.extents, new Vector3 ((i & 1) * 2 - 1, (i & 2) - 1, (i >> 1 & 2) - 1))));
			return b;
		}
	}
}
public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer {
	public Mesh sharedMesh { get; set; }
	public Transform[] bones { get; set; } = new Transform[0];
	public bool updateWhenOffscreen { get; set; }
}
public class LineRenderer : Renderer {
	Vector3[] points = new Vector3[0];
	public int positionCount { get => points.Length; set => Array.Resize (ref points, value); }
	public float widthMultiplier { get; set; } = 1;
	public bool useWorldSpace { get; set; } = true;
	public bool loop { get; set; }
	public Color startColor { get; set; } = Color.white;
	public Color endColor { get; set; } = Color.white;
	public void SetPosition (int i, Vector3 p) => points[i] = p;
	public void SetPositions (Vector3[] p) { for (int i = 0; i < Math.Min (p.Length, points.Length); i++) points[i] = p[i]; }
}
public class ParticleSystemRenderer : Renderer { }

public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
public enum ParticleSystemSimulationSpace { Local, World, Custom }

[RequireComponent (typeof (ParticleSystemRenderer))]
public class ParticleSystem : Component {
	public struct MinMaxCurve {
		public float constantMin, constantMax;
		public MinMaxCurve (float constant) { constantMin = constantMax = constant; }
		public MinMaxCurve (float min, float max) { constantMin = min; constantMax = max; }
		public float constant { get => constantMax; set => constantMin = constantMax = value; }
		public static implicit operator MinMaxCurve (float constant) => new MinMaxCurve (constant);
	}
	public struct MinMaxGradient {
		public Color colorMin, colorMax;
		public MinMaxGradient (Color c) { colorMin = colorMax = c; }
		public MinMaxGradient (Color min, Color max) { colorMin = min; colorMax = max; }
		public Color color { get => colorMax; set => colorMin = colorMax = value; }
		public static implicit operator MinMaxGradient (Color c) => new MinMaxGradient (c);
	}
	internal sealed class Settings {
		public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, rateOverTime = 10;
		public MinMaxGradient startColor = Color.white;
		public int maxParticles = 1000;
		public ParticleSystemSimulationSpace simulationSpace;
		public bool loop = true, playOnAwake = true, noise, emission = true;
		public float duration = 5, noiseStrength = 1, noiseFrequency = .5f, radius = 1;
		public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
		public Vector3 scale = Vector3.one;
		public Settings Copy () => (Settings)MemberwiseClone ();
	}
	public struct MainModule {
		readonly Settings s; internal MainModule (Settings s) { this.s = s; }
		public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
		public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
		public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
		public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
		public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
		public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
		public bool loop { get => s.loop; set => s.loop = value; }
		public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
		public float duration { get => s.duration; set => s.duration = value; }
	}
	public struct EmissionModule {
		readonly Settings s; internal EmissionModule (Settings s) { this.s = s; }
		public bool enabled { get => s.emission; set => s.emission = value; }
		public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
	}
	public struct ShapeModule {
		readonly Settings s; internal ShapeModule (Settings s) { this.s = s; }
		public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
		public float radius { get => s.radius; set => s.radius = value; }
		public Vector3 scale { get => s.scale; set => s.scale = value; }
	}
	public struct NoiseModule {
		readonly Settings s; internal NoiseModule (Settings s) { this.s = s; }
		public bool enabled { get => s.noise; set => s.noise = value; }
		public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value.constant; }
		public MinMaxCurve frequency { get => s.noiseFrequency; set => s.noiseFrequency = value.constant; }
	}
	Settings settings = new Settings ();
	bool playing = true;
	public MainModule main => new MainModule (settings);
	public EmissionModule emission => new EmissionModule (settings);
	public ShapeModule shape => new ShapeModule (settings);
	public NoiseModule noise => new NoiseModule (settings);
	public int particleCount { get; private set; }
	public bool isPlaying => playing;
	public void Play () => playing = true;
	public void Stop () => playing = false;
	public void Clear () => particleCount = 0;
	public void Emit (int count) => particleCount = Math.Min (settings.maxParticles, particleCount + count);
	internal override void Copied (Component from) { settings = ((ParticleSystem)from).settings.Copy (); }
}

public enum LightType { Spot, Directional, Point }
public enum LightShadows { None, Hard, Soft }
public class Light : Behaviour {
	public LightType type { get; set; } = LightType.Point;
	public Color color { get; set; } = Color.white;
	public float intensity { get; set; } = 1;
	public float range { get; set; } = 10;
	public LightShadows shadows { get; set; }
}

public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
public static class RenderSettings {
	public static AmbientMode ambientMode { get; set; }
	public static Color ambientLight { get; set; }
	public static bool fog { get; set; }
	public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
	public static Color fogColor { get; set; }
	public static float fogStartDistance { get; set; }
	public static float fogEndDistance { get; set; } = 300;
	public static Light sun { get; set; }
	public static Material skybox { get; set; }
}
public static class QualitySettings {
	public static int vSyncCount { get; set; } = 1;
	public static float shadowDistance { get; set; } = 150;
}
public static class SystemInfo {
	public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
	public static string graphicsDeviceName => "Null Device";
}
public static class ScreenCapture {
	// Writes a blank PNG of the screen's size, as nothing is rendered.
	public static void CaptureScreenshot (string path) {
		int w = Screen.width, h = Screen.height;
		var raw = new MemoryStream ();
		for (int y = 0; y < h; y++) { raw.WriteByte (0); raw.Write (new byte[w * 3]); }
		var z = new MemoryStream ();
		using (var d = new System.IO.Compression.ZLibStream (z, System.IO.Compression.CompressionLevel.Fastest, true)) raw.WriteTo (d);
		var png = new MemoryStream ();
		png.Write (new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
		void Chunk (string type, byte[] data) {
			byte[] t = System.Text.Encoding.ASCII.GetBytes (type);
			png.Write (Be ((uint)data.Length)); png.Write (t); png.Write (data);
			png.Write (Be (Crc (t.Concat (data))));
		}
		var ihdr = new List<byte> (); ihdr.AddRange (Be ((uint)w)); ihdr.AddRange (Be ((uint)h)); ihdr.AddRange (new byte[] { 8, 2, 0, 0, 0 });
		Chunk ("IHDR", ihdr.ToArray ()); Chunk ("IDAT", z.ToArray ()); Chunk ("IEND", new byte[0]);
		string dir = Path.GetDirectoryName (Path.GetFullPath (path)); Directory.CreateDirectory (dir);
		File.WriteAllBytes (path, png.ToArray ());
		static uint Crc (IEnumerable<byte> bytes) {
			uint c = 0xffffffff;
			foreach (byte b in bytes) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1; }
			return ~c;
		}
		static byte[] Be (uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
	}
}

public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
public class Camera : Behaviour {
	public float fieldOfView { get; set; } = 60;
	public float nearClipPlane { get; set; } = .3f;
	public float farClipPlane { get; set; } = 1000;
	public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
	public Color backgroundColor { get; set; }
	public float aspect => (float)Screen.width / Screen.height;
	static readonly List<Camera> all = new List<Camera> ();
	internal override void Created () => all.Add (this);
	internal override void Copied (Component from) => all.Add (this);
	public static Camera main { get { all.RemoveAll (c => !c); return all.FirstOrDefault (c => c.isActiveAndEnabled && c.CompareTag ("MainCamera") && !c.gameObject.isAsset); } }
	public Vector3 WorldToScreenPoint (Vector3 p) {
		Vector3 local = Quaternion.Inverse (transform.rotation) * (p - transform.position);
		float f = 1 / Mathf.Tan (fieldOfView * Mathf.Deg2Rad / 2), z = local.z;
		float nx = local.x * f / aspect / z, ny = local.y * f / z;
		return new Vector3 ((nx + 1) / 2 * Screen.width, (ny + 1) / 2 * Screen.height, z);
	}
	public Ray ScreenPointToRay (Vector3 s) {
		float f = Mathf.Tan (fieldOfView * Mathf.Deg2Rad / 2);
		var local = new Vector3 ((s.x / Screen.width * 2 - 1) * f * aspect, (s.y / Screen.height * 2 - 1) * f, 1);
		return new Ray (transform.position + transform.rotation * (local * nearClipPlane), transform.rotation * local);
	}
}
}
