/*
 * Runs a linear, stage-based story: the StoryStage value plus a per-stage Step counter decide the
 * objective position, its label and prompt, and which dialogue node an interaction opens.
 * Initialize must run first, parsing a JSON script of nodes and cues from Resources into the two
 * dictionaries that Open and SpeakCue look up by id. Dialogue pages advance on a narration timer
 * in Update or through Advance; finishing a node switches on its id to change stage or hand off to
 * the owning game's sleep, wake or ending calls, while Choose records branch answers and opens
 * follow-up nodes. Nearly every transition calls game.Store, so Restore and RestoreDialogue can
 * rebuild the same state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zhuangzi
{
    public sealed class DreamStory : MonoBehaviour
    {
        /// <summary>
        /// Fixed world positions of the objectives; the arrays below are visited in order, indexed
        /// by Step.
        /// </summary>
        public static readonly Vector3 Reeds = new Vector3(-10f, 0.7f, -10f);
        public static readonly Vector3 Shore = new Vector3(-13.2f, 0.7f, -1f);
        public static readonly Vector3 LastButterfly = new Vector3(-4f, 0.7f, 12f);
        public static readonly Vector3[] Blossoms = { new Vector3(-6f, 6f, 11f), new Vector3(2f, 8f, 17f), new Vector3(8f, 5.5f, 8f) };
        public static readonly Vector3[] Mirrors = { new Vector3(-20f, 3.2f, 8f), new Vector3(-25f, 3.2f, 19f), new Vector3(-19f, 3.2f, 30f) };
        /// <summary>
        /// Seven entries, matching the hard-coded 7 in ObjectiveName, Prompt, Restore and the Step
        /// == 7 check in Update, so changing the length means changing those too.
        /// </summary>
        public static readonly Vector3[] Winds = { new Vector3(-14f, 7f, 26f), new Vector3(-5f, 12f, 34f), new Vector3(7f, 17f, 42f), new Vector3(15f, 23f, 47f), new Vector3(3f, 29f, 49f), new Vector3(-8f, 31f, 43f), new Vector3(-14f, 26f, 33f) };
        public static readonly Vector3[] ExtraWinds = { new Vector3(-29f, 24f, 43f), new Vector3(-32f, 17f, 29f), new Vector3(-22f, 9f, 18f) };
        public static readonly Vector3 DreamTree = DreamTransition.SleepSpot + Vector3.up * 3f;
        public StoryStage Stage { get; private set; }
        /// <summary>
        /// Progress inside the current stage; SetStage resets it to 0.
        /// </summary>
        public int Step { get; private set; }
        public int NameChoice { get; private set; }
        public int MirrorChoice { get; private set; }
        public int FinalChoice { get; private set; }
        public bool TookLongWay { get; private set; }
        public Node Dialogue { get; private set; }
        public int PageIndex { get; private set; }
        public bool JournalOpen;
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        private readonly Dictionary<string, Cue> cues = new Dictionary<string, Cue>();
        private DreamGame game;
        /// <summary>
        /// pageElapsed counts up against pageDuration to auto-advance a page; completionDelay
        /// counts down after the third blossom.
        /// </summary>
        private float pageElapsed;
        private float pageDuration;
        private float completionDelay;

        /// <summary>
        /// PageIndex must stay within the node's pages; Open, Advance and RestoreDialogue keep it
        /// there.
        /// </summary>
        public Page CurrentPage => Dialogue == null ? null : Dialogue.pages[PageIndex];
        /// <summary>
        /// True only on the last page of a node that has choices; that page blocks Advance and the
        /// auto-advance timer, so it can only be left through Choose.
        /// </summary>
        public bool Choosing => Dialogue != null && PageIndex == Dialogue.pages.Length - 1 && Dialogue.choices.Length > 0;
        /// <summary>
        /// Relies on StoryStage declaration order: every stage declared from Blossoms through
        /// Return counts as dreaming, which also selects the larger interaction radius.
        /// </summary>
        public bool InDream => Stage >= StoryStage.Blossoms && Stage <= StoryStage.Return;
        public string PendingNode => Dialogue != null ? Dialogue.id : "";
        /// <summary>
        /// Act labels are picked by comparing enum ordinals, so reordering StoryStage changes which
        /// label each stage shows.
        /// </summary>
        public string Act => Stage <= StoryStage.Tree ? "一 · 名字之外" : Stage == StoryStage.Blossoms ? "二 · 不知周也" : Stage == StoryStage.Reflections ? "三 · 水里为什么有人" : Stage <= StoryStage.Return ? "四 · 风的尽头" : "五 · 蘧蘧然周也";
        public Vector3 Objective
        {
            get
            {
                if (Stage == StoryStage.Reeds) return Reeds;
                if (Stage == StoryStage.Shore) return Shore;
                if (Stage == StoryStage.Tree) return DreamGame.Rest;
                // Min keeps the index valid once Step reaches 3 after the last blossom: Step 3
                // still points at Blossoms[2].
                if (Stage == StoryStage.Blossoms) return Blossoms[Mathf.Min(Step, 2)];
                if (Stage == StoryStage.Reflections) return Mirrors[Mathf.Min(Step, 2)];
                if (Stage == StoryStage.Wind) return Winds[Mathf.Min(Step, Winds.Length - 1)];
                if (Stage == StoryStage.Linger) return ExtraWinds[Mathf.Min(Step, ExtraWinds.Length - 1)];
                if (Stage == StoryStage.Return) return DreamTree;
                // Fallback for every stage not matched above.
                return LastButterfly;
            }
        }

        public string ObjectiveName
        {
            get
            {
                if (Stage == StoryStage.Reeds) return "水岸 · 听风";
                if (Stage == StoryStage.Shore) return "月影 · 看水";
                if (Stage == StoryStage.Tree) return "老树 · 歇息";
                // Shows the number of the next target: Step 0 shows 1 / 3, and Step 3 is capped to
                // still show 3 / 3.
                if (Stage == StoryStage.Blossoms) return "花香 · " + Mathf.Min(Step + 1, 3) + " / 3";
                if (Stage == StoryStage.Reflections) return "水中之影 · " + Mathf.Min(Step + 1, 3) + " / 3";
                if (Stage == StoryStage.Wind) return "循风 · " + Mathf.Min(Step + 1, 7) + " / 7";
                if (Stage == StoryStage.Linger) return "再飞一程 · " + Mathf.Min(Step + 1, 3) + " / 3";
                if (Stage == StoryStage.Return) return "树下 · 谁在呼唤";
                return Stage == StoryStage.AfterWaking ? "花旁 · 再看蝴蝶" : "梦与醒之间";
            }
        }

        public string Prompt
        {
            get
            {
                if (Stage == StoryStage.Blossoms)
                {
                    // Unlike ObjectiveName this shows how many blossoms are already reached, from
                    // 0 to 3.
                    return "循着花香，靠近花瓣  ·  " + Mathf.Min(Step, 3) + " / 3";
                }
                if (Stage == StoryStage.Wind || Stage == StoryStage.Linger)
                {
                    return "穿过下一道风痕  ·  " + Step + " / " + (Stage == StoryStage.Wind ? 7 : 3);
                }
                // Same radii TryInteract uses, so the E prompt appears when an interaction would
                // be accepted.
                bool near = Vector3.Distance(game.Player.transform.position, Objective) < (InDream ? 4.5f : 3f);
                if (Stage == StoryStage.Reflections)
                {
                    return near ? "E · 俯看水中的身影" : "沿水面寻找下一处倒影";
                }
                if (Stage == StoryStage.Return)
                {
                    return near ? "E · 靠近树下的庄周，醒来" : "循着呼吸，回到老树下";
                }
                if (Stage == StoryStage.Reeds)
                {
                    return near ? "E · 停下来听风" : "沿水岸走向芦苇，听一听风";
                }
                if (Stage == StoryStage.Shore)
                {
                    return near ? "E · 看一眼水里的自己" : "走近岸边的月影";
                }
                if (Stage == StoryStage.Tree)
                {
                    return near ? "E · 倚树歇息" : "沿水岸走到老树下";
                }
                return near ? "E · 看看花旁的蝴蝶" : "醒后，走向树旁的花，再看一眼蝴蝶";
            }
        }

        public void Initialize(DreamGame owner)
        {
            game = owner;
            // If two nodes or cues share an id, the later one in the file overwrites the earlier.
            Script script = JsonUtility.FromJson<Script>(Resources.Load<TextAsset>("Text/Story").text);
            foreach (Node node in script.nodes) nodes[node.id] = node;
            foreach (Cue cue in script.cues) cues[cue.id] = cue;
        }

        /// <summary>
        /// Returns to the opening stage with no dialogue; it does not call Store.
        /// </summary>
        public void Reset()
        {
            Stage = StoryStage.Reeds;
            Step = NameChoice = MirrorChoice = FinalChoice = PageIndex = 0;
            TookLongWay = JournalOpen = false;
            Dialogue = null;
            completionDelay = 0f;
        }

        public void Restore(int stage, int step, int name, int mirror, int final, bool longWay)
        {
            // Saved values are clamped to the ordinal range 0 to 9, and Step is capped by the
            // stage's target count: Wind 7, Blossoms, Reflections and Linger 3, any other stage 0,
            // so a saved Step of 9 in Reflections becomes 3.
            Stage = (StoryStage)Mathf.Clamp(stage, 0, 9);
            int max = Stage == StoryStage.Wind ? 7 : (Stage == StoryStage.Blossoms || Stage == StoryStage.Reflections || Stage == StoryStage.Linger ? 3 : 0);
            Step = Mathf.Clamp(step, 0, max);
            // Any saved choice other than 1 becomes 0.
            NameChoice = name == 1 ? 1 : 0;
            MirrorChoice = mirror == 1 ? 1 : 0;
            FinalChoice = final == 1 ? 1 : 0;
            TookLongWay = longWay;
        }

        /// <summary>
        /// Ignores an empty id (PendingNode's value when no dialogue is open) or one missing from
        /// the script.
        /// </summary>
        public void RestoreDialogue(string id, int page)
        {
            if (string.IsNullOrEmpty(id) || !nodes.ContainsKey(id)) return;
            Open(id);
            // Open has already narrated page 0, so the saved page is clamped into range and
            // narrated again from its start.
            PageIndex = Mathf.Clamp(page, 0, Dialogue.pages.Length - 1);
            SpeakPage();
        }

        /// <summary>
        /// Every stage change resets Step and persists immediately.
        /// </summary>
        private void SetStage(StoryStage stage)
        {
            Stage = stage;
            Step = 0;
            game.Store();
        }

        public void EnterDream()
        {
            SetStage(StoryStage.Blossoms);
            Open("firstflight");
        }

        public void AfterWaking()
        {
            SetStage(StoryStage.AfterWaking);
            Open("awakened");
        }

        public bool TryInteract()
        {
            // Interaction is refused while a dialogue is open, movement is disabled, or the player
            // is beyond 4.5 units in the dream or 3 awake.
            if (Dialogue != null || !game.CanMove || Vector3.Distance(game.Player.transform.position, Objective) > (InDream ? 4.5f : 3f)) return false;
            if (Stage == StoryStage.Reeds) { Open("reeds"); return true; }
            if (Stage == StoryStage.Shore) { Open("shore"); return true; }
            if (Stage == StoryStage.Tree) { Open("tree"); return true; }
            if (Stage == StoryStage.Reflections)
            {
                // Step is incremented before Open so FocusScene aims at the mirror just reached:
                // at Step 0 mirrorfirst opens, Step becomes 1, and the camera uses Mirrors[0].
                string id = Step == 0 ? "mirrorfirst" : (Step == 1 ? "mirrorsecond" : "mirrorthird");
                Step++;
                Open(id);
                game.PlayChime();
                return true;
            }
            if (Stage == StoryStage.Return) { Open("return"); return true; }
            // The stage moves to Farewell before Open so FocusScene picks the farewell camera.
            if (Stage == StoryStage.AfterWaking) { SetStage(StoryStage.Farewell); Open("lastbutterfly"); return true; }
            return false;
        }

        public void Open(string id)
        {
            // A missing id throws from the dictionary indexer.
            Dialogue = nodes[id];
            PageIndex = 0;
            JournalOpen = false;
            // Player cruising stops and the phase switches to Dialogue; Advance or Choose later
            // restores Dream or Walking.
            game.Player.StopCruise();
            game.Phase = DreamPhase.Dialogue;
            FocusScene();
            SpeakPage();
            game.Store();
        }

        private void FocusScene()
        {
            if (Stage == StoryStage.Reflections)
            {
                // Aims 2.7 units below the mirror's position.
                game.Follow.Focus(Mirrors[Mathf.Clamp(Step - 1, 0, 2)] - Vector3.up * 2.7f, 0f, 58f, 6f);
            }
            else if (Stage == StoryStage.Shore)
            {
                game.Follow.Focus(new Vector3(-19f, 0.2f, -1f), -90f, 40f, 5f);
            }
            else if (Stage == StoryStage.Reeds)
            {
                game.Follow.Focus(Reeds + new Vector3(-1.5f, 0.7f, 0f), -25f, 18f, 5f);
            }
            else if (Stage == StoryStage.Farewell)
            {
                game.Follow.Focus(LastButterfly + Vector3.up * 0.6f, 0f, 22f, 5f);
            }
        }

        private void SpeakPage()
        {
            pageElapsed = 0f;
            game.Narrate(CurrentPage.voice);
            // Page length is the narration length plus 1.1 seconds, read right after Narrate so it
            // reflects the clip just started.
            pageDuration = game.NarrationDuration + 1.1f;
        }

        public void Advance()
        {
            if (Dialogue == null || game.Paused || Choosing) return;
            if (PageIndex < Dialogue.pages.Length - 1)
            {
                PageIndex++;
                SpeakPage();
                game.Store();
                return;
            }
            // The id is captured before Dialogue is cleared because the switch below needs it.
            string id = Dialogue.id;
            Dialogue = null;
            game.Follow.ClearFocus();
            game.StopNarration();
            // The phase is chosen from the stage as it was before the switch may change it.
            game.Phase = InDream ? DreamPhase.Dream : DreamPhase.Walking;
            // Node ids not listed here just close and leave the stage unchanged.
            switch (id)
            {
                case "reeds": SetStage(StoryStage.Shore); break;
                case "shore": SetStage(StoryStage.Tree); break;
                case "tree": game.StartSleep(); break;
                case "namefree":
                case "nameremember": SetStage(StoryStage.Reflections); break;
                case "questionperson":
                case "questionmoment":
                    SetStage(StoryStage.Wind);
                    SpeakCue("windstart");
                    break;
                case "linger":
                    SetStage(StoryStage.Linger);
                    break;
                case "return": game.StartWake(); break;
                case "endingcare":
                // Stage is set directly rather than through SetStage, so Step is kept; the Store
                // below persists it.
                case "endingopen": Stage = StoryStage.Complete; game.EndStory(); break;
            }
            game.Store();
        }

        public void Choose(int choice)
        {
            // Ignores input while paused, when no choice is offered, or when the index is outside
            // the node's choices.
            if (game.Paused || !Choosing || choice < 0 || choice >= Dialogue.choices.Length) return;
            string id = Dialogue.id;
            if (id == "nectar")
            {
                NameChoice = choice;
                Open(choice == 0 ? "namefree" : "nameremember");
            }
            else if (id == "mirrorthird")
            {
                MirrorChoice = choice;
                Open(choice == 0 ? "questionperson" : "questionmoment");
            }
            else if (id == "wind")
            {
                // Choice 1 is the long way through Linger's extra rings.
                TookLongWay = choice == 1;
                if (choice == 1)
                {
                    Open("linger");
                }
                else
                {
                    // Choice 0 closes the dialogue the same way Advance does and jumps straight to
                    // Return, skipping Linger.
                    Dialogue = null;
                    game.Follow.ClearFocus();
                    game.StopNarration();
                    game.Phase = DreamPhase.Dream;
                    SetStage(StoryStage.Return);
                }
            }
            else if (id == "lastbutterfly")
            {
                FinalChoice = choice;
                Open(choice == 0 ? "endingcare" : "endingopen");
            }
            // Runs for every accepted choice, after Open or SetStage have already stored.
            game.Store();
        }

        private void SpeakCue(string id)
        {
            game.Narrate(cues[id].voice);
        }

        private void Update()
        {
            // While paused neither the page timer nor objective checks run.
            if (game.Paused) return;
            if (Dialogue != null)
            {
                pageElapsed += Time.deltaTime;
                // Pages auto-advance when the timer runs out, except on a choice page.
                if (!Choosing && pageElapsed >= pageDuration) Advance();
                return;
            }
            // No world progress is checked while the player cannot move.
            if (!game.CanMove) return;
            // After the third blossom, waits completionDelay (that cue's narration plus 0.8
            // seconds) before opening nectar.
            if (Stage == StoryStage.Blossoms && Step == 3)
            {
                completionDelay -= Time.deltaTime;
                if (completionDelay <= 0f) Open("nectar");
                return;
            }
            if (Stage == StoryStage.Blossoms && Step < 3 && Vector3.Distance(game.Player.transform.position, Objective) < 1.65f)
            {
                // Post-increment builds the cue id from the old Step, giving bloom0, bloom1,
                // bloom2 for the three blossoms.
                SpeakCue("bloom" + Step++);
                game.PlayChime();
                completionDelay = game.NarrationDuration + 0.8f;
                game.Store();
            }
            else if ((Stage == StoryStage.Wind || Stage == StoryStage.Linger) && Vector3.Distance(game.Player.transform.position, Objective) < 2.7f)
            {
                Step++;
                game.PlayChime();
                game.Store();
                if (Stage == StoryStage.Wind)
                {
                    // The fourth ring plays a cue and the seventh opens the wind choice node.
                    if (Step == 4) SpeakCue("windcall");
                    if (Step == 7) Open("wind");
                }
                else if (Step == 3)
                {
                    SetStage(StoryStage.Return);
                    SpeakCue("lingerend");
                }
            }
        }

        /// <summary>
        /// Clears the journal flag and unpauses the game.
        /// </summary>
        public void CloseJournal()
        {
            JournalOpen = false;
            game.SetPaused(false);
        }

        /// <summary>
        /// The title follows FinalChoice; the text combines it with NameChoice for choice 0 and
        /// MirrorChoice for choice 1.
        /// </summary>
        public string EndingTitle => FinalChoice == 0 ? "梦蝶 · 带梦归来" : "梦蝶 · 让疑问留下";
        public string EndingText => FinalChoice == 0
            ? "你把另一种生命的感受带回了水岸。\n" + (NameChoice == 0 ? "曾经放下的名字，如今可以轻轻拾起。" : "那缕人的记忆，与蝶的自在一同留下。") + "\n醒后再看一朵花，也多了一种看见它的方式。"
            : "你没有替梦与醒判出胜负。\n" + (MirrorChoice == 0 ? "那个人的呼吸，仍与翅间的风彼此回响。" : "此刻的感受，与未解的疑问，可以同时留下。") + "\n明日再经过芦苇，或许还会想起今夜的风。";

        /// <summary>
        /// Serializable so JsonUtility can fill them; field names must match the JSON keys.
        /// </summary>
        [System.Serializable] public sealed class Page { public string speaker, text, voice; }
        [System.Serializable] public sealed class Node { public string id, title; public Page[] pages; public string[] choices; }
        [System.Serializable] private sealed class Cue { public string id, text, voice; }
        [System.Serializable] private sealed class Script { public Node[] nodes; public Cue[] cues; }
    }
}
