/*
 * Runs self-contained story chapters alongside the dream game. It loads chapter text from a JSON
 * resource, hides the dream scene's root objects and builds a ChapterWorld for the chosen chapter.
 * It then leads the player through stages 0 to 4: an intro node, three visits, a turn choice, a
 * route of targets, a resolve choice and an ending. Initialize must run before Select, which
 * resets all chapter state, can restore a Progress snapshot and opens the node that fits the
 * restored stage. Each frame, Update sends input to one mode (dialogue pages, the transform morph,
 * resting, knife tracing or free movement), and LateUpdate then orbits the follow camera. Store
 * writes progress to PlayerPrefs under a key per chapter, and Advance marks the chapter complete
 * and deletes that key when an ending node finishes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zhuangzi
{
    /// <summary>
    /// Holds both the loaded chapter data and all runtime state for one chapter; Stage 0 is the
    /// intro, 1 the visits, 2 the turn choice, 3 the route and 4 the resolve choice, while Step
    /// counts targets reached within stages 1 and 3.
    /// </summary>
    public sealed class ChapterGame : MonoBehaviour
    {
        /// <summary>
        /// Root shape of the Text/Chapters JSON; JsonUtility fills only public fields of
        /// [Serializable] classes.
        /// </summary>
        [Serializable] public sealed class DataSet { public ChapterData[] chapters; }
        /// <summary>
        /// Code below indexes objectives by Stage (0 to 4), endings by Final (0 or 1), reads
        /// choices[0] for the ending recap, and looks up nodes by id (intro, visitN, turn, branchN,
        /// cueN, resolve, endN).
        /// </summary>
        [Serializable] public sealed class ChapterData
        {
            public string id, title, source, quote;
            public string[] acts, objectives;
            public Node[] nodes;
            public ChoicePair[] choices;
            public Ending[] endings;
        }
        [Serializable] public sealed class ChoicePair { public string first, second; }
        [Serializable] public sealed class Ending { public string title, text; }
        [Serializable] public sealed class Node { public string id; public Page[] pages; }
        /// <summary>
        /// The voice string is handed to game.Narrate, and the narration length it yields sets how
        /// long the page stays before auto-advance.
        /// </summary>
        [Serializable] public sealed class Page { public string speaker, text, voice; }
        /// <summary>
        /// Snapshot written by ProgressJson; Select rejects it unless version is 1, the id matches
        /// and stage, branch and final are in range.
        /// </summary>
        [Serializable] public sealed class Progress
        {
            /// <summary>
            /// step, page and traceIndex are clamped again on load, so out-of-range values are
            /// reduced rather than rejected.
            /// </summary>
            public int version = 1, stage, step, branch, final, page, traceIndex, traceMistakes;
            public string id, node;
            public bool muted, tracing, planningShade;
            public float yaw, pitch, wing = 1f;
            public Vector3 position;
            public Vector3[] seats;
        }

        public static readonly Rect TraceRect = new Rect(380, 250, 840, 390);
        public ChapterData[] All;
        public ChapterData Data;
        public ChapterWorld World;
        public bool HubVisible = true;
        public bool Journal, Ended, Tracing, AutoCruise;
        public int Stage, Step, Branch, Final, PageIndex, TraceIndex, TraceMistakes;
        public Node CurrentNode;
        /// <summary>
        /// Visits are the three stage-1 targets and Route the stage-3 targets; MakePaths rebuilds
        /// both, and they must be rebuilt after Branch changes because branch 1 moves route points.
        /// </summary>
        public Vector3[] Visits, Route;
        /// <summary>
        /// Flight stamina from 0 to 1: it scales cruise speed from 15 to 24, drains when climbing
        /// and refills with wind support.
        /// </summary>
        public float WingStrength = 1;
        public float WindSupport;
        /// <summary>
        /// Knife and TracePath live in normalized trace space, with x from left to right and y
        /// growing downward.
        /// </summary>
        public Vector2 Knife;
        public Vector2[] TracePath;
        public bool Gliding, PlanningShade, HideGuidance;
        public Vector3 Velocity;
        /// <summary>
        /// Seat positions placed in the tree chapter; they are saved in Progress and restored on
        /// resume.
        /// </summary>
        public readonly List<Vector3> Seats = new List<Vector3>();

        /// <summary>
        /// Lookup from node id to node, cleared and refilled on every Select.
        /// </summary>
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        /// <summary>
        /// Scene roots captured once in Initialize, excluding the game, player and follow objects;
        /// they are hidden while a chapter is active and shown again by ReturnToDream.
        /// </summary>
        private readonly List<GameObject> dreamRoots = new List<GameObject>();
        private DreamGame game;
        /// <summary>
        /// morphElapsed and restElapsed hold -1 while inactive and count seconds from 0 while
        /// running, which is what Morphing and Resting test.
        /// </summary>
        private float pageElapsed, pageDuration, yaw, pitch, distance, vertical, storeElapsed, morphElapsed = -1, restElapsed = -1, grace, jumpBuffer;
        private Vector3 cameraVelocity, lastMouse, morphOrigin;
        private bool dragging;
        private Quaternion scholarRest;
        /// <summary>
        /// Minimum and maximum corners of the flight box, used by InBounds and by the position
        /// clamp in Move.
        /// </summary>
        private Vector3[] bounds = {
            new Vector3(-195, -65, -230), new Vector3(195, 140, 230)
        };
        private CharacterController motor;

        public bool Active { get { return Data != null; } }
        /// <summary>
        /// True for every chapter except tree and ding, so the swimming kun chapter also counts as
        /// flying.
        /// </summary>
        public bool Flying { get { return Active && Data.id != "tree" && Data.id != "ding"; } }
        /// <summary>
        /// The transform chapter swims until Morph finishes and sets Stage to 3.
        /// </summary>
        public bool Swimming { get { return Active && (Data.id == "kun" || (Data.id == "transform" && Stage < 3)); } }
        public bool Morphing { get { return morphElapsed >= 0; } }
        public bool Resting { get { return restElapsed >= 0; } }
        /// <summary>
        /// Resting blocks movement only once World.GuestsArrived is true, so the player can still
        /// walk while waiting for guests.
        /// </summary>
        public bool CanMove { get { return Active && !game.Paused && !Journal && !Ended && CurrentNode == null && !Morphing && (!Resting || !World.GuestsArrived) && !Tracing; } }
        public ChapterData Selected { get { return Data; } }
        public Page CurrentPage { get { return CurrentNode == null ? null : CurrentNode.pages[PageIndex]; } }
        /// <summary>
        /// Only the last page of turn or resolve offers a choice; Advance refuses to pass it and
        /// Choose requires it.
        /// </summary>
        public bool Choosing { get { return CurrentNode != null && (CurrentNode.id == "turn" || CurrentNode.id == "resolve") && PageIndex == CurrentNode.pages.Length - 1; } }
        public Vector3 PlayerPosition { get { return game.Player.transform.position; } }
        /// <summary>
        /// In stage 1 the index is capped at 2 and in stage 3 at the last route point; in other
        /// stages the player's own position is returned.
        /// </summary>
        public Vector3 Objective { get { return Stage == 1 ? Visits[Mathf.Min(Step, 2)] : (Stage == 3 ? Route[Mathf.Min(Step, Route.Length - 1)] : PlayerPosition); } }
        /// <summary>
        /// For example Stage 1 with Step 1 gives objectives[1] + " · 2 / 3"; other stages show
        /// objectives[Stage] clamped to 0 to 4.
        /// </summary>
        public string ObjectiveLabel { get { return Stage == 1 ? Data.objectives[1] + " · " + Mathf.Min(Step + 1, 3) + " / 3" : (Stage == 3 ? Data.objectives[3] + " · " + Mathf.Min(Step + 1, Route.Length) + " / " + Route.Length : Data.objectives[Mathf.Clamp(Stage, 0, 4)]); } }
        public string EndingTitle { get { return Data.endings[Final].title; } }
        /// <summary>
        /// Appends a recap of the turn choice, taking the first or second text of choices[0] by
        /// Branch.
        /// </summary>
        public string EndingText { get { return Data.endings[Final].text + "\n\n" + (Branch == 0 ? "你记得：" + Data.choices[0].first + "。" : "你记得：" + Data.choices[0].second + "。"); } }
        /// <summary>
        /// The walker in non-flying chapters, Kun while swimming, otherwise Peng.
        /// </summary>
        private Transform Actor { get { return !Flying ? game.Player.transform : (Swimming ? World.Kun : World.Peng); } }
        private string Key(string id) { return "ZhuangziChapter-v1-" + id; }
        /// <summary>
        /// The dream entry keeps its save in DreamGame rather than under a chapter key.
        /// </summary>
        public bool HasSave(string id) { return id == "dream" ? game.HasSave : PlayerPrefs.HasKey(Key(id)); }
        public bool Completed(string id) { return PlayerPrefs.GetInt("ZhuangziComplete-" + id, 0) == 1; }

        /// <summary>
        /// Must run once before Select, since it takes the player's controller, applies chapter
        /// physics settings, adds helper components and loads every chapter from the Text/Chapters
        /// resource.
        /// </summary>
        public void Initialize(DreamGame owner)
        {
            game = owner;
            motor = game.Player.GetComponent<CharacterController>();
            ChapterPhysics.Configure(motor);
            game.Player.gameObject.AddComponent<ChapterPush>();
            scholarRest = game.Scholar.transform.localRotation;
            All = JsonUtility.FromJson<DataSet>(Resources.Load<TextAsset>("Text/Chapters").text).chapters;
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
                if (root != game.gameObject && root != game.Player.gameObject && root != game.Follow.gameObject)
                    dreamRoots.Add(root);
            game.gameObject.AddComponent<ChapterHud>();
            // The -chapterCheck command-line flag attaches ChapterCheck.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-chapterCheck") >= 0) game.gameObject.AddComponent<ChapterCheck>();
        }

        /// <summary>
        /// With resume true, the saved PlayerPrefs snapshot is loaded if one exists; a non-null
        /// isolatedProgress replaces PlayerPrefs as the source; otherwise the chapter starts fresh.
        /// </summary>
        public void Select(string id, bool resume = false, string isolatedProgress = null)
        {
            // Saves the chapter being left before any state is reset.
            if (Active) Store();
            game.SetPaused(false);
            Journal = false;
            game.StopNarration();
            game.Cinematic.Reset();
            game.Player.StopCruise();
            game.Player.ReleaseAutomation();
            // The dream entry is not a chapter here: the dream scene is restored and control
            // passes to DreamGame.
            if (id == "dream")
            {
                ReturnToDream();
                HubVisible = false;
                game.Begin(resume);
                return;
            }
            // Deactivated before Destroy because Unity destroys objects only at the end of the
            // frame, and the old world would otherwise stay visible and active until then.
            if (World != null)
            {
                World.Root.SetActive(false);
                UnityEngine.Object.Destroy(World.Root);
                World = null;
            }
            Data = Array.Find(All, delegate (ChapterData c) { return c.id == id; });
            // An unknown id throws after the old world is gone and Data has been set to null, so
            // the component is left inactive.
            if (Data == null) throw new ArgumentException("Unknown chapter " + id);
            foreach (GameObject root in dreamRoots) if (root) root.SetActive(false);
            game.Story.enabled = game.StoryWorld.enabled = game.Cinematic.enabled = false;
            game.Player.enabled = game.Follow.enabled = false;
            // The controller is disabled so Teleport can place the player directly; Teleport turns
            // it back on for walking chapters.
            motor.enabled = false;
            game.Scholar.SetActive(!Flying);
            game.Scholar.transform.SetParent(game.Player.transform, false);
            game.Scholar.transform.localPosition = Vector3.zero;
            game.Scholar.transform.localRotation = scholarRest;
            game.Phase = DreamPhase.Walking;
            game.Muted = false; AudioListener.volume = 1;
            HubVisible = false;
            Ended = Tracing = AutoCruise = false;
            Stage = Step = Branch = Final = PageIndex = TraceIndex = TraceMistakes = 0;
            CurrentNode = null;
            nodes.Clear();
            foreach (Node n in Data.nodes) nodes[n.id] = n;
            // Starting camera distance, for example 54 for kun, 38 for transform, 30 for other
            // flying chapters and 7 on foot.
            yaw = 0; pitch = Flying ? 12 : 18; distance = Data.id == "kun" ? 54 : (Data.id == "transform" ? 38 : (Flying ? 30 : 7));
            morphElapsed = restElapsed = -1; vertical = grace = jumpBuffer = 0; Velocity = Vector3.zero; WingStrength = 1; PlanningShade = false; Seats.Clear();
            Progress state = null;
            string raw = isolatedProgress != null ? isolatedProgress : (resume && HasSave(id) ? PlayerPrefs.GetString(Key(id)) : null);
            if (!string.IsNullOrEmpty(raw))
            {
                try
                {
                    state = JsonUtility.FromJson<Progress>(raw);
                    // Snapshots for another chapter or with stage outside 0 to 4, or branch or
                    // final outside 0 to 1, are dropped, and malformed JSON is caught below;
                    // either way the chapter starts fresh.
                    if (state.version != 1 || state.id != id || state.stage < 0 || state.stage > 4 || state.branch < 0 || state.branch > 1 || state.final < 0 || state.final > 1)
                        state = null;
                }
                catch (Exception)
                {
                    state = null;
                }
            }
            if (state != null)
            {
                Stage = state.stage;
                // 7 is the longest route (peng); the step is clamped more tightly after MakePaths.
                Step = Mathf.Clamp(state.step, 0, 7);
                Branch = state.branch;
                Final = state.final;
                TraceIndex = Mathf.Clamp(state.traceIndex, 0, 95);
                TraceMistakes = Mathf.Max(0, state.traceMistakes);
                yaw = state.yaw;
                pitch = Mathf.Clamp(state.pitch, -75, 75);
                game.Muted = state.muted; AudioListener.volume = game.Muted ? 0 : 1;
                PlanningShade = state.planningShade;
                // Wing strength is restored no lower than .1.
                WingStrength = Mathf.Clamp(state.wing, .1f, 1f);
                if (state.seats != null) Seats.AddRange(state.seats);
            }
            // Built after Branch is restored, because branch 1 lowers route points in kun and
            // peng.
            MakePaths();
            // Stage 1 allows up to 3 visits, other stages up to the route length, for example 4
            // for kun.
            Step = Mathf.Min(Step, Stage == 1 ? 3 : Route.Length);
            World = new ChapterWorld(this);
            game.Player.transform.rotation = Quaternion.Euler(0, yaw, 0);
            Physics.SyncTransforms();
            Vector3 start = Data.id == "kun" ? new Vector3(0, -18, -90) : (Data.id == "transform" ? new Vector3(0, -12, -90) : (Data.id == "peng" ? new Vector3(0, 42, -120) : (Data.id == "tree" ? new Vector3(0, 1, -19) : new Vector3(0, .15f, -6))));
            // A saved position is used only if every component is finite and it lies inside the
            // chapter's bounds; otherwise the fixed chapter start is used.
            if (state != null && Finite(state.position) && InBounds(state.position)) start = state.position;
            Teleport(start);
            SetView(yaw, pitch, true);
            World.RefreshTargets();
            game.Sound.SetTheme(Data.id);
            // A saved open node is reopened at a clamped page. Otherwise the stage picks the node,
            // and a stage whose targets are all done moves to the next stage.
            if (state != null && !string.IsNullOrEmpty(state.node) && nodes.ContainsKey(state.node)) Open(state.node, Mathf.Clamp(state.page, 0, nodes[state.node].pages.Length - 1));
            else if (Stage == 0) Open("intro");
            else if (Stage == 2) Open("turn");
            else if (Stage == 4) Open("resolve");
            else if (Stage == 1 && Step >= 3) { Stage = 2; Open("turn"); }
            else if (Stage == 3 && Step >= Route.Length) { Stage = 4; Open("resolve"); }
            // Resuming ding mid-route with tracing saved rebuilds the trace path and re-enters
            // tracing at the saved index.
            if (Data.id == "ding" && Stage == 3 && state != null && state.tracing && CurrentNode == null && Step < Route.Length) { PrepareTrace(); Tracing = true; }
            // Saves at once so the freshly started or restored state becomes the current snapshot.
            Store();
        }

        private static bool Finite(Vector3 p) { return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z); }
        /// <summary>
        /// Flying chapters use the bounds box, tree allows |x| &lt; 90 and z in [-90, 90), and the
        /// remaining walking chapter allows |x| &lt; 13 and z in [-7, 31].
        /// </summary>
        private bool InBounds(Vector3 p)
        {
            return Flying ? p.x >= bounds[0].x && p.x <= bounds[1].x && p.y >= bounds[0].y && p.y <= bounds[1].y && p.z >= bounds[0].z && p.z <= bounds[1].z
                : (Data.id == "tree" ? Mathf.Abs(p.x) < 90 && p.z >= -90 && p.z < 90 : Mathf.Abs(p.x) < 13 && p.z >= -7 && p.z <= 31);
        }

        /// <summary>
        /// Fixed target coordinates per chapter; in branch 1, kun route points 0 and 2 go deeper
        /// and every peng route point drops 35 units.
        /// </summary>
        private void MakePaths()
        {
            if (Data.id == "kun")
            {
                Visits = new[] { new Vector3(-28, -12, -30), new Vector3(30, -35, 40), new Vector3(12, -18, 105) };
                Route = new[] { new Vector3(-70, -25, 90), new Vector3(-22, -48, 5), new Vector3(63, -26, 55), new Vector3(12, -18, 112) };
                if (Branch == 1) { Route[0].y = -43; Route[2].y = -45; }
            }
            else if (Data.id == "transform")
            {
                Visits = new[] { new Vector3(-30, -14, -30), new Vector3(30, -6, 35), new Vector3(0, -2, 85) };
                Route = new[] { new Vector3(-40, 20, 115), new Vector3(25, 48, 165), new Vector3(65, 72, 90) };
            }
            else if (Data.id == "peng")
            {
                Visits = new[] { new Vector3(-30, 54, -55), new Vector3(35, 68, 5), new Vector3(0, 88, 75) };
                Route = new[] { new Vector3(-65, 91, 100), new Vector3(-115, 108, 35), new Vector3(-75, 118, -65), new Vector3(10, 110, -105), new Vector3(105, 124, -40), new Vector3(130, 118, 70), new Vector3(55, 130, 150) };
                if (Branch == 1) for (int i = 0; i < Route.Length; i++) Route[i].y -= 35;
            }
            else if (Data.id == "tree")
            {
                Visits = new[] { new Vector3(-6, 1, 22), new Vector3(8, 1, 29), new Vector3(-1.8f, 1, 33.4f) };
                Route = new[] { new Vector3(-17, 1, 12), new Vector3(19, 1, 24), new Vector3(-17, 1, 44) };
                // Tree targets are dropped onto the terrain height at their x and z.
                for (int i = 0; i < 3; i++) { Visits[i].y = ChapterWorld.Ground(Visits[i].x, Visits[i].z); Route[i].y = ChapterWorld.Ground(Route[i].x, Route[i].z); }
            }
            else
            {
                Visits = new[] { new Vector3(-8, .1f, 1), new Vector3(0, .1f, 1), new Vector3(8, .1f, 1) };
                Route = new[] { new Vector3(-2, .1f, 10), new Vector3(0, .1f, 11), new Vector3(2, .1f, 10) };
            }
        }

        /// <summary>
        /// Tears down the chapter world, shows the dream roots again and restores the dream's fog,
        /// ambient and background colors.
        /// </summary>
        public void ReturnToDream()
        {
            if (World != null)
            {
                World.Root.SetActive(false);
                UnityEngine.Object.Destroy(World.Root);
                World = null;
            }
            // A null Data makes Active false, so Update only polls hub keys from here on.
            Data = null;
            foreach (GameObject root in dreamRoots) if (root) root.SetActive(true);
            game.Player.enabled = game.Follow.enabled = game.Cinematic.enabled = game.StoryWorld.enabled = game.Story.enabled = true;
            game.Scholar.SetActive(true);
            game.Follow.ClearFocus();
            RenderSettings.ambientLight = DreamWorld.Hex("82909F");
            RenderSettings.fogColor = DreamWorld.Hex("6B798B");
            RenderSettings.fogStartDistance = 32;
            RenderSettings.fogEndDistance = 225;
            Shader.SetGlobalColor("_DreamFogColor", DreamWorld.Hex("566B82"));
            Camera.main.backgroundColor = DreamWorld.Hex("626E81");
            foreach (GameObject root in dreamRoots)
                if (root)
                {
                    Light l = root.GetComponent<Light>();
                    // A directional light among the dream roots becomes RenderSettings.sun again.
                    if (l && l.type == LightType.Directional) RenderSettings.sun = l;
                }
        }

        /// <summary>
        /// Saves, then resets the dream story to its title phase at the spawn point with the hub
        /// shown.
        /// </summary>
        public void Hub()
        {
            Store();
            game.SetPaused(false);
            game.StopNarration();
            Journal = false;
            ReturnToDream();
            game.Cinematic.Reset();
            game.Butterfly.gameObject.SetActive(false);
            game.Story.Reset();
            game.StoryWorld.Reset();
            game.Player.Teleport(DreamGame.Spawn);
            game.Phase = DreamPhase.Title;
            game.Follow.Target = game.Player.transform;
            game.Follow.Snap();
            HubVisible = true;
        }

        /// <summary>
        /// Same order as the hub number keys; after ding, the last entry, it returns to the hub,
        /// and the dream entry goes through Select, which hands it to DreamGame.
        /// </summary>
        public void NextChapter()
        {
            string[] order = { "kun", "transform", "peng", "dream", "tree", "ding" };
            int index = Array.IndexOf(order, Data.id);
            if (index == order.Length - 1) Hub();
            else Select(order[index + 1]);
        }

        /// <summary>
        /// A CharacterController overwrites direct transform writes while enabled, so it is turned
        /// off around the move; walking chapters first correct the point with SafeSpawn, and flying
        /// chapters move both creatures with the player.
        /// </summary>
        public void Teleport(Vector3 point)
        {
            motor.enabled = false;
            if (Active && !Flying) point = ChapterPhysics.SafeSpawn(point, game.Player.transform, .1f);
            game.Player.transform.position = point;
            vertical = 0; Velocity = Vector3.zero;
            if (Active && Flying) { World.Kun.position = World.Peng.position = point; World.Kun.rotation = World.Peng.rotation = Quaternion.identity; }
            motor.enabled = Active && !Flying;
            // Lets physics queries this frame see the new position.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Returns true when the key press did something. Only stages 1 and 3 react, and a pending
        /// shade plan places a seat 1.1 units ahead at ground height instead of checking the
        /// objective.
        /// </summary>
        public bool TryInteract()
        {
            if (!CanMove || (Stage != 1 && Stage != 3)) return false;
            if (PlanningShade)
            {
                Vector3 p = PlayerPosition + game.Player.transform.forward * 1.1f;
                p.y = ChapterWorld.Ground(p.x, p.z) + .035f;
                // A rejected seat only plays a soft sound, and the plan stays open for another
                // try.
                if (!World.ValidSeat(p)) { game.Sound.Event("cloth", PlayerPosition, .2f); return false; }
                Seats.Add(p);
                World.SeatGuest(Step, p);
                PlanningShade = false;
                CompleteTarget();
                return true;
            }
            // Reach is 10 units in flying chapters and 3 on foot.
            if (Vector3.Distance(PlayerPosition, Objective) > (Flying ? 10 : 3)) return false;
            if (Stage == 1)
            {
                // Post-increment: the first visit opens visit0 and leaves Step at 1; Advance moves
                // on to the turn once Step reaches 3.
                Open("visit" + Step++);
                World.RefreshTargets();
                Store();
                return true;
            }
            // Ding starts tracing the current route step, and tree enters seat-planning mode,
            // which the next interaction uses.
            if (Data.id == "ding") { PrepareTrace(); Tracing = true; AutoCruise = false; game.StopNarration(); Store(); return true; }
            if (Data.id == "tree") { PlanningShade = true; AutoCruise = false; game.Sound.Event("cloth", PlayerPosition, .3f); Store(); return true; }
            return false;
        }

        /// <summary>
        /// The id must exist in nodes, or the dictionary throws.
        /// </summary>
        private void Open(string id, int page = 0) { CurrentNode = nodes[id]; PageIndex = page; AutoCruise = false; PlayPage(); Store(); }
        private void PlayPage() { pageElapsed = 0; game.Narrate(CurrentPage.voice); pageDuration = game.NarrationDuration; }

        /// <summary>
        /// Moves to the next page, or finishes the node and picks the next state from the finished
        /// node's id.
        /// </summary>
        public void Advance()
        {
            if (CurrentNode == null || Choosing || game.Paused) return;
            if (PageIndex + 1 < CurrentNode.pages.Length) { PageIndex++; PlayPage(); Store(); return; }
            string previous = CurrentNode.id;
            CurrentNode = null;
            game.StopNarration();
            if (previous == "intro") Stage = 1;
            else if (previous.StartsWith("visit") && Step >= 3) { Stage = 2; Open("turn"); }
            else if (previous.StartsWith("branch"))
            {
                // A branch resets Step and rebuilds the paths for the chosen branch; transform
                // then starts the morph, narrating cue0, and Morph sets Stage 3 when it ends.
                Step = 0; MakePaths();
                if (Data.id == "transform") { morphElapsed = 0; morphOrigin = PlayerPosition; World.Peng.gameObject.SetActive(true); World.Peng.position = morphOrigin; World.Peng.GetComponent<ChapterCreatureMotion>().Reveal = 0; game.Narrate(nodes["cue0"].pages[0].voice); }
                else Stage = 3;
            }
            else if (previous.StartsWith("cue") && Stage == 3 && Step >= Route.Length)
            {
                if (Data.id == "tree") { restElapsed = 0; game.Narrate(nodes["cue3"].pages[0].voice); }
                else { Stage = 4; Open("resolve"); }
            }
            else if (previous.StartsWith("end"))
            {
                // In check mode nothing is written; otherwise the chapter is marked complete and
                // its resume key is deleted.
                Ended = true;
                if (!game.IsCheck)
                {
                    PlayerPrefs.SetInt("ZhuangziComplete-" + Data.id, 1);
                    PlayerPrefs.DeleteKey(Key(Data.id));
                    PlayerPrefs.Save();
                }
            }
            World.SetActors();
            World.RefreshTargets();
            Store();
        }

        /// <summary>
        /// At the turn node the choice sets Branch; at resolve it sets Final and opens the matching
        /// ending.
        /// </summary>
        public void Choose(int choice)
        {
            if (!Choosing || game.Paused || choice < 0 || choice > 1) return;
            if (CurrentNode.id == "turn") { Branch = choice; Open("branch" + choice); }
            else { Final = choice; Open("end" + choice); }
        }

        /// <summary>
        /// Peng opens a cue only on odd steps. Cue index: transform uses Step, peng uses (Step-1)/2
        /// (1→0, 3→1, 5→2, 7→3), and the others use Step-1; every index is capped at 3.
        /// </summary>
        private void CompleteTarget()
        {
            Step++;
            World.RefreshTargets();
            game.Sound.Event(Data.id == "ding" ? "wood_release" : (Swimming ? "water_turn" : "discovery"), PlayerPosition, .45f);
            if (Data.id == "peng" && Step % 2 == 0) { Store(); return; }
            AutoCruise = false;
            int cue = Data.id == "transform" ? Step : (Data.id == "peng" ? (Step - 1) / 2 : Step - 1);
            Open("cue" + Mathf.Min(cue, 3));
            Store();
        }

        /// <summary>
        /// Samples 96 points with x running from .08 to .92; the wave is 1 sine cycle with
        /// amplitude .18 for Step 0, 1.5 cycles with .22 for Step 1, and 2 shifted cycles with .16
        /// after that.
        /// </summary>
        public void PrepareTrace()
        {
            TracePath = new Vector2[96];
            for (int i = 0; i < TracePath.Length; i++)
            {
                float u = i / 95f;
                float y = Step == 0 ? .5f + .18f * Mathf.Sin(u * Mathf.PI * 2) :
                    (Step == 1 ? .5f + .22f * Mathf.Sin(u * Mathf.PI * 3) : .5f + .16f * Mathf.Sin(u * Mathf.PI * 4 + .2f));
                TracePath[i] = new Vector2(.08f + u * .84f, y);
            }
            // Capped at 94 because reaching 94 completes the trace, so a restored index never
            // starts finished.
            TraceIndex = Mathf.Clamp(TraceIndex, 0, 94); Knife = TracePath[TraceIndex];
        }

        /// <summary>
        /// Searches the points from TraceIndex-3 to TraceIndex+4, for example 7 to 14 at index 10.
        /// Input farther than .048 from all of them is rejected and the knife snaps back; a mistake
        /// counts only if the knife had moved off its point, so holding a bad input counts once.
        /// </summary>
        public bool TraceTo(Vector2 p)
        {
            if (!Tracing || game.Paused) return false;
            int best = TraceIndex; float nearest = 99;
            for (int i = Mathf.Max(0, TraceIndex - 3); i < Mathf.Min(96, TraceIndex + 5); i++)
            {
                float d = Vector2.Distance(p, TracePath[i]);
                if (d < nearest) { nearest = d; best = i; }
            }
            if (nearest > .048f)
            {
                if (Vector2.Distance(Knife, TracePath[TraceIndex]) > .01f) { TraceMistakes++; game.Sound.Event("wood_resist", World.Ox.position, .3f); }
                Knife = TracePath[TraceIndex];
                return false;
            }
            Knife = p;
            // The index only moves forward; moving back along the path keeps the progress already
            // made.
            if (best > TraceIndex) { TraceIndex = best; Store(); }
            // Completing resets TraceIndex so the next route step's trace starts at 0.
            if (TraceIndex >= 94) { Tracing = false; TraceIndex = 0; CompleteTarget(); }
            return true;
        }

        /// <summary>
        /// E walks the knife toward the next point at .2 units per second, and arrow keys move it
        /// .23 per second, with Down raising y. The mouse hits a plane 1.45 units along the ox's
        /// right axis, mapping local z from -2.5 to 2.7 to 0 to 1 and local y from 1.1 to -1.0 to 0
        /// to 1.
        /// </summary>
        private void UpdateTrace()
        {
            if (Input.GetKey(KeyCode.E))
            {
                int goal = Mathf.Min(TraceIndex + 1, 95);
                TraceTo(Vector2.MoveTowards(Knife, TracePath[goal], Time.deltaTime * .2f));
                return;
            }
            Vector2 input = new Vector2((Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0), (Input.GetKey(KeyCode.DownArrow) ? 1 : 0) - (Input.GetKey(KeyCode.UpArrow) ? 1 : 0));
            if (input.sqrMagnitude > 0) TraceTo(Knife + input * Time.deltaTime * .23f);
            if (Input.GetMouseButton(0))
            {
                Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                Plane surface = new Plane(World.Ox.right, World.Ox.TransformPoint(Vector3.right * 1.45f));
                float hit;
                if (surface.Raycast(ray, out hit))
                {
                    Vector3 local = World.Ox.InverseTransformPoint(ray.GetPoint(hit));
                    TraceTo(new Vector2((local.z + 2.5f) / 5.2f, (1.1f - local.y) / 2.1f));
                }
            }
        }

        private void Update()
        {
            if (!Active)
            {
                if (HubVisible)
                {
                    string[] ids = { "kun", "transform", "peng", "dream", "tree", "ding" };
                    // Keys 1 to 6 select chapters in the same order NextChapter uses.
                    for (int i = 0; i < 6; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Select(ids[i]);
                }
                return;
            }
            // Escape closes the journal first and only otherwise toggles pause.
            if (Input.GetKeyDown(KeyCode.Escape)) { if (Journal) { Journal = false; game.SetPaused(false); } else game.SetPaused(!game.Paused); }
            if (Input.GetKeyDown(KeyCode.M)) game.ToggleMute();
            if (Input.GetKeyDown(KeyCode.H)) HideGuidance = !HideGuidance;
            if (Input.GetKeyDown(KeyCode.J)) { Journal = !Journal; game.SetPaused(Journal); }
            // R restarts the chapter from scratch, ignoring any save, but only when ended or
            // paused.
            if ((Ended || game.Paused) && Input.GetKeyDown(KeyCode.R)) { Select(Data.id, false, null); return; }
            if (game.Paused) return;
            // Frame time is capped at .05 s so a hitch cannot move the player in one large jump.
            float dt = Mathf.Min(Time.deltaTime, .05f);
            // On a choice page, 1 and 2 choose. Otherwise Enter or Space advances, and so does
            // waiting 1.1 s past the narration, which never happens on choice pages. Resting waits
            // at least 8 s, or the narration plus 1 s, after guests arrive before opening resolve.
            if (CurrentNode != null) { pageElapsed += dt; if (Choosing && (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Alpha2))) Choose(Input.GetKeyDown(KeyCode.Alpha1) ? 0 : 1); else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space) || (!Choosing && pageElapsed > pageDuration + 1.1f)) Advance(); }
            else if (Morphing) Morph(dt);
            else if (Resting) { if (!World.GuestsArrived) Move(dt); else restElapsed += dt; game.Player.SetRestPose(.65f); if (restElapsed > Mathf.Max(8, game.NarrationDuration + 1) && World.GuestsArrived) { restElapsed = -1; game.Player.SetRestPose(0); Stage = 4; Open("resolve"); } }
            else if (Tracing) UpdateTrace();
            else if (CanMove)
            {
                Move(dt);
                if (Input.GetKeyDown(KeyCode.E)) TryInteract();
                // Flying route targets complete by coming within 8 units; walking chapters need
                // the E interaction.
                if (Stage == 3 && Flying && Vector3.Distance(PlayerPosition, Objective) < 8) CompleteTarget();
            }
            // The visible creature follows the hidden player transform, turning smoothly toward
            // it.
            if (!Morphing && !Resting && Flying) { Actor.position = PlayerPosition; Actor.rotation = Quaternion.Slerp(Actor.rotation, game.Player.transform.rotation, dt * 6); }
            if (Swimming && !Morphing) World.WaterDepth(Mathf.Max(0, -game.Follow.transform.position.y));
            World.UpdatePreview();
            storeElapsed += dt;
            // Autosaves every 4 seconds of unpaused time.
            if (storeElapsed > 4) { storeElapsed = 0; Store(); }
        }

        private void Move(float dt)
        {
            Vector2 input = new Vector2((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
            if (Flying && Input.GetKeyDown(KeyCode.Tab)) AutoCruise = !AutoCruise;
            // Cruise pushes forward only while no forward or back key is held.
            if (AutoCruise && Mathf.Abs(input.y) < .01f) input.y = 1;
            // Walking flattens the camera's forward vector, while flying keeps its pitch, so
            // looking up and pressing W climbs.
            Vector3 forward = game.Follow.transform.forward; if (!Flying) forward.y = 0; forward.Normalize();
            Vector3 side = game.Follow.transform.right; side.y = 0; side.Normalize();
            Vector3 desired = Vector3.ClampMagnitude(forward * input.y + side * input.x, 1);
            if (desired.sqrMagnitude > .001f) game.Player.transform.rotation = Quaternion.Slerp(game.Player.transform.rotation, Quaternion.LookRotation(desired), dt * (Flying ? (Swimming ? 2.8f : 4.8f) : 9));
            if (Flying)
            {
                motor.enabled = false;
                Gliding = !Swimming && Input.GetKey(KeyCode.LeftShift);
                WindSupport = World.FlowSupport(PlayerPosition);
                // For example, wing .5 gives 19.5 units per second when not gliding; swimming is a
                // fixed 16 and gliding 29.
                float speed = Swimming ? 16 : (Gliding ? 29 : Mathf.Lerp(15, 24, WingStrength));
                // Per second, wing gains WindSupport × .4 and loses .008 while gliding, or .04
                // times the upward part of the steering direction otherwise.
                if (!Swimming) WingStrength = Mathf.Clamp01(WingStrength + dt * (WindSupport * .4f - (Gliding ? .008f : Mathf.Max(0, desired.y) * .04f)));
                // Swimming adds the water current scaled by input strength; flying adds an updraft
                // from wind support, stronger while gliding.
                Vector3 current = Swimming ? World.Current(PlayerPosition) * desired.magnitude : Vector3.up * WindSupport * (Gliding ? 7 : 3) * input.magnitude;
                Vector3 target = desired * speed + current;
                Velocity = Vector3.MoveTowards(Velocity, target, dt * (Swimming ? 32 : 60));
                // With no input the velocity decays toward zero at 65 units per second squared.
                if (input.sqrMagnitude < .001f) Velocity = Vector3.MoveTowards(Velocity, Vector3.zero, dt * 65);
                // The Fly helper resolves collisions; while swimming, its size argument is Kun's
                // visual span divided by 34.
                Vector3 move = ChapterPhysics.Fly(PlayerPosition, game.Player.transform.rotation, Velocity * dt, Swimming, game.Player.transform, out bool struck, false, Swimming ? World.Kun.GetComponent<ChapterCreatureMotion>().VisualSpan / 34 : 1);
                if (struck) { Velocity *= .25f; game.Sound.Contact(Swimming ? "water_turn" : "cloth", PlayerPosition); }
                move.x = Mathf.Clamp(move.x, bounds[0].x, bounds[1].x);
                move.z = Mathf.Clamp(move.z, bounds[0].z, bounds[1].z);
                // Height limits: -58 to -1 underwater, 7 to 140 in the air.
                move.y = Mathf.Clamp(move.y, Swimming ? -58 : 7, Swimming ? -1 : 140);
                game.Player.transform.position = move;
            }
            else
            {
                motor.enabled = true;
                // Jumping is allowed for .12 s after leaving the ground, and a small downward
                // speed of -2 keeps the controller grounded.
                if (motor.isGrounded) { grace = .12f; if (vertical < 0) vertical = -2; } else grace -= dt;
                // A jump press is remembered for .14 s, so pressing just before landing still
                // jumps.
                if (Input.GetKeyDown(KeyCode.Space)) jumpBuffer = .14f; else jumpBuffer -= dt;
                if (jumpBuffer > 0 && grace > 0) { vertical = 6.8f; jumpBuffer = grace = 0; game.Sound.Event("cloth", PlayerPosition, .15f); }
                vertical -= 20 * dt;
                Vector3 step = (desired * (Input.GetKey(KeyCode.LeftShift) ? 5.5f : 3.7f) + Vector3.up * vertical) * dt;
                // Movement is split into substeps of at most .2 units, for example 3 substeps for
                // a .5-unit step, so fast moves do not pass through thin colliders.
                int count = Mathf.Max(1, Mathf.CeilToInt(step.magnitude / .2f));
                CollisionFlags flags = 0;
                Vector3 before = PlayerPosition;
                for (int i = 0; i < count; i++) flags |= motor.Move(step / count);
                // Hitting a ceiling cancels upward speed.
                if ((flags & CollisionFlags.Above) != 0 && vertical > 0) vertical = 0;
                // Velocity is measured from the actual displacement, so blocked movement drives a
                // slower walk animation.
                Velocity = (PlayerPosition - before) / Mathf.Max(.001f, dt);
                game.Player.AnimateWalk(new Vector2(Velocity.x, Velocity.z).magnitude / 5.5f, dt);
                // Falling below -5 respawns at the chapter's start point.
                if (PlayerPosition.y < -5) Teleport(Data.id == "tree" ? new Vector3(0, 1, -19) : new Vector3(0, .2f, -6));
            }
        }

        /// <summary>
        /// Ding pieces are updated with the number of completed route steps once stage 3 begins,
        /// and with 0 before that.
        /// </summary>
        private void FixedUpdate()
        {
            if (Active && !game.Paused && Data.id == "ding") World.UpdatePieces(Stage >= 3 ? Step : 0);
        }

        /// <summary>
        /// Runs over 12 s and raises the player 28 units. Kun fades out between t = .25 and .70 and
        /// is hidden from .75, while Peng fades in over the same span and its wings unfold from .4
        /// to .9. At the end it switches to stage 3 flight in the cloud scene.
        /// </summary>
        private void Morph(float dt)
        {
            morphElapsed += dt;
            float t = Mathf.Clamp01(morphElapsed / 12), e = Mathf.SmoothStep(0, 1, t);
            Vector3 p = morphOrigin + Vector3.up * (e * 28);
            game.Player.transform.position = p;
            World.Kun.gameObject.SetActive(t < .75f);
            World.Peng.gameObject.SetActive(true);
            World.Kun.position = World.Peng.position = p;
            World.Kun.GetComponent<ChapterCreatureMotion>().Reveal = 1 - Mathf.SmoothStep(0, 1, (t - .25f) / .45f);
            ChapterCreatureMotion peng = World.Peng.GetComponent<ChapterCreatureMotion>();
            peng.Reveal = Mathf.SmoothStep(0, 1, (t - .25f) / .45f);
            peng.Fold = 1 - Mathf.SmoothStep(0, 1, (t - .4f) / .5f);
            if (t >= 1)
            {
                morphElapsed = -1;
                Stage = 3;
                World.Configure("cloud");
                World.SetActors();
                distance = 30;
                pitch = 12;
                WingStrength = 1;
                Velocity = Vector3.zero;
                SetView(0, 12, true);
                game.Sound.SetTheme("peng");
                game.StopNarration();
                World.RefreshTargets();
                Store();
            }
        }

        /// <summary>
        /// Snapping clears the smoothing velocity and places the camera at once, with no easing.
        /// </summary>
        public void SetView(float horizontal, float verticalAngle, bool snap = false)
        {
            yaw = horizontal;
            pitch = Mathf.Clamp(verticalAngle, -75, 75);
            if (snap) { cameraVelocity = Vector3.zero; CameraPose(true); }
        }

        public void Aim(Vector3 direction)
        {
            direction.Normalize();
            // Positive pitch looks down, hence the minus sign; direction (1, 0, 0) gives yaw 90
            // and pitch 0.
            SetView(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, -Mathf.Asin(direction.y) * Mathf.Rad2Deg, true);
        }

        /// <summary>
        /// Runs after movement so the camera tracks this frame's position. Arrow keys turn 90° per
        /// second of yaw and 65° of pitch, and on foot pitch is limited to -12 to 65. Tracing also
        /// reads the arrows, but CanMove is false while tracing, so they do not turn the camera
        /// then.
        /// </summary>
        private void LateUpdate()
        {
            if (!Active || game.Paused) return;
            float dt = Mathf.Min(Time.deltaTime, .05f);
            if (CanMove || Resting)
            {
                yaw += ((Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0)) * 90 * dt;
                pitch = Mathf.Clamp(pitch - ((Input.GetKey(KeyCode.UpArrow) ? 1 : 0) - (Input.GetKey(KeyCode.DownArrow) ? 1 : 0)) * 65 * dt, Flying ? -75 : -12, Flying ? 75 : 65);
                bool drag = Input.GetMouseButton(0) || Input.GetMouseButton(1);
                if (drag)
                {
                    // Resets the reference on the first drag frame so the view does not jump by
                    // the mouse travel since the last drag.
                    if (!dragging) lastMouse = Input.mousePosition;
                    Vector3 delta = Input.mousePosition - lastMouse; lastMouse = Input.mousePosition;
                    yaw += delta.x * .2f; pitch = Mathf.Clamp(pitch - delta.y * .15f, Flying ? -75 : -12, Flying ? 75 : 65);
                }
                dragging = drag;
            }
            else dragging = false;
            CameraPose(false);
        }

        /// <summary>
        /// The orbit sits distance units behind a focus above the player. The morph, tree dialogue,
        /// tracing and the ding ending replace it with fixed framings, and those skip the collision
        /// pull-in.
        /// </summary>
        private void CameraPose(bool snap)
        {
            Vector3 focus = PlayerPosition + Vector3.up * (Flying ? (Swimming ? 5 : 4.5f) : 1.3f);
            Vector3 target = focus + Quaternion.Euler(pitch, yaw, 0) * Vector3.back * distance;
            if (Morphing) { float e = Mathf.Clamp01(morphElapsed / 12); focus = Vector3.Lerp(morphOrigin, morphOrigin + Vector3.up * 23, e); target = focus + new Vector3(Mathf.Sin(e * 1.5f) * 42, 18, -42); }
            if (CurrentNode != null && Data.id == "tree" && (Stage == 0 || Stage == 2)) { focus = World.Tree.position + Vector3.up * 13; target = focus + new Vector3(25, 4, -43); }
            if (Tracing || (Ended && Data.id == "ding")) { focus = World.Ox.position; target = focus + new Vector3(9, 3, -7); }
            if (!Morphing && !(CurrentNode != null && Data.id == "tree" && (Stage == 0 || Stage == 2)) && !Tracing) target = ChapterPhysics.Camera(focus, target, game.Player.transform);
            Vector3 next = snap ? target : Vector3.SmoothDamp(game.Follow.transform.position, target, ref cameraVelocity, .16f);
            // Free play runs a second collision pass after smoothing, so the damped position also
            // stays clear of geometry.
            game.Follow.transform.position = Morphing || Tracing || CurrentNode != null ? next : ChapterPhysics.Camera(focus, next, game.Player.transform);
            game.Follow.transform.LookAt(focus);
        }

        public string ProgressJson()
        {
            return JsonUtility.ToJson(new Progress { id = Data.id, stage = Stage, step = Step, branch = Branch, final = Final, node = CurrentNode == null ? "" : CurrentNode.id, page = PageIndex, position = PlayerPosition, yaw = yaw, pitch = pitch, muted = game.Muted, tracing = Tracing, traceIndex = TraceIndex, traceMistakes = TraceMistakes, planningShade = PlanningShade, seats = Seats.ToArray(), wing = WingStrength });
        }

        /// <summary>
        /// Skipped in check mode, after the ending (so the deleted key is not rewritten), and
        /// during the morph or rest, so a resume never starts inside either.
        /// </summary>
        public void Store()
        {
            if (!Active || Ended || Morphing || Resting || game.IsCheck) return;
            PlayerPrefs.SetString(Key(Data.id), ProgressJson());
            PlayerPrefs.Save();
        }
        private void OnApplicationQuit() { Store(); }
    }
}
