/*
 * Builds and runs the 3D scene for one chapter of the owning ChapterGame. The constructor sets the
 * sun and the panorama backdrop with fog, then builds one of four sets: sea, cloud, valley or
 * workshop. It also spawns the creatures, travellers, crates or the wooden ox that the chapter
 * uses. Afterwards the game drives it each frame through UpdatePieces, UpdatePreview,
 * RefreshTargets, FlowSupport/Current and WaterDepth, reading stage, step, route and seat state
 * from the game. Every object created here hangs under Root, and the world list Guests stays
 * index-aligned with walkers and with the game's Route and Seats.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Zhuangzi
{
    public sealed class ChapterWorld
    {
        /// <summary>
        /// Parent of everything built through Obj, MeshObject, NPC and Primitive without a parent;
        /// Configure finds the previous backdrop by name under it.
        /// </summary>
        public GameObject Root;
        /// <summary>
        /// Kun and Peng are only built in flying chapters and stay null otherwise, which SetActors
        /// relies on.
        /// </summary>
        public Transform Kun;
        public Transform Peng;
        /// <summary>
        /// Boat is only built for flying chapters other than "peng", Tree only in the valley, and
        /// Ox and Blade only in the workshop; the rest stay null.
        /// </summary>
        public Transform Boat;
        public Transform Tree;
        public Transform Ox;
        public Transform Blade;
        /// <summary>
        /// Created lazily by the first UpdatePreview call in the "tree" chapter.
        /// </summary>
        private Transform seatPreview;
        private Material wood;
        private Material bark;
        private Material leaf;
        private Material thread;
        /// <summary>
        /// Replaced on every Configure call; WaterDepth tints whichever one is current.
        /// </summary>
        private Material backdrop;
        /// <summary>
        /// The nine ox bone slices in build order along the ox's z axis; UpdatePieces treats each
        /// run of three consecutive entries as one group.
        /// </summary>
        public readonly List<Transform> Pieces = new List<Transform>();
        /// <summary>
        /// Valley travellers; entry i matches walkers[i], game.Route[i] and game.Seats[i].
        /// </summary>
        public readonly List<Transform> Guests = new List<Transform>();
        private readonly List<ChapterWalker> walkers = new List<ChapterWalker>();
        /// <summary>
        /// True when no walker is still travelling; destroyed or inactive walkers are skipped, so
        /// chapters without guests (empty list) report true.
        /// </summary>
        public bool GuestsArrived
        {
            get
            {
                foreach (var walker in walkers)
                    if (walker && walker.gameObject.activeSelf && !walker.Arrived) return false;
                return true;
            }
        }
        /// <summary>
        /// Grown in pairs with guides by RefreshTargets, so markers[i] is the GameObject carrying
        /// guides[i].
        /// </summary>
        private readonly List<GameObject> markers = new List<GameObject>();
        private readonly List<ChapterWayfinder> guides = new List<ChapterWayfinder>();
        /// <summary>
        /// Last stage and step seen by RefreshTargets; starting at -1 means the first call can
        /// never trigger a celebration.
        /// </summary>
        private int guideStage = -1;
        private int guideStep = -1;
        /// <summary>
        /// Cache keyed by species plus source material name, so each distinct source material
        /// becomes one Chapter/Creature material shared by all renderers using it.
        /// </summary>
        readonly Dictionary<string, Material> creatureMaterials = new Dictionary<string, Material>();
        private ChapterGame game;
        /// <summary>
        /// Order matters: Configure needs Camera.main and reads fog settings, and SetActors and
        /// RefreshTargets need Kun/Peng and the route state to exist. A missing main camera makes
        /// Configure throw.
        /// </summary>
        public ChapterWorld(ChapterGame owner)
        {
            game = owner;
            Root = new GameObject(owner.Data.title + " · 三维世界");
            wood = DreamWorld.Mat("Chapter/Surface", "B9B4A0", "Chapters/Materials/Wood");
            // Only the shared wood material gets this weathering value; bark, leaf and thread keep
            // their shader defaults.
            wood.SetFloat("_Weathering", 0.62f);
            bark = DreamWorld.Mat("Chapter/Surface", "9A9988", "Chapters/Materials/Bark");
            leaf = DreamWorld.Mat("Chapter/Foliage", "A2B99D", "Chapters/Materials/Leaf");
            thread = DreamWorld.Mat("Dream/Thread", "FFFFFF");
            var sun = Obj("天光").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(36, -35, 0);
            sun.color = DreamWorld.Hex("F6E6C8");
            sun.intensity = .9f;
            sun.shadows = LightShadows.Soft;
            // Registers the light as the scene sun so skybox and shaders that read
            // RenderSettings.sun use this direction.
            RenderSettings.sun = sun;
            // Flying chapters get the sea while swimming and the cloud world otherwise ("peng", and
            // "transform" once the change is done). Ground chapters get the valley for "tree" and
            // the workshop for everything else.
            Configure(owner.Flying ? (owner.Swimming ? "sea" : "cloud") : (owner.Data.id == "tree" ? "valley" : "workshop"));
            if (owner.Flying)
            {
                // Kun is made larger (span 34) in its own chapter and 24 elsewhere; both creatures
                // are built and SetActors chooses which one is visible.
                Kun = Creature("kun", owner.Data.id == "kun" ? 34 : 24);
                Peng = Creature("peng", 24);
                // The "peng" chapter only has the cloud sea; every other flying chapter gets the
                // ocean, the boat and the cliffs.
                if (owner.Data.id == "peng") Clouds(); else { Ocean(); MakeBoat(); Cliffs(); }
            }
            else if (owner.Data.id == "tree") MakeValley(); else MakeWorkshop();
            SetActors();
            RefreshTargets();
        }
        /// <summary>
        /// Creates an empty child of Root with worldPositionStays false, so the position it is
        /// later given is relative to Root.
        /// </summary>
        GameObject Obj(string name)
        { var o = new GameObject(name); o.transform.SetParent(Root.transform, false); return o; }
        /// <summary>
        /// Builds a UV sphere of radius 0.5 (the scale of Unity's unit sphere) with 8 rings by 12
        /// segments: 96 vertices and 7 bands of 24 triangles. Rings 0 and 7 are the poles, where 12
        /// vertices coincide. The ox bones use it as a low-polygon convex collider.
        /// </summary>
        static Mesh ConvexEllipsoid()
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            for (var ring = 0; ring <= 7; ring++) for (var seg = 0; seg < 12; seg++)
            {
                // u goes around the axis and v runs from the top pole (0) to the bottom pole (PI).
                var u = seg * Mathf.PI * 2 / 12; var v = ring * Mathf.PI / 7;
                vertices.Add(new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u)) * .5f);
                if (ring < 7)
                {
                    // b wraps to segment 0 after segment 11, closing each band.
                    var a = ring * 12 + seg; var b = ring * 12 + (seg + 1) % 12;
                    // Two triangles per quad, joining this ring to the next one down.
                    triangles.AddRange(new[] { a, a + 12, b, b, a + 12, b + 12 });
                }
            }
            var mesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.name = "Low-polygon convex contact hull";
            mesh.RecalculateNormals();
            return mesh;
        }
        /// <summary>
        /// Creates a primitive under parent, or under Root when parent is null. When solid is false
        /// the collider is removed. Solid spheres swap their SphereCollider for a MeshCollider on
        /// the sphere mesh, so a non-uniformly scaled sphere collides with its ellipsoid shape
        /// instead of a round one.
        /// </summary>
        Transform Primitive(string name, PrimitiveType type, Vector3 p, Vector3 size, Material m, bool solid = true, Transform parent = null)
        {
            var o = GameObject.CreatePrimitive(type); o.name = name;
            o.transform.SetParent(parent ? parent : Root.transform, false);
            o.transform.localPosition = p; o.transform.localScale = size;
            o.GetComponent<Renderer>().sharedMaterial = m;
            // Destroy is deferred to the end of the frame, so disabling first stops the collider
            // from taking part in physics before then.
            if (!solid) { var c = o.GetComponent<Collider>(); c.enabled = false; UnityEngine.Object.Destroy(c); }
            else if (type == PrimitiveType.Sphere)
            {
                o.GetComponent<Collider>().enabled = false;
                UnityEngine.Object.Destroy(o.GetComponent<Collider>());
                // This mesh collider is non-convex; the ox bones later swap its mesh and turn
                // convex on.
                o.AddComponent<MeshCollider>().sharedMesh = o.GetComponent<MeshFilter>().sharedMesh;
            }
            return o.transform;
        }
        /// <summary>
        /// The name picks the ambient and fog colours and loads "Chapters/&lt;name&gt;Panorama".
        /// Any name other than sea, cloud or valley gets the workshop colours. Only "sea" uses the
        /// nearer fog band of 55 to 300 instead of 90 to 460.
        /// </summary>
        public void Configure(string name)
        {
            var sea = name == "sea";
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = DreamWorld.Hex(sea ? "7898A9" : (name == "cloud" ? "B7C8D1" : (name == "valley" ? "A2B6A0" : "AD9C85")));
            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = DreamWorld.Hex(sea ? "3D7588" : (name == "cloud" ? "BBCAD1" : (name == "valley" ? "98AFA4" : "6D726B")));
            RenderSettings.fogStartDistance = sea ? 55 : 90; RenderSettings.fogEndDistance = sea ? 300 : 460;
            // Published globally so custom shaders fade to the same colour as Unity fog.
            Shader.SetGlobalColor("_DreamFogColor", RenderSettings.fogColor);
            // The clear colour matches the fog, so anything past the far fog distance blends into
            // the background.
            Camera.main.backgroundColor = RenderSettings.fogColor;
            var old = Root.transform.Find("绘景");
            // Removes the previous backdrop so repeated calls do not stack cylinders.
            if (old) UnityEngine.Object.Destroy(old.gameObject);
            // There are 129 columns of two vertices. Column 128 sits where column 0 does (angle
            // 180 and -180) but with u equal to 1, so the panorama wraps without a seam that runs
            // backwards through the whole texture.
            var positions = new Vector3[258]; var uv = new Vector2[positions.Length];
            // One quad, or six indices, between each pair of neighbouring columns: 128 quads.
            var indices = new int[128 * 6];
            for (var i = 0; i <= 128; i++)
            {
                // Angle sweeps from -180 to +180 degrees as i goes from 0 to 128.
                var angle = (i / 128f * 360 - 180) * Mathf.Deg2Rad;
                var p = new Vector3(Mathf.Sin(angle) * 480, 0, Mathf.Cos(angle) * 480);
                // A cylinder of radius 480 reaching from 340 below to 400 above the origin; even
                // vertices are the bottom edge (v = 0) and odd ones the top (v = 1).
                positions[i * 2] = p + Vector3.down * 340; positions[i * 2 + 1] = p + Vector3.up * 400;
                uv[i * 2] = new Vector2(i / 128f, 0); uv[i * 2 + 1] = new Vector2(i / 128f, 1);
                if (i < 128)
                {
                    var v = i * 2; var t = i * 6;
                    // Wound so the recalculated normals point toward the cylinder axis, where the
                    // camera is, rather than outward.
                    indices[t] = v; indices[t + 1] = v + 1; indices[t + 2] = v + 3; indices[t + 3] = v;
                    indices[t + 4] = v + 3; indices[t + 5] = v + 2;
                }
            }
            backdrop = DreamWorld.Mat("Dream/Panorama", "FFFFFF", "Chapters/" + name + "Panorama");
            MeshObject("绘景", positions, uv, indices, backdrop);
        }
        /// <summary>
        /// Depth 0 gives the light tint and 55 or more gives the full deep tint; depth 27.5 is
        /// halfway, and negative values clamp to the light end. backdrop must already exist, which
        /// the constructor's Configure call ensures.
        /// </summary>
        public void WaterDepth(float depth)
        {
            var amount = Mathf.Clamp01(depth / 55f);
            backdrop.color = Color.Lerp(new Color(.7f, .91f, .98f), new Color(.16f, .43f, .58f), amount);
            RenderSettings.fogColor = Color.Lerp(DreamWorld.Hex("477C8C"), DreamWorld.Hex("16445B"), amount);
            Shader.SetGlobalColor("_DreamFogColor", RenderSettings.fogColor);
            Camera.main.backgroundColor = RenderSettings.fogColor;
        }
        Transform MeshObject(string name, Vector3[] v, Vector2[] uv, int[] triangles, Material material)
        {
            // The 32-bit index format lets a mesh go past 65535 vertices.
            var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = v, uv = uv, triangles = triangles };
            mesh.RecalculateNormals(); var o = Obj(name);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = material;
            return o.transform;
        }
        /// <summary>
        /// A flat 91 by 91 vertex grid, 900 units square and centred on the origin at height zero.
        /// Undersea light shafts, rocks, a fish school and mist are added below it.
        /// </summary>
        void Ocean()
        {
            var n = 90; var v = new Vector3[(n + 1) * (n + 1)]; var uv = new Vector2[v.Length];
            var tris = new List<int>();
            for (var z = 0; z <= n; z++) for (var x = 0; x <= n; x++)
                {
                    var i = z * (n + 1) + x; v[i] = new Vector3((x / (float)n - .5f) * 900, 0, (z / (float)n - .5f) * 900); uv[i] = new Vector2(x / (float)n, z / (float)n);
                    // Two triangles per grid cell; i + n + 1 is the vertex one row further along
                    // z.
                    if (x < n && z < n) tris.AddRange(new[] { i, i + n + 1, i + 1, i + 1, i + n + 1, i + n + 2 });
                }
            MeshObject("流动的海面", v, uv, tris.ToArray(), DreamWorld.Mat("Chapter/Ocean", "568C9D"));
            // Stepping the angle by about 2.399 radians (the golden angle) spreads the points
            // around an ellipse without lining them up.
            for (var i = 0; i < 18; i++)
            {
                var a = i * 2.399f; var p = new Vector3(Mathf.Cos(a) * 120, -40, Mathf.Sin(a) * 170);
                // Each shaft runs from y = 4 down to y = -40 at a point on an ellipse with radii
                // 120 and 170.
                Line("水下光束", new[] { p + Vector3.up * 44, p }, .3f, new Color(.62f, .83f, .85f, .09f));
            }
            for (var i = 0; i < 8; i++)
            {
                var a = i * 2.399f; var p = new Vector3(Mathf.Cos(a) * 145, -66, Mathf.Sin(a) * 175);
                // Sizes cycle with i, for example i = 5 gives 23 by 18 by 22.
                Rock(p, new Vector3(18 + i % 4 * 5, 12 + i % 3 * 4, 22), i);
            }
            var fish = DreamWorld.Mat("Chapter/Surface", "82B2BE");
            for (var i = 0; i < 30; i++)
            {
                // Thirty fish in a small block: x steps over six columns, y rises one unit every
                // six fish and z cycles through four rows. For example i = 13 gives (27, -34, 36).
                var f = Obj("在山影下游过的小鱼").transform; f.position = new Vector3(24 + i % 6 * 3, -36 + i / 6, 34 + i % 4 * 2);
                f.rotation = Quaternion.Euler(0, 25 + i * 8, 0);
                Primitive("小鱼身", PrimitiveType.Sphere, Vector3.zero, new Vector3(.35f, .28f, 1.2f), fish, false, f);
                Primitive("尾鳍", PrimitiveType.Sphere, new Vector3(0, 0, -.7f), new Vector3(.62f, .035f, .4f), fish, false, f);
                f.gameObject.AddComponent<ChapterSchool>().Index = i;
            }
            Mist(new Vector3(0, -28, 40), new Vector3(150, 35, 200), DreamWorld.Hex("A9C8BC"), .08f, 180);
        }
        /// <summary>
        /// Loads "Chapters/&lt;species&gt;" and throws if it is missing. The clone's own scale is
        /// multiplied by span / 12, so span 34 gives about 2.83 times. Each renderer slot is
        /// remapped to a cached Chapter/Creature material, and a null slot is treated as "Skin".
        /// </summary>
        public Transform Creature(string species, float span)
        {
            var holder = Obj(species == "kun" ? "游动的鲲" : "展翼的鹏").transform;
            var source = Resources.Load<GameObject>("Chapters/" + species);
            if (!source) throw new InvalidOperationException("Missing modeled creature " + species);
            var clone = UnityEngine.Object.Instantiate(source, holder);
            clone.transform.localScale *= span / 12;
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>())
            {
                var original = renderer.sharedMaterials; var materials = new Material[original.Length];
                for (var i = 0; i < original.Length; i++)
                {
                    var label = original[i] ? original[i].name : "Skin";
                    var key = species + label;
                    if (!creatureMaterials.TryGetValue(key, out var material))
                    {
                        // Materials whose name contains any of these four words count as
                        // biological: they get a white tint and the species pigment texture; the
                        // rest keep their source colour.
                        var biological = label.Contains("Skin") || label.Contains("Plumage") || label.Contains("Coverts") || label.Contains("FinJade");
                        material = new Material(Shader.Find("Chapter/Creature")) { name = key, color = biological ? Color.white : (original[i] ? original[i].color : Color.white) };
                        if (biological) material.mainTexture = Resources.Load<Texture2D>("Chapters/CreaturePigment/" + species);
                        // "Eye" is tested before "Iris", so a name containing both gets 0.92.
                        // Other materials get 0.44 on kun and 0.27 on peng.
                        material.SetFloat("_Gloss", label.Contains("Eye") ? .92f : (label.Contains("Iris") ? .78f : (species == "kun" ? .44f : .27f)));
                        material.SetFloat("_Metallic", label.Contains("Horn") ? .15f : 0);
                        material.SetFloat("_Detail", biological ? .013f : 0);
                        creatureMaterials[key] = material;
                    }
                    materials[i] = material;
                }
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; renderer.receiveShadows = true;
            }
            // Span is passed on to the motion component along with the species.
            var motion = holder.gameObject.AddComponent<ChapterCreatureMotion>();
            motion.Species = species; motion.VisualSpan = span;
            return holder;
        }
        /// <summary>
        /// Does nothing when Kun was never built (ground chapters). Peng shows in the "peng"
        /// chapter and in "transform" from stage 3 on; Kun shows otherwise, and exactly one of the
        /// two is active.
        /// </summary>
        public void SetActors()
        {
            if (!Kun) return;
            var flying = game.Data.id == "peng" || (game.Data.id == "transform" && game.Stage >= 3);
            Kun.gameObject.SetActive(!flying); Peng.gameObject.SetActive(flying);
        }
        /// <summary>
        /// The hull is a solid sphere, so Primitive gives it a mesh collider; the figure is placed
        /// at the boat's own position at 0.7 scale.
        /// </summary>
        void MakeBoat()
        {
            Boat = Obj("海面的小舟").transform;
            Boat.position = new Vector3(12, .65f, 138);
            Primitive("船底", PrimitiveType.Sphere, Vector3.zero, new Vector3(2.2f, .6f, 5.5f), wood, true, Boat);
            for (var s = -1; s <= 1; s += 2) Primitive("船舷", PrimitiveType.Cube, new Vector3(s * .85f, .3f, 0), new Vector3(.15f, .45f, 4), wood, true, Boat);
            Primitive("座板", PrimitiveType.Cube, new Vector3(0, .55f, 0), new Vector3(1.8f, .12f, .5f), wood, true, Boat);
            NPC(new Vector3(12, 1, 138), .7f, "舟中的人");
        }
        /// <summary>
        /// Each NPC is a copy of the ZhuangZhou character prefab. Names containing 木匠 get a darker
        /// tint. The capsule sizes are divided by scale, so after the root is scaled the capsule
        /// still measures 1.9 tall with radius 0.28. For example, scale 0.7 gives a local height of
        /// about 2.71.
        /// </summary>
        Transform NPC(Vector3 point, float scale, string name)
        {
            var source = Resources.Load<GameObject>("Characters/ZhuangZhou");
            var o = UnityEngine.Object.Instantiate(source, Root.transform); o.name = name;
            o.transform.position = point; o.transform.localScale *= scale;
            foreach (var renderer in o.GetComponentsInChildren<SkinnedMeshRenderer>())
                renderer.sharedMaterial = DreamWorld.Mat("Lanting/AICharacter", name.Contains("木匠") ? "C7B799" : "EEE9DB", "Characters/Textures/ZhuangZhou");
            var col = o.AddComponent<CapsuleCollider>(); col.height = 1.9f / scale; col.radius = .28f / scale; col.center = Vector3.up * .95f / scale;
            return o.transform;
        }
        void Cliffs()
        { Rock(new Vector3(-225, -12, 180), new Vector3(58, 85, 52), 2); Rock(new Vector3(235, -12, 200), new Vector3(70, 105, 48), 7); Rock(new Vector3(-230, -12, -170), new Vector3(54, 62, 62), 13); }
        /// <summary>
        /// Loads "Chapters/Karst" and throws if it is missing. X and z are divided by the mesh
        /// bounds, so width and depth come out in world units. Yaw is 43 degrees per seed unit and
        /// the collider uses the same mesh, non-convex.
        /// </summary>
        void Rock(Vector3 p, Vector3 size, int seed)
        {
            var mesh = Resources.Load<Mesh>("Chapters/Karst");
            if (!mesh) throw new InvalidOperationException("Chapter karst mesh is missing");
            var o = Obj("GPT / TripoSG 山石");
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = DreamWorld.Mat("Lanting/AIEnvironment", "83949B", "Scenery/Textures/CliffPaint");
            o.transform.position = p;
            o.transform.localScale = new Vector3(size.x / mesh.bounds.size.x, size.y, size.z / mesh.bounds.size.z);
            o.transform.rotation = Quaternion.Euler(0, seed * 43, 0);
            var col = o.AddComponent<MeshCollider>();
            col.sharedMesh = mesh;
        }
        /// <summary>
        /// Forty-five flattened spheres on a golden-angle spiral. Their distance grows from 65 to
        /// 285 and their height cycles between 8 and 36. None of them has a collider.
        /// </summary>
        void Clouds()
        {
            var mat = DreamWorld.Mat("Chapter/Cloud", "D9DFDE");
            for (var i = 0; i < 45; i++)
            {
                var a = i * 2.399f; var d = 65 + i * 5;
                var p = new Vector3(Mathf.Cos(a) * d, 8 + i % 5 * 7, Mathf.Sin(a) * d);
                Primitive("云海层", PrimitiveType.Sphere, p, new Vector3(65, 6 + i % 3 * 3, 40), mat, false);
            }
            Mist(new Vector3(0, 55, 15), new Vector3(250, 90, 290), DreamWorld.Hex("EEEAD9"), .13f, 140);
        }
        /// <summary>
        /// Static height field shared by the valley mesh, tree, grass, stones, stream and seat
        /// preview. Within radius 55 the rim factor is 0, leaving about 0.35 with a ripple of ±0.7.
        /// From 55 to 175 it smoothly rises into hills of about 16 ± 13. At the origin the height
        /// is exactly 0.35.
        /// </summary>
        public static float Ground(float x, float z)
        {
            var p = new Vector2(x, z);
            var rim = Mathf.SmoothStep(0, 1, Mathf.Clamp01((p.magnitude - 55) / 120));
            // The channel centre wanders between x = 19 and 25 with z; the stream ribbon in
            // MakeValley uses the same curve so its water sits in this dip.
            var bank = 22f + Mathf.Sin(z * .04f) * 3;
            var y = rim * (16 + 7 * Mathf.Sin(x * .031f) + 6 * Mathf.Cos(z * .027f)) + .35f + Mathf.Sin(x * .06f) * Mathf.Sin(z * .045f) * .7f;
            // A Gaussian trench 1.1 deep at x = bank, falling off with a width of about 2.8 units.
            y -= Mathf.Exp(-Mathf.Pow((x - bank) / 2.8f, 2)) * 1.1f;
            return y;
        }
        void MakeValley()
        {
            // The ground is a 101 by 101 vertex grid spaced 6 units, covering -300 to 300 on both
            // axes, with heights from Ground.
            const int n = 100; var v = new Vector3[(n + 1) * (n + 1)]; var uv = new Vector2[v.Length]; var tris = new List<int>();
            for (var z = 0; z <= n; z++) for (var x = 0; x <= n; x++)
                {
                    // The UV tiles at 0.13 per vertex, so the meadow texture repeats about 13
                    // times across the grid.
                    var i = z * (n + 1) + x; var px = x * 6 - 300; var pz = z * 6 - 300; v[i] = new Vector3(px, Ground(px, pz), pz); uv[i] = new Vector2(x * .13f, z * .13f);
                    if (x < n && z < n) tris.AddRange(new[] { i, i + n + 1, i + 1, i + 1, i + n + 1, i + n + 2 });
                }
            var ground = MeshObject("广莫之野", v, uv, tris.ToArray(), DreamWorld.Mat("Chapter/Surface", "A0B287", "Scenery/Textures/Meadow"));
            // A non-convex collider on the exact terrain mesh, so walking matches the drawn
            // ground.
            ground.gameObject.AddComponent<MeshCollider>().sharedMesh = ground.GetComponent<MeshFilter>().sharedMesh;
            Tree = Obj("不直的大树").transform; Tree.position = new Vector3(0, Ground(0, 28), 28);
            // A five-point trunk tapering from radius 3.2 to 0.4, in coordinates local to Tree.
            Tube("树干", new[] { new Vector3(0, 0, 0), new Vector3(-1, 4, 0), new Vector3(2, 9, 1), new Vector3(.3f, 15, 1), new Vector3(-3, 20, 0) }, new[] { 3.2f, 2.6f, 2.1f, 1.5f, .4f }, bark, Tree);
            var leaves = new List<Vector3>(); var leafUv = new List<Vector2>(); var leafTris = new List<int>();
            // A fixed seed makes leaves and grass identical on every build. Both loops draw from
            // this one generator in turn, so changing the leaf loop shifts every grass blade too.
            var random = new System.Random(741);
            // Twenty-eight branches, each with 300 leaf quads scattered around its end: 8400 quads
            // and 33600 vertices in one mesh.
            for (var i = 0; i < 28; i++)
            {
                var a = i * 2.399f;
                var start = new Vector3(.4f, 8 + i % 4 * 2, 1);
                var end = new Vector3(Mathf.Cos(a) * (12 + i % 4 * 2), 16 + i % 5, Mathf.Sin(a) * (13 + i % 3 * 3));
                Tube("曲枝", new[] { start, Vector3.Lerp(start, end, .55f) + Vector3.up * 2, end }, new[] { .8f, .4f, .06f }, bark, Tree);
                for (var j = 0; j < 300; j++)
                {
                    var t = (float)random.NextDouble() * Mathf.PI * 2;
                    var c = end + new Vector3(((float)random.NextDouble() - .5f) * 7.5f, ((float)random.NextDouble() - .5f) * 5, ((float)random.NextDouble() - .5f) * 8);
                    var i0 = leaves.Count;
                    var along = new Vector3(Mathf.Cos(t), (float)random.NextDouble() * .8f - .4f, Mathf.Sin(t)) * .47f;
                    var across = new Vector3(-Mathf.Sin(t), (float)random.NextDouble() * .8f - .4f, Mathf.Cos(t)) * .6f;
                    leaves.AddRange(new[] { c - along - across, c - along + across, c + along + across, c + along - across });
                    // Picks one of 12 cells in a 4 by 3 atlas. For example j = 17 gives cell 5, so
                    // column 1 (u 0.25) and row 1 (v 1/3); the integer division happens before
                    // dividing by 3.
                    var cell = j % 12; var ux = cell % 4 * .25f; var uy = cell / 4 / 3f;
                    leafUv.AddRange(new[] { new Vector2(ux, uy), new Vector2(ux, uy + 1 / 3f), new Vector2(ux + .25f, uy + 1 / 3f), new Vector2(ux + .25f, uy) });
                    leafTris.AddRange(new[] { i0, i0 + 1, i0 + 2, i0, i0 + 2, i0 + 3 });
                }
            }
            // The leaf vertices were built in tree-local coordinates, so the mesh is reparented to
            // Tree with worldPositionStays false to line up with the branches.
            MeshObject("枝叶的阴凉", leaves.ToArray(), leafUv.ToArray(), leafTris.ToArray(), leaf).SetParent(Tree, false);
            var grass = new List<Vector3>(); var grassUv = new List<Vector2>(); var grassTris = new List<int>();
            // Up to 3800 blade attempts over a 140 by 130 area. Samples with |x| < 2 and z < 30
            // are dropped, leaving a bare strip, so fewer blades result.
            for (var i = 0; i < 3800; i++)
            {
                var x = ((float)random.NextDouble() - .5f) * 140; var z = ((float)random.NextDouble() - .5f) * 130; if (Mathf.Abs(x) < 2 && z < 30) continue;
                var p = new Vector3(x, Ground(x, z), z);
                var a = (float)random.NextDouble() * Mathf.PI * 2; var side = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * .035f;
                // Each blade is one triangle 0.07 wide at the base, 0.15 to 0.4 tall, with its tip
                // pushed sideways by twice the half-width.
                var i0 = grass.Count; grass.AddRange(new[] { p - side, p + side, p + Vector3.up * (.15f + (float)random.NextDouble() * .25f) + side * 2 });
                grassUv.AddRange(new[] { Vector2.zero, Vector2.right, Vector2.up }); grassTris.AddRange(new[] { i0, i0 + 1, i0 + 2 });
            }
            MeshObject("谷中的细草", grass.ToArray(), grassUv.ToArray(), grassTris.ToArray(), DreamWorld.Mat("Chapter/Organic", "61784D")).GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            for (var i = 0; i < 9; i++)
            {
                var a = i * 2.399f;
                Tube("盘根", new[] { new Vector3(0, 1, 0), new Vector3(Mathf.Cos(a) * 4, .4f, Mathf.Sin(a) * 4), new Vector3(Mathf.Cos(a) * 8, 0, Mathf.Sin(a) * 8) }, new[] { .85f, .4f, .03f }, bark, Tree);
            }
            // A thin dark solid ellipsoid on the trunk face; being a solid sphere it gets a mesh
            // collider.
            Primitive("树洞深处", PrimitiveType.Sphere, new Vector3(-.6f, 2.2f, 2.25f), new Vector3(1.5f, 2.1f, .15f), DreamWorld.Mat("Chapter/Surface", "253526"), true, Tree);
            for (var i = 0; i < 12; i++) Tube("洞里的干草", new[] { new Vector3(-1 + i * .07f, 1.3f, 2.4f), new Vector3(-.8f + i * .06f, 1.5f, 2.6f) }, new[] { .017f, .009f }, wood, Tree);
            // Needs at least three Route entries. Each traveller starts at its route point. If the
            // build happens mid-chapter (stage 3 past this index, or stage 4 or later), the guest
            // is seated at once.
            for (var index = 0; index < 3; index++)
            {
                var p = game.Route[index] + Vector3.up * .035f; var guest = NPC(p, .91f, "树荫下的旅人");
                Guests.Add(guest); var walker = guest.gameObject.AddComponent<ChapterWalker>(); walkers.Add(walker);
                if ((game.Stage == 3 && index < game.Step) || game.Stage >= 4)
                {
                    // Uses the stored seat when one exists; otherwise a fallback row at z = 37,
                    // for example index 1 gives x = -1 at ground height plus 0.03.
                    var seat = index < game.Seats.Count ? game.Seats[index] : new Vector3(-10 + index * 9, Ground(-10 + index * 9, 37) + .03f, 37);
                    // Appends only the fallback seat, so a Seats list grown in order keeps seat i
                    // for guest i.
                    if (index >= game.Seats.Count) game.Seats.Add(seat);
                    SeatGuest(index, seat);
                    // Called after SeatGuest, which has already issued WalkTo for the same seat.
                    walker.RestAt(seat);
                }
            }
            NPC(new Vector3(-8, Ground(-8, -1), -1), .91f, "寻找木料的木匠");
            // Five rocks on a ring of about 220 to 235 units, framing the valley.
            for (var i = 0; i < 5; i++) Rock(new Vector3(Mathf.Sin(i * 2.4f) * 220, -4, Mathf.Cos(i * 2.4f) * 235), new Vector3(30, 35 + i % 3 * 15, 25), i);
            // A nearly flat dark disc under the canopy with no collider and no shadow of its own.
            var shade = Primitive("树下的阴影", PrimitiveType.Cylinder, new Vector3(0, .43f, 28), new Vector3(36, .006f, 30), DreamWorld.Mat("Chapter/Cloud", "465F47"), false);
            shade.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Twenty-five stones from z = -24 to 24, snaking along x = sin(0.23 i) * 3 - 3 and
            // each turned by up to 8 degrees.
            for (var i = 0; i < 25; i++)
            {
                var z = -24 + i * 2; var x = Mathf.Sin(i * .23f) * 3 - 3;
                var stone = new Vector3(x, Ground(x, z) + .045f, z);
                var step = Primitive("旧石步道", PrimitiveType.Cube, stone, new Vector3(1.9f, .12f, 1.6f), DreamWorld.Mat("Chapter/Surface", "A1AAA0", "Chapters/Materials/Stone"), true);
                step.rotation = Quaternion.Euler(0, Mathf.Sin(i) * 8, 0);
            }
            var water = DreamWorld.Mat("Dream/Water", "FFFFFF");
            water.SetTexture("_ReflectionTex", Resources.Load<Texture2D>("Chapters/valleyPanorama"));
            // The stream ribbon has 43 cross-sections, one every 3 units from z = -40 to 86. Each
            // is 3.8 wide, centred on the same bank curve as Ground's trench and raised 0.85 above
            // the ground there. V equals the section index, so the texture repeats once per
            // section.
            var vertices = new Vector3[43 * 2]; var waterUv = new Vector2[vertices.Length]; var waterTris = new List<int>();
            for (var i = 0; i <= 42; i++)
            {
                var z = -40 + i * 3f; var x = 22f + Mathf.Sin(z * .04f) * 3; var y = Ground(x, z) + .85f;
                vertices[i * 2] = new Vector3(x - 1.9f, y, z); vertices[i * 2 + 1] = new Vector3(x + 1.9f, y, z);
                waterUv[i * 2] = new Vector2(0, i); waterUv[i * 2 + 1] = new Vector2(1, i);
                if (i < 42) { var row = i * 2; waterTris.AddRange(new[] { row, row + 2, row + 1, row + 1, row + 2, row + 3 }); }
            }
            MeshObject("连贯流动的溪水", vertices, waterUv, waterTris.ToArray(), water).GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Sixteen planks at z = -5 from x = 18 to 25.2; with the bank near 21.4 there, they
            // span the 19.5 to 23.3 wide water.
            for (var i = 0; i < 16; i++)
                Primitive("溪上的小桥", PrimitiveType.Cube, new Vector3(18 + i * .48f, .7f, -5), new Vector3(.5f, .2f, 2.3f), wood);
            // Low, wide mist hugging the valley floor around the tree and stream.
            Mist(new Vector3(12, 1, 48), new Vector3(95, 3, 70), DreamWorld.Hex("D4DECC"), .07f, 65);
        }
        /// <summary>
        /// Sweeps a ring of 20 vertices along a uniform Catmull-Rom curve through points, with the
        /// end points repeated as neighbours. There are 8 samples per segment plus the final point;
        /// for example 5 points give 33 rings. Radius is lerped per segment, so radius must be at
        /// least as long as points, with two or more entries.
        /// </summary>
        void Tube(string name, Vector3[] points, float[] radius, Material mat, Transform parent = null)
        {
            var sampled = new List<Vector3>(); var sampledRadius = new List<float>();
            for (var i = 0; i < points.Length - 1; i++) for (var k = 0; k < 8; k++)
                {
                    var t = k / 8f;
                    Vector3 p0 = points[Mathf.Max(0, i - 1)], p1 = points[i], p2 = points[i + 1], p3 = points[Mathf.Min(points.Length - 1, i + 2)];
                    sampled.Add(.5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t + (-p0 + 3 * p1 - 3 * p2 + p3) * t * t * t));
                    sampledRadius.Add(Mathf.Lerp(radius[i], radius[i + 1], t));
                }
            // The final point is added explicitly because the sample loop stops at t = 7/8 of the
            // last segment.
            sampled.Add(points[points.Length - 1]); sampledRadius.Add(radius[radius.Length - 1]);
            points = sampled.ToArray(); radius = sampledRadius.ToArray();
            var v = new Vector3[points.Length * 20]; var uv = new Vector2[v.Length]; var tris = new List<int>();
            for (var i = 0; i < points.Length; i++)
            {
                var d = (points[Mathf.Min(i + 1, points.Length - 1)] - points[Mathf.Max(0, i - 1)]).normalized;
                // The frame comes from crossing the tangent with world forward. When the tangent
                // is almost along z (squared length below 0.1), world right is used instead.
                var side = Vector3.Cross(d, Vector3.forward).normalized; if (side.sqrMagnitude < .1f) side = Vector3.right;
                var up = Vector3.Cross(d, side).normalized;
                for (var j = 0; j < 20; j++)
                {
                    var a = j / 20f * Mathf.PI * 2; var k = i * 20 + j;
                    // A five-lobed wobble of ±5.5% varies each ring's radius, phase-shifted along
                    // the tube so the surface looks uneven.
                    v[k] = points[i] + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * radius[i] * (1 + Mathf.Sin(a * 5 + i * .8f) * .055f);
                    uv[k] = new Vector2(j / 20f, i * .5f);
                    if (i + 1 < points.Length)
                    {
                        var j0 = i * 20 + (j + 1) % 20;
                        tris.AddRange(new[] { k, k + 20, j0, j0, k + 20, j0 + 20 });
                    }
                }
            }
            // End caps are fans from the first vertex of the first and last rings, covering the
            // ring polygon without a centre vertex.
            for (var j = 1; j < 19; j++) { tris.AddRange(new[] { 0, j + 1, j }); var last = (points.Length - 1) * 20; tris.AddRange(new[] { last, last + j, last + j + 1 }); }
            // Swaps the last two indices of every triangle, reversing the winding of the sides and
            // both caps together.
            for (var i = 0; i < tris.Count; i += 3) { var s = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = s; }
            var o = MeshObject(name, v, uv, tris.ToArray(), mat);
            if (parent) o.SetParent(parent, false);
            // Every tube gets a non-convex collider from its own mesh, so branches, roots, horns
            // and tail are all solid.
            o.gameObject.AddComponent<MeshCollider>().sharedMesh = o.GetComponent<MeshFilter>().sharedMesh;
        }
        /// <summary>
        /// The workshop is built from primitives: floor, pillars and beams, latticed walls, bench,
        /// tools, three pushable crates, the cook, the jointed wooden ox with its bone slices in
        /// Pieces, the display stands and the hidden Blade.
        /// </summary>
        void MakeWorkshop()
        {
            Primitive("工坊地面", PrimitiveType.Cube, new Vector3(0, -.2f, 12), new Vector3(34, .5f, 42), wood);
            for (var x = -1; x <= 1; x += 2)
                for (var z = 0; z < 4; z++)
                {
                    Primitive("木柱", PrimitiveType.Cylinder, new Vector3(x * 12, 4.5f, z * 10 - 4), new Vector3(.65f, 4.5f, .65f), wood);
                    Primitive("横梁", PrimitiveType.Cube, new Vector3(0, 9, z * 10 - 4), new Vector3(26, .75f, .7f), wood);
                }
            for (var s = -1; s <= 1; s += 2)
            {
                Primitive("侧墙", PrimitiveType.Cube, new Vector3(s * 14, 2, 12), new Vector3(.4f, 4, 40), wood);
                for (var i = 0; i < 10; i++) Primitive("窗格的立柱", PrimitiveType.Cube, new Vector3(s * 14, 6, -6 + i * 4), new Vector3(.25f, 4, .22f), wood);
                for (var i = 0; i < 2; i++) Primitive("窗格的横梁", PrimitiveType.Cube, new Vector3(s * 14, 4.2f + i * 3.6f, 12), new Vector3(.35f, .22f, 40), wood);
            }
            Primitive("后墙", PrimitiveType.Cube, new Vector3(0, 2, 33), new Vector3(28, 4, .4f), wood);
            for (var i = 0; i < 12; i++) Primitive("后窗格", PrimitiveType.Cube, new Vector3(-13 + i * 2.4f, 6, 33), new Vector3(.2f, 4, .3f), wood);
            Primitive("窗框", PrimitiveType.Cube, new Vector3(0, 8, 33), new Vector3(28, .3f, .4f), wood);
            // Forty-three thin boards laid on the solid floor with no colliders, so walking uses
            // the floor cube underneath.
            for (var i = 0; i < 43; i++) Primitive("旧木地板", PrimitiveType.Cube, new Vector3(-16.6f + i * .78f, .057f, 12), new Vector3(.77f, .012f, 42), wood, false);
            Primitive("木工长凳", PrimitiveType.Cube, new Vector3(-10, 1.1f, 11), new Vector3(3, .22f, 1.1f), wood);
            for (var s = -1; s <= 1; s += 2) Primitive("长凳腿", PrimitiveType.Cube, new Vector3(-10 + s * 1.2f, .55f, 11), new Vector3(.25f, 1.1f, 1f), wood);
            for (var i = 0; i < 6; i++)
            {
                Primitive("挂在墙上的木柄", PrimitiveType.Cylinder, new Vector3(-13.6f, 2.6f, 5 + i * 3), new Vector3(.1f, .28f, .1f), wood, false).rotation = Quaternion.Euler(0, 0, 90);
                Primitive("收好的铁器", PrimitiveType.Cube, new Vector3(-13.45f, 2.4f, 5 + i * 3), new Vector3(.035f, .3f, .22f), DreamWorld.Mat("Chapter/Surface", "97A19E"), false);
            }
            for (var i = 0; i < 3; i++) Primitive("观察台", PrimitiveType.Cube, new Vector3(-8 + i * 8, .7f, 3), new Vector3(2.5f, 1.3f, 1.8f), wood);
            // A fixed display knife on the middle table, separate from the Blade that follows the
            // tracing.
            var handle = Primitive("刀柄", PrimitiveType.Cylinder, new Vector3(0, 1.6f, 3), new Vector3(.15f, .45f, .15f), bark);
            handle.rotation = Quaternion.Euler(0, 0, 90);
            Primitive("薄刃", PrimitiveType.Cube, new Vector3(.7f, 1.6f, 3), new Vector3(.95f, .25f, .018f), DreamWorld.Mat("Chapter/Surface", "ADBDBF"));
            for (var i = 0; i < 3; i++)
            {
                // Three crates in a 2 by 2 pattern: i = 0 at (9, 8), i = 1 at (10.4, 8), i = 2 at
                // (9, 9.4).
                var crate = Primitive("可以推动的木箱", PrimitiveType.Cube, new Vector3(9 + i % 2 * 1.4f, .65f, 8.0f + i / 2 * 1.4f), new Vector3(1.2f, 1.2f, 1.2f), wood);
                var body = crate.gameObject.AddComponent<Rigidbody>();
                // Minimum friction combine means the crate's low friction wins against any
                // surface, so it slides easily when pushed.
                crate.GetComponent<Collider>().material = new PhysicsMaterial("木箱接触") { dynamicFriction = .25f, staticFriction = .35f, frictionCombine = PhysicsMaterialCombine.Minimum, bounciness = 0 };
                body.mass = 3; body.linearDamping = 1.5f; body.angularDamping = 3;
                // Continuous dynamic detection stops fast pushes from tunnelling a crate through
                // walls or other bodies.
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                crate.gameObject.AddComponent<ChapterImpact>();
            }
            NPC(new Vector3(-6, .06f, 16), .91f, "庖丁");
            Ox = Obj("木牛 · 循隙练习装置").transform;
            Ox.position = new Vector3(0, 2.4f, 15);
            for (var i = 0; i < 9; i++)
            {
                var z = -2f + i * .5f;
                // Nine slices from local z = -2 to 2, spaced 0.5, each a flattened ellipsoid.
                var bone = Primitive("木牛的榫接骨架", PrimitiveType.Sphere, new Vector3(0, 0, z), new Vector3(2.5f, 2f, .48f), wood, true, Ox);
                // Replaces the dense sphere mesh that Primitive assigned with a new low-polygon
                // hull, which can then be marked convex.
                bone.GetComponent<MeshCollider>().sharedMesh = ConvexEllipsoid();
                bone.GetComponent<MeshCollider>().convex = true;
                var body = bone.gameObject.AddComponent<Rigidbody>();
                // Kinematic, so slices move only through MovePosition in UpdatePieces but still
                // push dynamic bodies such as the crates.
                body.isKinematic = true;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                Pieces.Add(bone);
            }
            Primitive("木牛颈", PrimitiveType.Sphere, new Vector3(0, .2f, 2.5f), new Vector3(1.5f, 1.6f, 1.6f), wood, true, Ox);
            Primitive("木牛头", PrimitiveType.Sphere, new Vector3(0, .3f, 3.5f), new Vector3(1.4f, 1.25f, 1.6f), wood, true, Ox);
            Primitive("木牛口鼻", PrimitiveType.Sphere, new Vector3(0, .08f, 4.13f), new Vector3(1.22f, .52f, .45f), bark, true, Ox);
            for (var s = -1; s <= 1; s += 2) Primitive("嵌木眼", PrimitiveType.Sphere, new Vector3(s * .51f, .54f, 3.83f), new Vector3(.12f, .12f, .13f), DreamWorld.Mat("Chapter/Organic", "30291E"), true, Ox);
            for (var s = -1; s <= 1; s += 2)
            {
                Tube("木角", new[] { new Vector3(s * .5f, .8f, 3.5f), new Vector3(s * 1.1f, 1.3f, 3.2f), new Vector3(s * .9f, 1.9f, 3.1f) }, new[] { .19f, .13f, .015f }, bark, Ox);
                for (var q = -1; q <= 1; q += 2) Primitive("木牛腿", PrimitiveType.Cylinder, new Vector3(s * .8f, -1.2f, q * 1.5f), new Vector3(.35f, 1.2f, .35f), wood, true, Ox);
            }
            Tube("木牛尾", new[] { new Vector3(0, 0, -2.3f), new Vector3(.4f, -.6f, -2.9f), new Vector3(.35f, -1.2f, -3.1f) }, new[] { .09f, .07f, .035f }, bark, Ox);
            // A 3 by 3 grid of stands at x = -5, 0, 5 and z = 24, 28, 32, where solved groups of
            // slices come to rest.
            for (var i = 0; i < 9; i++) Primitive("分解支架", PrimitiveType.Cube, new Vector3((i % 3 - 1) * 5, .7f, 24 + i / 3 * 4), new Vector3(3, 1.4f, 2), wood);
            Blade = Obj("真正沿木牛间隙移动的刀").transform;
            Primitive("刀的木柄", PrimitiveType.Cylinder, Vector3.zero, new Vector3(.14f, .25f, .14f), bark, false, Blade);
            Primitive("薄钢刃", PrimitiveType.Cube, new Vector3(0, .27f, 0), new Vector3(.65f, .4f, .025f), DreamWorld.Mat("Chapter/Surface", "D0D6D1"), false, Blade);
            // Stays hidden until UpdatePieces sees game.Tracing.
            Blade.gameObject.SetActive(false);
        }
        /// <summary>
        /// Runs each frame. Slice group i / 3 goes to its stand once its index is below solved;
        /// otherwise it returns to its home slot. With Ox at (0, 2.4, 15) and unrotated, a target
        /// of (x, 0, 9 + row * 4) lands at world z 24, 28 or 32, 2.4 above the stands. For example
        /// solved = 1 sends slices 0 to 2 to the first row.
        /// </summary>
        public void UpdatePieces(int solved)
        {
            for (var i = 0; i < Pieces.Count; i++)
            {
                var target = i / 3 < solved ? new Vector3((i % 3 - 1) * 5, 0, 9 + i / 3 * 4) : new Vector3(0, 0, -2f + i * .5f);
                var body = Pieces[i].GetComponent<Rigidbody>();
                // Lerping by deltaTime times 2 covers a fixed fraction of the remaining gap each
                // frame, so pieces ease in rather than moving at constant speed.
                body.MovePosition(Vector3.Lerp(body.position, Ox.TransformPoint(target), Time.deltaTime * 2));
            }
            // Blade is null outside the workshop, so the rest only applies there.
            if (!Blade) return;
            Blade.gameObject.SetActive(game.Tracing);
            if (!game.Tracing) return;
            // Knife.x 0 to 1 maps to ox-local z from -2.5 to 2.7, and Knife.y 0 to 1 maps to
            // height from 1.1 down to -1.0. The blade sits just outside the slices' 1.25
            // half-width.
            Blade.position = Ox.TransformPoint(new Vector3(1.42f, 1.1f - game.Knife.y * 2.1f, -2.5f + game.Knife.x * 5.2f));
            Blade.rotation = Quaternion.Euler(0, 90, 20);
        }
        /// <summary>
        /// Returns the strongest falloff over all sources, using Visits in stage 1 and Route
        /// otherwise. Each source's falloff is the product of a linear horizontal falloff over 22
        /// units and a vertical one over 65. For example, 11 units across and 13 above gives 0.5 ×
        /// 0.8 = 0.4. No sources gives 0.
        /// </summary>
        public float FlowSupport(Vector3 p)
        {
            var visiting = game.Stage == 1;
            var sources = visiting ? game.Visits : game.Route;
            var s = 0f;
            foreach (var source in sources)
            {
                var d = p - source; var flat = new Vector2(d.x, d.z).magnitude;
                s = Mathf.Max(s, Mathf.Clamp01(1 - flat / 22f) * Mathf.Clamp01(1 - Mathf.Abs(d.y) / 65));
            }
            return s;
        }
        public Vector3 Current(Vector3 p)
        {
            // The horizontal drift changes slowly with position (a period of about 251 units), and
            // the upward part reaches 0.5 right on a route or visit point.
            return new Vector3(Mathf.Sin(p.z * .025f) * .8f, FlowSupport(p) * .5f, Mathf.Cos(p.x * .025f) * .7f);
        }
        /// <summary>
        /// Requires Tree, so it only works in the valley. A seat must be 5 to 16 units from the
        /// trunk horizontally, clear by ChapterPhysics.Clear with the player's transform, and at
        /// least 2.4 from every seat already in game.Seats.
        /// </summary>
        public bool ValidSeat(Vector3 p)
        {
            var d = p - Tree.position; d.y = 0;
            if (d.magnitude > 16 || d.magnitude < 5 || !ChapterPhysics.Clear(p, DreamGame.Instance.Player.transform)) return false;
            foreach (var existingShade in game.Seats) if (Vector3.Distance(existingShade, p) < 2.4f) return false;
            return true;
        }
        /// <summary>
        /// Leaves a thin wooden disc without a collider at the seat, reactivates guest i and sends
        /// its walker there; i must be a valid index into Guests and walkers.
        /// </summary>
        public void SeatGuest(int i, Vector3 seat)
        {
            Primitive("留下的一席阴凉", PrimitiveType.Cylinder, seat + Vector3.up * .03f, new Vector3(1.8f, .035f, 1.5f), wood, false);
            Guests[i].gameObject.SetActive(true);
            walkers[i].WalkTo(seat);
        }
        public void UpdatePreview()
        {
            // Guides show only while they have a target and guidance is not hidden; this is
            // re-checked every frame so HideGuidance takes effect immediately.
            foreach (var guide in guides) if (guide) guide.gameObject.SetActive(guide.HasTarget && !game.HideGuidance);
            if (game.Data.id != "tree") return;
            if (!seatPreview) seatPreview = Primitive("席位预览", PrimitiveType.Cylinder, Vector3.zero, new Vector3(1.8f, .012f, 1.5f), DreamWorld.Mat("Chapter/Cloud", "99C6A6"), false);
            seatPreview.gameObject.SetActive(game.PlanningShade);
            if (!game.PlanningShade) return;
            var player = DreamGame.Instance.Player.transform;
            // The preview sits 1.1 units in front of the player, snapped to Ground plus 0.035
            // rather than to the player's height.
            var ahead = player.position + player.forward * 1.1f; ahead.y = Ground(ahead.x, ahead.z) + .035f;
            seatPreview.position = ahead;
            // Green marks a seat ValidSeat accepts and red-brown one it rejects, tested at the
            // same point the preview is drawn.
            seatPreview.GetComponent<Renderer>().sharedMaterial.color = DreamWorld.Hex(ValidSeat(ahead) ? "99C6A6" : "BE8368");
        }
        /// <summary>
        /// With a lifetime of 15 and a rate of count / 15, about count particles are alive at
        /// steady state, matching maxParticles. World space keeps drifting particles in place if
        /// the emitter moves.
        /// </summary>
        void Mist(Vector3 p, Vector3 size, Color color, float scale, int count)
        {
            var o = Obj("浮动的空气与微光"); o.transform.position = p;
            var ps = o.AddComponent<ParticleSystem>();
            var main = ps.main; main.startLifetime = 15; main.startSpeed = .15f; main.startSize = scale; main.startColor = color; main.maxParticles = count; main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission; emission.rateOverTime = count / 15f;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = size;
            var noise = ps.noise; noise.enabled = true; noise.strength = .4f;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = DreamWorld.Mat("Dream/Glow", "E6E3C9");
        }
        /// <summary>
        /// A world-space line using the shared thread material, with one colour along its whole
        /// length.
        /// </summary>
        LineRenderer Line(string name, Vector3[] points, float width, Color color)
        {
            var o = Obj(name);
            var line = o.AddComponent<LineRenderer>();
            line.sharedMaterial = thread;
            line.useWorldSpace = true;
            line.positionCount = points.Length; line.SetPositions(points); line.widthMultiplier = width;
            line.startColor = line.endColor = color;
            return line;
        }
        public void RefreshTargets()
        {
            // If the stage is unchanged and the step has advanced since the last call, the first
            // guide celebrates before the targets are cleared.
            if (guideStage == game.Stage && game.Step > guideStep && guides.Count > 0) guides[0].Celebrate();
            guideStage = game.Stage;
            guideStep = game.Step;
            foreach (var guide in guides) guide.ClearTarget();
            // Guides only exist for stages 1 and 3; in any other stage all markers are hidden and
            // nothing more is set.
            if (game.Stage != 1 && game.Stage != 3)
            {
                foreach (var marker in markers) marker.SetActive(false);
                return;
            }
            // Two guides are created on first need and reused afterwards.
            while (guides.Count < 2)
            {
                var marker = Obj("潮汐与风的路标"); var guide = marker.AddComponent<ChapterWayfinder>(); guide.Build();
                guides.Add(guide); markers.Add(marker);
            }
            var routePoints = game.Stage == 1 ? game.Visits : game.Route;
            // Targets at most the current point and the one after; for example Step 4 of 5 points
            // sets only guides[0], leaving guides[1] cleared and hidden.
            for (var i = game.Step; i < Mathf.Min(routePoints.Length, game.Step + 2); i++)
            {
                // The first point is aimed from the player's position, later ones from the
                // previous point; a near-zero direction falls back to forward so LookRotation gets
                // a valid vector.
                var direction = routePoints[i] - (i > 0 ? routePoints[i - 1] : game.PlayerPosition);
                if (direction.sqrMagnitude < .01f) direction = Vector3.forward;
                // Flying guides face the direction of travel and are larger (13 while swimming, 11
                // otherwise). Ground guides are upright at size 1.6, and the last flag is set only
                // on the ground.
                guides[i - game.Step].SetTarget(routePoints[i], game.Flying ? Quaternion.LookRotation(direction) : Quaternion.identity, i == game.Step, game.Swimming, game.Flying ? (game.Swimming ? 13 : 11) : 1.6f, !game.Flying);
            }
            foreach (var guide in guides) guide.gameObject.SetActive(guide.HasTarget && !game.HideGuidance);
        }
    }
}
