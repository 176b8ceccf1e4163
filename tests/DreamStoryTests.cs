// Jobs 2–4: the dream's prologue on the shore, the flight and the waking.
using System;
using UnityEngine;
using Xunit;
using Zhuangzi;

public class DreamStoryTests {
	/// <summary>
	/// Drops the vertical part of a camera axis and renormalises it, so Walk measures ahead and
	/// side on the ground plane even while the follow camera pitches.
	/// </summary>
	static Vector3 Flat (Vector3 v) { v.y = 0; return v.normalized; }

	/// <summary>Walks by WASD toward a point, judged from the follow camera, until within reach.</summary>
	static void Walk (DreamGame game, Vector3 goal, float reach = 2.4f) {
		// Each frame projects the remaining flat offset onto the camera's flattened forward and
		// right axes, and holds W/S or D/A only where that projection passes 0.3. A goal 1 unit
		// ahead and 0.2 to the right therefore presses W alone. On the frame the player comes
		// within reach, every key is set up and the condition returns true, and the walk fails
		// after 20 s of game time.
		Game.Until (() => {
			Vector3 to = goal - game.Player.transform.position; to.y = 0;
			bool there = to.magnitude < reach;
			float ahead = Vector3.Dot (to, Flat (game.Follow.transform.forward)), side = Vector3.Dot (to, Flat (game.Follow.transform.right));
			Input.SetKey (KeyCode.W, !there && ahead > .3f); Input.SetKey (KeyCode.S, !there && ahead < -.3f);
			Input.SetKey (KeyCode.D, !there && side > .3f); Input.SetKey (KeyCode.A, !there && side < -.3f);
			return there;
		}, 20, "walking to " + goal);
		// One more frame lets the keys released by the final check take effect before the caller
		// presses anything.
		Game.Step ();
	}

	/// <summary>Flies as a player steering by the view: the view turned to the goal (DreamCamera.Aim, as DreamCheck steers), W held, until done.</summary>
	static void Fly (DreamGame game, Vector3 goal, Func<bool> done, string what) {
		// W stays held for the whole flight while the lambda re-aims the view at the goal before
		// each check, so the butterfly is steered only through the camera's facing.
		Input.SetKey (KeyCode.W, true);
		Game.Until (() => { game.Follow.Aim (goal - game.Player.transform.position); return done (); }, 20, what);
		// Releasing W and stepping once more leaves the player idle before the caller's next
		// assertion.
		Input.SetKey (KeyCode.W, false);
		Game.Step ();
	}
	/// <summary>
	/// The flight ends inside 3.5 units of the goal, a wider reach than Walk's 2.4.
	/// </summary>
	static void FlyNear (DreamGame game, Vector3 goal, float reach = 3.5f) =>
		Fly (game, goal, () => Vector3.Distance (game.Player.transform.position, goal) < reach, "flying to " + goal);

	/// <summary>Presses Return through the open dialogue's pages, stopping at a choice.</summary>
	static void Read (DreamGame game) {
		// Each Press costs two frames. The loop stops as soon as the dialogue closes or a choice
		// page shows, so the caller can answer with a number key. The cap of eight presses bounds
		// the loop.
		for (int i = 0; i < 8 && game.Story.Dialogue != null && !game.Story.Choosing; i++) Game.Press (KeyCode.Return);
	}

