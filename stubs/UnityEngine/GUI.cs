// Stand-in of Unity's immediate-mode GUI (the renderer's side of it): nothing is drawn. Label and Button record
// their text; whenever the text a frame drew differs from the last one printed, it is printed to standard
// output so a user can read the screen. A Button answers a left click that goes down inside its rect.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine {
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

public class RectOffset {
	public int left, right, top, bottom;
	public RectOffset () { }
	public RectOffset (int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
}
public class GUIStyleState {
	public Color textColor = Color.black;
}
public class GUIStyle {
	public Font font;
	public int fontSize;
	public bool wordWrap;
	public TextAnchor alignment;
	public RectOffset padding = new RectOffset ();
	public GUIStyleState normal = new GUIStyleState (), hover = new GUIStyleState (), active = new GUIStyleState ();
	public GUIStyle () { }
	public GUIStyle (GUIStyle other) {
		font = other.font; fontSize = other.fontSize; wordWrap = other.wordWrap; alignment = other.alignment;
		padding = new RectOffset (other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
		normal = Copy (other.normal); hover = Copy (other.hover); active = Copy (other.active);
		static GUIStyleState Copy (GUIStyleState s) => new GUIStyleState { textColor = s.textColor };
	}
}
public class GUISkin {
	public GUIStyle label = new GUIStyle { normal = { textColor = Color.white }, wordWrap = true };
	public GUIStyle button = new GUIStyle { normal = { textColor = Color.white }, alignment = TextAnchor.MiddleCenter };
}

public static class GUI {
	static readonly List<string> drawn = new List<string> ();
	static string printed;
	public static GUISkin skin { get; set; } = new GUISkin ();
	public static Color color { get; set; } = Color.white;
	public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
	/// <summary>The text that the last frame's OnGUI drew, one item a line.</summary>
	public static string Screen { get; private set; } = "";
	public static void Label (Rect r, string text, GUIStyle style) { if (!string.IsNullOrEmpty (text)) drawn.Add (text); }
	public static bool Button (Rect r, string text, GUIStyle style) {
		drawn.Add ("[" + text + "]");
		if (!Input.GetMouseButtonDown (0)) return false;
		Vector3 m = Input.mousePosition;
		Vector3 p = matrix.inverse.MultiplyPoint3x4 (new Vector3 (m.x, UnityEngine.Screen.height - m.y, 0));
		return r.Contains (new Vector2 (p.x, p.y));
	}
	public static void DrawTexture (Rect r, Texture t) { }
	public static void DrawTexture (Rect r, Texture t, ScaleMode mode) { }
	internal static void BeginFrame () { drawn.Clear (); matrix = Matrix4x4.identity; color = Color.white; }
	internal static void EndFrame () {
		Screen = string.Join ("\n", drawn);
		if (Screen == printed) return;
		printed = Screen;
		var out_ = new StringBuilder ();
		out_.Append ("==== frame ").Append (Time.frameCount).Append (" ====\n");
		if (Screen.Length > 0) out_.Append (Screen).Append ('\n');
		Console.Out.Write (out_.ToString ()); Console.Out.Flush ();
	}
	internal static void Reset () { drawn.Clear (); printed = null; Screen = ""; skin = new GUISkin (); }
}

public static class GUIUtility {
	public static void RotateAroundPivot (float angle, Vector2 pivot) {
		Matrix4x4 m = Matrix4x4.TRS (new Vector3 (pivot.x, pivot.y, 0), Quaternion.Euler (0, 0, angle), Vector3.one) * Matrix4x4.TRS (new Vector3 (-pivot.x, -pivot.y, 0), Quaternion.identity, Vector3.one);
		GUI.matrix = m * GUI.matrix;
	}
}
}
