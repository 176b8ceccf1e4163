/*
 * Keeps the current subtitle and how long it stays up. Initialize loads a JSON table mapping clip
 * names to text. Narration shows the line for a named clip, and Caption shows free text for a set
 * time. Update advances the clock, using the voice source's playback time while a narration clip
 * plays and frame time otherwise, and it stops while the game is paused. Text turns empty once
 * elapsed reaches duration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zhuangzi
{
    public sealed class DreamSubtitles : MonoBehaviour
    {
        [Serializable] sealed class Script { public Line[] lines; }
        [Serializable] sealed class Line { public string clip, text; }

        readonly Dictionary<string, string> lines = new Dictionary<string, string>();
        AudioSource source;
        string caption = "", clipName = "";
        float elapsed, duration;

        /// <summary>
        /// Text is empty once time runs out, so IsNarration becomes false then even if the clip
        /// name still matches.
        /// </summary>
        public string Text => elapsed < duration ? caption : "";
        public float Elapsed => elapsed;
        public bool IsNarration(string name) => clipName == name && Text.Length > 0;

        public void Initialize(AudioSource voice)
        {
            source = voice;
            var asset = Resources.Load<TextAsset>("Text/Narration");
            if (!asset) throw new InvalidOperationException("Narration subtitles are missing.");
            // If the same clip name appears twice, the later entry replaces the earlier one.
            foreach (var line in JsonUtility.FromJson<Script>(asset.text).lines)
                lines[line.clip] = line.text;
        }

        public void Narration(string name, float length)
        {
            if (!lines.TryGetValue(name, out caption)) throw new InvalidOperationException("Subtitle missing: " + name);
            clipName = name; elapsed = 0; duration = length;
        }

        public void Caption(string text, float seconds)
        {
            // Clearing clipName makes Update count frame time rather than audio time.
            caption = text; clipName = ""; elapsed = 0; duration = seconds;
        }

        public void Clear() { caption = clipName = ""; elapsed = duration = 0; }

        void Update()
        {
            if (DreamGame.Instance.Paused || elapsed >= duration) return;
            if (clipName.Length > 0 && source.isPlaying) elapsed = source.time;
            else elapsed += Time.deltaTime;
        }
    }
}
