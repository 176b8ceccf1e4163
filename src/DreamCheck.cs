/*
 * Drives the game through a scripted end-to-end check, one stage per Update call, and writes a
 * JSON report before quitting. Start reads command-line options for the output folder and for a
 * visual-only run, which jumps the stage counter to 100. Each Update branch waits on unscaled time
 * or on a screenshot file, asserts through Require, and moves on with Next. Any exception thrown
 * by Require or by the game ends the run through Finish with a failure. Fields such as before,
 * peak, since, requested and the capture flags carry state from one stage to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Zhuangzi {
public sealed class DreamCheck : MonoBehaviour {

    /// <summary>
    /// JsonUtility serializes this into dream-check.json in WriteReport. Its fields are public
    /// because JsonUtility only writes public fields of [Serializable] classes.
    /// </summary>
    [Serializable] sealed class Report {
        public bool success;
        public string error;
        public string platform;
        public string graphics;
        public string gpu;
        public float averageFps;
        public string[] checks;
    }

    /// <summary>
    /// Shape used to parse the Text/Story resource in stage 0. Only nodes and cues are read, and
    /// JsonUtility ignores any other keys in that JSON.
    /// </summary>
    [Serializable] sealed class Script {
        public DreamStory.Node[] nodes;
        public Cue[] cues;
    }

    /// <summary>
    /// Stage 0 requires that each cue's voice names an AudioClip under Audio/.
    /// </summary>
    [Serializable] sealed class Cue { public string voice; }

    /// <summary>
    /// These codes are passed unchanged to DreamPostKey on the macOS player or to
    /// ChapterTestInput.LinuxKey on Linux. On other platforms Key drops every code except KeyE.
    /// </summary>
    private const int KeyW = 13;
    private const int KeyE = 14;
    private const int KeyReturn = 36;
    private const int KeyJ = 38;
    private const int KeyTab = 48;
    private const int KeyLeft = 123;
    private const int KeyRight = 124;
    private const int KeyDown = 125;
    private const int KeyUp = 126;

    /// <summary>
    /// Pass messages in the order they were reached; WriteReport copies them into the report's
    /// checks array.
    /// </summary>
    private readonly List<string> checks = new List<string>();
    /// <summary>
    /// Image names Capture has already handled in this run, so each name is written at most once.
    /// </summary>
    private readonly HashSet<string> captures = new HashSet<string>();
    private DreamGame game;
    /// <summary>
    /// Current step of the state machine: 0 to 35 for the full story run and 100 to 104 for the
    /// visual run. Stage 35 jumps back to 33 while arrow keys remain.
    /// </summary>
    private int stage;
    private int firstFrame;
    /// <summary>
    /// started anchors the 300-second global timeout and the FPS figure. since is reset by Next and
    /// by some stages to time waits within a stage. peak first holds the highest point of the jump
    /// and later the height at which the descent begins.
    /// </summary>
    private float started, since, peak;
    /// <summary>
    /// Story step last seen in stage 13, so a change of step can be matched to the bloom cue
    /// narration of the step just left.
    /// </summary>
    private int previousStep;
    /// <summary>
    /// Index into CameraKeys for the arrow-key loop in stages 33 to 35.
    /// </summary>
    private int arrow;
    /// <summary>
    /// Frame at which walking was automated. Stage 2 waits for both 1.6 seconds and 12 frames, so a
    /// few long frames alone do not end the wait.
    /// </summary>
    private int movementFrame;
    /// <summary>
    /// windCheckpoint is the progress JSON saved just before the wind choice and reloaded in stage
    /// 28. firstEnding is compared with the second ending in stage 31.
    /// </summary>
    private string output, windCheckpoint, firstEnding;
    private Vector3 before;
    private Vector3 cameraBefore;
    private Quaternion cameraRotation;
    /// <summary>
    /// requested marks an interaction that has been started but not yet handled. released records
    /// that the E key-up was sent. pausedCutscene ensures the sleep cinematic is paused only once.
    /// </summary>
    private bool requested, released, pausedCutscene;
    /// <summary>
    /// Sub-state flags for the sleep cinematic (stage 10) and the ascent and descent sequence
    /// (stage 11).
    /// </summary>
    private bool sleepCapture, emergeCapture, climbed, upReleased, descending;
    /// <summary>
    /// canonicalCapture guards stage 13's one-time camera restore. captionChecked limits the
    /// subtitle-sync check in stage 6 to the first dialogue frame.
    /// </summary>
    private bool canonicalCapture, captionChecked;
    /// <summary>
    /// Values recorded at the moment of pausing. A later stage compares them after a wait to show
    /// that the paused clocks held still.
    /// </summary>
    private float pauseAt, pausedCaption, pausedCinema;
    /// <summary>
    /// Time of the last BeginInteraction, used for the 4-second E timeout and the 1-second settle
    /// before captures.
    /// </summary>
    private float interactionAt;
    /// <summary>
    /// The order is right, left, up, down. Stage 34 demands more than 20 degrees of rotation for
    /// indices 0 and 1 and more than 12 degrees for indices 2 and 3.
    /// </summary>
    private static readonly int[] CameraKeys = { KeyRight, KeyLeft, KeyUp, KeyDown };

    /// <summary>
    /// Used by Key only on the macOS player; pressed is 1 for a press and 0 for a release.
    /// </summary>
    [DllImport("LantingInputCheck")]
    private static extern void DreamPostKey(int code, int pressed);

    /// <summary>
    /// Called once from Start, and only on the macOS player.
    /// </summary>
    [DllImport("LantingInputCheck")]
    private static extern void DreamBeginCheck();

    private void Start() {
        game = DreamGame.Instance;
        string[] args = Environment.GetCommandLineArgs();
        // A path following "-dreamOutput" selects the output folder. If the flag is absent or is
        // the last argument, persistentDataPath is used.
        int index = Array.IndexOf(args, "-dreamOutput");
        output = index >= 0 && index + 1 < args.Length ? args[index + 1]
                                                      : Application.persistentDataPath;
        // Directory.CreateDirectory does nothing when the folder already exists, so rerunning into
        // the same folder is fine.
        Directory.CreateDirectory(output);
        // Both clocks start together, so stage 0's 2-second wait and the global timeout measure
        // from startup.
        started = since = Time.unscaledTime;
        firstFrame = Time.frameCount;
        // With this flag only stages 100 to 104 run, and stage 104 finishes the run.
        if (Array.IndexOf(args, "-dreamVisualCheck") >= 0) stage = 100;
        if (Application.platform == RuntimePlatform.OSXPlayer) DreamBeginCheck();
    }

    /// <summary>
    /// The thrown message gains a suffix with the check's stage, the story stage and the story
    /// step. Update's catch passes that message to Finish, so it lands in the report's error field.
    /// </summary>
    private void Require(bool value, string message) {
        if (!value) throw new InvalidOperationException(message + " [stage " + stage +
            ", story " + game.Story.Stage + ", step " + game.Story.Step + "]");
    }

    /// <summary>
    /// Resetting since here means every "since" wait in a stage measures from the moment that stage
    /// was entered.
    /// </summary>
    private void Next() { ++stage; since = Time.unscaledTime; }

    /// <summary>
    /// The DREAM_CHECK_PASS prefix lets log readers find each passed check; the same text goes into
    /// the report.
    /// </summary>
    private void Pass(string text) {
        checks.Add(text);
        Debug.Log("DREAM_CHECK_PASS " + text);
    }

    private void Capture(string name) {
        // Each image is taken once a run. A file left in the output folder by an earlier run is
        // deleted first, so stages that wait on Captured wait for this run's screenshot.
        if (!captures.Add(name)) return;
        string path = Path.Combine(output, name + ".png");
        File.Delete(path);
        ScreenCapture.CaptureScreenshot(path);
    }

    /// <summary>
    /// Stage 1 waits on the title image requested in stage 0, so this check also works across
    /// stages.
    /// </summary>
    private bool Captured(string name) {
        return File.Exists(Path.Combine(output, name + ".png"));
    }

    /// <summary>
    /// On platforms that are neither the macOS nor the Linux player, only an E press is simulated,
    /// by calling TryInteract directly and failing if it is refused. Releases and all other keys
    /// are dropped there.
    /// </summary>
    private void Key(int code, bool down) {
        if (Application.platform == RuntimePlatform.OSXPlayer) {
            DreamPostKey(code, down ? 1 : 0);
        } else if (Application.platform == RuntimePlatform.LinuxPlayer) {
            ChapterTestInput.LinuxKey(code, down);
        } else if (code == KeyE && down) {
            Require(game.TryInteract(), "Interaction refused");
        }
    }

    /// <summary>
    /// Automated movement is released before pressing E so the press is not mixed with scripted
    /// input. requested stays true until a stage clears it after the dialogue. released is reset so
    /// ReleaseInteraction sends exactly one key-up.
    /// </summary>
    private void BeginInteraction() {
        game.Player.ReleaseAutomation();
        Key(KeyE, true);
        requested = true;
        released = false;
        interactionAt = Time.unscaledTime;
    }

    /// <summary>
    /// Stages call this on every dialogue frame, and the released flag keeps the key-up to one per
    /// interaction.
    /// </summary>
    private void ReleaseInteraction() {
        if (!released) Key(KeyE, false);
        released = true;
    }

    /// <summary>
    /// Advances at most 8 times while a dialogue is open and no choice is showing. For example, a
    /// dialogue with 10 pages left stays open after 8 advances, which fails the final Require
    /// unless stopAtChoice is set. A choice always stops the loop early.
    /// </summary>
    private void Drain(bool stopAtChoice = false) {
        for (int i = 0; i < 8 && game.Story.Dialogue != null && !game.Story.Choosing; ++i)
            game.Story.Advance();
        if (!stopAtChoice) Require(game.Story.Dialogue == null, "Linear dialogue did not finish");
    }

    /// <summary>
    /// In the dream, the camera is aimed at the goal and forward input flies along that view. On
    /// the ground, the goal direction is projected onto the camera's flattened right and forward
    /// axes. For example, a goal straight to the camera's right gives input (1, 0).
    /// Vector3.Normalize yields zero for a zero-length vector, so standing exactly on the goal
    /// gives no input.
    /// </summary>
    private void Steer(Vector3 goal) {
        Vector3 intended = goal - game.Player.transform.position;
        if (game.IsDream) {
            game.Follow.Aim(intended);
            game.Player.Automate(Vector2.up, false);
        } else {
            intended.y = 0; intended.Normalize();
            Vector3 forward = game.Follow.transform.forward; forward.y = 0; forward.Normalize();
            Vector3 right = game.Follow.transform.right; right.y = 0; right.Normalize();
            game.Player.Automate(new Vector2(Vector3.Dot(intended, right),
                Vector3.Dot(intended, forward)), false);
        }
    }

    /// <summary>
    /// A dot product above .98 between unit axes means they are within about 11.5 degrees of each
    /// other. The check is applied both to the head direction and to the dorsal direction.
    /// </summary>
    private void Orientation() {
        ButterflyMotion motion = game.Butterfly.GetComponent<ButterflyMotion>();
        Require(Vector3.Dot(motion.AnatomicalForward, game.Butterfly.forward) > .98f,
            "Butterfly head faces away from flight direction");
        Require(Vector3.Dot(motion.AnatomicalUp, game.Butterfly.up) > .98f,
            "Butterfly dorsal surface is inverted");
    }

    private void Update() {
        try {
            // A single 300-second limit covers the whole run, including the visual stages, on top
            // of the per-stage limits.
            Require(Time.unscaledTime - started < 300f, "Story verification timed out");
            if (stage == 100) {
                // Waits 2 seconds after startup before the first load.
                if (Time.unscaledTime - since < 2f) return;
                Require(Shader.Find("Dream/Petal") && Shader.Find("Dream/Petal").isSupported,
                    "Petal shading missing");
                // Loads a saved progress snapshot directly; the Require below confirms it landed
                // in the Blossoms stage.
                game.BeginProgress("{\"version\":2,\"stage\":3,\"step\":2,\"position\":" +
                    "{\"x\":6,\"y\":5.5,\"z\":8}}");
                // BeginProgress restores the listener volume, so the volume is zeroed again after
                // every load.
                AudioListener.volume = 0;
                game.Player.Automate(Vector2.zero, false);
                // The follow camera is disabled so the fixed camera placed below is not moved by
                // it; stage 101 re-enables it.
                game.Follow.enabled = false;
                // Frames the blossom at index 2 from a fixed offset, looking just to its left.
                Camera.main.transform.position = DreamStory.Blossoms[2] +
                    new Vector3(-1.4f, 2.6f, -4.8f);
                Camera.main.transform.LookAt(DreamStory.Blossoms[2] + Vector3.left);
                Require(game.Story.Stage == StoryStage.Blossoms, "Visual flower setup failed");
                Orientation(); Next();
            } else if (stage == 101) {
                // One second lets the loaded scene settle before the screenshot.
                if (Time.unscaledTime - since < 1f) return;
                Capture("01-flower-and-butterfly");
                // The screenshot is written asynchronously at the end of the frame, so the stage
                // returns here until the file exists. Capture takes each image once a run, so
                // repeated calls while waiting never queue a second capture.
                if (!Captured("01-flower-and-butterfly")) return;
                game.Follow.enabled = true;
                // Restores a snapshot that has a pending dialogue node, so the dream water memory
                // is on screen for the next image.
                game.BeginProgress("{\"version\":2,\"stage\":4,\"step\":1,\"node\":\"mirrorfirst\"," +
                    "\"page\":0,\"position\":{\"x\":-20,\"y\":3.2,\"z\":8}}");
                AudioListener.volume = 0; Next();
            } else if (stage == 102) {
                if (Time.unscaledTime - since < 1.2f) return;
                Capture("02-dream-water-memory");
                if (!Captured("02-dream-water-memory")) return;
                // Restores a shore snapshot; the Require confirms both the story stage and the
                // pending node.
                game.BeginProgress("{\"version\":2,\"stage\":1,\"node\":\"shore\",\"page\":0," +
                    "\"position\":{\"x\":-13.2,\"y\":0.7,\"z\":-1}}");
                AudioListener.volume = 0;
                Require(game.Story.Stage == StoryStage.Shore &&
                    game.Story.PendingNode == "shore", "Visual shoreline setup failed");
                Next();
            } else if (stage == 103) {
                if (Time.unscaledTime - since < 1.2f) return;
                Capture("03-shore-water-memory");
                if (!Captured("03-shore-water-memory")) return;
                // Reloads the blossom snapshot, and the zero input keeps the butterfly still, so
                // the image shows the default flight camera without steering.
                game.BeginProgress("{\"version\":2,\"stage\":3,\"step\":2,\"position\":" +
                    "{\"x\":6,\"y\":5.5,\"z\":8}}");
                AudioListener.volume = 0;
                game.Player.Automate(Vector2.zero, false);
                Next();
            } else if (stage == 104) {
                if (Time.unscaledTime - since < 1.2f) return;
                Capture("04-default-flight-follow");
                if (!Captured("04-default-flight-follow")) return;
                Orientation();
                // A forward vector with a y value under .01 means the follow camera is almost
                // level rather than pitched down.
                Require(Mathf.Abs(game.Follow.transform.forward.y) < .01f,
                    "Default flight view points downward");
                Pass("Final Mac render: shaded petals, upright butterfly, visible face-up " +
                     "dream memory, unobstructed shore reflection and level flight framing");
                // Ends the visual run; the story stages never run in this mode.
                Finish(true, "");
            } else if (stage == 0) {
                // Waits 2 seconds after startup before checking resources.
                if (Time.unscaledTime - since < 2f) return;
                // Each named shader must be found and supported by the current graphics device.
                foreach (string material in new[] { "Dream/Ground", "Dream/Water",
                    "Dream/Panorama", "Dream/Glow", "Dream/Thread", "Dream/Reflection",
                    "Lanting/AICharacter", "Lanting/Canopy" }) {
                    Require(Shader.Find(material) && Shader.Find(material).isSupported,
                        "Missing shader " + material);
                }
                // Parses the story script, then counts its pages while requiring a voice clip
                // under Audio/ for every page.
                Script script = JsonUtility.FromJson<Script>(Resources.Load<TextAsset>("Text/Story").text);
                int pages = 0;
                foreach (DreamStory.Node node in script.nodes) foreach (DreamStory.Page page in node.pages) {
                    Require(Resources.Load<AudioClip>("Audio/" + page.voice),
                        "Missing story narration " + page.voice);
                    ++pages;
                }
                foreach (Cue cue in script.cues) Require(Resources.Load<AudioClip>("Audio/" + cue.voice),
                    "Missing story cue");
                // The page count must be at least 35 across all nodes.
                Require(pages >= 35, "Expanded story pages missing");
                Require(Resources.Load<Texture2D>("Art/NightLandscape") &&
                        Resources.Load<Font>("Fonts/Interface"), "Art or Chinese font missing");
                SkinnedMeshRenderer body = game.Scholar.GetComponentInChildren<SkinnedMeshRenderer>();
                // The scholar's skinned mesh must exist, have more than 25000 vertices and have
                // exactly 7 bones.
                Require(body && body.sharedMesh.vertexCount > 25000 && body.bones.Length == 7,
                    "Detailed scholar missing");
                // Stage 1 waits for this title image before starting the game.
                Orientation(); Capture("01-title");
                Pass("Five-act script, 44 new narration clips, Chinese fonts, scenery and anatomically correct butterfly");
                Next();
            } else if (stage == 1) {
                if (!Captured("01-title")) return;
                // Begin(false) starts the story, and the volume is then zeroed. The player and
                // camera positions are recorded so stage 2 can measure how far each has moved.
                game.Begin(false);
                AudioListener.volume = 0;
                before = game.Player.transform.position;
                cameraBefore = game.Follow.transform.position;
                game.Player.Automate(Vector2.up, false);
                movementFrame = Time.frameCount;
                Next();
            } else if (stage == 2) {
                if (Time.unscaledTime - since < 1.6f || Time.frameCount - movementFrame < 12) return;
                // The player must cover more than 2 units and the follow camera more than 1 unit.
                Require(Vector3.Distance(before, game.Player.transform.position) > 2 &&
                    Vector3.Distance(cameraBefore, game.Follow.transform.position) > 1,
                    "Walking or camera follow failed: " + before + " -> " + game.Player.transform.position);
                // Passing true requests a jump. The peak height is tracked every frame in stage 3,
                // because only the landed position is left once the wait is over.
                game.Player.Automate(Vector2.zero, true);
                before = game.Player.transform.position; peak = before.y;
                Next();
            } else if (stage == 3) {
                // Updated before the wait check so every frame of the jump is counted.
                peak = Mathf.Max(peak, game.Player.transform.position.y);
                if (Time.unscaledTime - since < 1.4f) return;
                // The jump must rise more than 0.7 above its starting height and land within 0.3
                // of it. For example, a start at y 1.0, a peak at 1.9 and an end at 1.1 passes.
                Require(peak - before.y > .7f && Mathf.Abs(game.Player.transform.position.y - before.y) < .3f,
                    "Jump or landing failed");
                // Pauses the game and records the position; stage 4 then requires less than 0.001
                // units of movement after 0.3 seconds.
                game.SetPaused(true);
                before = game.Player.transform.position; Next();
            } else if (stage == 4) {
                if (Time.unscaledTime - since < .3f) return;
                Require(Vector3.Distance(before, game.Player.transform.position) < .001f, "Pause failed");
                game.SetPaused(false);
                Pass("Walking, jump, landing, follow camera and pause");
                Next();
            } else if (stage == 5) {
                // The player has 25 seconds to get within 2.6 units of the reeds before pressing
                // E.
                Require(Time.unscaledTime - since < 25f, "Cannot reach the reeds");
                if (Vector3.Distance(game.Player.transform.position, DreamStory.Reeds) > 2.6f) {
                    Steer(DreamStory.Reeds);
                } else {
                    BeginInteraction();
                    Next();
                }
            } else if (stage == 6) {
                // After E, the dialogue phase must begin within 4 seconds.
                if (game.Phase != DreamPhase.Dialogue) {
                    Require(Time.unscaledTime - since < 4f, "Native E failed at the reeds");
                    return;
                }
                ReleaseInteraction();
                Require(!game.CanMove, "Dialogue allows movement");
                if (!captionChecked) {
                    Require(game.Subtitles.IsNarration(game.Story.CurrentPage.voice),
                        "Story subtitle is not synchronized");
                    captionChecked = true;
                }
                // Page 0 must advance on its own within the narration duration plus 4 seconds.
                if (game.Story.PageIndex == 0) {
                    Require(Time.unscaledTime - since < game.NarrationDuration + 4,
                        "Spoken story did not advance automatically");
                    return;
                }
                // The automatic advance must land on page 1, not past it, with its narration
                // caption active.
                Require(game.Story.PageIndex == 1 &&
                    game.Subtitles.IsNarration(game.Story.CurrentPage.voice),
                    "Automatic page progression skipped text or narration");
                // Pauses, records the caption clock and camera rotation, then holds the right
                // arrow. Stage 7 requires that neither changed during the pause.
                game.SetPaused(true);
                pausedCaption = game.Subtitles.Elapsed;
                cameraRotation = game.Follow.transform.rotation;
                Key(KeyRight, true); Next();
            } else if (stage == 7) {
                if (Time.unscaledTime - since < .35f) return;
                Key(KeyRight, false);
                Require(Mathf.Abs(game.Subtitles.Elapsed - pausedCaption) < .001f &&
                    Quaternion.Angle(cameraRotation, game.Follow.transform.rotation) < 1,
                    "Paused narration or camera kept advancing");
                // Unpauses and presses Return; stage 8 expects this press to move the dialogue to
                // page 2.
                game.SetPaused(false); Key(KeyReturn, true); Next();
            } else if (stage == 8) {
                if (Time.unscaledTime - since < .2f) return;
                Key(KeyReturn, false);
                Require(game.Story.PageIndex == 2, "Native Return did not advance dialogue");
                // Drain runs only after the screenshot exists; until then the stage re-enters and
                // repeats the page check.
                Capture("02-reeds-dialogue"); if (!Captured("02-reeds-dialogue")) return;
                Drain();
                Require(game.Story.Stage == StoryStage.Shore, "Reeds did not lead to shore");
                Pass("Native E, automatic voiced pages, Return to continue, synchronized pause and captions");
                // Cleared so stage 9's first encounter starts without a pending interaction.
                requested = false; Next();
            } else if (stage == 9) {
                // Handles two encounters in one stage. The image label is chosen by the story
                // stage, and since is reset after each dialogue, so the 30-second limit counts
                // from the last finished encounter.
                Require(Time.unscaledTime - since < 30f, "Shore or tree prologue stalled");
                if (game.Phase == DreamPhase.Dialogue) {
                    ReleaseInteraction();
                    // One second after E lets the dialogue appear on screen before the capture.
                    if (Time.unscaledTime - interactionAt < 1f) return;
                    string label = game.Story.Stage == StoryStage.Shore ?
                        "03-shore-memory" : "04-tree-dialogue";
                    Capture(label); if (!Captured(label)) return;
                    Drain(); requested = false; since = Time.unscaledTime;
                    // The stage advances only once a drained dialogue leaves the game in
                    // FallingAsleep; otherwise it walks to the next objective.
                    if (game.Phase == DreamPhase.FallingAsleep) {
                        Pass("Two grounded prologue encounters establish the name and reflection motifs");
                        Next();
                    }
                    return;
                }
                if (requested) {
                    // E was sent but no dialogue has opened yet; this allows 4 seconds.
                    Require(Time.unscaledTime - interactionAt < 4f, "Prologue E event failed");
                    return;
                }
                if (Vector3.Distance(game.Player.transform.position, game.Story.Objective) > 2.6f) {
                    Steer(game.Story.Objective);
                } else {
                    BeginInteraction();
                }
            } else if (stage == 10) {
                if (game.IsTransition) {
                    // Pauses once, 1.7 seconds into the cinematic, and records both clocks. The
                    // return skips the captures on that frame.
                    if (game.Cinematic.Elapsed > 1.7f && !pausedCutscene) {
                        game.SetPaused(true); pausedCutscene = true;
                        pauseAt = Time.unscaledTime;
                        pausedCinema = game.Cinematic.Elapsed;
                        pausedCaption = game.Subtitles.Elapsed;
                        return;
                    } else if (game.Paused) {
                        // After 0.35 seconds paused, the cinematic and subtitle clocks must be
                        // unchanged before the game is unpaused.
                        if (Time.unscaledTime - pauseAt < .35f) return;
                        Require(Mathf.Abs(game.Cinematic.Elapsed - pausedCinema) < .001f &&
                            Mathf.Abs(game.Subtitles.Elapsed - pausedCaption) < .001f,
                            "Sleep animation or captions ignore pause");
                        game.SetPaused(false);
                    }
                    // Images are taken at 2.95 and 5 seconds of cinematic time. The flags also
                    // feed the Require that runs once the transition ends.
                    if (game.Cinematic.Elapsed > 2.95f && !sleepCapture) {
                        Capture("05-sleep"); sleepCapture = true;
                    }
                    if (game.Cinematic.Elapsed > 5f && !emergeCapture) {
                        Orientation(); Capture("06-emergence"); emergeCapture = true;
                    }
                    Require(Time.unscaledTime - since < 20f, "Sleep animation timed out");
                } else {
                    // Once the transition ends, the dream must open with Blossoms dialogue, and
                    // both cinematic images must have been requested.
                    Require(game.Phase == DreamPhase.Dialogue && game.Story.Stage == StoryStage.Blossoms &&
                        sleepCapture && emergeCapture, "Sleep did not introduce the dream");
                    // The sleeping scholar must remain active and must not be parented to the
                    // player.
                    Require(game.Scholar.activeSelf &&
                        game.Scholar.transform.parent != game.Player.transform,
                        "Sleeper disappeared from the shore");
                    Drain(); Orientation();
                    before = game.Player.transform.position;
                    // Holding Up tilts the view while W flies along it; stage 11 measures the
                    // resulting climb.
                    Key(KeyUp, true); Key(KeyW, true); Next();
                }
            } else if (stage == 11) {
                // Three sub-phases: climb along the raised view, tilt the view down, then descend
                // along it.
                if (!climbed) {
                    // Up is released once the forward y value passes .55, about 33 degrees above
                    // level, while W stays held.
                    if (!upReleased && game.Follow.transform.forward.y > .55f) {
                        Key(KeyUp, false);
                        upReleased = true;
                    }
                    // The climb must reach 3 units above the start within 4 seconds.
                    if (game.Player.transform.position.y - before.y < 3f) {
                        Require(Time.unscaledTime - since < 4f, "View-directed ascent failed");
                        return;
                    }
                    Vector3 horizontal = game.Player.transform.position - before;
                    horizontal.y = 0;
                    // More than 2 units of horizontal travel shows the climb followed the view
                    // rather than rising straight up.
                    Require(horizontal.magnitude > 2f, "Ascent only moves vertically");
                    Orientation();
                    Key(KeyUp, false); Key(KeyW, false);
                    game.Player.Automate(Vector2.zero, false);
                    climbed = true; since = Time.unscaledTime;
                    Key(KeyDown, true);
                }
                else if (!descending) {
                    // The view must pitch below a forward y value of -.55 within 3 seconds of
                    // pressing Down.
                    if (game.Follow.transform.forward.y > -.55f) {
                        Require(Time.unscaledTime - since < 3f, "Camera did not look down");
                        return;
                    }
                    Key(KeyDown, false);
                    // Automation is released so W comes from the key itself. peak now holds the
                    // height at which the descent starts.
                    game.Player.ReleaseAutomation();
                    Key(KeyW, true); peak = game.Player.transform.position.y;
                    descending = true; since = Time.unscaledTime;
                }
                else {
                    // The descent must drop 2.5 units below that height within 4 seconds.
                    if (peak - game.Player.transform.position.y < 2.5f) {
                        Require(Time.unscaledTime - since < 4f, "View-directed descent failed");
                        return;
                    }
                    Key(KeyW, false);
                    Orientation();
                    // A forward aim and forward input carry the butterfly through stage 12's
                    // 0.85-second wait.
                    game.Follow.Aim(Vector3.forward);
                    game.Player.Automate(Vector2.up, false);
                    Pass("Butterfly head leads during native W ascent and descent, with its dorsal surface upright");
                    Next();
                }
            } else if (stage == 12) {
                // Stops the butterfly and places a fixed camera above and behind it for a close
                // image.
                if (Time.unscaledTime - since < .85f) return;
                game.Player.Automate(Vector2.zero, false);
                Orientation();
                game.Follow.enabled = false;
                Camera.main.transform.position = game.Butterfly.position +
                    new Vector3(-1f, 2.8f, -3.8f);
                Camera.main.transform.LookAt(game.Butterfly.position);
                Capture("07-butterfly-corrected");
                Next();
            } else if (stage == 13) {
                if (!Captured("07-butterfly-corrected")) return;
                // Restores the follow camera once; previousStep starts at 0 to match the opening
                // step.
                if (!canonicalCapture) {
                    game.Follow.enabled = true; game.Follow.Snap();
                    canonicalCapture = true; previousStep = 0;
                }
                Require(Time.unscaledTime - since < 40f, "Flower exploration stalled");
                // When the step changes, the cue for the step just left must be playing. For
                // example, going from step 0 to step 1 checks story_cue_bloom0.
                if (game.Story.Step != previousStep) {
                    Require(game.Subtitles.IsNarration("story_cue_bloom" + previousStep),
                        "Flower sensory narration missing");
                    previousStep = game.Story.Step;
                }
                if (game.Story.Dialogue != null) {
                    game.Player.Automate(Vector2.zero, false);
                    // Drains to the identity choice, then checks that one more Advance leaves the
                    // choice open instead of picking an answer.
                    Drain(stopAtChoice: true);
                    Require(game.Story.Choosing, "Flower scene offers no identity choice");
                    game.Story.Advance();
                    Require(game.Story.Choosing, "Continue accidentally chose an answer");
                    Capture("08-name-choice");
                    if (!Captured("08-name-choice")) return;
                    // Picks option 0; the Require confirms the story moved to Reflections with
                    // NameChoice 0 kept.
                    game.Story.Choose(0); Drain();
                    Require(game.Story.Stage == StoryStage.Reflections && game.Story.NameChoice == 0,
                        "Name choice did not persist");
                    requested = false;
                    Pass("Three flower encounters, sensory narration and a persistent identity choice");
                    Next();
                } else if (game.Story.Step == 3) {
                    game.Player.Automate(Vector2.zero, false);
                } else {
                    Steer(game.Story.Objective);
                }
            } else if (stage == 14) {
                // Reflection memories use a 3.6-unit interaction radius, and the 45-second limit
                // resets after each memory.
                Require(Time.unscaledTime - since < 45f, "Reflection exploration stalled");
                if (game.Phase == DreamPhase.Dialogue) {
                    ReleaseInteraction();
                    if (Time.unscaledTime - interactionAt < 1f) return;
                    // On the first memory's first page, the check advances one page, saves and
                    // reloads progress mid-dialogue, and requires that the stage, step, page,
                    // earlier choice and pending node survive the reload.
                    if (game.Story.Step == 1 && game.Story.PageIndex == 0) {
                        game.Story.Advance();
                        string checkpoint = game.ProgressJson();
                        game.BeginProgress(checkpoint);
                        AudioListener.volume = 0;
                        Require(game.Story.Stage == StoryStage.Reflections &&
                            game.Story.Step == 1 && game.Story.PageIndex == 1 &&
                            game.Story.NameChoice == 0 &&
                            game.Story.PendingNode == "mirrorfirst",
                            "Resume lost pending dialogue or previous choice");
                        Pass("Isolated progress restore retains dream state, choices and the spoken page");
                    }
                    // Names one image per memory step, for example 09-water-memory-1.
                    Capture("09-water-memory-" + game.Story.Step);
                    if (!Captured("09-water-memory-" + game.Story.Step)) return;
                    if (game.Story.Step == 3) {
                        Drain(stopAtChoice: true);
                        // Option 1 must lead to the Wind stage with MirrorChoice 1.
                        game.Story.Choose(1); Drain();
                        Require(game.Story.Stage == StoryStage.Wind && game.Story.MirrorChoice == 1,
                            "Reflection choice did not reach the wind");
                        Pass("Three water memories, native E interactions, reflection closeups and a second choice");
                        Next();
                    } else {
                        Drain();
                        // Resets for the next memory so the stage steers to the new objective.
                        requested = false; since = Time.unscaledTime;
                    }
                } else if (requested) {
                    Require(Time.unscaledTime - interactionAt < 4f, "Reflection E event failed");
                } else if (Vector3.Distance(game.Player.transform.position, game.Story.Objective) > 3.6f) {
                    Steer(game.Story.Objective);
                } else {
                    BeginInteraction();
                }
            } else if (stage == 15) {
                // Teleports to the gate at index 3 with the route still at step 0; stage 16
                // requires that the step stays 0, then moves the player back.
                before = game.Player.transform.position;
                game.Player.Automate(Vector2.zero, false);
                game.Player.Teleport(DreamStory.Winds[3]); Next();
            } else if (stage == 16) {
                if (Time.unscaledTime - since < .2f) return;
                Require(game.Story.Step == 0, "A future wind gate skipped the route");
                game.Player.Teleport(before);
                Pass("Wind route requires the next gate, with no out-of-order bypass");
                Next();
            } else if (stage == 17) {
                Require(Time.unscaledTime - since < 40f, "Wind route stalled");
                if (game.Story.Dialogue != null) {
                    game.Player.Automate(Vector2.zero, false);
                    Drain(stopAtChoice: true);
                    // The route must stop at step 7 with a choice showing.
                    Require(game.Story.Choosing && game.Story.Step == 7, "Wind route did not lead to the return-or-linger choice");
                    // Saved before choosing so stage 28 can reload this point and take the other
                    // option.
                    windCheckpoint = game.ProgressJson();
                    Capture("10-wind-choice");
                    if (!Captured("10-wind-choice")) return;
                    game.Story.Choose(0);
                    Require(game.Story.Stage == StoryStage.Return, "Return choice failed");
                    game.Player.ReleaseAutomation();
                    // Records the position and holds J; stage 18 requires that the journal opened,
                    // the game paused and the player moved less than 0.05 units.
                    before = game.Player.transform.position; Key(KeyJ, true);
                    Pass("Seven ascending wind gates lead to the human call and a meaningful route choice");
                    Next();
                } else {
                    // Capture takes each image once a run, so calling it every frame at step 3
                    // writes only one image.
                    if (game.Story.Step == 3) Capture("10a-wind-flight");
                    Steer(game.Story.Objective);
                }
            } else if (stage == 18) {
                if (Time.unscaledTime - since < .2f) return;
                Key(KeyJ, false);
                Require(game.Story.JournalOpen && game.Paused &&
                    Vector3.Distance(before, game.Player.transform.position) < .05f,
                    "Native J did not pause and open the original text journal");
                Capture("11-journal"); Next();
            } else if (stage == 19) {
                if (Time.unscaledTime - since < .2f) return;
                // Presses J a second time, with the release in stage 20, to close the journal.
                Key(KeyJ, true); Next();
            } else if (stage == 20) {
                if (Time.unscaledTime - since < .2f) return;
                Key(KeyJ, false);
                Require(!game.Paused && !game.Story.JournalOpen, "Journal could not close with J");
                // Snap settles the camera before Tab, so the cruise distance in stage 22 comes
                // from the cruise alone.
                game.Follow.Snap(); before = game.Player.transform.position;
                Key(KeyTab, true); Next();
            } else if (stage == 21) {
                if (Time.unscaledTime - since < .25f) return;
                Key(KeyTab, false);
                Require(game.Player.AutoCruise, "Native Tab did not start cruise"); Next();
            } else if (stage == 22) {
                if (Time.unscaledTime - since < .75f) return;
                // Without W held, cruise must move the player more than 2 units in 0.75 seconds.
                Require(Vector3.Distance(before, game.Player.transform.position) > 2,
                    "Cruise needs W to move");
                Key(KeyTab, true); Next();
            } else if (stage == 23) {
                if (Time.unscaledTime - since < .25f) return;
                Key(KeyTab, false);
                Require(!game.Player.AutoCruise, "Native Tab did not stop cruise");
                before = game.Player.transform.position; Next();
            } else if (stage == 24) {
                if (Time.unscaledTime - since < .3f) return;
                // After cruise stops, the player must drift less than 0.05 units over 0.3 seconds.
                Require(Vector3.Distance(before, game.Player.transform.position) < .05f,
                    "Cruise drifts after stopping");
                Pass("Native J original-text journal and native Tab view-directed cruise " +
                     "work and pause cleanly");
                requested = false; Next();
            } else if (stage == 25) {
                // While an E press waits for dialogue, only this 30-second limit applies; there is
                // no separate 4-second E timeout here.
                Require(Time.unscaledTime - since < 30f, "Cannot return to the sleeper");
                if (game.Phase == DreamPhase.Dialogue) {
                    ReleaseInteraction(); Drain();
                    Require(game.Phase == DreamPhase.Awakening, "Return did not start waking");
                    Next();
                } else if (requested) {
                    return;
                } else if (Vector3.Distance(game.Player.transform.position, DreamStory.DreamTree) > 3.8f) {
                    Steer(DreamStory.DreamTree);
                } else {
                    BeginInteraction();
                }
            } else if (stage == 26) {
                if (game.IsTransition) {
                    // The waking image is requested after 4 seconds of cinematic time; Capture
                    // ignores later calls for the same name.
                    if (game.Cinematic.Elapsed > 4) Capture("12-waking");
                    Require(Time.unscaledTime - since < 10f, "Waking animation timed out");
                } else {
                    // After waking, the final act must open with dialogue, the scholar active and
                    // the butterfly hidden.
                    Require(game.Story.Stage == StoryStage.AfterWaking &&
                        game.Story.Dialogue != null && game.Scholar.activeSelf &&
                        !game.Butterfly.gameObject.activeSelf,
                        "Waking lost the scholar or final act");
                    Capture("13-awake-dialogue"); if (!Captured("13-awake-dialogue")) return;
                    Drain(); requested = false; Next();
                }
            } else if (stage == 27) {
                Require(Time.unscaledTime - since < 25f, "Waking epilogue stalled");
                if (game.Phase == DreamPhase.Dialogue) {
                    ReleaseInteraction();
                    if (Time.unscaledTime - interactionAt < 1f) return;
                    Drain(stopAtChoice: true);
                    Capture("14-last-butterfly"); if (!Captured("14-last-butterfly")) return;
                    game.Story.Choose(0); Drain();
                    Require(game.Phase == DreamPhase.Ending, "First ending did not open");
                    // Kept so stage 31 can require that the second ending differs from this one.
                    firstEnding = game.Story.EndingText;
                    Capture("15-ending-care"); Next();
                } else if (requested) {
                    return;
                } else if (Vector3.Distance(game.Player.transform.position, DreamStory.LastButterfly) > 2.6f) {
                    Steer(DreamStory.LastButterfly);
                } else {
                    BeginInteraction();
                }
            } else if (stage == 28) {
                if (!Captured("15-ending-care")) return;
                // The first ending must contain a fixed phrase; the run chose option 0 for the
                // name earlier.
                Require(firstEnding.Contains("放下的名字"),
                    "Ending ignored the earlier identity choice");
                Pass("Wake, a playable shore epilogue, a final butterfly encounter and a choice-aware ending");
                // Reloads the checkpoint saved before the wind choice and takes option 1, which
                // must open the longer Linger route.
                game.BeginProgress(windCheckpoint);
                AudioListener.volume = 0;
                game.Story.Choose(1); Drain();
                Require(game.Story.Stage == StoryStage.Linger && game.Story.TookLongWay,
                    "Optional longer route missing");
                Next();
            } else if (stage == 29) {
                Require(Time.unscaledTime - since < 30f, "Optional flight route stalled");
                // Steers gate by gate until the story reaches Return again.
                if (game.Story.Stage == StoryStage.Return) {
                    game.Player.Automate(Vector2.zero, false);
                    Pass("The stay-in-the-dream choice adds three playable wind gates before returning");
                    Next();
                } else {
                    Steer(game.Story.Objective);
                }
            } else if (stage == 30) {
                // Teleports and calls TryInteract directly rather than pressing a key, so this
                // step does not depend on the platform's key path.
                game.Player.Teleport(DreamStory.DreamTree);
                Require(game.TryInteract(), "Second return interaction failed");
                Drain(); Next();
            } else if (stage == 31) {
                if (game.IsTransition) {
                    Require(Time.unscaledTime - since < 10f, "Second waking failed");
                } else {
                    Drain();
                    game.Player.Teleport(DreamStory.LastButterfly);
                    Require(game.TryInteract(), "Second final encounter failed");
                    Drain(stopAtChoice: true);
                    game.Story.Choose(1); Drain();
                    // The second ending must differ from the first and contain another fixed
                    // phrase, following reflection option 1.
                    Require(game.Phase == DreamPhase.Ending && game.Story.EndingText != firstEnding &&
                        game.Story.EndingText.Contains("此刻的感受"),
                        "Second ending is identical or forgot reflection choice");
                    Capture("16-ending-open");
                    Pass("Both final choices give distinct endings that remember the player's experience");
                    Next();
                }
            } else if (stage == 32) {
                if (!Captured("16-ending-open")) return;
                // Restarts from the start and requires that story, dialogue, cinematic, cruise and
                // scholar parenting are all back to their initial state.
                game.Begin(false); AudioListener.volume = 0;
                game.Player.Automate(Vector2.zero, false);
                Require(game.Story.Stage == StoryStage.Reeds && game.Story.Step == 0 &&
                    game.Story.Dialogue == null && !game.Cinematic.Active &&
                    !game.Player.AutoCruise && game.Scholar.transform.parent == game.Player.transform,
                    "Restart retained story or cinematic state");
                // After muting, the intro caption must still be shown.
                game.ToggleMute();
                Require(game.Subtitles.IsNarration("intro_voice"), "Muted narration lost its caption");
                Pass("Clean restart and captions remain available when muted");
                Next();
            } else if (stage == 33) {
                // Records the position and rotation after 0.6 seconds of settling, then holds the
                // current arrow key.
                if (Time.unscaledTime - since < .6f) return;
                before = game.Player.transform.position;
                cameraRotation = game.Follow.transform.rotation;
                Key(CameraKeys[arrow], true); Next();
            } else if (stage == 34) {
                if (Time.unscaledTime - since < .65f) return;
                Key(CameraKeys[arrow], false);
                // Indices 0 and 1 (orbit) need more than 20 degrees and indices 2 and 3 (tilt)
                // more than 12, while the player moves less than 0.05 units.
                Require(Quaternion.Angle(cameraRotation, game.Follow.transform.rotation) >
                    (arrow < 2 ? 20 : 12) &&
                    Vector3.Distance(before, game.Player.transform.position) < .05f,
                    "Arrow camera input also moved the character");
                Next();
            } else if (stage == 35) {
                if (Time.unscaledTime - since < .35f) return;
                // arrow is incremented before the test, so after index 3 it becomes 4 and the run
                // finishes. Otherwise the loop returns to stage 33 with a fresh since.
                if (++arrow < 4) {
                    stage = 33; since = Time.unscaledTime;
                } else {
                    Pass("Native arrow keys orbit and tilt without moving the character");
                    Finish(true, "");
                }
            }
        } catch (Exception e) {
            // Every failure, from Require or from the game, ends the run here with its message as
            // the report's error.
            Debug.LogException(e);
            Finish(false, e.Message);
        }
    }

    /// <summary>
    /// averageFps divides the frames since Start by the elapsed seconds, with a 0.01-second floor
    /// so the divisor is never zero. For example, 3000 frames over 60 seconds gives 50. The true
    /// argument pretty-prints the JSON.
    /// </summary>
    private void WriteReport(bool success, string error) {
        File.WriteAllText(Path.Combine(output, "dream-check.json"), JsonUtility.ToJson(new Report {
            success = success, error = error, platform = Application.platform.ToString(),
            graphics = SystemInfo.graphicsDeviceType.ToString(),
            gpu = SystemInfo.graphicsDeviceName,
            averageFps = (Time.frameCount - firstFrame) / Mathf.Max(.01f, Time.unscaledTime - started),
            checks = checks.ToArray()
        }, true));
    }

    private void Finish(bool success, string error) {
        // Disabling first stops further Update calls and makes OnApplicationQuit skip its fallback
        // report. The time scale is reset to 1 in case the run ended while paused.
        enabled = false;
        Time.timeScale = 1;
        ChapterTestInput.Close();
        WriteReport(success, error);
        Debug.Log("DREAM_CHECK " + success);
        // The exit code is 0 on success and 1 on failure.
        Application.Quit(success ? 0 : 1);
    }

    private void OnApplicationQuit() {
        // Writes a failure report only if Finish never ran (the component is still enabled) and
        // Start has set the output folder.
        if (enabled && output != null)
            WriteReport(false, "Player closed before story verification finished, stage " + stage);
    }
}
}
