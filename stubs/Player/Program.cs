// Stand-in of the Unity player: it builds what the scene would hold (one GameObject with DreamGame on it) and
// runs the engine stand-in's frame loop, exiting with the code given to Application.Quit. No game logic here.
using UnityEngine;

static class Program {
	static int Main () {
		new GameObject ("DreamGame").AddComponent<Zhuangzi.DreamGame> ();
		return Engine.Run ();
	}
}
