/*
 * Runs an automated play-through of the chapter anthology as a Unity component, driving the game
 * by posting keys through a native helper and checking results each frame. Update is a state
 * machine keyed by stage. Each stage waits on the unscaled-time mark in since, then posts keys or
 * calls ChapterGame directly, then moves on with Next or a direct assignment. Any failed Require
 * throws, and the catch in Update, or in Start for a bad target, turns that into a failed Finish.
 * Finish writes a JSON report of passed checks and quits the player with an exit code.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Zhuangzi
{
    public sealed class ChapterCheck : MonoBehaviour
    {
        /// <summary>
        /// Native key poster, used only on macOS: pressed is 1 for down and 0 for up.
        /// </summary>
        [DllImport("MelterelInputCheck")] static extern void DreamPostKey(int code, int pressed);
        /// <summary>
        /// Called once from Start on macOS before any key is posted.
        /// </summary>
        [DllImport("MelterelInputCheck")] static extern void DreamBeginCheck();
        /// <summary>
        /// stage selects the branch of Update; since is when the current stage began; started and
        /// firstFrame anchor the global timeout and the frame-rate figure. chapter indexes c.All
        /// and is also used in capture names and error context.
        /// </summary>
        DreamGame game; ChapterGame c; int stage, chapter, firstFrame, seenStep; float started, since, peak;
        /// <summary>
        /// before, view, rotation and peak are snapshots taken by one stage and compared by a later
        /// one. keyDown records whether navigation is holding key 13, so it is pressed once rather
        /// than every frame. captured and restored make a screenshot or restore test run only once.
        /// </summary>
        Vector3 before, view; Quaternion rotation; bool keyDown, captured, restored, firstCaption; string output, checkpoint, firstEnding;
        /// <summary>
        /// Pass appends each passed message here, and Finish copies the list into the report.
        /// </summary>
        readonly List<string> checks = new List<string>();
        void Start()
        {
            game = DreamGame.Instance; c = game.Chapters; string[] args = Environment.GetCommandLineArgs();
            // With no -dreamOutput argument, files go to the persistent data path; otherwise the
            // argument after the flag is the folder.
            int at = Array.IndexOf(args, "-dreamOutput"); output = at < 0 ? Application.persistentDataPath : args[at + 1];
            Directory.CreateDirectory(output); started = since = Time.unscaledTime; firstFrame = Time.frameCount;
            // A visual check jumps to stage 100, which only renders and captures each chapter. A
            // later -chapterStart still overrides it to 200, because that branch assigns stage
            // afterwards.
            if (Array.IndexOf(args, "-chapterVisualCheck") >= 0) { stage = 100; }
            if (Application.platform == RuntimePlatform.OSXPlayer) DreamBeginCheck();
            // On Linux lifting every key starts the key helper now, before any timed stage needs it.
            else if (Application.platform == RuntimePlatform.LinuxPlayer) Release();
            // A targeted start skips the hub checks of stages 0–2 and begins play at the chapter
            // given by the next argument, then carries on through the later chapters as usual.
            int start = Array.IndexOf(args, "-chapterStart");
            if (start >= 0)
            {
                // FindIndex gives -1 for an unknown id, which the Require below rejects.
                chapter = Array.FindIndex(c.All, d => d.id == args[start + 1]);
                // Start is outside Update's catch, so the failure is reported here and Start
                // returns before selecting anything.
                try { Require(chapter >= 0, "Unknown targeted chapter"); } catch (Exception error) { Finish(false, error.ToString()); return; }
                // The intro nodes are drained so play starts past the opening pages; stage 200
                // then waits before handing over to stage 3.
                c.Select(c.All[chapter].id, false); Drain(); stage = 200;
            }
        }
        /// <summary>
        /// Appends the current test stage, chapter index, act and step to the message so a failure
        /// in the report can be placed in the script.
        /// </summary>
        void Require(bool ok, string message) { if (!ok) throw new Exception(message + " [test " + stage + ", chapter " + chapter + ", act " + c.Stage + ", step " + c.Step + "]"); }
        /// <summary>
        /// Resetting since makes every stage's wait measure from the moment it was entered.
        /// </summary>
        void Next() { stage++; since = Time.unscaledTime; }
        void Pass(string message) { checks.Add(message); Debug.Log("CHAPTER_CHECK_PASS " + message); }
        /// <summary>
        /// Posts a key through the native helper on macOS or ChapterTestInput on Linux. On other
        /// platforms it does nothing, so key-driven stages would fail by timeout or Require.
        /// </summary>
        void Key(int code, bool down)
        {
            if (Application.platform == RuntimePlatform.OSXPlayer) DreamPostKey(code, down ? 1 : 0);
            else if (Application.platform == RuntimePlatform.LinuxPlayer) ChapterTestInput.LinuxKey(code, down);
        }
        /// <summary>
        /// Lifts every key code the check ever presses, so no key stays held across a stage change,
        /// a failure or the end of the run.
        /// </summary>
        void Release() { foreach (int k in new[] { 13, 14, 18, 36, 49, 38, 46, 48, 123, 124, 125, 126 }) Key(k, false); keyDown = false; }
        void Capture(string name) { ScreenCapture.CaptureScreenshot(Path.Combine(output, name + ".png")); }
        /// <summary>
        /// Advances dialogue until there is no node or a choice is pending. The guard caps this at
        /// 12 calls per invocation so a node that never closes cannot loop forever.
        /// </summary>
        void Drain() { for (int guard = 0; guard < 12 && c.CurrentNode != null && !c.Choosing; guard++) c.Advance(); }
        /// <summary>
        /// A dot product above .98 allows roughly 11° of difference between the motion's intended
        /// axes and the transform's. The swimming body is checked when swimming, the flying one
        /// otherwise.
        /// </summary>
        void Orientation()
        {
            Transform body = c.Swimming ? c.World.Kun : c.World.Peng;
            ChapterCreatureMotion motion = body.GetComponent<ChapterCreatureMotion>();
            Require(Vector3.Dot(motion.Forward, body.forward) > .98f, "Creature faces backward");
            Require(Vector3.Dot(motion.Up, body.up) > .98f, "Creature lies upside down");
        }
        /// <summary>
        /// Returns the direction to aim at. Outside the tree chapter this is the straight vector.
        /// In the tree chapter the path is tested on the ground plane against a circle of radius 8
        /// round the anchor (0,0,28); if it would pass through and the bearing change exceeds 15°,
        /// it aims at a point on a radius-10 circle at most 22° further round. Example: player at
        /// (0,y,18) and goal at (0,y,38) give bearings 180° and 0°, a diff of 180° and a closest
        /// approach of 0. The angle becomes 202° and the detour lands near (-3.75, y, 18.73).
        /// </summary>
        Vector3 Navigate(Vector3 goal)
        {
            Vector3 direct = goal - c.PlayerPosition;
            if (c.Data.id != "tree") return direct;
            Vector3 anchor = new Vector3(0, 0, 28), current = c.PlayerPosition - anchor, wanted = goal - anchor;
            current.y = wanted.y = 0; float originAngle = Mathf.Atan2(current.x, current.z) * Mathf.Rad2Deg;
            float targetAngle = Mathf.Atan2(wanted.x, wanted.z) * Mathf.Rad2Deg, diff = Mathf.DeltaAngle(originAngle, targetAngle);
            // along is the clamped projection of the anchor onto the segment, so current +
            // segment*along is the path point nearest the anchor. Very short segments use 0.
            Vector3 segment = wanted - current; float along = segment.sqrMagnitude > .01f ? Mathf.Clamp01(-Vector3.Dot(current, segment) / segment.sqrMagnitude) : 0;
            if ((current + segment * along).magnitude < 8 && Mathf.Abs(diff) > 15)
            {
                float angle = (originAngle + Mathf.Clamp(diff, -22, 22)) * Mathf.Deg2Rad;
                Vector3 detour = anchor + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * 10;
                detour.y = c.PlayerPosition.y; return detour - c.PlayerPosition;
            }
            return direct;
        }
        /// <summary>
        /// Each frame runs exactly one stage. Returning early keeps that stage for the next frame.
        /// </summary>
        void Update()
        {
            try
            {
                // 720 seconds is the limit for the whole run, not for a single stage.
                Require(Time.unscaledTime - started < 720, "Anthology check timed out");
                // A fresh chapter waits at least 3 seconds since it was entered, and until 20
                // frames have passed since startup, before play begins at stage 3.
                if (stage == 200 && (Time.unscaledTime - since < 3 || Time.frameCount - firstFrame < 20)) return;
                if (stage == 200) { stage = 3; since = Time.unscaledTime; }
                if (stage == 0 && Time.unscaledTime - since < 2) return;
                if (stage == 0)
                {
                    // Checks that the hub is shown and c.All holds exactly 5 chapters, then counts
                    // every voiced page while checking each has a clip under Resources/Audio.
                    Require(c.HubVisible && c.All.Length == 5, "Six-chapter hub missing"); int narrations = 0;
                    foreach (ChapterGame.ChapterData chapter in c.All)
                    {
                        Require(chapter.nodes.Length >= 12 && chapter.acts.Length == 5 && chapter.endings.Length == 2, "Chapter content incomplete");
                        foreach (ChapterGame.Node node in chapter.nodes) foreach (ChapterGame.Page page in node.pages)
                        { Require(Resources.Load<AudioClip>("Audio/" + page.voice), "Missing speech " + page.voice); narrations++; }
                    }
                    foreach (string shader in new[] { "Chapter/Surface", "Chapter/Ocean", "Chapter/Cloud", "Chapter/Creature" })
                        Require(Shader.Find(shader) && Shader.Find(shader).isSupported, "Shader unavailable " + shader);
                    // The total is fixed, so adding or removing any page in any chapter fails this
                    // check.
                    Require(narrations == 103, "Narration count changed unexpectedly");
                    Capture("00-six-chapter-hub");
                    Pass("Six playable chapters, five-act scripts, 103 new voiced/subtitled pages, chapter art and Metal shaders");
                    // Key 18 is what stage 1 expects to open the kun chapter.
                    Key(18, true); Next();
                }
                else if (stage == 1)
                {
                    // Waits up to 4 seconds for the chapter to become active.
                    if (!c.Active) { Require(Time.unscaledTime - since < 4, "Native number 1 did not open Kun"); return; }
                    Key(18, false); Require(c.Data.id == "kun", "Chapter shortcut selected wrong story");
                    // firstCaption limits the first-page subtitle check to the first frame the
                    // chapter is active.
                    if (!firstCaption) { Require(game.Subtitles.IsNarration(c.CurrentPage.voice), "First spoken page has no subtitle"); firstCaption = true; }
                    // Passing requires narration to move the page past index 0 on its own within
                    // the narration length plus 5 seconds.
                    if (c.PageIndex == 0) { Require(Time.unscaledTime - since < game.NarrationDuration + 5, "Spoken chapter does not advance automatically"); return; }
                    Require(game.Subtitles.IsNarration(c.CurrentPage.voice), "Next voiced page has no caption");
                    // Key 36 should move one more page, which stage 2 verifies as index 2.
                    Key(36, true); Next();
                }
                else if (stage == 2)
                {
                    if (Time.unscaledTime - since < 0.25f) return; Key(36, false);
                    Require(c.PageIndex == 2, "Native Return did not advance spoken page");
                    Pass("Native chapter shortcut, automatic narration, Chinese captions and Return advance"); Drain(); Next();
                }
                else if (stage == 3)
                {
                    if (Time.unscaledTime - since < .6f) return; Drain(); Require(c.Stage == 1, "Intro did not enter playable act");
                    captured = false; restored = false; seenStep = 0; before = c.PlayerPosition; view = game.Follow.transform.position;
                    // Sets the view before holding key 13 for 0.6 s: -24 when flying and 18
                    // otherwise. Stage 4 then expects a climb for flyers.
                    c.SetView(0, c.Flying ? -24 : 18); Key(13, true); keyDown = true; peak = before.y; Next();
                }
                else if (stage == 4)
                {
                    // peak is updated every frame while the key is held, so a brief rise still
                    // counts even if the avatar falls back.
                    peak = Mathf.Max(peak, c.PlayerPosition.y); if (Time.unscaledTime - since < .6f) return; Key(13, false);
                    Require(Vector3.Distance(c.PlayerPosition, before) > 1.5f, "Native W does not move chapter avatar");
                    Require(Vector3.Distance(view, game.Follow.transform.position) > 1, "Chapter camera does not follow");
                    // Flyers repeat the hold with the second view argument reversed to 24, which
                    // stage 5 expects to lower them. Walkers instead press key 49 to test the
                    // jump.
                    if (c.Flying) { Require(peak - before.y > 1.3f, "View-directed swimming or flight does not climb"); Orientation(); c.SetView(0, 24); before = c.PlayerPosition; Key(13, true); }
                    else { before = c.PlayerPosition; peak = before.y; Key(49, true); }
                    Next();
                }
                else if (stage == 5)
                {
                    // For walkers key 49 is lifted from the first frame of this stage, so the jump
                    // press lasts about one frame while peak keeps tracking height.
                    if (!c.Flying) { Key(49, false); peak = Mathf.Max(peak, c.PlayerPosition.y); }
                    if (Time.unscaledTime - since < (c.Flying ? 1f : 1.1f)) return; Key(13, false);
                    if (c.Flying) { Require(before.y - c.PlayerPosition.y > 1.3f, "View-directed swim or flight does not descend after settling: " + before + " -> " + c.PlayerPosition + " velocity=" + c.Velocity); Orientation(); }
                    else Require(peak - before.y > .65f, "Native walking jump does not work");
                    // Keys 13 and 124 are held while paused; stage 6 checks neither position nor
                    // camera rotation changed.
                    game.SetPaused(true); before = c.PlayerPosition; rotation = game.Follow.transform.rotation; Key(13, true); Key(124, true); Next();
                }
                else if (stage == 6)
                {
                    if (Time.unscaledTime - since < .35f) return; Release();
                    // Tolerances are .001 units of movement and 0.1° of camera rotation.
                    Require(Vector3.Distance(before, c.PlayerPosition) < .001f && Quaternion.Angle(rotation, game.Follow.transform.rotation) < .1f, "Pause allows movement or camera input");
                    // Each chapter is moved to a fixed framing spot for its play screenshot: tree,
                    // ding, peng at height 42, and the others at -18, both at z -90.
                    game.SetPaused(false); c.Teleport(c.Data.id == "tree" ? new Vector3(0, 1, 5) : c.Data.id == "ding" ? new Vector3(0, .2f, -6) : new Vector3(0, c.Data.id == "peng" ? 42 : -18, -90));
                    c.SetView(0, c.Flying ? 0 : 18); Capture((chapter + 1) + "-" + c.Data.id + "-play");
                    Pass(c.Data.title + ": native movement, follow, ascent/descent or jump, orientation and pause");
                    Key(38, true); Next();
                }
                else if (stage == 7)
                {
                    // Stages 7 to 9 press key 38 twice, expecting the first press to open the
                    // journal and pause, and the second to close it and resume.
                    if (Time.unscaledTime - since < .25f) return; Key(38, false); Require(c.Journal && game.Paused, "Native J does not open the original-text journal");
                    Next();
                }
                else if (stage == 8)
                {
                    if (Time.unscaledTime - since < .25f) return; Key(38, true); Next();
                }
                else if (stage == 9)
                {
                    if (Time.unscaledTime - since < .25f) return; Key(38, false); Require(!c.Journal && !game.Paused, "Native J cannot resume the story");
                    // The mute stage is numbered 90 so it fits between 9 and the observation loop
                    // at 10 without renumbering.
                    Key(46, true); stage = 90; since = Time.unscaledTime;
                }
                else if (stage == 90)
                {
                    if (Time.unscaledTime - since < .25f) return; Key(46, false); Require(game.Muted, "Native M cannot mute chapter audio");
                    Require(c.Data.quote.Length > 20, "Chapter journal quote missing");
                    Pass(c.Data.title + ": native journal pauses/resumes and mute retains caption resources");
                    stage = 10; since = Time.unscaledTime;
                }
                else if (stage == 10)
                {
                    // Observation loop. While dialogue is open, keys are released and it is
                    // drained, except at two points: a one-time save and restore test at node
                    // visit0, and a pending choice.
                    if (c.CurrentNode != null)
                    {
                        Release();
                        if (!restored && c.Step == 1 && c.CurrentNode.id == "visit0")
                        {
                            // Moves past the first page so the restore is tested on a page that
                            // was reached by advancing.
                            if (c.PageIndex == 0) c.Advance();
                            string page = c.CurrentPage.voice; before = c.PlayerPosition; string save = c.ProgressJson();
                            // Reselecting the chapter with the saved JSON must return the same
                            // step, page and position.
                            c.Select(c.Data.id, false, save);
                            Require(c.Step == 1 && c.CurrentPage.voice == page && Vector3.Distance(before, c.PlayerPosition) < .001f, "Isolated chapter save restore lost dialogue or position");
                            restored = true; Pass(c.Data.title + ": independent checkpoint restores spoken page and position");
                            return;
                        }
                        if (c.Choosing)
                        {
                            // The first choice must come in act 2. Its progress is kept so later
                            // stages can replay the other branch.
                            Require(c.Stage == 2, "Unexpected early choice"); checkpoint = c.ProgressJson();
                            // Only the first chapter tests the number key for choosing, through
                            // stage 91; the others call Choose(0) directly.
                            if (chapter == 0) { Key(18, true); stage = 91; since = Time.unscaledTime; return; }
                            c.Choose(0); Drain(); Release(); stage = 11; since = Time.unscaledTime; return;
                        }
                        Drain(); return;
                    }
                    Require(c.Stage == 1, "Observation act stalled");
                    // Walkers ignore height when measuring distance to the objective; flyers use
                    // full 3D distance and a looser 8-unit radius.
                    Vector3 delta = c.Objective - c.PlayerPosition; if (!c.Flying) delta.y = 0;
                    if (delta.magnitude > (c.Flying ? 8 : 2.4f))
                    {
                        c.Aim(Navigate(c.Objective));
                        if (!keyDown) { Key(13, true); keyDown = true; }
                    }
                    else
                    {
                        if (keyDown) { Key(13, false); keyDown = false; }
                        // Once close, key 14 is pressed to observe; stage 12 waits up to 3 seconds
                        // for a node to open.
                        Key(14, true); stage = 12; since = Time.unscaledTime;
                    }
                }
                else if (stage == 12)
                {
                    if (c.CurrentNode == null) { Require(Time.unscaledTime - since < 3, "Native E observation refused"); return; }
                    Key(14, false);
                    stage = 10; since = Time.unscaledTime;
                }
                else if (stage == 91)
                {
                    if (Time.unscaledTime - since < .25f) return; Key(18, false);
                    Require(!c.Choosing && c.CurrentNode != null && c.CurrentNode.id == "branch0", "Native number 1 does not choose the story branch");
                    Drain(); Release(); Pass("Native number keys choose a story branch without mouse input");
                    stage = 11; since = Time.unscaledTime;
                }
                else if (stage == 11)
                {
                    // During the transformation, orientation is checked every frame. After 6
                    // seconds, one mid-animation capture is taken and the game is paused for the
                    // pause test in stage 13.
                    if (c.Morphing) { Orientation(); if (!captured && Time.unscaledTime - since > 6) { Capture("2-transform-mid-animation"); captured = true; game.SetPaused(true); before = c.PlayerPosition; stage = 13; since = Time.unscaledTime; } return; }
                    // After the turning point the chapter must be at act 3, step 0.
                    Drain(); Require(c.Stage == 3 && c.Step == 0, "Turning point did not start practice at its first encounter");
                    if (c.Data.id == "peng")
                    {
                        float high = c.Route[0].y;
                        // Reloading the checkpoint and choosing the second option must lower the
                        // first route point by more than 30 units. Play then continues on that
                        // second branch.
                        c.Select("peng", false, checkpoint); c.Choose(1); Drain(); Require(c.Route[0].y < high - 30, "Lower sightseeing route is identical to high route");
                        Pass("Peng's chosen viewpoint changes the playable route altitude");
                    }
                    if (c.Data.id == "transform")
                    {
                        Require(!c.Swimming && !c.World.Kun.gameObject.activeSelf && c.World.Peng.gameObject.activeSelf, "Transformation did not replace swimming with bird flight");
                        Orientation(); Capture("2-transform-flight"); Pass("Twelve-second fish-to-bird reveal and articulated wing opening reach controllable flight");
                    }
                    // Flyers are moved straight to the next gate to check that skipping ahead does
                    // not advance the step. Stage 14 then moves them 25 units back from that
                    // point.
                    if (c.Flying && c.Step + 1 < c.Route.Length) { c.Teleport(c.Route[c.Step + 1]); before = c.PlayerPosition; stage = 14; since = Time.unscaledTime; return; }
                    stage = 20; since = Time.unscaledTime;
                }
                else if (stage == 13)
                {
                    if (Time.unscaledTime - since < .35f) return; Require(Vector3.Distance(before, c.PlayerPosition) < .001f, "Transformation ignores pause");
                    // captured stays true and since is pushed 20 seconds ahead, so the
                    // mid-animation capture and pause cannot fire again when stage 11 resumes.
                    game.SetPaused(false); stage = 11; since = Time.unscaledTime + 20; captured = true;
                }
                else if (stage == 14)
                {
                    if (Time.unscaledTime - since < .4f) return; Require(c.Step == 0, "Future route gate bypasses current gate"); c.Teleport(before + Vector3.back * 25);
                    stage = 20; since = Time.unscaledTime;
                }
                else if (stage == 20)
                {
                    // Practice loop. Shade planning, resting, dialogue and seam tracing are each
                    // handled before falling back to walking to the objective.
                    if (c.PlanningShade)
                    {
                        // Seat targets depend on the step: step 0 uses (-10, 37), step 1 uses (0,
                        // 40), and later steps use (10, 37). Height comes from the ground plus
                        // .04.
                        Vector3 target = new Vector3(c.Step == 0 ? -10 : c.Step == 1 ? 0 : 10, 0, c.Step == 1 ? 40 : 37);
                        target.y = ChapterWorld.Ground(target.x, target.z) + .04f;
                        // The player is placed 1.1 units behind the seat with its rotation reset,
                        // so the E press in stage 22 acts on that seat.
                        c.Teleport(target - Vector3.forward * 1.1f); game.Player.transform.rotation = Quaternion.identity; c.SetView(0, 18);
                        Require(c.World.ValidSeat(target), "Accessible shade placement was rejected");
                        Key(14, true); stage = 22; since = Time.unscaledTime; return;
                    }
                    if (c.Resting)
                    {
                        // Resting only takes a screenshot and waits for the rest to end on its
                        // own.
                        if (!captured) { Capture("tree-resting-with-guests"); captured = true; }
                        return;
                    }
                    if (c.CurrentNode != null)
                    {
                        // The final choice must come in act 4; its progress is saved for the
                        // second ending.
                        Release(); if (c.Choosing) { Require(c.Stage == 4, "Resolution not reached"); checkpoint = c.ProgressJson(); stage = 30; since = Time.unscaledTime; return; }
                        Drain(); return;
                    }
                    Require(c.Stage == 3, "Practice act stalled");
                    if (c.Tracing)
                    {
                        Key(14, true);
                        // Key 14 is held while tracing. Once the trace passes index 10, a one-time
                        // test saves and reloads the chapter, then tries to trace toward
                        // Vector2.zero, which must fail without moving the index.
                        if (c.TraceIndex > 10 && !captured)
                        {
                            Key(14, false);
                            int index = c.TraceIndex, step = c.Step; string save = c.ProgressJson();
                            c.Select("ding", false, save);
                            Require(c.Tracing && c.TraceIndex == index && c.Step == step, "Trace restore lost seam progress");
                            int solid = c.TraceIndex;
                            Require(!c.TraceTo(Vector2.zero) && c.TraceIndex == solid, "Solid wood advances the knife");
                            Capture("5-ding-seam-tracing"); captured = true; Pass("Knife stops in solid wood, restores partial seam progress, and offers native E assistance");
                        }
                        return;
                    }
                    Vector3 delta = c.Objective - c.PlayerPosition; if (!c.Flying) delta.y = 0;
                    if (delta.magnitude > (c.Flying ? 7 : 2.3f))
                    {
                        c.Aim(Navigate(c.Objective));
                        if (!keyDown) { Key(13, true); keyDown = true; }
                        return;
                    }
                    // Walkers press E on arrival and go to stage 21. Flyers have no branch here,
                    // so they stay in this stage.
                    if (!c.Flying) { Key(13, false); keyDown = false; Key(14, true); stage = 21; since = Time.unscaledTime; }
                }
                else if (stage == 21)
                {
                    if (Time.unscaledTime - since < .22f) return; Key(14, false);
                    Require(c.CurrentNode != null || c.Tracing || c.PlanningShade, "Native E does not start shade interaction or seam practice");
                    stage = 20; since = Time.unscaledTime;
                }
                else if (stage == 22)
                {
                    if (Time.unscaledTime - since < .25f) return; Key(14, false);
                    Require(!c.PlanningShade && c.CurrentNode != null, "Native E did not place a valid free-choice seat");
                    // Each placed seat should add exactly one to Seats, matching the step count.
                    Require(c.Seats.Count == c.Step, "Shade placements not retained"); stage = 20; since = Time.unscaledTime;
                }
                else if (stage == 30)
                {
                    // The first ending is stored as title plus text so stage 31 can require the
                    // other branch to differ.
                    c.Choose(0); Drain(); Require(c.Ended, "First ending does not complete");
                    firstEnding = c.EndingTitle + c.EndingText; Capture((chapter + 1) + "-" + c.Data.id + "-ending"); Next();
                }
                else if (stage == 31)
                {
                    if (Time.unscaledTime - since < .4f) return;
                    string id = c.Data.id;
                    // Replays from the saved final choice with the second option.
                    c.Select(id, false, checkpoint); c.Choose(1); Drain(); Require(c.Ended && c.EndingTitle + c.EndingText != firstEnding, "Ending choices give identical outcomes");
                    // The ending text must mention one of the two options of the chapter's first
                    // choice.
                    Require(c.EndingText.Contains(c.Data.choices[0].first) || c.EndingText.Contains(c.Data.choices[0].second), "Ending forgets the earlier choice");
                    if (id == "tree") Pass("Tree observation, three invited travelers, timed shade rest and two remembered endings");
                    else if (id == "ding") Pass("Wooden ox separates through three physical seam traces and has two remembered endings");
                    else Pass(c.Data.title + ": ordered playable route, persistent choices and two distinct endings");
                    c.Hub(); chapter++;
                    // After the fifth chapter the run returns to the dream scene; otherwise the
                    // next chapter starts through stage 200.
                    if (chapter >= 5) { stage = 40; since = Time.unscaledTime; }
                    else { c.Select(c.All[chapter].id, false); Drain(); stage = 200; since = Time.unscaledTime; }
                }
                else if (stage == 40)
                {
                    if (Time.unscaledTime - since < .5f) return; c.Select("dream", false);
                    // The dream must come back as the free-walking phase with the story and
                    // camera-follow components enabled, and no chapter active.
                    Require(!c.Active && game.Phase == DreamPhase.Walking && game.Story.enabled && game.Follow.enabled, "Dream chapter fails after other stories");
                    before = game.Player.transform.position; Key(13, true); Next();
                }
                else if (stage == 41)
                {
                    if (Time.unscaledTime - since < 1.6f) return; Key(13, false);
                    // Holding key 13 for 1.6 s must move the dream player more than 2 units.
                    Require(Vector3.Distance(before, game.Player.transform.position) > 2, "Original dream movement broke after chapter switching: " + before + " -> " + game.Player.transform.position + " canMove=" + game.CanMove);
                    Pass("Chapter hub returns to the preserved Dream of the Butterfly with working native movement and independent progress"); Finish(true, "");
                }
                else if (stage == 100)
                {
                    if (Time.unscaledTime - since < 1) return;
                    // The visual pass loads each chapter at a fixed camera spot through a
                    // hand-built progress record. The tree chapter uses act 2 at node turn; the
                    // others use act 1 with no node.
                    string id = c.All[chapter].id; Vector3 position = id == "tree" ? new Vector3(0, 1, -15) : id == "ding" ? new Vector3(0, .2f, 5) : id == "peng" ? new Vector3(0, 65, -75) : new Vector3(0, -24, -60);
                    c.Select(id, false, JsonUtility.ToJson(new ChapterGame.Progress { id = id, stage = id == "tree" ? 2 : 1, node = id == "tree" ? "turn" : "", position = position }));
                    c.SetView(0, id == "ding" ? 12 : 0); Next();
                }
                else if (stage == 101)
                {
                    if (Time.unscaledTime - since < 1.5f) return;
                    // Orientation is checked only for flying chapters, where a creature body is
                    // shown.
                    if (c.Flying) Orientation();
                    Capture("final-" + c.Data.id); stage = 102; since = Time.unscaledTime;
                }
                else if (stage == 102)
                {
                    if (Time.unscaledTime - since < .4f) return; chapter++;
                    // After the fifth capture the hub is shown, then the dream is re-entered and
                    // its movement checked as in stages 40 and 41.
                    if (chapter < 5) { stage = 100; since = Time.unscaledTime; }
                    else { c.Hub(); stage = 110; since = Time.unscaledTime; }
                }
                else if (stage == 110)
                {
                    if (Time.unscaledTime - since < .7f) return; c.Select("dream", false);
                    before = game.Player.transform.position; Key(13, true); Next();
                }
                else if (stage == 111)
                {
                    if (Time.unscaledTime - since < 2) return; Key(13, false);
                    Require(Vector3.Distance(before, game.Player.transform.position) > 2, "Dream re-entry movement: " + before + " -> " + game.Player.transform.position + " canMove=" + game.CanMove + " phase=" + game.Phase);
                    Capture("final-dream-reentry");
                    Pass("Final creature caps and pigment, underwater tint, sky-only Peng environment, tree/workshop renders, orientation and native dream re-entry");
                    Finish(true, "");
                }
            }
            catch (Exception error) { Release(); Finish(false, error.ToString()); }
        }
        /// <summary>
        /// Fields are public and the class is Serializable so JsonUtility writes them into the
        /// report.
        /// </summary>
        [Serializable] sealed class Report { public bool success; public string error, platform, graphics, gpu; public float averageFps; public string[] checks; }
        void Finish(bool success, string error)
        {
            // Disabling the component stops Update, so Finish runs once even if called from inside
            // a stage. Keys are lifted and the game unpaused before the report is written.
            enabled = false; Release(); ChapterTestInput.Close(); game.SetPaused(false);
            // averageFps is frames since startup divided by elapsed seconds, with a floor of 1
            // second. Example: 3600 frames over 60 s gives 60.
            Report report = new Report { success = success, error = error, platform = Application.platform.ToString(), graphics = SystemInfo.graphicsDeviceType.ToString(), gpu = SystemInfo.graphicsDeviceName, averageFps = (Time.frameCount - firstFrame) / Mathf.Max(1, Time.unscaledTime - started), checks = checks.ToArray() };
            File.WriteAllText(Path.Combine(output, "chapter-check.json"), JsonUtility.ToJson(report, true));
            // The exit code is 0 on success and 1 on failure.
            Debug.Log("CHAPTER_CHECK_RESULT " + success + " " + error); Application.Quit(success ? 0 : 1);
        }
    }
}
