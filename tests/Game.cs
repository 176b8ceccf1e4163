// Test helper: starts the game as the player does (DreamGame on one GameObject) on a fresh engine with its own
// PlayerPrefs folder, steps frames through the engine's loop and holds keys through Input.SetKey.
using System;
using System.IO;
using UnityEngine;
using Xunit;
using Zhuangzi;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

static class Game {
	public const float Frame = 1 / 60f;
	public static DreamGame Start (bool keepSave = false) {
		Engine.Reset ();
		if (!keepSave) {
			Environment.SetEnvironmentVariable ("XDG_CONFIG_HOME", Path.Combine (Path.GetTempPath (), "zhuangzi-tests-" + Guid.NewGuid ().ToString ("N")));
		}
		Environment.SetEnvironmentVariable ("DISPLAY", null);
		PlayerPrefs.Reload ();
		foreach (KeyCode k in Enum.GetValues<KeyCode> ()) Input.SetKey (k, false);
		new GameObject ("DreamGame").AddComponent<DreamGame> ();
		Step ();
		return DreamGame.Instance;
	}
	public static void Step (int frames = 1) { for (int i = 0; i < frames; i++) Engine.Step (Frame); }
	public static void Seconds (float seconds) => Step ((int)Math.Ceiling (seconds / Frame));
	public static void Press (KeyCode key) { Input.SetKey (key, true); Step (); Input.SetKey (key, false); Step (); }
	public static void Hold (KeyCode key, float seconds) { Input.SetKey (key, true); Seconds (seconds); Input.SetKey (key, false); Step (); }
	/// <summary>Clicks the left mouse button at a point of the HUDs' 1600×900 canvas (scaled and centred as they draw it).</summary>
	public static void Click (float x, float y) {
		float w = UnityEngine.Screen.width, h = UnityEngine.Screen.height, s = Math.Min (w / 1600, h / 900);
		Input.SetMousePosition (new Vector2 ((w - 1600 * s) / 2 + x * s, h - (h - 900 * s) / 2 - y * s));
		Press (KeyCode.Mouse0);
	}
	/// <summary>Steps until the condition holds, failing after the given seconds of game time.</summary>
	public static void Until (Func<bool> condition, float seconds, string what) {
		for (float t = 0; t < seconds; t += Frame) { if (condition ()) return; Step (); }
		Assert.Fail ("Timed out waiting for " + what);
	}
	public static string Screen => GUI.Screen;
}
