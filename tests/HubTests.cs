/*
 * Checks that each hub key 1 to 6 hides the hub. The dream chapter starts walking, every other
 * chapter opens its data's first dialogue node, and narration plays in all six.
 */
using UnityEngine;
using Xunit;

public class HubTests {
	[Fact]
	public void KeysOneToSixOpenEachChapterFirstDialogue () {
		string[] ids = { "kun", "transform", "peng", "dream", "tree", "ding" };
		for (int i = 0; i < 6; i++) {
			var game = Game.Start ();
			Assert.Contains ("庄子 · 逍遥行", Game.Screen);
			Game.Press (KeyCode.Alpha1 + i);
			Game.Step (5);
			Assert.False (game.Chapters.HubVisible);
			if (ids[i] == "dream") Assert.Equal (Zhuangzi.DreamPhase.Walking, game.Phase);
			else { Assert.True (game.Chapters.Active); Assert.Equal (ids[i], game.Chapters.Data.id); Assert.NotNull (game.Chapters.CurrentNode); }
			Assert.True (game.NarrationPlaying);
		}
	}
}