	// Job 2: the prologue on the shore.
	[Fact]
	public void ThePrologueWalksJumpsListensThreeTimesAndFallsAsleepIntoTheDream () {
		var game = Game.Start ();
		// Alpha4 is the hub's fourth chapter key, which opens the dream on the shore.
		Game.Press (KeyCode.Alpha4);
		var s = game.Story;
		var start = game.Player.transform.position;
		// One second of W must carry the player 3 to 4 units along +z, so the start is expected to
		// face +z.
		Game.Hold (KeyCode.W, 1);
		Assert.InRange (game.Player.transform.position.z - start.z, 3, 4);
		float ground = game.Player.transform.position.y, peak = ground;
		// Space is held for a single frame, then 80 frames (about 1.33 s) track the highest y. The
		// jump must peak 0.9 to 1.3 above the ground and land back within 0.05 of it.
		Input.SetKey (KeyCode.Space, true); Game.Step (); Input.SetKey (KeyCode.Space, false);
		for (int i = 0; i < 80; i++) { Game.Step (); peak = Math.Max (peak, game.Player.transform.position.y); }
		Assert.InRange (peak - ground, .9f, 1.3f);
		Assert.InRange (game.Player.transform.position.y - ground, -.05f, .05f);

		Walk (game, DreamStory.Reeds);
		Assert.Contains ("E · 停下来听风", Game.Screen);
		// E at the reeds opens the reeds node on page 0 and switches the phase to Dialogue, and
		// that page's text must be on screen.
		Game.Press (KeyCode.E);
		Assert.Equal (("reeds", 0, DreamPhase.Dialogue), (s.PendingNode, s.PageIndex, game.Phase));
		Assert.Contains (s.CurrentPage.text, Game.Screen);
		// Page 0 must still show after the narration plus 0.9 s and must have turned 0.4 s later.
		// This pins the automatic turn to between NarrationDuration + 0.9 and + 1.3 s.
		Game.Seconds (game.NarrationDuration + .9f);
		Assert.Equal (0, s.PageIndex);
		Game.Seconds (.4f); // the voiced page turns by itself 1.1 s after its narration
		Assert.Equal (1, s.PageIndex);
		Assert.True (game.Subtitles.IsNarration (s.CurrentPage.voice));
		// From page 1 on, Return turns pages by hand. Closing the reeds dialogue advances the
		// stage to Shore and hands control back to walking.
		Game.Press (KeyCode.Return);
		Assert.Equal (2, s.PageIndex);
		Game.Press (KeyCode.Return);
		Assert.Equal ((StoryStage.Shore, DreamPhase.Walking), (s.Stage, game.Phase));

		// The shore and the tree are visited in turn. Each E opens its node and Read finishes it,
		// but the tree's dialogue ends in FallingAsleep instead of Walking.
		Walk (game, DreamStory.Shore);
		Game.Press (KeyCode.E);
		Assert.Equal ("shore", s.PendingNode);
		Read (game);
		Assert.Equal (StoryStage.Tree, s.Stage);
		Walk (game, DreamGame.Rest);
		Game.Press (KeyCode.E);
		Assert.Equal ("tree", s.PendingNode);
		Read (game);
		Assert.Equal (DreamPhase.FallingAsleep, game.Phase);
		Assert.Contains ("入 梦", Game.Screen);
		// The transition must still be running half a second before SleepDuration. A further 0.6
		// s, taking the total past that duration, must find the dream begun on the firstflight
		// dialogue at the Blossoms stage.
		Game.Seconds (DreamTransition.SleepDuration - .5f);
		Assert.True (game.IsTransition);
		Game.Seconds (.6f);
		Assert.Equal ((StoryStage.Blossoms, "firstflight", DreamPhase.Dialogue), (s.Stage, s.PendingNode, game.Phase));
		Assert.True (game.Scholar.activeSelf && game.Butterfly.gameObject.activeSelf);
		Assert.NotEqual (game.Player.transform, game.Scholar.transform.parent); // the sleeper stays under the tree
		Read (game);
		Assert.True (game.IsDream);
	}

	[Fact]
	public void EncountersOpenOnlyInTurnAndWithinReach () {
		var game = Game.Start ();
		Game.Press (KeyCode.Alpha4);
		Game.Press (KeyCode.E); // far from the reeds
		Walk (game, DreamGame.Rest); // the tree comes last
		Game.Press (KeyCode.E);
		// Neither E press opened a node: the first was too far from the reeds and the tree was out
		// of turn. So the phase stays Walking, PendingNode stays empty, the stage stays Reeds, and
		// the hint still points to the reeds.
		Assert.Equal ((DreamPhase.Walking, "", StoryStage.Reeds), (game.Phase, game.Story.PendingNode, game.Story.Stage));
		Assert.Contains ("沿水岸走向芦苇，听一听风", Game.Screen);
	}

