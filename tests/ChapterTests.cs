// Job 7: the five chapters from intro to both endings, and the rules their mechanics rest on.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Zhuangzi;

/// <summary>
/// Chapters are played with the same input as a player, through helpers that read pages, steer to
/// points and play both endings from one checkpoint.
/// </summary>
public class ChapterTests {
	static ChapterGame Open (int key) {
		var c = Game.Start ().Chapters;
		// Digit key codes are consecutive, so Alpha0 plus the number gives that digit's key on the
		// hub.
		Game.Press (KeyCode.Alpha0 + key);
		return c;
	}
	/// <summary>Returns through the pages until the node closes or a choice waits.</summary>
	static void Read (ChapterGame c) { for (int i = 0; i < 12 && c.CurrentNode != null && !c.Choosing; i++) Game.Press (KeyCode.Return); }
	/// <summary>Sets the player down short of a point (as the game's own check does), then goes on by W with the view
	/// on it until within reach or the point is taken.</summary>
	static void Approach (ChapterGame c, Vector3 point, float lead, float reach) {
		// The step is read first so the loop also stops when the game takes the point, which can
		// happen before the distance test passes.
		int step = c.Step;
		// Vector3.back is (0, 0, -1), so the player is set lead units toward negative z from the
		// point.
		c.Teleport (point + Vector3.back * lead);
		Input.SetKey (KeyCode.W, true);
		// Unless flying, the height difference is dropped so both the steering and the reach test
		// work on the ground plane.
		Game.Until (() => { Vector3 d = point - c.PlayerPosition; if (!c.Flying) d.y = 0; c.Aim (d); return d.magnitude < reach || c.Step != step; }, 8, "reaching " + point);
		Input.SetKey (KeyCode.W, false);
		// One more frame lets the game see W released before the caller goes on.
		Game.Step ();
	}
	/// <summary>Intro, then E at each of the three stops, up to the turn's choice.</summary>
	static void Visits (ChapterGame c) {
		Read (c);
		Assert.Equal (1, c.Stage);
		for (int i = 0; i < 3; i++) {
			// Flight uses a longer lead and reach, 12 and 6, than the 2.5 and 2 used for swimming
			// or walking.
			Approach (c, c.Objective, c.Flying ? 12 : 2.5f, c.Flying ? 6 : 2);
			Assert.Contains ("E · 停下，感受这一处世界", Game.Screen);
			Game.Press (KeyCode.E);
			// Each stop opens its own node, visit0 to visit2 in order.
			Assert.Equal ("visit" + i, c.CurrentNode.id);
			Read (c);
		}
		// After the third visit, stage 2 opens the turn node and waits on a choice.
		Assert.Equal ((2, "turn", true), (c.Stage, c.CurrentNode.id, c.Choosing));
	}
	/// <summary>Flies or swims through each gate of the route in order.</summary>
	static void Gates (ChapterGame c) {
		for (int i = 0; i < c.Route.Length; i++) {
			// A reach of 0 is never met by distance, so each approach ends only when passing the
			// gate raises the step to i + 1.
			Approach (c, c.Route[i], 15, 0);
			Assert.Equal (i + 1, c.Step);
			Read (c);
		}
	}
	/// <summary>From the resolve choice, key 1 and (from the same point) key 2 give the two endings, both remembering
	/// the first choice.</summary>
	static void BothEndings (ChapterGame c) {
		Read (c);
		Assert.Equal ((4, "resolve", true), (c.Stage, c.CurrentNode.id, c.Choosing));
		// The progress JSON at the resolve choice is the checkpoint for both endings; the
		// remembered line uses the first text of the first choice when the branch is 0 and the
		// second otherwise.
		string checkpoint = c.ProgressJson (), remembered = "你记得：" + (c.Branch == 0 ? c.Data.choices[0].first : c.Data.choices[0].second);
		var titles = new List<string> ();
		foreach (var key in new[] { KeyCode.Alpha1, KeyCode.Alpha2 }) {
			// Reloading the checkpoint before each key makes the second ending start from the same
			// choice, not from the first ending.
			c.Select (c.Data.id, false, checkpoint);
			Game.Press (key);
			Read (c);
			Assert.True (c.Ended);
			Assert.Contains (c.EndingTitle, Game.Screen);
			Assert.Contains (remembered, Game.Screen);
			titles.Add (c.EndingTitle);
		}
		// The endings come in the chapter data's order, key 1 giving the first title.
		Assert.Equal (c.Data.endings.Select (e => e.title), titles);
	}

