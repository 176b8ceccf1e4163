// Job 6: the dream's save and continue.
using UnityEngine;
using Xunit;
using Zhuangzi;

public class SaveTests {
	[Fact]
	public void ContinueResumesStageStepChoicesPositionAndOpenPage () {
		var game = Game.Start ();
		var at = new Vector3 (-19, 4, 28); // in flight beside the third reflection
		// The save starts in flight beside the third reflection. Progress made by the following
		// presses is what the next start must restore.
		game.BeginProgress ("{\"version\":2,\"stage\":4,\"step\":2,\"name\":1,\"position\":{\"x\":-19,\"y\":4,\"z\":28}}");
		Game.Press (KeyCode.E); // mirrorthird
		Game.Press (KeyCode.Return); // its choice page
		Game.Press (KeyCode.Alpha2); // questionmoment
		Game.Press (KeyCode.Return); // its second page
		// keepSave: true keeps the same PlayerPrefs folder, so the second game reads what the
		// first one stored.
		game = Game.Start (keepSave: true);
		Game.Click (180, 759); // the hub's "继续旅程" on the dream's card
		var s = game.Story;
		// Step 3 shows the third mirror counted. NameChoice comes from the save and MirrorChoice
		// from the Alpha2 press.
		Assert.Equal ((StoryStage.Reflections, 3, 1, 1), (s.Stage, s.Step, s.NameChoice, s.MirrorChoice));
		Assert.Equal (("questionmoment", 1, DreamPhase.Dialogue), (s.PendingNode, s.PageIndex, game.Phase));
		// The resumed position must equal the saved coordinates exactly.
		Assert.Equal (at, game.Player.transform.position);
		Assert.Contains (s.CurrentPage.text, Game.Screen);
	}

	[Fact]
	public void TheEndingDeletesTheSaveAndTheHubCallsTheDreamDone () {
		var game = Game.Start ();
		game.BeginProgress ("{\"version\":2,\"stage\":9,\"node\":\"lastbutterfly\",\"page\":1}");
		// A save exists right after BeginProgress, and reaching the ending must remove it.
		Assert.True (game.HasSave);
		Game.Press (KeyCode.Alpha1);
		Game.Press (KeyCode.Return);
		Game.Press (KeyCode.Return); // endingcare's last page
		Assert.Equal (DreamPhase.Ending, game.Phase);
		Assert.Contains (game.Story.EndingTitle, Game.Screen);
		Assert.False (game.HasSave);
		Game.Start (keepSave: true);
		// With no save left, the hub offers re-entering the story but not continuing the journey.
		Assert.Contains ("[再次走入故事]", Game.Screen);
		Assert.DoesNotContain ("[继续旅程]", Game.Screen);
	}

	[Fact]
	public void ResumeDistrustsCorruptOlderAndStrayingSaves () {
		var game = Game.Start ();
		var s = game.Story;
		// Truncated JSON falls back to a fresh start at the reeds, with the intro narration.
		game.BeginProgress ("{\"stage\":4,");
		Assert.Equal ((StoryStage.Reeds, DreamPhase.Walking), (s.Stage, game.Phase));
		Assert.True (game.Subtitles.IsNarration ("intro_voice"));
		// Before version 2 only the dream flag counts: back to the first blossom, choices cleared.
		game.BeginProgress ("{\"version\":1,\"phase\":1,\"stage\":6,\"step\":2,\"name\":1,\"node\":\"linger\",\"position\":{\"x\":1,\"y\":5,\"z\":1}}");
		// The older save's stage, step, name choice and node are dropped, and the butterfly starts
		// at DreamSpawn in Dream phase.
		Assert.Equal ((StoryStage.Blossoms, 0, 0, "", DreamPhase.Dream), (s.Stage, s.Step, s.NameChoice, s.PendingNode, game.Phase));
		Assert.Equal (DreamGame.DreamSpawn, game.Player.transform.position);
		game.BeginProgress ("{\"phase\":1,\"stage\":6,\"step\":2}"); // from before the version field
		Assert.Equal ((StoryStage.Blossoms, 0), (s.Stage, s.Step));
		// With phase 0 the stage goes back to Reeds whatever stage the save names.
		game.BeginProgress ("{\"version\":1,\"phase\":0,\"stage\":6}");
		Assert.Equal (StoryStage.Reeds, s.Stage);
		game.BeginProgress ("{\"version\":2,\"stage\":1,\"position\":{\"x\":40,\"y\":1,\"z\":0}}"); // x beyond 35
		// The out-of-range position is discarded whole, and the player starts at Spawn.
		Assert.Equal (DreamGame.Spawn, game.Player.transform.position);
	}

	[Fact]
	public void ResumeClampsWhatCouldIndexPastTheStory () {
		var game = Game.Start ();
		var s = game.Story;
		game.BeginProgress ("{\"version\":2,\"stage\":42,\"final\":7,\"node\":\"lastbutterfly\",\"page\":9}");
		// Stage 42 falls to Farewell, final 7 to 0, and page 9 to 1.
		Assert.Equal ((StoryStage.Farewell, 0, "lastbutterfly", 1), (s.Stage, s.FinalChoice, s.PendingNode, s.PageIndex));
		game.BeginProgress ("{\"version\":2,\"stage\":5,\"step\":99,\"node\":\"nosuchnode\"}");
		// Step 99 is cut to 7 and the unknown node is cleared, leaving the flight in Dream phase.
		Assert.Equal ((StoryStage.Wind, 7, "", DreamPhase.Dream), (s.Stage, s.Step, s.PendingNode, game.Phase));
	}
}