	// Job 3: the flight.
	[Fact]
	public void TheFlightClimbsAndDivesWithTheViewCruisesAndPassesBlossomsMirrorsAndWindGates () {
		var game = Game.Start ();
		game.BeginProgress ("{\"version\":2,\"stage\":3,\"position\":{\"x\":-2,\"y\":11.5,\"z\":-2}}"); // where the sleep cinematic leaves the butterfly
		var s = game.Story;
		var p = game.Player.transform;
		Vector3 before = p.position;
		Input.SetKey (KeyCode.UpArrow, true);
		// UpArrow tilts the view until its forward y exceeds 0.55, about 33° above level, with up
		// to 3 s allowed.
		Game.Until (() => game.Follow.transform.forward.y > .55f, 3, "the view to look up");
		Input.SetKey (KeyCode.UpArrow, false);
		Game.Hold (KeyCode.W, 1);
		Vector3 climb = p.position - before;
		// One second of W along the raised view must gain over 3 units of height and over 2 across
		// the ground, so flight follows the pitch instead of staying level.
		Assert.True (climb.y > 3 && new Vector2 (climb.x, climb.z).magnitude > 2, "W climbs along the view: " + climb);
		Input.SetKey (KeyCode.DownArrow, true);
		Game.Until (() => game.Follow.transform.forward.y < -.55f, 3, "the view to look down");
		Input.SetKey (KeyCode.DownArrow, false);
		before = p.position;
		Game.Hold (KeyCode.W, 1);
		Assert.True (before.y - p.position.y > 3);
		// Levelling the view on +z before Tab lets the cruise distance be read off z alone.
		game.Follow.Aim (Vector3.forward);
		before = p.position;
		Game.Press (KeyCode.Tab);
		Game.Seconds (1);
		Assert.True (game.Player.AutoCruise);
		Assert.InRange (p.position.z - before.z, 3.9f, 4.5f); // 4.2 units a second, no key held
		// A second Tab ends the cruise. With no key held the position must then stay exactly the
		// same for half a second.
		Game.Press (KeyCode.Tab);
		before = p.position;
		Game.Seconds (.5f);
		Assert.Equal (before, p.position);

		for (int i = 0; i < 3; i++) {
			// Blossoms count in order. Fly waits for Step to pass i, so blossom 0 is done when
			// Step reaches 1, and each passing must voice the cue numbered after that blossom.
			Fly (game, DreamStory.Blossoms[i], () => s.Step > i, "blossom " + i);
			Assert.True (game.Subtitles.IsNarration ("story_cue_bloom" + i));
		}
		// After the third blossom the nectar node opens without any key, within 6 s.
		Game.Until (() => s.PendingNode == "nectar", 6, "the name choice");
		Read (game);
		Game.Press (KeyCode.Return); // a choice page waits for a choice
		Assert.True (s.Choosing);
		// Alpha2 answers with the second option, which is stored as NameChoice 1.
		Game.Press (KeyCode.Alpha2);
		Assert.Equal (("nameremember", 1), (s.PendingNode, s.NameChoice));
		Read (game);
		Assert.Equal (StoryStage.Reflections, s.Stage);

		string[] mirrors = { "mirrorfirst", "mirrorsecond", "mirrorthird" };
		for (int i = 0; i < 3; i++) {
			// Each reflection is approached in flight and opened with E, and the nodes must open
			// as mirrorfirst, mirrorsecond, mirrorthird in that order.
			FlyNear (game, DreamStory.Mirrors[i]);
			Assert.Contains ("E · 俯看水中的身影", Game.Screen);
			Game.Press (KeyCode.E);
			Assert.Equal (mirrors[i], s.PendingNode);
			Read (game);
		}
		// Read stopped at the third mirror's choice page, and Alpha1 records MirrorChoice 0.
		Game.Press (KeyCode.Alpha1);
		Assert.Equal (("questionperson", 0), (s.PendingNode, s.MirrorChoice));
		Read (game);
		Assert.Equal ((StoryStage.Wind, DreamPhase.Dream), (s.Stage, game.Phase));
		Assert.True (game.Subtitles.IsNarration ("story_cue_windstart"));

		for (int i = 0; i < 7; i++) {
			// All seven gates are flown in order. After the fourth gate (i == 3), the call cue
			// must be narrating.
			Fly (game, DreamStory.Winds[i], () => s.Step > i, "wind gate " + i);
			if (i == 3) Assert.True (game.Subtitles.IsNarration ("story_cue_windcall")); // the call from afar, midway
		}
		// The seventh gate opens the wind node, whose pages end at a choice.
		Assert.Equal ("wind", s.PendingNode);
		Read (game);
		Assert.True (s.Choosing);
	}