	[Fact]
	public void KunSwimsToItsStopsAndThroughTheDeepRouteToBothEndings () {
		var c = Open (1);
		Assert.True (c.Swimming);
		Visits (c);
		Game.Press (KeyCode.Alpha2); // down into the dark
		Read (c);
		Assert.Equal ((3, 1), (c.Stage, c.Branch));
		// On the deep branch the first and third gates sit at these depths.
		Assert.Equal ((-43f, -45f), (c.Route[0].y, c.Route[2].y));
		Gates (c);
		BothEndings (c);
	}

	[Fact]
	public void TransformChangesTheKunIntoAPengThatFliesItsRouteToBothEndings () {
		var c = Open (2);
		Visits (c);
		Game.Press (KeyCode.Alpha1);
		Read (c);
		Assert.True (c.Morphing);
		// The change then runs by itself, up to the 13 seconds allowed here.
		Game.Until (() => !c.Morphing, 13, "the change");
		Assert.Equal ((3, 0), (c.Stage, c.Step));
		// After the change the kun body is hidden and the peng is shown and flying.
		Assert.False (c.Swimming || c.World.Kun.gameObject.activeSelf);
		Assert.True (c.Flying && c.World.Peng.gameObject.activeSelf);
		Gates (c);
		BothEndings (c);
	}

	[Fact]
	public void TheChangeTakesTwelveUnpausedSecondsAndLiftsTheBodyOutOfTheSea () {
		var c = Game.Start ().Chapters;
		// A stage 2 save at height -12 gives a known starting height for the lift measured below.
		c.Select ("transform", false, "{\"id\":\"transform\",\"stage\":2,\"position\":{\"x\":0,\"y\":-12,\"z\":-90}}");
		Read (c);
		Game.Press (KeyCode.Alpha2);
		Read (c);
		float frames = 1; // the frame that closed the branch
		// Frames are counted so that frames times Game.Frame gives the unpaused time of the
		// change; 360 run before the pause.
		for (; frames < 360; frames++) Game.Step ();
		// Escape held for one frame pauses; ten paused seconds must leave the change running and
		// the body where it was.
		Input.SetKey (KeyCode.Escape, true);
		Game.Step ();
		Input.SetKey (KeyCode.Escape, false);
		var held = c.PlayerPosition;
		Game.Seconds (10);
		Assert.True (c.Morphing);
		Assert.Equal (held, c.PlayerPosition);
		Input.SetKey (KeyCode.Escape, true);
		// Escape pressed again unpauses on the first step; counting runs until the change ends,
		// and the unpaused total must be twelve seconds within 0.05.
		for (; c.Morphing; frames++) { Game.Step (); Input.SetKey (KeyCode.Escape, false); }
		Assert.InRange (frames * Game.Frame, 11.95f, 12.05f);
		// The body ends 28 units above its start, at -12 + 28 = 16, to three decimals.
		Assert.Equal (-12 + 28, c.PlayerPosition.y, 3);
		Assert.Equal (3, c.Stage);
		var sky = RenderSettings.fogColor;
		// Continuing with true and no JSON after the change keeps the sky's fog colour.
		c.Select ("transform", true); // continued after the change: still in the clouds
		Assert.Equal (sky, RenderSettings.fogColor);
	}

	[Fact]
	public void PengFliesTheLowerRouteThroughSevenGatesToBothEndings () {
		var c = Open (3);
		Visits (c);
		// Each gate's height lowered by 35 is what the lower branch is expected to give.
		var high = c.Route.Select (p => p.y - 35).ToArray ();
		Game.Press (KeyCode.Alpha2); // close to the earth
		Read (c);
		Assert.Equal ((3, 1), (c.Stage, c.Branch));
		Assert.Equal (high, c.Route.Select (p => p.y));
		Gates (c);
		BothEndings (c);
	}

