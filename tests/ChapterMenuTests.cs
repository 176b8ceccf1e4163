// Job 8: a chapter's journal, pause menu, guidance, save and resume, next chapter; the hub's save and completion marks.
using UnityEngine;
using Xunit;
using Zhuangzi;

/// <summary>
/// These tests start the game through Game.Start and drive it only by simulated presses, clicks and
/// frame steps, then read the printed screen text and the ChapterGame state.
/// </summary>
public class ChapterMenuTests {
	// Canvas points of the buttons: the kun card's continue and the chapter pause menu's "回到章节".
	const float KunContinueX = 180, KunContinueY = 444, HubX = 800, HubY = 533;
	/// <summary>
	/// Splitting the screen text on the bracketed label gives one more piece than there are
	/// matches, so subtracting one counts the button's appearances; two matches give three pieces
	/// and a count of 2.
	/// </summary>
	static int Count (string label) => Game.Screen.Split ("[" + label + "]").Length - 1;

	[Fact]
	public void JOpensTheChapterJournalWithItsSourceAndQuote () {
		var game = Game.Start ();
		var c = game.Chapters;
		// Alpha1 opens the first chapter card from the hub, kun in the tests below.
		Game.Press (KeyCode.Alpha1);
		Game.Press (KeyCode.J);
		Assert.True (c.Journal && game.Paused);
		Assert.Contains ("旅程札记", Game.Screen);
		Assert.Contains (c.Data.source, Game.Screen);
		Assert.Contains (c.Data.quote, Game.Screen);
		// A second J closes the journal and lifts the pause; opening it again and pressing Escape
		// shows Escape also closes it instead of leaving the game paused.
		Game.Press (KeyCode.J);
		Assert.False (c.Journal || game.Paused);
		Game.Press (KeyCode.J);
		Game.Press (KeyCode.Escape);
		Assert.False (c.Journal || game.Paused);
	}

	[Fact]
	public void PauseMenuHoldsThePageRestartsMutesAndGoesBackToTheHub () {
		var game = Game.Start ();
		var c = game.Chapters;
		Game.Press (KeyCode.Alpha1);
		// Return turns the intro to its second page before the pause, so the page held afterwards
		// is index 1.
		Game.Press (KeyCode.Return);
		Game.Press (KeyCode.Escape);
		Assert.Contains ("暂歇片刻", Game.Screen);
		// Eight seconds under the pause must not turn the page, which the index still being 1
		// confirms.
		Game.Seconds (8);
		Assert.Equal (1, c.PageIndex);
		// R in the pause menu restarts the chapter unpaused at the first page of its intro node.
		Game.Press (KeyCode.R);
		Assert.False (game.Paused);
		Assert.Equal (("intro", 0), (c.CurrentNode.id, c.PageIndex));
		Game.Press (KeyCode.Escape);
		// M in the reopened pause menu mutes: the volume drops to 0 and the button shows the
		// restore-sound label.
		Game.Press (KeyCode.M);
		Assert.Equal (0, AudioListener.volume);
		Assert.Contains ("[恢复声音]", Game.Screen);
		// Leaving for the hub closes the chapter and also clears the pause.
		Game.Click (HubX, HubY);
		Assert.True (c.HubVisible);
		Assert.False (c.Active || game.Paused);
		Game.Click (KunContinueX, KunContinueY); // the mute was saved with the chapter
		Assert.True (game.Muted);
		Assert.Equal (0, AudioListener.volume);
	}

	[Fact]
	public void HHidesAndRestoresTheGuidance () {
		var game = Game.Start ();
		var c = game.Chapters;
		Game.Press (KeyCode.Alpha1);
		for (int i = 0; i < 3; i++) Game.Press (KeyCode.Return); // through the intro to the first visit
		// Stage 1 is the visit stage, whose objective label and H hint are drawn.
		Assert.Equal (1, c.Stage);
		Assert.Contains (c.ObjectiveLabel, Game.Screen);
		Assert.Contains ("H 隐藏指引", Game.Screen);
		// One H hides the objective, the stop counter and the hint itself together; a second H
		// brings the objective back.
		Game.Press (KeyCode.H);
		Assert.DoesNotContain (c.ObjectiveLabel, Game.Screen);
		Assert.DoesNotContain ("停留 · 1", Game.Screen);
		Assert.DoesNotContain ("H 隐藏指引", Game.Screen);
		Game.Press (KeyCode.H);
		Assert.Contains (c.ObjectiveLabel, Game.Screen);
	}

