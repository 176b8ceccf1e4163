/*
 * Draws the chapter interface with Unity's immediate-mode GUI and supplies the movement, collision
 * and input helpers the chapters rely on. ChapterHud reads the chapter controller's state on every
 * OnGUI call. It lays everything out on a fixed 1600 by 900 canvas that is scaled and centred into
 * the real screen, and it draws exactly one screen per frame in a fixed priority order.
 * ChapterPhysics holds static capsule, ray and sphere queries that ignore triggers and the
 * player's own colliders; they are used for spawning, flying and camera placement. ChapterPush and
 * ChapterWalker are per-object components, and ChapterTestInput forwards key events to an external
 * python3 process over standard input.
 */
using UnityEngine;

namespace Zhuangzi {
public sealed class ChapterHud : MonoBehaviour {
	ChapterGame c;
	DreamGame game;
	GUIStyle text;
	GUIStyle small;
	GUIStyle title;
	GUIStyle button;
	float scale;
	Vector2 offset;
	/// <summary>
	/// Mouse position in canvas coordinates (top-left origin); it is refreshed only on frames where
	/// the HUD actually draws.
	/// </summary>
	public static Vector2 Pointer;
	void Awake () {
		game = DreamGame.Instance;
		// Chapters may not exist yet here, so OnGUI fetches it again while it is still null.
		c = game.Chapters;
	}
	/// <summary>
	/// Builds the styles once, on the first drawn frame, because GUI.skin can only be read inside
	/// OnGUI; the text style being non-null marks the others as ready too.
	/// </summary>
	void Setup () {
		if (text != null) return;
		var f = Resources.Load<Font> ("Fonts/Interface");
		text = new GUIStyle (GUI.skin.label) { font = f, fontSize = 25, wordWrap = true, normal = { textColor = DreamWorld.Hex ("F0EBDF") } };
		small = new GUIStyle (text) { fontSize = 19 };
		small.normal.textColor = DreamWorld.Hex ("C0CFCD");
		title = new GUIStyle (text) { font = Resources.Load<Font> ("Fonts/Literary"), fontSize = 46 };
		button = new GUIStyle (GUI.skin.button) { font = f, fontSize = 22, wordWrap = true, alignment = TextAnchor.MiddleCenter, padding = new RectOffset (12, 12, 8, 8) };
		button.normal.textColor = DreamWorld.Hex ("EFE9D7");
	}
	/// <summary>
	/// Tints the white texture to a dark translucent colour, then restores GUI.color so later
	/// controls are not tinted.
	/// </summary>
	void Panel (Rect r, float alpha = .87f) {
		Color old = GUI.color;
		GUI.color = new Color (.035f, .065f, .076f, alpha);
		GUI.DrawTexture (r, Texture2D.whiteTexture);
		GUI.color = old;
	}
	bool Button (Rect r, string label) {
		return GUI.Button (r, label, button);
	}
	void OnGUI () {
		if (c == null) c = game.Chapters;
		// Nothing is drawn unless a chapter is active or the chapter hub is showing.
		if (!c || (!c.Active && !c.HubVisible)) return;
		Setup ();
		// Uniform letterbox scale. For 1920x1200 the scale is min(1.2, 1.333) = 1.2, so offset.y =
		// (1200 - 1080) / 2 = 60 and offset.x = 0.
		scale = Mathf.Min (Screen.width / 1600f, Screen.height / 900f);
		offset = new Vector2 ((Screen.width - 1600 * scale) / 2f, (Screen.height - 900 * scale) / 2f);
		// Input.mousePosition has a bottom-left origin, so y is flipped before the offset is
		// removed and the scale divided out.
		Pointer = new Vector2 ((Input.mousePosition.x - offset.x) / scale,
			(Screen.height - Input.mousePosition.y - offset.y) / scale);
		Matrix4x4 old = GUI.matrix;
		GUI.matrix = Matrix4x4.TRS (new Vector3 (offset.x, offset.y), Quaternion.identity, Vector3.one * scale);
		// Priority order is hub, journal, pause, ending, trace, dialogue, play. The journal is
		// tested before pause, so it still shows while the game is paused.
		if (c.HubVisible) Hub ();
		else if (c.Journal) Journal ();
		else if (game.Paused) Pause ();
		else if (c.Ended) Ending ();
		else if (c.Tracing) Trace ();
		else if (c.CurrentNode != null) Dialogue ();
		else Play ();
		GUI.matrix = old;
	}
	void Hub () {
		Panel (new Rect (0, 0, 1600, 900), .73f);
		GUI.Label (new Rect (65, 35, 980, 75), "庄子 · 逍遥行", title);
		GUI.Label (new Rect (70, 112, 1460, 42), "六段可以亲自经过的故事。借不同的身体与动作，看见更宽的天地。", text);
		// The three arrays are matched by index. The ids key the cover textures, save checks and
		// chapter selection.
		string[] ids = { "kun", "transform", "peng", "dream", "tree", "ding" }, names = {
			"北冥之鲲", "鲲化为鹏", "鹏举九万里", "庄周梦蝶", "大树之下", "庖丁 · 游刃有余" }, desc = {
			"潜入深海，感受大与小", "穿过升流，展开新的双翼", "借风远行，看见各自的天地", "忘记名字，又在醒后看见自己", "走进树荫，让生命自在生长", "沿着间隙行刀，懂得停与藏" };
		for (int i = 0; i < 6; i++) {
			// Three columns and two rows. For example, i = 4 gives x = 65 + 505 = 570 and y = 190
			// + 315 = 505.
			float x = 65 + i % 3 * 505, y = 190 + i / 3 * 315;
			Rect r = new Rect (x, y, 455, 284);
			var tex = Resources.Load<Texture2D> ("Chapters/Covers/" + ids[i]);
			if (tex) GUI.DrawTexture (r, tex, ScaleMode.ScaleToFit);
			Panel (new Rect (x, y + 138, 455, 146), .85f);
			GUI.Label (new Rect (x + 18, y + 147, 420, 42), (i + 1) + " · " + names[i], text);
			GUI.Label (new Rect (x + 18, y + 193, 420, 33), desc[i], small);
			// With a save present there are two buttons, resume (true) and restart (false).
			// Otherwise one button always starts fresh, and only its label depends on completion.
			if (c.HasSave (ids[i])) {
				if (Button (new Rect (x + 18, y + 233, 194, 42), "继续旅程")) c.Select (ids[i], true);
				if (Button (new Rect (x + 234, y + 233, 201, 42), "从头开始")) c.Select (ids[i], false);
			} else if (Button (new Rect (x + 18, y + 233, 417, 42), c.Completed (ids[i]) ? "再次走入故事" : "走入故事")) c.Select (ids[i], false);
		}
		GUI.Label (new Rect (70, 846, 1450, 32), "数字 1–6 选择章节 · 每章独立存档 · 配音与字幕可暂停 · 札记另列《庄子》原文", small);
	}
	void Header () {
		if (c.HideGuidance) return;
		Panel (new Rect (30, 25, 790, 92), .45f);
		// Stage is clamped to 0–4, so only the first five act names are ever used.
		GUI.Label (new Rect (51, 36, 740, 38), c.Data.title + " · " + c.Data.acts[Mathf.Clamp (c.Stage, 0, 4)], text);
		GUI.Label (new Rect (51, 78, 740, 29), c.ObjectiveLabel, small);
	}
	void Play () {
		Header ();
		// The hint is chosen by priority: morphing, resting, shade planning, then stage 1 (close
		// within 10 units when flying, 3 on foot), then flying, then the chapter id.
		string hint = c.Morphing ? "水散成雾，鳍边展开为羽毛。" :
			c.Resting ? "在树荫下歇一会儿，听一听叶声。" :
			c.PlanningShade ? "在树荫里选一处空地，按 E 铺席；给别人也留一点位置。" :
			c.Stage == 1 ? (Vector3.Distance (c.PlayerPosition, c.Objective) < (c.Flying ? 10 : 3) ? "E · 停下，感受这一处世界" : "循着光，走近下一处停留地点") :
			c.Flying ? "穿过下一道水光或风痕" : c.Data.id == "ding" ? "走近木牛，按 E 开始循隙" : "靠近旅人，按 E 请他走进树荫";
		if (!c.HideGuidance) {
			Panel (new Rect (315, 778, 970, 66), .5f);
			GUI.Label (new Rect (340, 790, 920, 46), hint, new GUIStyle (text) { alignment = TextAnchor.MiddleCenter });
		}
		// The marker count is capped at 3 in stage 1 and at the route length otherwise; with Step
		// 4 and a 3-point route it reads 3.
		if (!c.HideGuidance && !c.Morphing && !c.Resting && !c.PlanningShade)
			Marker (c.Objective, c.Stage == 1 ? "停留 · " + Mathf.Min (c.Step + 1, 3) : "下一处 · " + Mathf.Min (c.Step + 1, c.Route.Length));
		if (!c.HideGuidance) GUI.Label (new Rect (35, 856, 1530, 35), c.Flying ? "W 沿视角前行 · 方向键 / 左键看四周 · Shift 展翼借风 · Tab 自动前行 · H 隐藏指引" :
			"WASD 行走 · 空格跳跃 · E 交互 · 左键转镜头 · J 原文 · H 隐藏指引", small);
		// The wind message takes precedence over the glide message. Otherwise WingStrength is
		// shown as a rounded percentage, so 0.456 becomes 46%.
		if (c.Flying && !c.Swimming && !c.HideGuidance)
			GUI.Label (new Rect (1160, 100, 400, 50), c.WindSupport > 0.4f ? "风正托着你 · 展翼可恢复余力" : c.Gliding ? "展翼滑翔 · 寻找上升的风" : "展翼余力 · " + Mathf.RoundToInt (c.WingStrength * 100) + "%", small);
		if (c.AutoCruise) GUI.Label (new Rect (1110, 38, 450, 40), "自动前行中 · Tab 停下", small);
		Caption (game.Subtitles.Text, 680, true);
	}
	void Dialogue () {
		Header ();
		Panel (new Rect (235, 615, 1130, 219), .9f);
		GUI.Label (new Rect (275, 629, 1020, 33), c.CurrentPage.speaker + " · 剧情演绎", small);
		Caption (c.CurrentPage.text, 674, false);
		if (c.Choosing) {
			// The node id "turn" uses the first choice pair; every other node uses the second.
			var pair = c.Data.choices[c.CurrentNode.id == "turn" ? 0 : 1];
			if (Button (new Rect (275, 765, 510, 53), "1 · " + pair.first)) c.Choose (0);
			if (Button (new Rect (815, 765, 510, 53), "2 · " + pair.second)) c.Choose (1);
		} else if (Button (new Rect (650, 765, 300, 53), "继续  ↵")) c.Advance ();
		GUI.Label (new Rect (250, 856, 1250, 32), c.Choosing ? "选择会被故事记住。这里没有标准答案。" :
			"旁白自动讲述 · 回车可提前继续 · Esc 暂停 · 札记中的引文另标原文", small);
	}
	/// <summary>
	/// Skips null or empty text. The panel is optional because Dialogue draws its own larger panel
	/// behind the caption.
	/// </summary>
	void Caption (string value, float y, bool panel = true) {
		if (string.IsNullOrEmpty (value)) return;
		if (panel) Panel (new Rect (245, y - 3, 1110, 77), .86f);
		GUI.Label (new Rect (272, y + 4, 1056, 70), value, new GUIStyle (text) { alignment = TextAnchor.MiddleCenter });
	}
	void Marker (Vector3 point, string label) {
		// Projects the world point into canvas space. If the point is behind the camera or outside
		// the 140–1460 by 160–615 box, it is pinned to an edge with a direction prefix.
		Vector3 sp = Camera.main.WorldToScreenPoint (point);
		float x = (sp.x - offset.x) / scale, y = (Screen.height - sp.y - offset.y) / scale;
		if (sp.z < 0 || x < 140 || x > 1460 || y < 160 || y > 615) {
			Vector2 edge = new Vector2 (x - 800, y - 450);
			// Points behind the camera project mirrored, so the direction is flipped to point the
			// right way.
			if (sp.z < 0) edge = -edge;
			// A direction too small to be meaningful falls back to the left so the scaling below
			// stays defined.
			if (edge.sqrMagnitude < 1) edge = Vector2.left;
			// Scales the direction from the centre (800, 450) until it meets a 650 by 165
			// half-extent box. Edge (1000, 100) gives limits 0.65 and 1.65, so the result is
			// (1450, 515).
			float limit = Mathf.Min (650 / Mathf.Max (.01f, Mathf.Abs (edge.x)),
				165 / Mathf.Max (.01f, Mathf.Abs (edge.y)));
			x = 800 + edge.x * limit;
			y = 450 + edge.y * limit;
			// The prefix follows the dominant axis of the direction, unless the point is behind
			// the camera.
			label = (sp.z < 0 ? "身后 · " : Mathf.Abs (edge.x) > Mathf.Abs (edge.y) ? edge.x < 0 ? "左侧 · " : "右侧 · " :
				edge.y < 0 ? "上方 · " : "下方 · ") + label;
		}
		Panel (new Rect (x - 120, y - 23, 240, 45), .72f);
		GUI.Label (new Rect (x - 117, y - 20, 234, 42), label, new GUIStyle (small) { alignment = TextAnchor.MiddleCenter });
	}
	void Line (Vector2 a, Vector2 b, float width, Color color) {
		Matrix4x4 old = GUI.matrix;
		Color oldColor = GUI.color;
		GUI.color = color;
		// RotateAroundPivot needs a screen-space pivot, so a is passed through the current scaled
		// matrix. The rectangle then runs from a along x for the segment length.
		GUIUtility.RotateAroundPivot (Mathf.Atan2 (b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, GUI.matrix.MultiplyPoint3x4 (a));
		GUI.DrawTexture (new Rect (a.x, a.y - width * .5f, Vector2.Distance (a, b), width), Texture2D.whiteTexture);
		GUI.matrix = old;
		GUI.color = oldColor;
	}
	void Trace () {
		Header ();
		// Draws 95 segments between consecutive TracePath points, so indices 0–95 are read. Each
		// point maps into the ox's local space: x spreads along z over 5.2 units starting from
		// -2.5, and y descends 2.1 units from 1.1.
		for (int i = 0; i < 95; i++) {
			Vector3 w0 = c.World.Ox.TransformPoint (new Vector3 (1.45f, 1.1f - c.TracePath[i].y * 2.1f, -2.5f + c.TracePath[i].x * 5.2f));
			Vector3 w1 = c.World.Ox.TransformPoint (new Vector3 (1.45f, 1.1f - c.TracePath[i + 1].y * 2.1f, -2.5f + c.TracePath[i + 1].x * 5.2f));
			Vector3 a = Camera.main.WorldToScreenPoint (w0), b = Camera.main.WorldToScreenPoint (w1);
			// A segment is drawn only when both ends are in front of the camera. Segments before
			// TraceIndex are thicker and use the travelled colour.
			if (a.z > 0 && b.z > 0) Line (new Vector2 ((a.x - offset.x) / scale, (Screen.height - a.y - offset.y) / scale),
				new Vector2 ((b.x - offset.x) / scale, (Screen.height - b.y - offset.y) / scale),
				i < c.TraceIndex ? 3 : 2, i < c.TraceIndex ? DreamWorld.Hex ("E2CF9F") : DreamWorld.Hex ("72A3A0"));
		}
		Panel (new Rect (315, 762, 970, 82), .7f);
		GUI.Label (new Rect (345, 775, 920, 63), "循隙 · " + (c.Step + 1) + " / 3  ·  刀锋正在木牛的接缝中移动\n"
			+ "方向键微调刀尖；按住 E 顺隙缓行。碰到实处就停下，进度保留。", small);
	}
	void Journal () {
		Panel (new Rect (0, 0, 1600, 900), .35f); Panel (new Rect (260, 100, 1080, 690), .95f);
		GUI.Label (new Rect (315, 141, 970, 70), "旅程札记", title);
		GUI.Label (new Rect (315, 235, 970, 60), c.Data.source + " · 原文", text);
		GUI.Label (new Rect (315, 330, 970, 210), c.Data.quote, new GUIStyle (title) { fontSize = 32 });
		GUI.Label (new Rect (315, 570, 970, 83), "游戏中的对话与选择为剧情演绎。" +
			(c.Data.id == "ding" ? "木牛是练习装置，属于游戏改编。" : "每种身体的体验，是通往原文的一种路径。"), small);
		// Closing the journal clears the flag and unpauses in the same click.
		if (Button (new Rect (645, 696, 310, 55), "回到旅程 · J")) {
			c.Journal = false;
			game.SetPaused (false);
		}
	}
	void Ending () {
		Panel (new Rect (250, 124, 1100, 665), .91f);
		GUI.Label (new Rect (315, 166, 965, 85), c.EndingTitle, title);
		GUI.Label (new Rect (315, 279, 960, 200), c.EndingText, text);
		GUI.Label (new Rect (315, 500, 960, 100), c.Data.quote, new GUIStyle (small) { fontSize = 23 });
		if (Button (new Rect (315, 682, 285, 58), "再走一程 · R")) c.Select (c.Data.id, false);
		if (Button (new Rect (659, 682, 285, 58), "下一章")) c.NextChapter ();
		if (Button (new Rect (1000, 682, 285, 58), "回到章节")) c.Hub ();
	}
	void Pause () {
		Panel (new Rect (0, 0, 1600, 900), .3f); Panel (new Rect (555, 135, 490, 645), .95f);
		GUI.Label (new Rect (610, 175, 390, 65), "暂歇片刻", title);
		if (Button (new Rect (610, 272, 380, 55), "继续旅程")) game.SetPaused (false);
		if (Button (new Rect (610, 350, 380, 55), "重新开始 · R")) c.Select (c.Data.id, false);
		if (Button (new Rect (610, 428, 380, 55), game.Muted ? "恢复声音" : "静音")) game.ToggleMute ();
		if (Button (new Rect (610, 506, 380, 55), "回到章节")) c.Hub ();
		// Store runs before Quit so the chapter's progress is written out.
		if (Button (new Rect (610, 584, 380, 55), "退出游戏")) {
			c.Store ();
			Application.Quit ();
		}
		GUI.Label (new Rect (610, 682, 380, 57), "此章的路线、选择与对话会独立保存。", small);
	}
}
public static class ChapterPhysics {
	/// <summary>
	/// Shapes the player's capsule. minMoveDistance 0 keeps very small moves from being dropped.
	/// </summary>
	public static void Configure (CharacterController motor) {
		motor.height = 1.8f;
		motor.center = Vector3.up * .92f;
		motor.radius = .3f;
		motor.skinWidth = .025f;
		motor.stepOffset = .24f;
		motor.slopeLimit = 45;
		motor.minMoveDistance = 0;
	}
	/// <summary>
	/// The player's colliders, including those on child objects, never count as obstacles.
	/// </summary>
	static bool Own (Collider c, Transform player) {
		return c.transform == player || c.transform.IsChildOf (player);
	}
	/// <summary>
	/// Tests a capsule from 0.34 to 1.5 above the feet with radius 0.29. Any non-trigger collider
	/// that is not the player's makes the spot blocked.
	/// </summary>
	public static bool Clear (Vector3 feet, Transform player) {
		foreach (var c in Physics.OverlapCapsule (feet + Vector3.up * .34f, feet + Vector3.up * 1.5f, .29f,
			~0, QueryTriggerInteraction.Ignore))
			if (!Own (c, player)) return false;
		return true;
	}
	/// <summary>
	/// SyncTransforms makes the queries see transforms moved this frame. The search then tries 8
	/// rings of radius 1–8 at 12 points each, 30° apart, dropping each point onto the first ground
	/// hit within 14 units from 8 above, or using fallbackY if nothing is hit.
	/// </summary>
	public static Vector3 SafeSpawn (Vector3 desired, Transform player, float fallbackY) {
		Physics.SyncTransforms ();
		if (Clear (desired, player)) return desired;
		for (int ring = 1; ring < 9; ring++)
		for (int i = 0; i < 12; i++) {
			float angle = i * Mathf.PI * 2f / 12;
			Vector3 p = desired + new Vector3 (Mathf.Cos (angle) * ring, 0, Mathf.Sin (angle) * ring);
			RaycastHit hit;
			if (Physics.Raycast (p + Vector3.up * 8f, Vector3.down, out hit, 14f, ~0, QueryTriggerInteraction.Ignore))
				p.y = hit.point.y + .035f; else p.y = fallbackY;
			if (Clear (p, player)) return p;
		}
		// If no candidate is clear, the spawn is simply raised 3 units above the desired point.
		return desired + Vector3.up * 3f;
	}
	/// <summary>
	/// Casts a capsule whose ends lie half units either side of p along the axis, and keeps the
	/// nearest hit that is not the player's. The extra 0.04 lets contact be found slightly beyond
	/// the move.
	/// </summary>
	static bool Sweep (Vector3 p, Vector3 axis, float half, float radius, Vector3 direction,
		float length, Transform own, out RaycastHit nearest) {
		nearest = default (RaycastHit);
		float remaining = length + .04f;
		bool found = false;
		RaycastHit[] hits = Physics.CapsuleCastAll (p + axis * half, p - axis * half, radius,
			direction, remaining, ~0, QueryTriggerInteraction.Ignore);
		foreach (RaycastHit h in hits) {
			// Hits at or beyond the current nearest distance are skipped, so the last stored hit
			// is the closest one.
			if (Own (h.collider, own) || h.distance >= remaining) continue;
			nearest = h;
			remaining = h.distance;
			found = true;
		}
		return found;
	}
	/// <summary>
	/// Slides a flying or swimming body for up to four passes. Each pass moves to 0.035 short of
	/// the nearest hit and carries the remaining motion along the hit surface; blocked is true if
	/// any pass hits.
	/// </summary>
	public static Vector3 Fly (Vector3 position, Quaternion rotation, Vector3 movement, bool swimming, Transform player, out bool blocked,
		bool butterfly = false, float hullScale = 1f) {
		blocked = false;
		Vector3 forward = rotation * Vector3.forward, right = rotation * Vector3.right;
		for (int pass = 0; pass < 4 && movement.sqrMagnitude > .000001f; pass++) {
			float distance = movement.magnitude;
			Vector3 direction = movement / distance;
			RaycastHit first, second;
			// The body capsule lies along the facing direction and the wing capsule across it.
			// Sizes grow for swimming and scale with hullScale, while the butterfly uses small
			// fixed sizes.
			bool hasFirst = Sweep (position + Vector3.up * (butterfly ? .12f : .5f) - forward * (butterfly ? 0 : swimming ? 1.5f : .9f) * hullScale,
				forward, butterfly ? .3f : (swimming ? 20 : 6) * hullScale, butterfly ? .16f : (swimming ? 6 : 1.3f) * hullScale,
				direction, distance, player, out first);
			bool hasSecond = Sweep (position + Vector3.up * (butterfly ? .12f : .3f) + forward * ((swimming && !butterfly) ? 4 : 0) * hullScale,
				right, butterfly ? .65f : (swimming ? 15.6f : 11.8f) * hullScale,
				butterfly ? .08f : .35f * hullScale, direction, distance, player, out second);
			if (hasSecond && (!hasFirst || second.distance < first.distance)) {
				first = second;
				hasFirst = true;
			}
			// A swimming non-butterfly body also sweeps a third, tail capsule 26 units behind
			// (times hullScale).
			bool hasThird = swimming && !butterfly && Sweep (position - forward * 26f * hullScale, right,
				10.6f * hullScale, .4f * hullScale, direction, distance, player, out second);
			if (hasThird && (!hasFirst || second.distance < first.distance)) {
				first = second;
				hasFirst = true;
			}
			if (!hasFirst) {
				position += movement;
				break;
			}
			blocked = true;
			// For example, a move of 2 with a hit at 0.5 advances 0.465, and the leftover 1.535 is
			// projected onto the hit plane.
			float bodyDistance = Mathf.Clamp (first.distance - .035f, 0, distance);
			position += direction * bodyDistance;
			movement = Vector3.ProjectOnPlane (movement - direction * bodyDistance, first.normal);
		}
		return position;
	}
	/// <summary>
	/// Sphere-casts radius 0.22 from the pivot toward the desired camera spot and pulls the camera
	/// in to 0.045 before the nearest hit, but never closer than 0.05. Hits at 0.005 or less are
	/// ignored as already overlapping.
	/// </summary>
	public static Vector3 Camera (Vector3 pivot, Vector3 desired, Transform player) {
		Vector3 offset = desired - pivot;
		float distance = offset.magnitude;
		if (distance < .001f) return desired;
		RaycastHit[] hits = Physics.SphereCastAll (pivot, .22f, offset / distance, distance, ~0, QueryTriggerInteraction.Ignore);
		foreach (RaycastHit hit in hits) {
			if (Own (hit.collider, player) || hit.distance <= .005f) continue;
			distance = Mathf.Min (distance, Mathf.Max (.05f, hit.distance - .045f));
		}
		return pivot + offset.normalized * distance;
	}
}
public sealed class ChapterPush : MonoBehaviour {
	Rigidbody pushing;
	Vector3 pushDirection, pushPoint;
	float validUntil;
	/// <summary>
	/// Records only sideways contacts (normal.y up to 0.6) with movable bodies, using the
	/// horizontal move direction. The push expires 0.08 s after the last contact.
	/// </summary>
	void OnControllerColliderHit (ControllerColliderHit hit) {
		Rigidbody body = hit.rigidbody;
		if (!body || body.isKinematic || hit.normal.y > .6f || DreamGame.Instance.Paused) return;
		Vector3 direction = hit.moveDirection; direction.y = 0;
		if (direction.sqrMagnitude < .01f) return;
		pushing = body; pushDirection = direction.normalized; pushPoint = hit.point;
		validUntil = Time.time + .08f;
	}
	void FixedUpdate () {
		// Force of mass × 18 gives the same acceleration whatever the mass. It stops once speed
		// along the push reaches 3.8.
		if (pushing && Time.time < validUntil && !DreamGame.Instance.Paused && Vector3.Dot (pushing.linearVelocity, pushDirection) < 3.8f)
			pushing.AddForce (pushDirection * pushing.mass * 18f, ForceMode.Force);
	}
}
public sealed class ChapterWalker : MonoBehaviour {
	CharacterController motor;
	Vector3[] path;
	int step;
	float vertical;
	/// <summary>
	/// True once the index has passed the last waypoint; false before any path has been set.
	/// </summary>
	public bool Arrived { get { return path != null && step >= path.Length; } }
	/// <summary>
	/// On first use, swaps the capsule collider for a smaller CharacterController, then walks via a
	/// detour 15 units from (0, 0, 28) along the bisector of the start and seat directions.
	/// </summary>
	public void WalkTo (Vector3 seat) {
		if (!motor) {
			CapsuleCollider old = GetComponent<CapsuleCollider> ();
			if (old) { old.enabled = false; Destroy (old); }
			motor = gameObject.AddComponent<CharacterController> ();
			ChapterPhysics.Configure (motor);
			motor.height = 1.65f;
			motor.center = Vector3.up * .83f;
			motor.radius = .25f;
		}
		Vector3 tree = new Vector3 (0, 0, 28), start = transform.position - tree, target = seat - tree;
		start.y = target.y = 0;
		// Start direction (1, 0, 0) and seat direction (0, 0, 1) give the detour (10.6, 0, 38.6)
		// before ground height is applied.
		Vector3 detour = (start.normalized + target.normalized).normalized * 15 + tree;
		detour.y = ChapterWorld.Ground (detour.x, detour.z) + .03f;
		path = new [] { detour, seat };
		step = 0;
	}
	/// <summary>
	/// Requires WalkTo to have run first, since motor is created there. The controller is disabled
	/// while teleporting so it does not override the position, and step 1 makes Arrived true at
	/// once.
	/// </summary>
	public void RestAt (Vector3 seat) {
		motor.enabled = false;
		transform.position = seat;
		motor.enabled = true;
		path = new [] { seat };
		step = 1;
		vertical = 0;
	}
	void Update () {
		DreamGame game = DreamGame.Instance;
		if (!game || game.Paused || Arrived || path == null) return;
		// Frame time is capped at 0.05 s so a long frame cannot move the walker far.
		float delta = Mathf.Min (.05f, Time.deltaTime);
		Vector3 direction = path[step] - transform.position; direction.y = 0;
		// A waypoint counts as reached within 0.35 horizontally, and the advance takes effect on
		// the next frame.
		if (direction.magnitude < .35f) { step++; return; }
		direction.Normalize();
		RaycastHit hit;
		// An obstacle within 0.9 ahead turns the direction along its surface. A head-on hit leaves
		// too little slide, so the walker turns perpendicular instead.
		if (Physics.SphereCast (transform.position + Vector3.up * .8f, .3f, direction, out hit, .9f,
			~0, QueryTriggerInteraction.Ignore) && hit.transform != transform && !hit.transform.IsChildOf (transform)) {
			Vector3 slide = Vector3.ProjectOnPlane (direction, hit.normal);
			direction = slide.sqrMagnitude > .02f ? slide.normalized : Vector3.Cross (Vector3.up, hit.normal).normalized;
		}
		// Grounded walkers reset to -2 so they stay pressed down; gravity is 18 and walking speed
		// 2.2.
		if (motor.isGrounded && vertical < 0) vertical = -2;
		vertical -= 18 * delta;
		motor.Move ((direction * 2.2f + Vector3.up * vertical) * delta);
		transform.rotation = Quaternion.Slerp (transform.rotation, Quaternion.LookRotation (direction.sqrMagnitude > .01f ? direction : transform.forward), delta * 7);
	}
}
public static class ChapterTestInput {
	static System.Diagnostics.Process process;
	/// <summary>
	/// Requires DISPLAY ":99" and a "-chapterXKeyHelper" argument followed by a script path. The
	/// python3 process starts once and then receives one "code 1" or "code 0" line per key event.
	/// </summary>
	public static void LinuxKey (int code, bool down) {
		if (System.Environment.GetEnvironmentVariable ("DISPLAY") != ":99")
			throw new System.InvalidOperationException ("Native Linux checks require the private :99 display");
		if (process == null) {
			string[] args = System.Environment.GetCommandLineArgs ();
			int index = System.Array.IndexOf (args, "-chapterXKeyHelper");
			if (index < 0) throw new System.InvalidOperationException ("Native key helper argument missing");
			process = System.Diagnostics.Process.Start (new System.Diagnostics.ProcessStartInfo ("python3", args[index + 1]) {
				UseShellExecute = false,
				RedirectStandardInput = true
			});
		}
		process.StandardInput.WriteLine (code + " " + (down ? 1 : 0));
		process.StandardInput.Flush ();
	}
	/// <summary>
	/// Closing standard input ends the helper's input. Close then waits up to 1000 ms and clears
	/// the handle so a later LinuxKey call starts a new process.
	/// </summary>
	public static void Close () {
		if (process == null) return;
		process.StandardInput.Close ();
		process.WaitForExit (1000);
		process.Dispose ();
		process = null;
	}
}
}