	[Fact]
	public void ALowerRouteSaveResumesOnTheLowerRoute () {
		var c = Game.Start ().Chapters;
		c.Select ("peng", false, "{\"id\":\"peng\",\"stage\":3,\"step\":2,\"branch\":1}");
		// Step 2 and branch 1 survive the resume, and the first and seventh gates sit at 91 and
		// 130 lowered by 35, that is 56 and 95.
		Assert.Equal ((2, 91 - 35f, 130 - 35f), (c.Step, c.Route[0].y, c.Route[6].y));
	}

	[Fact]
	public void PengGlidesFasterAtLittleCostAndUpdraftsRestoreAndLiftIt () {
		var c = Game.Start ().Chapters;
		c.Select ("peng", false, "{\"id\":\"peng\",\"stage\":3,\"wing\":0.5,\"position\":{\"x\":100,\"y\":20,\"z\":-200}}");
		(float speed, float wing, float rise, string screen) Fly (bool glide) {
			// Wing strength and height are read before the second of flight so the result is a
			// change, not a level.
			float wing = c.WingStrength, y = c.PlayerPosition.y;
			Input.SetKey (KeyCode.LeftShift, glide);
			Input.SetKey (KeyCode.W, true);
			Game.Seconds (1);
			var r = (c.Velocity.magnitude, c.WingStrength - wing, c.PlayerPosition.y - y, Game.Screen);
			Input.SetKey (KeyCode.W, false);
			Input.SetKey (KeyCode.LeftShift, false);
			// The keys are released and half a second passes before the next measurement.
			Game.Seconds (.5f);
			return r;
		}
		// A level view makes the glide's rise measurable against zero.
		c.SetView (0, 0);
		var flap = Fly (false);
		Assert.InRange (flap.speed, 19, 20); // 15..24 by wing strength
		var glide = Fly (true);
		Assert.Contains ("展翼滑翔", glide.screen);
		// Gliding reaches 28.5 to 29 while costing between 0.005 and 0.01 wing strength over the
		// second.
		Assert.InRange (glide.speed, 28.5f, 29);
		Assert.InRange (glide.wing, -.01f, -.005f);
		Assert.Equal (0, glide.rise, 2);
		c.Teleport (c.Route[0] + Vector3.down * 20); // under the first gate's wind
		Game.Seconds (2);
		// Two seconds in the updraft bring the wing strength from about 0.5 to above 0.95.
		Assert.True (c.WingStrength > .95f);
		Assert.Contains ("风正托着你", Game.Screen);
		c.SetView (90, 0);
		Assert.True (Fly (true).rise > 1);
	}

	[Fact]
	public void TreeSeatsThreeWalkingGuestsInTheShadeAndRestsBeforeBothEndings () {
		var c = Open (5);
		Visits (c);
		Game.Press (KeyCode.Alpha1);
		Read (c);
		// These three seats are the ones each guest is later checked against.
		var seats = new[] { new Vector3 (-10, 0, 37), new Vector3 (-4, 0, 42), new Vector3 (10, 0, 37) };
		var starts = c.World.Guests.Select (g => g.position).ToArray ();
		for (int i = 0; i < 3; i++) {
			// E at each guest's spot starts planning shade; E again one step behind the chosen
			// seat places it.
			Approach (c, c.Route[i], 2.5f, 2);
			Game.Press (KeyCode.E);
			Assert.True (c.PlanningShade);
			Approach (c, seats[i] + Vector3.back * 1.1f, 2, .2f);
			Game.Press (KeyCode.E);
			Assert.False (c.PlanningShade);
			// Each accepted seat raises the step, adds a seat and opens cue0 to cue2 in turn.
			Assert.Equal ((i + 1, i + 1), (c.Step, c.Seats.Count));
			Assert.Equal ("cue" + i, c.CurrentNode.id);
			Read (c);
		}
		Assert.True (c.Resting);
		Assert.Contains ("在树荫下歇一会儿", Game.Screen);
		float rested = 0;
		// Only frames after all guests have arrived are added, so the rest before stage 4 measures
		// about eight seconds.
		Game.Until (() => { if (c.World.GuestsArrived) rested += Game.Frame; return c.Stage == 4; }, 60, "the guests and the rest");
		Assert.InRange (rested, 7.95f, 8.1f);
		for (int i = 0; i < 3; i++) {
			Vector3 g = c.World.Guests[i].position, s = c.Seats[i];
			// Each guest must sit within 0.4 of its seat on the ground plane and be more than 10
			// from where it started, so it walked there.
			Assert.True (new Vector2 (g.x - s.x, g.z - s.z).magnitude < .4f, "guest " + i + " at " + g + ", seat " + s);
			Assert.True (Vector3.Distance (g, starts[i]) > 10);
		}
		BothEndings (c);
	}