	[Fact]
	public void AGateCountsOnlyInItsTurn () {
		var game = Game.Start ();
		game.BeginProgress ("{\"version\":2,\"stage\":5,\"position\":{\"x\":-14,\"y\":7,\"z\":18}}");
		var s = game.Story;
		game.Player.Teleport (DreamStory.Winds[3]); // a later gate
		Game.Seconds (.3f);
		// A gate reached out of turn leaves Step at 0.
		Assert.Equal (0, s.Step);
		game.Player.Teleport (DreamStory.Winds[0]);
		Game.Seconds (.5f); // lingering in a gate counts it once
		Assert.Equal (1, s.Step);
		game.Player.Teleport (DreamStory.Winds[2]); // skipping the second
		Game.Seconds (.3f);
		// Step stays at 1 and the HUD still counts 1 of 7.
		Assert.Equal ((StoryStage.Wind, 1), (s.Stage, s.Step));
		Assert.Contains ("穿过下一道风痕  ·  1 / 7", Game.Screen);
	}

	[Fact]
	public void TheWindChoiceReturnsAtOnceOrAddsThreeGates () {
		// The save sits on page 1 of the wind node with all 7 gates passed, so a number key
		// answers the choice straight after loading.
		const string windChoice = "{\"version\":2,\"stage\":5,\"step\":7,\"node\":\"wind\",\"page\":1,\"position\":{\"x\":-14,\"y\":26,\"z\":33}}";
		var game = Game.Start ();
		game.BeginProgress (windChoice);
		// Alpha1 returns at once: no node opens, TookLongWay stays false, and the objective
		// becomes the dream tree.
		Game.Press (KeyCode.Alpha1);
		var s = game.Story;
		Assert.Equal ((StoryStage.Return, DreamPhase.Dream, "", false), (s.Stage, game.Phase, s.PendingNode, s.TookLongWay));
		Assert.Equal (DreamStory.DreamTree, s.Objective);

		// A fresh game loads the same save to take the other option.
		game = Game.Start ();
		game.BeginProgress (windChoice);
		s = game.Story;
		Game.Press (KeyCode.Alpha2);
		Assert.Equal ("linger", s.PendingNode);
		Read (game);
		Assert.Equal ((StoryStage.Linger, 0, true), (s.Stage, s.Step, s.TookLongWay));
		// Of the three extra gates, the first two only raise Step. The third leaves Linger for
		// Return and voices the linger-end cue.
		for (int i = 0; i < 2; i++) {
			Fly (game, DreamStory.ExtraWinds[i], () => s.Step > i, "extra gate " + i);
			Assert.Equal (StoryStage.Linger, s.Stage);
		}
		Fly (game, DreamStory.ExtraWinds[2], () => s.Stage != StoryStage.Linger, "the last extra gate");
		Assert.Equal ((StoryStage.Return, DreamPhase.Dream), (s.Stage, game.Phase));
		Assert.True (game.Subtitles.IsNarration ("story_cue_lingerend"));
	}

	// Job 4: waking.
	[Fact]
	public void WakingReturnsToTheSleeperWalksToTheLastButterflyEndsAndRStartsClean () {
		var game = Game.Start ();
		game.BeginProgress ("{\"version\":2,\"stage\":7,\"name\":1,\"position\":{\"x\":-2,\"y\":11.5,\"z\":-2}}"); // called back to the tree
		var s = game.Story;
		// Flying within 3.5 units of the dream tree brings up the waking prompt.
		FlyNear (game, DreamStory.DreamTree);
		Assert.Contains ("E · 靠近树下的庄周，醒来", Game.Screen);
		Game.Press (KeyCode.E);
		Assert.Equal ("return", s.PendingNode);
		Read (game);
		Assert.Equal (DreamPhase.Awakening, game.Phase);
		Assert.Contains ("梦 醒", Game.Screen);
		// After WakeDuration the player stands exactly at Rest, the scholar is parented to the
		// player again, and the butterfly is hidden.
		Game.Seconds (DreamTransition.WakeDuration);
		Assert.Equal ((StoryStage.AfterWaking, "awakened", DreamPhase.Dialogue), (s.Stage, s.PendingNode, game.Phase));
		Assert.Equal (DreamGame.Rest, game.Player.transform.position);
		Assert.Equal (game.Player.transform, game.Scholar.transform.parent); // he is himself again
		Assert.False (game.Butterfly.gameObject.activeSelf);
		Read (game);
		Assert.Equal (DreamPhase.Walking, game.Phase);

		Walk (game, DreamStory.LastButterfly);
		Assert.Contains ("E · 看看花旁的蝴蝶", Game.Screen);
		Game.Press (KeyCode.E);
		Assert.Equal ((StoryStage.Farewell, "lastbutterfly"), (s.Stage, s.PendingNode));
		Read (game);
		// Alpha1 takes the first farewell option. With name 1 from the save, the ending text must
		// quote the line tied to the name choice.
		Game.Press (KeyCode.Alpha1);
		Read (game);
		Assert.Equal (DreamPhase.Ending, game.Phase);
		Assert.Contains (s.EndingTitle, Game.Screen);
		Assert.Contains ("那缕人的记忆", Game.Screen); // the name kept in the dream

		// R clears every choice and the pending node back to their start values, returns the
		// player to Spawn, and replays the intro narration.
		Game.Press (KeyCode.R);
		Assert.Equal ((StoryStage.Reeds, 0, 0, 0, DreamPhase.Walking, ""), (s.Stage, s.NameChoice, s.MirrorChoice, s.FinalChoice, game.Phase, s.PendingNode));
		Assert.Equal (DreamGame.Spawn, game.Player.transform.position);
		Assert.True (game.Subtitles.IsNarration ("intro_voice"));
	}

