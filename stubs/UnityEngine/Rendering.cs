// Stand-in of Unity's rendering side. Nothing is drawn: Material, Renderers, Mesh holders, Light, RenderSettings
// and QualitySettings keep their values; LineRenderer points, particles, property blocks and global shader
// colours take theirs and drop them, as nothing reads them back. Shader.Find reads the
// `Shader "Name"` files copied beside the program (Shaders/); Camera does real perspective maths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.Rendering {
/// <summary>
/// Imitates Unity's rendering classes with plain settable properties and empty drawing calls, so
/// scenes can be set up and read back without a graphics device.
/// </summary>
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
	/// <summary>
	/// Always true here, while Unity's answer depends on the graphics device the shader runs on.
	/// </summary>
	public bool isSupported => true;
	public static Shader Find (string name) {
		if (shaders == null) {
			// Standard exists here even without a file but lists only _Color and _MainTex, so
			// HasProperty is false for its other properties, unlike Unity's Standard shader.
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
	public static void SetGlobalColor (string name, Color c) { }
}

public class Material : Object {
	readonly Dictionary<string, object> values = new Dictionary<string, object> ();
	public Shader shader { get; set; }
	public Material (Shader shader) { this.shader = shader ?? throw new ArgumentNullException (nameof (shader)); name = shader.name; }
	public Color color { get => GetColor ("_Color"); set => SetColor ("_Color", value); }
	/// <summary>
	/// Write-only here, while Unity's mainTexture can also be read.
	/// </summary>
	public Texture mainTexture { set => SetTexture ("_MainTex", value); }
	public bool HasProperty (string name) => shader.properties.Contains (name);
	public void SetColor (string name, Color c) => values[name] = c;
	public void SetFloat (string name, float f) => values[name] = f;
	public void SetTexture (string name, Texture t) => values[name] = t;
	public Color GetColor (string name) => values.TryGetValue (name, out object v) && v is Color c ? c : Color.white;
}

public class MaterialPropertyBlock {
	public void SetColor (string name, Color c) { }
	public void SetFloat (string name, float f) { }
}

public class MeshFilter : Component {
	public Mesh sharedMesh { get; set; }
}

public class Renderer : Component {
	Material[] materials = new Material[0];
	public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
	public bool receiveShadows { get; set; } = true;
	public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
	public Material[] sharedMaterials { get => (Material[])materials.Clone (); set => materials = (Material[])value.Clone (); }
	public void SetPropertyBlock (MaterialPropertyBlock b) { }
}
public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer {
	public Mesh sharedMesh { get; set; }
	public Transform[] bones { get; set; } = new Transform[0];
	public bool updateWhenOffscreen { get; set; }
}
public class LineRenderer : Renderer {
	/// <summary>
	/// Ignored and write-only here; Unity keeps the count and lets it be read back.
	/// </summary>
	public int positionCount { set { } }
	public float widthMultiplier { get; set; } = 1;
	public bool useWorldSpace { get; set; } = true;
	public bool loop { get; set; }
	public Color startColor { get; set; } = Color.white;
	public Color endColor { get; set; } = Color.white;
	public void SetPosition (int i, Vector3 p) { }
	public void SetPositions (Vector3[] p) { }
}
public class ParticleSystemRenderer : Renderer { }

public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
public enum ParticleSystemSimulationSpace { Local, World, Custom }

[RequireComponent (typeof (ParticleSystemRenderer))]
public class ParticleSystem : Component {
	public struct MinMaxCurve {
		public MinMaxCurve (float min, float max) { }
		public static implicit operator MinMaxCurve (float constant) => new MinMaxCurve ();
	}
	public struct MinMaxGradient {
		public static implicit operator MinMaxGradient (Color c) => new MinMaxGradient ();
	}
	public struct MainModule {
		public MinMaxCurve startLifetime { set { } }
		public MinMaxCurve startSpeed { set { } }
		public MinMaxCurve startSize { set { } }
		public MinMaxGradient startColor { set { } }
		public int maxParticles { set { } }
		public ParticleSystemSimulationSpace simulationSpace { set { } }
	}
	public struct EmissionModule {
		public MinMaxCurve rateOverTime { set { } }
	}
	public struct ShapeModule {
		public ParticleSystemShapeType shapeType { set { } }
		public float radius { set { } }
		public Vector3 scale { set { } }
	}
	public struct NoiseModule {
		public bool enabled { set { } }
		public MinMaxCurve strength { set { } }
		public MinMaxCurve frequency { set { } }
	}
	public MainModule main => new MainModule ();
	public EmissionModule emission => new EmissionModule ();
	public ShapeModule shape => new ShapeModule ();
	public NoiseModule noise => new NoiseModule ();
	public void Play () { }
	public void Emit (int count) { }
}

public enum LightType { Spot, Directional, Point }
public enum LightShadows { None, Hard, Soft }
public class Light : Behaviour {
	public LightType type { get; set; } = LightType.Point;
	public Color color { get; set; } = Color.white;
	public float intensity { get; set; } = 1;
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
	/// <summary>
	/// A fixed Null device whatever the machine has, where Unity reports the device actually in
	/// use.
	/// </summary>
	public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
	public static string graphicsDeviceName => "Null Device";
}
public static class ScreenCapture {
	// Writes a blank PNG of the screen's size, as nothing is rendered.
	public static void CaptureScreenshot (string path) {
		// The file exists as soon as this call returns, whereas Unity writes the screenshot at the
		// end of the frame.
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
