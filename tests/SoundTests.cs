// Job 9: themes, ambience, score phrases, ducking under narration, footsteps by surface, knife and contact sounds.
using System.Linq;
using UnityEngine;
using Xunit;
using Zhuangzi;

public class SoundTests {
	static AudioSource[] Sources (DreamGame game) => game.GetComponentsInChildren<AudioSource> ();
	static bool Playing (DreamGame game, string clip) => Sources (game).Any (s => s.isPlaying && s.clip?.name == clip);
	static int Played (DreamGame game, string prefix) => Sources (game).Count (s => s.clip != null && s.clip.name.StartsWith (prefix));

	[Fact]
	public void EachChapterBringsItsThemeAmbienceAndAlternatingScorePhrases () {
		DreamGame game = null;
		foreach (var (key, theme, ambience) in new[] { (KeyCode.Alpha1, "kun", "amb_water"), (KeyCode.Alpha5, "tree", "amb_leaves"), (KeyCode.Alpha6, "ding", "amb_room") }) {
			game = Game.Start ();
			Game.Press (key);
			Game.Seconds (.5f);
			Assert.Equal (theme, game.Sound.Theme);
			Assert.True (Playing (game, ambience));
			Assert.True (Playing (game, theme + "_a"));
		}
		// A phrase's length and a 4 s rest later, the other half of the theme follows.
		Game.Seconds (Sources (game).First (s => s.clip?.name == "ding_a").clip.length + 4);
		Assert.True (Playing (game, "ding_b"));
		game = Game.Start ();
		game.BeginProgress ("{\"version\":2,\"stage\":8}"); // awake after the dream: the tree's theme
		Assert.Equal ("tree", game.Sound.Theme);
	}

	[Fact]
	public void MusicAndAmbienceDuckUnderNarrationAndComeBackAfter () {
		var game = Game.Start ();
		Game.Press (KeyCode.Alpha4); // the walk opens with narration
		var ambience = Sources (game).Single (s => s.isPlaying && s.clip?.name == "amb_wind");
		Game.Seconds (1.5f);
		Assert.True (game.NarrationPlaying);
		Assert.Equal ((.055f, .16f), (game.Sound.MusicGain, game.Sound.AmbientGain));
		Assert.InRange (ambience.volume, .1f, .16f * .8f + 1e-4f);
		Game.Seconds (5);
		Assert.False (game.NarrationPlaying);
		Assert.Equal ((.2f, .4f), (game.Sound.MusicGain, game.Sound.AmbientGain));
		Assert.InRange (ambience.volume, .3f, .4f * .8f + 1e-4f);
	}

	[Fact]
	public void FootstepsSoundTheGroundUnderfoot () {
		// Soil on the dream's shore, stone on the tree chapter's old path, wood in the ding yard.
		foreach (var (key, surface) in new[] { (KeyCode.Alpha4, "step_soil"), (KeyCode.Alpha5, "step_stone"), (KeyCode.Alpha6, "step_wood") }) {
			var game = Game.Start ();
			Game.Press (key);
			while (game.Chapters.CurrentNode != null) Game.Press (KeyCode.Return); // a chapter's intro
			Game.Hold (KeyCode.W, 3);
			Assert.True (Played (game, surface) > 0, surface);
		}
	}

	[Fact]
	public void TheKnifeSoundsAtMostEveryFifthOfASecondAndHoldsOffContactSounds () {
		var game = Game.Start ();
		var c = game.Chapters;
		c.Select ("ding", false, "{\"id\":\"ding\",\"stage\":3,\"tracing\":true}");
		Game.Hold (KeyCode.E, 1); // the blade follows the seam
		Assert.InRange (Played (game, "knife"), 3, 6);
		game.Sound.Contact ("cloth", c.PlayerPosition); // within 0.7 s of the knife: silent
		Game.Seconds (.8f);
		game.Sound.Contact ("cloth", c.PlayerPosition);
		game.Sound.Contact ("cloth", c.PlayerPosition);
		Assert.Equal (1, Played (game, "cloth"));
		Game.Hold (KeyCode.UpArrow, .5f); // off the seam the wood resists
		Assert.True (c.TraceMistakes > 0);
		Assert.True (Played (game, "wood_resist") > 0);
	}
}
