// Job 5: the dream's journal (J), pause (Esc) and mute (M).
using System.Linq;
using UnityEngine;
using Xunit;
using Zhuangzi;

public class DreamMenuTests {
	/// <summary>
	/// Alpha4 on the hub enters the dream.
	/// </summary>
	static DreamGame Dream () { var game = Game.Start (); Game.Press (KeyCode.Alpha4); return game; }

	[Fact]
	public void JOpensTheJournalAsAPauseWithNoQuoteYetAmongTheReeds () {
		var game = Dream ();
		Game.Press (KeyCode.J);
		Assert.True (game.Story.JournalOpen && game.Paused);
		// The journal pauses by setting the time scale to 0.
		Assert.Equal (0, Time.timeScale);
		Assert.Contains ("梦中札记 · 回看原文", Game.Screen);
		// At the start no quote from the list is drawn yet.
		Assert.DoesNotContain (DreamGame.Quotes, q => Game.Screen.Contains (q));
		Game.Press (KeyCode.J);
		Assert.False (game.Story.JournalOpen || game.Paused);
		Assert.DoesNotContain ("梦中札记", Game.Screen);
	}

	[Fact]
	public void JournalQuotesUnlockWithTheStoryStage () {
		// Return (7): the first quote; after waking (8): three; farewell (9): all four.
		foreach (var (stage, open) in new[] { (7, 1), (8, 3), (9, 4) }) {
			var game = Game.Start ();
			// BeginProgress loads a version 2 save that places the dream directly at the given
			// stage.
			game.BeginProgress ("{\"version\":2,\"stage\":" + stage + "}");
			Game.Press (KeyCode.J);
			// Quote i must be drawn exactly when i is below the unlocked count.
			for (int i = 0; i < 4; i++) Assert.Equal (i < open, Game.Screen.Contains (DreamGame.Quotes[i]));
		}
	}

	[Fact]
	public void JournalWaitsOutTheDialogueAndEscapeClosesIt () {
		var game = Game.Start ();
		// While a dialogue node is open, J neither opens the journal nor pauses.
		game.BeginProgress ("{\"version\":2,\"node\":\"reeds\"}");
		Game.Press (KeyCode.J);
		Assert.False (game.Story.JournalOpen || game.Paused);
		// Empty progress begins again with no dialogue, so J opens the journal and Escape then
		// closes it.
		game.BeginProgress ("{}");
		Game.Press (KeyCode.J);
		Game.Press (KeyCode.Escape);
		Assert.False (game.Story.JournalOpen || game.Paused);
		Assert.Equal (1, Time.timeScale);
	}

	[Fact]
	public void EscapeStopsTimeNarrationAndCaptionsUntilPressedAgain () {
		var game = Dream ();
		string caption = game.Subtitles.Text;
		Assert.NotEmpty (caption);
		Assert.Contains (caption, Game.Screen);
		Game.Press (KeyCode.Escape);
		Assert.Equal (0, Time.timeScale);
		Assert.True (AudioListener.pause);
		// Narration time and game time are recorded so the pause can be shown to freeze both.
		float elapsed = game.Subtitles.Elapsed, time = Time.time;
		Game.Seconds (5); // longer than the whole narration
		Assert.Equal ((elapsed, time), (game.Subtitles.Elapsed, Time.time));
		Assert.Contains ("暂歇片刻", Game.Screen);
		// The caption is hidden while the pause menu shows and returns on resume.
		Assert.DoesNotContain (caption, Game.Screen);
		Game.Press (KeyCode.Escape);
		Assert.False (game.Paused || AudioListener.pause);
		Assert.Equal (1, Time.timeScale);
		Assert.True (game.NarrationPlaying);
		Assert.Contains (caption, Game.Screen);
	}

	[Fact]
	public void PausedDialogueHoldsItsPageAndRStartsOver () {
		var game = Game.Start ();
		game.BeginProgress ("{\"version\":2,\"stage\":1,\"node\":\"shore\"}");
		Game.Press (KeyCode.Escape);
		Game.Seconds (8); // unpaused, a page turns by itself after its narration and 1.1 s
		Game.Press (KeyCode.Return);
		// Return pressed during the pause did not turn the page, so the shore node is still on its
		// first page.
		Assert.Equal (("shore", 0), (game.Story.PendingNode, game.Story.PageIndex));
		Game.Press (KeyCode.R);
		Assert.False (game.Paused);
		// R restarts the dream at the reeds stage with no dialogue pending.
		Assert.Equal ((StoryStage.Reeds, ""), (game.Story.Stage, game.Story.PendingNode));
	}

	[Fact]
	public void MMutesAndTheSavedWalkRemembersIt () {
		var game = Dream ();
		Game.Press (KeyCode.M);
		Assert.True (game.Muted);
		Assert.Equal (0, AudioListener.volume);
		// Restarting with the save kept and continuing from the hub restores the mute.
		game = Game.Start (keepSave: true);
		Game.Click (180, 759); // the hub's "继续旅程" on the dream's card
		Assert.True (game.Muted);
		Assert.Equal (0, AudioListener.volume);
		Game.Press (KeyCode.M);
		Assert.False (game.Muted);
		// A second M unmutes and the volume returns to 1.
		Assert.Equal (1, AudioListener.volume);
	}
}
