// Stand-in of Unity's audio: nothing is heard. An AudioSource's time runs with unscaled time while it plays and
// AudioListener.pause is off; it plays until its clip's length (a loop wraps); PlayScheduled waits for
// AudioSettings.dspTime.
using System;

namespace UnityEngine {
public enum AudioRolloffMode { Logarithmic, Linear, Custom }
public static class AudioSettings {
	public static double dspTime => Engine.clock;
}
public class AudioListener : Behaviour {
	public static float volume { get; set; } = 1;
	static bool paused;
	// Every source is brought up to date before the pause flag changes, so a pause holds them all.
	public static bool pause { get => paused; set { if (value != paused) AudioSource.CatchUp (); paused = value; } }
	internal static void Reset () { volume = 1; paused = false; }
}
public class AudioSource : Behaviour {
	static readonly System.Collections.Generic.List<AudioSource> all = new System.Collections.Generic.List<AudioSource> ();
	AudioClip playing;
	float position; double startAt = -1, lastClock;
	public AudioClip clip { get; set; }
	public float volume { get; set; } = 1;
	public float pitch { get; set; } = 1;
	public bool loop { get; set; }
	public float spatialBlend { get; set; }
	public float minDistance { get; set; } = 1;
	public float maxDistance { get; set; } = 500;
	public AudioRolloffMode rolloffMode { get; set; }
	internal override void Created () => all.Add (this);
	internal static void CatchUp () { all.RemoveAll (s => !s); foreach (AudioSource s in all) s.Advance (); }
	void Advance () {
		double now = Engine.clock, dt = now - lastClock; lastClock = now;
		if (playing == null) return;
		if (startAt >= 0) { if (now < startAt) return; dt = now - startAt; startAt = -1; }
		if (AudioListener.pause) return;
		position += (float)dt * pitch;
		if (position >= playing.length) { if (loop && playing.length > 0) position %= playing.length; else { playing = null; position = 0; } }
	}
	public bool isPlaying { get { Advance (); return playing != null; } }
	public float time { get { Advance (); return position; } set { Advance (); position = value; } }
	public void Play () { Advance (); playing = clip; position = 0; startAt = -1; }
	public void PlayScheduled (double at) { Advance (); playing = clip; position = 0; startAt = at; }
	public void Stop () { Advance (); playing = null; position = 0; startAt = -1; }
	public void PlayOneShot (AudioClip c, float volumeScale = 1) { }
}
}
