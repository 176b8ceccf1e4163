/*
 * Builds and animates the objects that appear inside the dream story: reeds, three spinning
 * flowers, three flat water rings, a translucent copy of the scholar model, two chains of wind
 * rings, and a last flower with a butterfly resting on it. Initialize creates all of them once
 * under one root object and then hides the root through Reset. Each frame, Update shows the root
 * only when the game phase is not the default one, and switches each piece on or off from the
 * story's Stage, Step and Dialogue. Flower, Ring and MakeWind are shared builders that draw with
 * the one thread material, so it must be loaded before they run. During the farewell the shore
 * butterfly rises on a timed curve, and Reset restarts that clock.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zhuangzi
{
    public sealed class DreamStoryWorld : MonoBehaviour
    {
        DreamGame game;
        /// <summary>
        /// root parents every object built here, so one SetActive call hides or shows the whole
        /// set. The shore butterfly hangs under last rather than directly under root.
        /// </summary>
        GameObject root, last;
        /// <summary>
        /// Index i here matches DreamStory.Blossoms[i], and Update compares that index against the
        /// story Step.
        /// </summary>
        readonly List<GameObject> flowers = new List<GameObject>();
        readonly List<GameObject> mirrors = new List<GameObject>();
        /// <summary>
        /// winds and extra each hold one ring source per point of their DreamStory path, in path
        /// order, so Update can pick entries by Step.
        /// </summary>
        readonly List<GameObject> winds = new List<GameObject>();
        readonly List<GameObject> extra = new List<GameObject>();
        GameObject phantom;
        /// <summary>
        /// thread is shared by every LineRenderer built here. reflection is shared by all of the
        /// phantom's renderers, so Update changes one colour to fade the whole figure.
        /// </summary>
        Material thread, reflection;
        static readonly Color Gold = DreamWorld.Hex("E9D9AE");
        Transform shoreButterfly;
        /// <summary>
        /// Seconds spent in the Farewell stage or later. It only grows while the last flower is
        /// visible, and Reset sets it back to zero.
        /// </summary>
        float farewellElapsed;

        public void Initialize(DreamGame owner)
        {
            game = owner;
            root = new GameObject("梦蝶 · 故事中的物象");
            // This must be loaded before MakeReeds, Flower and Ring run, because they all assign
            // it.
            thread = DreamWorld.Mat("Dream/Thread", "FFFFFF");
            MakeReeds();
            // The loop index is also the palette number, 0 to 2, so each flower gets its own petal
            // colours. At least three Blossoms entries are needed.
            for (int i = 0; i < 3; i++) flowers.Add(Flower("梦中之花", DreamStory.Blossoms[i], i));
            for (int i = 0; i < 3; i++)
            {
                var m = new GameObject("水中之影");
                m.transform.SetParent(root.transform);
                // Only x and z come from DreamStory.Mirrors. The height is fixed at 0.19 for all
                // three.
                m.transform.position = new Vector3(DreamStory.Mirrors[i].x, 0.19f, DreamStory.Mirrors[i].z);
                // Ring draws in its local XY plane, so a 90 degree turn about X lays the circle
                // flat on the horizontal plane.
                Ring(m.transform, 2.5f, Quaternion.Euler(90, 0, 0), 0.045f, new Color(0.7f, 0.85f, 0.93f, 0.45f));
                Ring(m.transform, 1.9f, Quaternion.Euler(90, 0, 0), 0.018f, new Color(0.75f, 0.82f, 0.93f, 0.3f));
                mirrors.Add(m);
            }
            reflection = DreamWorld.Mat("Dream/Reflection", "CFDEEE", "Characters/Textures/ZhuangZhou");
            // Update overwrites this colour every frame while the figure is shown, scaling its
            // alpha by the player's distance.
            reflection.color = new Color(0.76f, 0.84f, 0.91f, 0.55f);
            phantom = Instantiate(Resources.Load<GameObject>("Characters/ZhuangZhou"), root.transform);
            phantom.name = "水里的人影"; phantom.transform.localScale = Vector3.one * 1.25f;
            // sharedMaterial puts the one reflection instance on every renderer, so a single
            // colour change reaches them all.
            foreach (var r in phantom.GetComponentsInChildren<Renderer>()) r.sharedMaterial = reflection;
            // The model is tipped 90 degrees about X and starts hidden until Update enables it.
            phantom.transform.rotation = Quaternion.Euler(-90, 0, 0); phantom.SetActive(false);
            MakeWind(DreamStory.Winds, winds);
            MakeWind(DreamStory.ExtraWinds, extra);
            // The last flower uses palette 0 and is lifted 0.35 above DreamStory.LastButterfly. It
            // is then scaled down, and everything parented to it shrinks with it.
            last = Flower("醒后的花", DreamStory.LastButterfly + Vector3.up * 0.35f, 0);
            last.transform.localScale = Vector3.one * 0.55f;

            // The butterfly resting on the flower by the shore.
            shoreButterfly = new GameObject("醒后的蝴蝶").transform;
            // worldPositionStays is false, so the 0.28 offset below is measured in the flower's
            // scaled local space.
            shoreButterfly.SetParent(last.transform, false);
            shoreButterfly.localPosition = Vector3.up * 0.28f;
            // The model is a child of shoreButterfly, so the farewell motion in Update carries it.
            var shore = Object.Instantiate(Resources.Load<GameObject>("Characters/DreamButterfly"), shoreButterfly);
            shore.transform.localScale *= 0.45f;
            // Renderers whose name contains WingSurface get the textured material, and every other
            // renderer gets the plain one.
            foreach (var r in shore.GetComponentsInChildren<Renderer>())
                r.sharedMaterial = r.name.Contains("WingSurface")
                    ? DreamWorld.Mat("Lanting/Canopy", "FFF3CC", "Characters/Textures/Butterfly")
                    : DreamWorld.Mat("Lanting/AICharacter", "514C3C");
            shoreButterfly.gameObject.AddComponent<ButterflyMotion>();
            // This leaves the whole set hidden. Update re-shows it on the first frame the phase is
            // not the default.
            Reset();
        }

        /// <summary>
        /// This hides the set and restarts the farewell clock. It does not move the shore butterfly
        /// back to its resting offset.
        /// </summary>
        public void Reset() { root.SetActive(false); farewellElapsed = 0; }

        /// <summary>
        /// Places 18 reed stalks around a point 1.8 units to the left of DreamStory.Reeds. Each
        /// stalk is a three-point line with a stretched sphere at its tip.
        /// </summary>
        void MakeReeds()
        {
            var parent = new GameObject("水岸的芦苇");
            parent.transform.SetParent(root.transform);
            parent.transform.position = DreamStory.Reeds + Vector3.left * 1.8f;
            var white = DreamWorld.Mat("Dream/Thread", "8E8466");
            for (int i = 0; i < 18; i++)
            {
                // Each stalk turns 2.399 radians further around the centre, and i % 3 sets its
                // distance from the centre (0, 0.32 or 0.64). Height r is 1.1 + (i % 5) × 0.16,
                // from 1.1 to 1.74. For example, i = 7 gives distance 0.32 and height 1.42.
                float a = i * 2.399f, r = 1.1f + i % 5 * 0.16f;
                // This local root is the stalk's base point and hides the root field only inside
                // this loop.
                Vector3 root = new Vector3(Mathf.Cos(a) * (i % 3) * 0.32f, 0, Mathf.Sin(a) * (i % 3) * 0.32f);
                Vector3 tip = root + new Vector3(0.18f, r, 0.06f);
                var line = new GameObject("苇秆").AddComponent<LineRenderer>();
                line.transform.SetParent(parent.transform, false);
                line.sharedMaterial = thread; line.useWorldSpace = false; line.widthMultiplier = 0.035f;
                var c = new Color(0.5f, 0.6f, 0.43f, 0.85f); line.endColor = c; line.startColor = c;
                // The middle point is the exact midpoint, so each stalk draws as a straight line.
                line.positionCount = 3; line.SetPosition(0, root); line.SetPosition(1, Vector3.Lerp(root, tip, 0.5f)); line.SetPosition(2, tip);
                var cap = GameObject.CreatePrimitive(PrimitiveType.Sphere); cap.name = "芦花";
                // The collider is removed so the reed heads take no part in physics.
                Destroy(cap.GetComponent<Collider>()); cap.transform.SetParent(parent.transform, false); cap.transform.localPosition = tip;
                cap.transform.localScale = new Vector3(0.07f, 0.29f, 0.07f);
                cap.GetComponent<Renderer>().sharedMaterial = white;
            }
        }

        /// <summary>
        /// Builds a flower from a procedural mesh of 12 petals. It then adds a centre sphere, a
        /// small ring and a slow particle glow. Palette 1 and 0 pick their own colours, and any
        /// other value falls to the third set.
        /// </summary>
        GameObject Flower(string name, Vector3 position, int palette)
        {
            var flower = new GameObject(name);
            flower.transform.SetParent(root.transform);
            flower.transform.position = position;
            var mesh = new Mesh(); var vertices = new List<Vector3>(); var uvs = new List<Vector2>(); var colors = new List<Color>(); var triangles = new List<int>();
            Color petal = DreamWorld.Hex(palette == 1 ? "C6D9E5" : palette == 0 ? "E4D4AD" : "D6C8D6");
            const int count = 12;
            for (int f = 0; f < count; f++)
            {
                // The petals are spaced 30 degrees apart. along points outward in the XZ plane,
                // and across is the horizontal direction at right angles to it.
                float angle = f * Mathf.PI * 2f / count;
                Vector3 along = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                Vector3 across = new Vector3(along.z, 0, -along.x);
                int start = vertices.Count;
                // There are seven cross-sections per petal, at t = 0, 1/6, …, 1, each adding a
                // left and a right vertex. That makes 14 vertices per petal.
                for (int i = 0; i <= 6; i++)
                {
                    float t = i / 6f;
                    // The width follows a sine, so it is 0 at both ends and peaks at 0.23 when t =
                    // 0.5. This gives the petal its pointed shape.
                    float width = Mathf.Sin(t * Mathf.PI) * 0.23f;
                    // The petal reaches 0.86 outward and curls upward. At t = 0.5 the height is
                    // 0.12 + 0.05 = 0.17, and at t = 1 the sine term is 0, leaving 0.2.
                    Vector3 centre = along * t * 0.86f + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.12f + t * t * 0.2f);
                    vertices.Add(centre - across * width); vertices.Add(centre + across * width);
                    uvs.Add(new Vector2(t, 0)); uvs.Add(new Vector2(t, 1)); colors.Add(petal); colors.Add(petal);
                    // q is the left vertex of section i. The two triangles join sections i and i +
                    // 1, giving 12 triangles per petal.
                    if (i < 6) { int q = start + i * 2; triangles.AddRange(new[] { q, q + 2, q + 1, q + 1, q + 2, q + 3 }); }
                }
            }
            // Normals are recalculated only after the triangles are set, since they are computed
            // from them.
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals();
            flower.AddComponent<MeshFilter>().sharedMesh = mesh;
            flower.AddComponent<MeshRenderer>().sharedMaterial = DreamWorld.Mat("Dream/Petal", palette == 1 ? "ADC7C8" : palette == 0 ? "DEC79A" : "C8AFBC");
            var heart = GameObject.CreatePrimitive(PrimitiveType.Sphere); heart.name = "花心";
            Destroy(heart.GetComponent<Collider>()); heart.transform.SetParent(flower.transform, false); heart.transform.localPosition = Vector3.up * 0.12f; heart.transform.localScale = new Vector3(0.32f, 0.2f, 0.32f);
            heart.GetComponent<Renderer>().sharedMaterial = DreamWorld.Mat("Dream/Petal", "AE8543");
            // This small flat ring circles the heart.
            Ring(flower.transform, 0.18f, Quaternion.Euler(90, 0, 0), 0.06f, new Color(1, 0.88f, 0.58f, 0.9f));
            var glow = new GameObject("花心的光"); glow.transform.SetParent(flower.transform, false); glow.transform.localPosition = Vector3.up * 0.16f;
            var particles = glow.AddComponent<ParticleSystem>();
            // Three particles a second, each lasting 2.5 s, keeps about 7 or 8 alive, under the
            // cap of 12.
            var main = particles.main; main.startSize = 0.045f; main.startSpeed = 0.08f; main.startLifetime = 2.5f; main.startColor = Gold; main.maxParticles = 12;
            var emission = particles.emission; emission.rateOverTime = 3;
            var shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.1f;
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = DreamWorld.Mat("Dream/Glow", "FFEDC9");
            return flower;
        }

        /// <summary>
        /// For each point of path, creates a pair of rings facing along the path. Every point
        /// except the last also gets an arched line leading to the next point.
        /// </summary>
        void MakeWind(Vector3[] path, List<GameObject> collection)
        {
            for (int i = 0; i < path.Length; i++)
            {
                var source = new GameObject("风痕 · " + (i + 1));
                source.transform.SetParent(root.transform);
                source.transform.position = path[i];
                // The last point has no successor, so it reuses the direction from the point
                // before it.
                var direction = i + 1 < path.Length ? path[i + 1] - path[i] : path[i] - path[i - 1];
                source.transform.rotation = Quaternion.LookRotation(direction);
                // Ring draws in local XY, so after LookRotation each ring stands across the
                // direction of travel. The second, wider ring is turned 12 degrees about Y.
                Ring(source.transform, 2.5f, Quaternion.identity, 0.045f, new Color(0.87f, 0.82f, 0.66f, 0.72f));
                Ring(source.transform, 2.8f, Quaternion.Euler(0, 12, 0), 0.012f, new Color(0.83f, 0.9f, 0.93f, 0.35f));
                collection.Add(source);
                if (i + 1 < path.Length)
                {
                    var line = new GameObject("顺风的方向").AddComponent<LineRenderer>();
                    line.transform.SetParent(source.transform);
                    line.sharedMaterial = thread; line.widthMultiplier = 0.055f;
                    line.startColor = new Color(0.87f, 0.81f, 0.64f, 0.26f); line.endColor = new Color(0.83f, 0.89f, 0.92f, 0.12f);
                    // useWorldSpace is true, so these positions are world coordinates and the
                    // parent's rotation does not affect them.
                    line.positionCount = 18; line.useWorldSpace = true;
                    for (int point = 0; point < 18; point++)
                    {
                        // t runs from 0 to 1 over 18 points. The sine lifts the line by up to 0.8
                        // at its middle, making an arch between the two points.
                        float t = point / 17f;
                        line.SetPosition(point, Vector3.Lerp(path[i], path[i + 1], t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.8f);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a closed 72-point circle of the given radius in the local XY plane, centred on
        /// parent. rotation sets which plane the circle ends up in.
        /// </summary>
        void Ring(Transform parent, float radius, Quaternion rotation, float width, Color color)
        {
            var line = new GameObject("光的涟漪").AddComponent<LineRenderer>();
            line.transform.SetParent(parent, false); line.transform.localRotation = rotation;
            line.sharedMaterial = thread; line.useWorldSpace = false; line.loop = true; line.positionCount = 72; line.widthMultiplier = width; line.startColor = line.endColor = color;
            for (int i = 0; i < 72; i++)
            {
                float a = i * Mathf.PI * 2f / 72;
                line.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0));
            }
        }

        void Update()
        {
            // The default DreamPhase counts as out of the story, and all story objects are hidden
            // then.
            bool inStory = game.Phase != default(DreamPhase);
            root.SetActive(inStory);
            if (!inStory) return;
            var s = game.Story;
            // In the Blossoms stage, flowers with an index of Step or above stay visible. Step 1
            // hides flower 0, and Step 3 hides all three.
            for (int i = 0; i < flowers.Count; i++)
            {
                flowers[i].SetActive(s.Stage == StoryStage.Blossoms && i >= s.Step);
                // Each flower spins 8 degrees a second about Y, offset 80 degrees from the flower
                // before it.
                flowers[i].transform.rotation = Quaternion.Euler(0, Time.time * 8 + i * 80, 0);
            }
            // While a dialogue is open, the index drops back by one, clamped to 0–2. For example,
            // Step 2 with dialogue shows mirror 1, and Step 2 without dialogue shows mirror 2.
            int shown = Mathf.Clamp(s.Step - (s.Dialogue != null ? 1 : 0), 0, 2);
            for (int i = 0; i < mirrors.Count; i++) mirrors[i].SetActive(s.Stage == StoryStage.Reflections && i == shown);
            bool naming = s.Stage == StoryStage.Shore && s.Dialogue != null;
            // The figure appears throughout Reflections, and on the Shore only while a dialogue is
            // open.
            bool shownFigure = s.Stage == StoryStage.Reflections || naming;
            phantom.SetActive(shownFigure);
            if (shownFigure)
            {
                // On the shore the figure is tied to a fixed point. Otherwise it follows the
                // mirror chosen above.
                var source = naming ? new Vector3(-19.0f, 3.2f, -1f) : DreamStory.Mirrors[shown];
                phantom.transform.position = new Vector3(source.x, 0.25f, source.z + 1f);
                // Closeness is 1 within 6 units of the source and 0 beyond 13. At 9.5 units it is
                // 0.5, giving an alpha of 0.21.
                float closeness = Mathf.Clamp01((13f - Vector3.Distance(game.Player.transform.position, source)) / 7f);
                reflection.color = new Color(0.62f, 0.73f, 0.83f, 0.42f * closeness);
            }
            // Only the current ring and the next one are visible, so the player sees where to go
            // after the present one.
            for (int i = 0; i < winds.Count; i++) winds[i].SetActive(s.Stage == StoryStage.Wind && (i == s.Step || i == s.Step + 1));
            for (int i = 0; i < extra.Count; i++) extra[i].SetActive(s.Stage == StoryStage.Linger && (i == s.Step || i == s.Step + 1));
            // This relies on the StoryStage order: the last flower stays visible from Shore
            // onward.
            last.SetActive(s.Stage >= StoryStage.Shore);
            if (last.activeSelf && s.Stage >= StoryStage.Farewell)
            {
                // In the farewell the butterfly by the water rises and flies off.
                farewellElapsed += Time.deltaTime;
                // For the first 6 s rise stays 0. It then eases to 1 by 13 s.
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((farewellElapsed - 6f) / 7f));
                // At full rise the butterfly sits at (0, 2.28, 2) in the flower's local space. The
                // flower's 0.55 scale shrinks that in world space.
                shoreButterfly.localPosition = Vector3.up * (0.28f + rise * 2.0f)
                                             + Vector3.forward * rise * 2.0f;
                shoreButterfly.localRotation = Quaternion.Euler(-rise * 12f, rise * 35f, 0f);
            }
        }
    }
}