	[Fact]
	public void AChapterResumesFromItsOwnSaveAfterARestart () {
		var game = Game.Start ();
		var c = game.Chapters;
		Game.Press (KeyCode.Alpha1);
		for (int i = 0; i < 3; i++) Game.Press (KeyCode.Return);
		// One second of W swims the player forward; Escape then pauses so the position read next
		// is the one the save keeps.
		Game.Hold (KeyCode.W, 1);
		Game.Press (KeyCode.Escape);
		var at = c.PlayerPosition;
		Assert.True (Vector3.Distance (at, new Vector3 (0, -18, -90)) > 3); // swam away from the start
		// Returning to the hub writes the chapter save, and Game.Start with keepSave restarts
		// without wiping it.
		Game.Click (HubX, HubY);
		game = Game.Start (keepSave: true);
		c = game.Chapters;
		Assert.Equal ((1, 1), (Count ("继续旅程"), Count ("从头开始"))); // on kun's card only
		Game.Click (KunContinueX, KunContinueY);
		// The resume lands in stage 1 at step 0 with no dialogue node open and exactly at the
		// saved position.
		Assert.Equal (("kun", 1, 0), (c.Data.id, c.Stage, c.Step));
		Assert.Null (c.CurrentNode);
		Assert.Equal (at, c.PlayerPosition);
		Game.Press (KeyCode.Escape);
		Game.Click (HubX, HubY);
		// The start-over button sits 220 canvas points right of continue and reopens the intro
		// from stage 0.
		Game.Click (KunContinueX + 220, KunContinueY); // "从头开始"
		Assert.Equal ((0, "intro", 0), (c.Stage, c.CurrentNode.id, c.PageIndex));
	}

	[Fact]
	public void ResumeMovesAFinishedStageOnAndRejectsSavesItCannotTrust () {
		// Select with a JSON string loads that text as the chapter's save without going through
		// the hub.
		var c = Game.Start ().Chapters;
		c.Select ("kun", false, "{\"id\":\"kun\",\"stage\":1,\"step\":3}"); // saved as the last visit ended
		// A save at step 3 of stage 1 is treated as finished, so the chapter moves to stage 2 and
		// opens its turn choice.
		Assert.Equal ((2, "turn"), (c.Stage, c.CurrentNode.id));
		// A step of 99 in stage 3 counts as past the route, so the chapter moves to stage 4's
		// resolve node and keeps branch 1.
		c.Select ("kun", false, "{\"id\":\"kun\",\"stage\":3,\"step\":99,\"branch\":1}");
		Assert.Equal ((4, "resolve", 1), (c.Stage, c.CurrentNode.id, c.Branch));
		// A position far outside the chapter is not applied; the player stands at the chapter's
		// start point instead.
		c.Select ("kun", false, "{\"id\":\"kun\",\"stage\":1,\"position\":{\"x\":500,\"y\":0,\"z\":0}}");
		Assert.Equal (new Vector3 (0, -18, -90), c.PlayerPosition);
		// A save carrying another chapter's id and truncated JSON are both rejected, and the
		// chapter opens fresh at the stage 0 intro.
		foreach (string bad in new[] { "{\"id\":\"peng\",\"stage\":2}", "{\"id\":" }) {
			c.Select ("kun", false, bad);
			Assert.Equal ((0, "intro"), (c.Stage, c.CurrentNode.id));
		}
	}

	[Fact]
	public void AnEndedChapterIsMarkedDoneAndNextChapterFollowsTheHubOrder () {
		var game = Game.Start ();
		var c = game.Chapters;
		c.Select ("kun", false, "{\"id\":\"kun\",\"stage\":4}");
		Game.Press (KeyCode.Return);
		Game.Press (KeyCode.Alpha2);
		Game.Press (KeyCode.Return); // the second ending
		Assert.True (c.Ended);
		Assert.Contains (c.EndingTitle, Game.Screen);
		// Reaching an ending removes the chapter's save.
		Assert.False (c.HasSave ("kun"));
		// The next-chapter button opens the chapter after kun in hub order, transform, at its
		// intro.
		Game.Click (801, 711); // "下一章"
		Assert.Equal (("transform", "intro"), (c.Data.id, c.CurrentNode.id));
		Game.Press (KeyCode.Escape);
		Game.Click (HubX, HubY);
		Assert.Equal ((1, 1), (Count ("再次走入故事"), Count ("继续旅程"))); // kun done, transform saved
		// ding is played to an ending to show that after the last chapter in hub order the button
		// leads back to the hub.
		c.Select ("ding", false, "{\"id\":\"ding\",\"stage\":4}");
		Game.Press (KeyCode.Return);
		Game.Press (KeyCode.Alpha1);
		Game.Press (KeyCode.Return);
		Game.Click (801, 711); // after the last chapter comes the hub
		Assert.True (c.HubVisible);
	}
}
