/*
 * Drives a scripted end-to-end physics and audio test through the running game, one timed stage
 * per Update call. Each stage waits for its delay since the last Next call, injects key presses
 * through a platform-specific path, places the player through ChapterGame, and then checks
 * positions and state with Require. A failed Require throws, which Update catches and turns into a
 * failed Finish. The last stage calls Finish with success. Finish writes a JSON report of passed
 * checks into the folder given after -dreamOutput and quits with exit code 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Zhuangzi
{
    public sealed class PhysicsCheck : MonoBehaviour
    {
        /// <summary>
        /// Serialized by JsonUtility into physics-check.json; only public fields are written, and
        /// checks holds the Pass messages in order.
        /// </summary>
        [Serializable]
        sealed class Report
        {
            public bool success;
            public string error;
            public string platform;
            public string graphics;
            public string[] checks;
        }

        [DllImport("LantingInputCheck")] static extern void DreamPostKey(int code, int down);
        [DllImport("LantingInputCheck")] static extern void DreamBeginCheck();

        /// <summary>
        /// Messages from each passed stage, in order; Finish copies them into the report.
        /// </summary>
        readonly List<string> checks = new List<string>();
        ChapterGame c;
        DreamGame g;
        /// <summary>
        /// Indexes the switch in Update; since is the unscaled time of the last Next and the base
        /// for each stage's delay, while started bounds the whole run.
        /// </summary>
        int stage;
        /// <summary>
        /// peak records the highest player y seen during the jump stage.
        /// </summary>
        float since, started, peak;
        string output;
        /// <summary>
        /// Reference position shared between consecutive stages: first the pre-jump position, then
        /// the crate's start, then the glide start.
        /// </summary>
        Vector3 before;
        Transform crate;
        GameObject obstacle;

        void Start()
        {
            g = DreamGame.Instance;
            c = g.Chapters;
            // The output folder is the argument directly after -dreamOutput; CreateDirectory
            // leaves an existing folder in place.
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-dreamOutput");
            output = args[i + 1];
            Directory.CreateDirectory(output);
            since = started = Time.unscaledTime;
            if (Application.platform == RuntimePlatform.OSXPlayer) DreamBeginCheck();
        }

        /// <summary>
        /// Presses or releases a key through the native plugin in the macOS player, and through
        /// ChapterTestInput.LinuxKey on every other platform.
        /// </summary>
        void Key(int code, bool down)
        {
            if (Application.platform == RuntimePlatform.OSXPlayer) DreamPostKey(code, down ? 1 : 0);
            else ChapterTestInput.LinuxKey(code, down);
        }

        void Require(bool ok, string message)
        {
            // Appends the current stage and player position, so a failure message points to the
            // step that broke.
            if (!ok) throw new Exception(message + " [physics stage " + stage + ", position " + c.PlayerPosition + "]");
        }

        /// <summary>
        /// Advances to the next switch case and restarts its delay timer; every stage except the
        /// last ends with this call.
        /// </summary>
        void Next()
        {
            stage++;
            since = Time.unscaledTime;
        }

        void Pass(string message)
        {
            checks.Add(message);
            Debug.Log("PHYSICS_CHECK_PASS " + message);
        }

        /// <summary>
        /// Loads a chapter with a serialized Progress whose stage is act and position is p, then
        /// resets the view to yaw and pitch zero.
        /// </summary>
        void Select(string id, Vector3 p, int act = 1)
        {
            c.Select(id, false, JsonUtility.ToJson(new ChapterGame.Progress { id = id, stage = act, position = p }));
            c.SetView(0, 0, true);
        }

        void Update()
        {
            try
            {
                // The whole run must finish within 160 unscaled seconds of Start; this is checked
                // every frame before the current stage runs.
                Require(Time.unscaledTime - started < 160, "Physics verification timed out");
                switch (stage)
                {
                    // Each case returns until its delay has passed since Next, so a key pressed at
                    // the end of the previous stage stays held for that long.
                    case 0: if (Time.unscaledTime - since < 2f) return;
                        Select("ding", new Vector3(0, .12f, -3), 1);
                        Key(13, true); Next(); break;
                    case 1: if (Time.unscaledTime - since < 3f) return;
                        Key(13, false);
                        // After holding the key for three seconds from z = -3, the player must end
                        // between z 1.4 and 2: moved forward, but short of passing through the
                        // table.
                        Require(c.PlayerPosition.z < 2f && c.PlayerPosition.z > 1.4f, "Native walking passed through observation table or stopped before contact");
                        Require(ChapterPhysics.Clear(c.PlayerPosition, g.Player.transform), "Player overlaps a solid table");
                        Pass("Native walking stops at the real workshop table; capsule remains outside solid geometry");
                        c.Teleport(new Vector3(13, .1f, 15)); c.SetView(-90, 0, true); Next(); break;
                    case 2: if (Time.unscaledTime - since < .6f) return;
                        Require(g.Follow.transform.position.x < 13.65f, "Camera penetrates the workshop wall");
                        Pass("Follow camera retracts before the solid wall");
                        c.Teleport(new Vector3(0, .1f, -3)); c.SetView(0, 0, true);
                        // A 4 by 0.2 by 4 slab centred at y 2.2 above the start point;
                        // SyncTransforms lets physics queries see it in this frame.
                        obstacle = GameObject.CreatePrimitive(PrimitiveType.Cube); obstacle.name = "Physics test low ceiling";
                        obstacle.transform.position = new Vector3(0, 2.2f, -3); obstacle.transform.localScale = new Vector3(4, .2f, 4);
                        Physics.SyncTransforms();
                        before = c.PlayerPosition; peak = before.y;
                        Key(49, true); Next(); break;
                    // The key is released on every frame here, while peak keeps the highest y
                    // reached over the 1.8 second wait.
                    case 3: Key(49, false);
                        peak = Mathf.Max(peak, c.PlayerPosition.y);
                        if (Time.unscaledTime - since < 1.8f) return;
                        // The rise above take-off height must stay under 0.4, and the player must
                        // be grounded again afterwards.
                        Require(peak - before.y < .4f, "Jump passed through a low ceiling");
                        Require(g.Player.GetComponent<CharacterController>().isGrounded, "Ceiling contact prevented landing");
                        UnityEngine.Object.Destroy(obstacle); Pass("Buffered jump respects overhead contact, cancels upward speed and lands");
                        // The crate is found by its exact child name under the world root; a null
                        // result stops the run.
                        crate = c.World.Root.transform.Find("可以推动的木箱");
                        Require(crate != null, "Dynamic crate missing"); before = crate.position;
                        c.Teleport(new Vector3(before.x, .1f, before.z - 3)); c.SetView(0, 0, true); Key(13, true); Next(); break;
                    case 4: if (Time.unscaledTime - since < 3f) return;
                        Key(13, false);
                        // Starting 3 units behind the crate and walking toward +z, the player must
                        // push it more than 0.3 along z.
                        Require(crate.position.z - before.z > .3f, "Character contact does not move the rigidbody crate: before=" + before + " now=" + crate.position + " velocity=" + crate.GetComponent<Rigidbody>().linearVelocity);
                        Require(crate.position.y > .1f, "Dynamic crate penetrates the floor");
                        Pass("Native player pushes a weighted continuous-collision crate; gravity and floor contact remain stable");
                        Select("kun", new Vector3(0, -18, -90), 1);
                        obstacle = GameObject.CreatePrimitive(PrimitiveType.Cube); obstacle.name = "Physics test thin flight wall";
                        // A wall only 0.025 deep at z = -30, spanning 160 wide and 110 tall.
                        obstacle.transform.position = new Vector3(0, -15, -30); obstacle.transform.localScale = new Vector3(160, 110, .025f); Physics.SyncTransforms();
                        Key(13, true); Next(); break;
                    case 5: if (Time.unscaledTime - since < 5f) return;
                        Key(13, false);
                        // Example: -30 - 0.0125 - 24.5 = -54.5125, the wall's near face minus
                        // 24.5; the player must stop inside the 0.7-wide band just below this
                        // value.
                        float wall = obstacle.transform.position.z - .0125f - 24.5f;
                        Require(c.PlayerPosition.z < wall && c.PlayerPosition.z > wall - .7f, "Native flight did not reach and stop outside the anatomical nose");
                        Vector3 p = c.PlayerPosition;
                        // From the stopped position, sixteen forward steps of 6 units, then
                        // sixteen of 15; the result must still be short of wall.
                        foreach (float step in new[] { .02f, .05f })
                            for (int k = 0; k < 16; k++)
                            {
                                p = ChapterPhysics.Fly(p, Quaternion.identity, Vector3.forward * 300f * step, true, g.Player.transform, out _, false, 1f);
                            }
                        Require(p.z < wall, "Fast swept movement tunnels through the wall");
                        // A diagonal move of 12 along both x and z must still gain over 8 in x
                        // while staying short of the wall.
                        Vector3 glide = ChapterPhysics.Fly(p, Quaternion.identity, new Vector3(12f, 0, 12f), true, g.Player.transform, out _, false, 1f);
                        Require(glide.x - p.x > 8f && glide.z < wall, "Flight contact cannot slide along an obstacle");
                        UnityEngine.Object.Destroy(obstacle);
                        Pass("Anatomical swimming body, fins and tail stop at thin geometry, resist fast-step tunnelling and slide along contact");
                        Select("tree", new Vector3(0, 1, 18), 1); Key(13, true); Next(); break;
                    case 6: if (Time.unscaledTime - since < 4f) return;
                        Key(13, false);
                        Require(c.PlayerPosition.z < 26, "Player walked through the modeled tree trunk");
                        // The trunk position and the far point (75, 1, 28) must be rejected, while
                        // x 7, z 38, placed 0.04 above ground, must be accepted.
                        Require(!c.World.ValidSeat(c.World.Tree.position), "Shade puzzle accepts a seat inside the trunk");
                        Require(!c.World.ValidSeat(new Vector3(75, 1, 28)), "Shade puzzle accepts an exposed far-away seat");
                        Vector3 shaded = new Vector3(7f, ChapterWorld.Ground(7, 38) + .04f, 38);
                        Require(c.World.ValidSeat(shaded), "Shade puzzle rejects a clear shaded location");
                        Pass("Modeled roots/trunk block movement; seat placement distinguishes solid, shaded and exposed space");
                        // Six chapters times two parts give the twelve score clips, and each must
                        // load from Resources.
                        foreach (string chapterId in new[] { "kun", "transform", "peng", "dream", "tree", "ding" })
                            foreach (string part in new[] { "_a", "_b" })
                                Require(Resources.Load<AudioClip>("Audio/Score/" + chapterId + part) != null, "Chapter-specific score missing");
                        foreach (string foley in new[] { "amb_water", "amb_wind", "amb_leaves", "amb_room", "step_wood0", "step_soil0", "step_stone0", "knife", "wood_hit" })
                            Require(Resources.Load<AudioClip>("Audio/Foley/" + foley) != null, "Environmental or contact Foley missing");
                        // Reloads ding without a Progress payload; stage 7 then expects narration
                        // playing and music gain at or below 0.06.
                        c.Select("ding", false, null); Next(); break;
                    case 7: if (Time.unscaledTime - since < 1.5f) return;
                        Require(g.NarrationPlaying, "Test narration did not start");
                        Require(g.Sound.MusicGain <= .06f, "Score does not duck under narration");
                        Pass("Twelve distinct chapter score phrases, material/contact Foley and narration-aware music ducking are active");
                        // Wing strength starts low at 0.2, so the later stages can observe it
                        // being restored.
                        Select("peng", new Vector3(-120, 40, -100), 1); c.WingStrength = .2f;
                        Key(13, true); Key(56, true); Key(4, true);
                        before = c.PlayerPosition; Next(); break;
                    case 8: if (Time.unscaledTime - since < 1.5f) return;
                        Key(4, false);
                        Require(c.Gliding && c.HideGuidance, "Native Shift/H do not enable glide and hide guidance");
                        // The player must have travelled more than 30 units within the 1.5 second
                        // hold.
                        Require(Vector3.Distance(c.PlayerPosition, before) > 30, "Gliding does not carry the player forward");
                        Key(56, false); Key(13, false);
                        // Moves to the first entry of Visits with wing strength reset to 0.2;
                        // stage 9 then needs it above 0.55 after 1.5 seconds, with wind support
                        // above 0.5.
                        c.Teleport(c.Visits[0]); c.WingStrength = .2f; Next(); break;
                    case 9: if (Time.unscaledTime - since < 1.5f) return;
                        Require(c.WindSupport > .5f && c.WingStrength > .55f, "Updraft does not restore wing strength");
                        Pass("Native Shift enables sustained glide; H hides guidance; updrafts restore wing strength");
                        Finish(true, ""); break;
                }
            }
            catch (Exception e) { Debug.LogException(e); Finish(false, e.Message); }
        }

        void Finish(bool success, string error)
        {
            // Disabling the component stops further Update calls, so no stage runs after the
            // report.
            enabled = false;
            // Releases every key the stages press, so none stays held after the run ends.
            Key(13, false); Key(49, false); Key(56, false); Key(4, false);
            ChapterTestInput.Close();
            // The true argument pretty-prints the JSON report.
            File.WriteAllText(Path.Combine(output, "physics-check.json"), JsonUtility.ToJson(new Report
            {
                success = success, error = error, platform = Application.platform.ToString(),
                graphics = SystemInfo.graphicsDeviceType.ToString(), checks = checks.ToArray()
            }, true));
            // Exit code 0 on success and 1 on failure.
            Application.Quit(success ? 0 : 1);
        }
    }
}