	[Fact]
	public void EachEndingRemembersItsOwnEarlierChoice () {
		// Carrying the dream back speaks of the name choice; leaving the question open, of the mirror choice.
		foreach (var (name, mirror, key, line) in new[] {
			(0, 1, KeyCode.Alpha1, "曾经放下的名字"), (1, 0, KeyCode.Alpha1, "那缕人的记忆"),
			(1, 0, KeyCode.Alpha2, "那个人的呼吸"), (0, 1, KeyCode.Alpha2, "此刻的感受") }) {
			// Each case loads a save on page 1 of the last butterfly node so the choice is already
			// showing. The key picks the ending title, and the saved name and mirror choices
			// decide the remembered line.
			var game = Game.Start ();
			game.BeginProgress ("{\"version\":2,\"stage\":9,\"name\":" + name + ",\"mirror\":" + mirror + ",\"node\":\"lastbutterfly\",\"page\":1}");
			Game.Press (key);
			Read (game);
			Assert.Equal (DreamPhase.Ending, game.Phase);
			Assert.Contains (key == KeyCode.Alpha1 ? "梦蝶 · 带梦归来" : "梦蝶 · 让疑问留下", Game.Screen);
			Assert.Contains (line, Game.Screen);
		}
	}

	[Fact]
	public void PauseHoldsTheSleepCinematicAndRLeavesNoTraceOfIt () {
		var game = Game.Start ();
		// The full scale is captured before the cinematic can shrink the butterfly.
		var fullSize = game.Butterfly.localScale;
		game.BeginProgress ("{\"version\":2,\"stage\":2,\"node\":\"tree\",\"page\":1,\"position\":{\"x\":-6,\"y\":0.7,\"z\":5}}");
		// Return finishes the tree dialogue's last page, which starts the sleep cinematic.
		Game.Press (KeyCode.Return);
		Game.Seconds (4); // the butterfly has risen from the sleeper's side, still small
		Assert.True (game.Butterfly.gameObject.activeSelf && game.Butterfly.localScale.x < fullSize.x);
		// Escape pauses the game, and Elapsed must stay exactly equal over 2 s of stepped frames.
		Game.Press (KeyCode.Escape);
		float elapsed = game.Cinematic.Elapsed;
		Game.Seconds (2);
		Assert.Equal (elapsed, game.Cinematic.Elapsed);
		Game.Press (KeyCode.R);
		// R pressed while paused and mid-cinematic must end the cinematic, put the story back at
		// the reeds, and leave Time.timeScale at 1.
		Assert.Equal ((DreamPhase.Walking, StoryStage.Reeds, false, 1f), (game.Phase, game.Story.Stage, game.Cinematic.Active, Time.timeScale));
		Assert.False (game.Butterfly.gameObject.activeSelf);
		Assert.Equal (fullSize, game.Butterfly.localScale);
		Assert.Equal (game.Player.transform, game.Scholar.transform.parent);
		// No root object named after the glow may survive the restart.
		Assert.DoesNotContain (UnityEngine.SceneManagement.SceneManager.GetActiveScene ().GetRootGameObjects (), o => o.name == "梦的微光");
		Game.Seconds (DreamTransition.SleepDuration); // the dream does not begin after all
		Assert.Equal ((DreamPhase.Walking, StoryStage.Reeds), (game.Phase, game.Story.Stage));
		var start = game.Player.transform.position;
		Game.Hold (KeyCode.W, 1);
		Assert.True (game.Player.transform.position.z - start.z > 3, "walks again");
	}
}