	[Fact]
	public void AShadeSeatIsRefusedInTheSunAndTooCloseToAnother () {
		var c = Game.Start ().Chapters;
		c.Select ("tree", false, "{\"id\":\"tree\",\"stage\":3,\"step\":1,\"planningShade\":true,\"position\":{\"x\":0,\"y\":1,\"z\":-19}}");
		// Each spot is refused while planning stays open and the step and seat count stay at 1.
		foreach (var spot in new[] { new Vector3 (0, 0, 46), new Vector3 (-9, 0, 38) }) {
			Approach (c, spot + Vector3.back * 1.1f, 2, .2f);
			Game.Press (KeyCode.E);
			Assert.True (c.PlanningShade);
			Assert.Equal ((1, 1), (c.Step, c.Seats.Count));
		}
	}

	[Fact]
	public void DingTracesThreeSeamsAndTheOxComesApartBeforeBothEndings () {
		var c = Open (6);
		Visits (c);
		Game.Press (KeyCode.Alpha1);
		Read (c);
		var ox = c.World.Ox;
		for (int i = 0; i < 3; i++) {
			Approach (c, c.Route[i], 2.5f, 2);
			Game.Press (KeyCode.E);
			Assert.True (c.Tracing);
			// The seam counter shows the seam's place among the three, counted from 1.
			Assert.Contains ("循隙 · " + (i + 1) + " / 3", Game.Screen);
			// Holding E lets the knife follow the seam to its end with no mistakes.
			Input.SetKey (KeyCode.E, true);
			Game.Until (() => !c.Tracing, 15, "seam " + i);
			Input.SetKey (KeyCode.E, false);
			Assert.Equal ((i + 1, 0), (c.Step, c.TraceMistakes));
			Read (c);
		}
		Game.Seconds (3);
		for (int i = 0; i < 9; i++) {
			// Three seconds after the last seam the nine pieces stand in a grid in the ox's local
			// space: x is (i % 3 - 1) * 5 and z is 9 + i / 3 * 4, so piece 5 stands at (5, 0, 13).
			var stand = ox.TransformPoint (new Vector3 ((i % 3 - 1) * 5, 0, 9 + i / 3 * 4));
			Assert.True (Vector3.Distance (c.World.Pieces[i].position, stand) < .2f, "piece " + i + " at " + c.World.Pieces[i].position);
		}
		BothEndings (c);
	}

	[Fact]
	public void InSolidWoodTheKnifeIsRefusedAndTheSeamKeepsItsProgress () {
		var c = Game.Start ().Chapters;
		// A save in stage 3 resumes mid-trace at path index 20.
		c.Select ("ding", false, "{\"id\":\"ding\",\"stage\":3,\"tracing\":true,\"traceIndex\":20}");
		Assert.Equal ((true, 20), (c.Tracing, c.TraceIndex));
		// Up arrow for a second pushes into solid wood: the index stays 20, mistakes are counted
		// and the knife is held within 0.048 of point 20.
		Game.Hold (KeyCode.UpArrow, 1);
		Assert.Equal (20, c.TraceIndex);
		Assert.True (c.TraceMistakes > 0);
		Assert.True (Vector2.Distance (c.Knife, c.TracePath[20]) < .048f);
		// Holding E follows the seam past index 30 but not to its end, so the step is still 0.
		Game.Hold (KeyCode.E, 1);
		Assert.True (c.TraceIndex > 30);
		Assert.Equal (0, c.Step);
		// Held in solid wood after leaving the seam, the knife counts one mistake, not one a frame.
		int mistakes = c.TraceMistakes;
		// A point 0.03 below the current path point is still accepted; each of the three moves to
		// the origin is refused.
		Assert.True (c.TraceTo (c.TracePath[c.TraceIndex] + new Vector2 (0, -.03f)));
		for (int i = 0; i < 3; i++) Assert.False (c.TraceTo (Vector2.zero));
		Assert.Equal (mistakes + 1, c.TraceMistakes);
	}
}
