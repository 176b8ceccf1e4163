/*
 * Builds and animates a marker model that is placed at a target pose. Build loads a prefab, gives
 * its renderers two new jade and bronze materials, records the rest poses of named child parts and
 * adds a particle system; it must run before SetTarget or Update, which use the fields it fills.
 * SetTarget moves, scales and tints the marker through one shared property block, and Update sways
 * the parts on each unpaused frame. For the current target, Update also raises the focus value as
 * the player gets closer. OnDestroy destroys the materials the renderers and particles end up
 * holding.
 */
using System;
using UnityEngine;

namespace Zhuangzi
{
    public sealed class ChapterWayfinder : MonoBehaviour
    {
        Transform model, crown, left, right, heart;
        Vector3 modelScale, crownRest;
        Quaternion leftRest, rightRest;
        Renderer[] surfaces;
        MaterialPropertyBlock properties;
        ParticleSystem motes;
        bool focused;
        float age, radius, lastFocus = -1;
        public bool HasTarget { get; private set; }
        public void ClearTarget() { HasTarget = false; }

        public void Build()
        {
            var prefab = Resources.Load<GameObject>("Chapters/Wayfinder");
            if (!prefab) throw new InvalidOperationException("Missing sculpted wayfinder");
            model = Instantiate(prefab, transform).transform;
            modelScale = model.localScale;
            var jade = new Material(Shader.Find("Chapter/Wayfinder")) { name = "玉色潮汐" };
            jade.SetColor("_Color", DreamWorld.Hex("669A90")); jade.SetFloat("_Metallic", .12f);
            var bronze = new Material(Shader.Find("Chapter/Wayfinder")) { name = "风门金线" };
            bronze.SetColor("_Color", DreamWorld.Hex("D6B776")); bronze.SetFloat("_Metallic", .6f);
            surfaces = model.GetComponentsInChildren<Renderer>();
            foreach (var item in surfaces) {
                // Renderers whose existing material name contains "Bronze" get the bronze
                // material; every other renderer, including one with no material, gets jade.
                item.sharedMaterial = item.sharedMaterial && item.sharedMaterial.name.Contains("Bronze") ? bronze : jade;
                item.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            foreach (var item in model.GetComponentsInChildren<Transform>()) {
                if (item.name == "Crown") crown = item;
                if (item.name == "LeftRibbon") left = item;
                if (item.name == "RightRibbon") right = item;
                if (item.name == "Heart") heart = item;
            }
            // Rest poses are recorded only for parts that were found, and Update skips missing
            // parts with the same checks.
            if (crown) crownRest = crown.localPosition;
            if (left) leftRest = left.localRotation;
            if (right) rightRest = right.localRotation;
            properties = new MaterialPropertyBlock();
            motes = gameObject.AddComponent<ParticleSystem>();
            var main = motes.main; main.startLifetime = 2.7f; main.startSpeed = .28f; main.startSize = .12f;
            main.maxParticles = 48; main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = motes.emission; emission.rateOverTime = 2.5f;
            var shape = motes.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 2;
            motes.GetComponent<ParticleSystemRenderer>().sharedMaterial = DreamWorld.Mat("Dream/Glow", "DAD5B8", null);
            motes.Play();
        }

        public void SetTarget(Vector3 position, Quaternion rotation, bool current, bool swimming, float size, bool grounded)
        {
            // Grounded targets are lifted 1.45 units above the given position.
            HasTarget = true; transform.position = position + Vector3.up * (grounded ? 1.45f : 0); transform.rotation = rotation;
            model.localScale = modelScale * size; focused = current; radius = size; lastFocus = -1;
            properties.SetColor("_LightColor", DreamWorld.Hex(swimming ? "75CAD1" : "ECD197"));
            properties.SetFloat("_Opacity", grounded ? .8f : .57f);
            // The motes scale with size: for example, size 10 gives a 3.6 emission radius and a
            // 0.12 particle size.
            var shape = motes.shape; shape.radius = size * .36f;
            var main = motes.main; main.startSize = size * .012f; main.startColor = DreamWorld.Hex(swimming ? "96DAE0" : "EDD6A4");
            var emission = motes.emission; emission.rateOverTime = current ? 2.5f : 0;
            // Non-current targets keep a fixed dim focus of 0.24, while the current one starts at
            // 1 until Update recomputes it.
            gameObject.SetActive(true); ApplyFocus(current ? 1 : .24f);
        }

        void ApplyFocus(float value)
        {
            properties.SetFloat("_Focus", value);
            // The same block goes to every renderer, so all parts share one light colour, opacity
            // and focus.
            foreach (var item in surfaces) item.SetPropertyBlock(properties);
            lastFocus = value;
        }

        void Update()
        {
            var game = DreamGame.Instance; if (!game || game.Paused) return;
            age += Time.deltaTime;
            // The bob runs along the marker's own up axis, converted into the parent's local
            // space, with an amplitude of 0.025 times the radius.
            if (crown) crown.localPosition = crownRest + crown.parent.InverseTransformVector(transform.up * Mathf.Sin(age * .8f) * .025f * radius);
            if (left) left.localRotation = leftRest * Quaternion.Euler(0,0,Mathf.Sin(age * .65f) * 2);
            if (right) right.localRotation = rightRest * Quaternion.Euler(0,0,-Mathf.Sin(age * .65f) * 2);
            if (heart) heart.localRotation = Quaternion.Euler(0,age*27,Mathf.Sin(age)*6);
            // The divisor is at least 10. With radius 5 and the player 5 units away, closeness is
            // 1 - 5/20 = 0.75, giving a value of 1.005. At or beyond the divisor, the value stays
            // at 0.78.
            if (focused) { var closeness = 1 - Mathf.Clamp01(Vector3.Distance(game.Player.transform.position, transform.position) / Mathf.Max(10, radius*4));
                var value = .78f + closeness * .3f;
                // The blocks are pushed again only when the value moves by more than 0.015.
                if (Mathf.Abs(lastFocus-value) > .015f) ApplyFocus(value); }
        }
        /// <summary>
        /// A burst of 24 motes is emitted only while the marker is active.
        /// </summary>
        public void Celebrate() { if (motes && gameObject.activeInHierarchy) motes.Emit(24); }

        void OnDestroy()
        {
            // A null array means Build never ran, so there is nothing to destroy.
            if (surfaces == null) return;
            // A set is used because many renderers share the same two materials, so each material
            // is destroyed only once.
            var materials = new System.Collections.Generic.HashSet<Material>();
            foreach (var surface in surfaces) if (surface && surface.sharedMaterial) materials.Add(surface.sharedMaterial);
            foreach (var material in materials) Destroy(material);
            if (motes) Destroy(motes.GetComponent<ParticleSystemRenderer>().sharedMaterial);
        }
    }
}
