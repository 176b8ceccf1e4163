/*
 * Plays the falling-asleep and waking sequences as timed animations. Sleep and Wake record where
 * the player, camera and butterfly start. Update then runs TickSleep or TickWake on each unpaused
 * frame, easing positions, scale, the rest pose, ViewPosition and ViewTarget out of those starts
 * over fixed time windows. The scholar model is detached from the player while asleep and
 * reattached on Wake and Reset. Once Elapsed reaches SleepDuration or WakeDuration, the sequence
 * switches itself off and calls CompleteDream or CompleteWake. ViewPosition and ViewTarget are
 * only exposed as properties and are not applied to any camera here.
 */
using UnityEngine;

namespace Zhuangzi
{
    /// <summary>How the dream begins and ends, performed on the game's own
    /// stage so that the sleeping scholar, the flight and the awakening share
    /// one continuous path rather than being a fade between disconnected sets.</summary>
    public sealed class DreamTransition : MonoBehaviour
    {
        public const float SleepDuration = 11.2f;
        public const float WakeDuration = 6.2f;

        /// <summary>Where the scholar lies down to sleep.</summary>
        public static readonly Vector3 SleepSpot = new Vector3(-4.95f, 0.55f, 6.2f);

        DreamGame game;
        /// <summary>
        /// waking selects which tick runs. emerged marks the moment the butterfly appears during
        /// sleep, so that step runs once. spoken makes the wake narration play once.
        /// </summary>
        bool waking, emerged, spoken;
        Vector3 startFoot, startCamera, startTarget, wingStart;
        /// <summary>
        /// This is the butterfly's scale when Initialize runs. The end of each sequence and Reset
        /// restore it.
        /// </summary>
        Vector3 fullScale;
        Quaternion startFacing;
        ParticleSystem sparks;

        public bool Active { get; private set; }
        public float Elapsed { get; private set; }
        public float SleepAmount { get; private set; }
        public Vector3 ViewPosition { get; private set; }
        public Vector3 ViewTarget { get; private set; }
        /// <summary>
        /// The glow only shows while falling asleep. It is 0 until 3.2 s, rises along half a sine
        /// to 0.12 at 4.4 s, and returns to 0 at 5.6 s and after.
        /// </summary>
        public float Glow => Active && !waking
            ? Mathf.Sin(Mathf.PI * Mathf.Clamp01((Elapsed - 3.2f) / 2.4f)) * 0.12f : 0f;

        static Quaternion Facing => Quaternion.LookRotation(new Vector3(1f, 0, -0.15f));
        /// <summary>
        /// The input is clamped first, so a window that has not started yet (a negative argument)
        /// stays at 0 and a finished one stays at 1.
        /// </summary>
        static float Ease(float value) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(value));

        public void Initialize(DreamGame owner)
        {
            game = owner;
            // This must run before Reset, Sleep or Wake, because they rely on game and fullScale.
            fullScale = game.Butterfly.localScale;
        }

        public void Reset()
        {
            Active = false; Elapsed = SleepAmount = 0f;
            emerged = spoken = false;
            if (sparks) Destroy(sparks.gameObject);
            sparks = null;
            var scholar = game.Scholar.transform;
            // This reattaches the scholar model at the player's origin with no offset.
            scholar.SetParent(game.Player.transform, false);
            scholar.localPosition = Vector3.zero; scholar.localRotation = Quaternion.identity;
            game.Player.SetRestPose(0f);
            game.Player.StopCruise();
            game.Butterfly.localScale = fullScale;
        }

        public void PlaceSleeper()
        {
            game.Player.Teleport(SleepSpot);
            game.Player.transform.rotation = Facing;
            game.Scholar.SetActive(true);
            ApplyPose(1f);
            // The world pose is kept, so the sleeping figure stays put when the player object
            // moves.
            game.Scholar.transform.SetParent(null, true);
        }

        /// <summary>Nod off beside the tree; after a pause the butterfly
        /// rises from his side and dreams on its own.</summary>
        public void Sleep()
        {
            Active = true; waking = false;
            Elapsed = SleepAmount = 0f; emerged = spoken = false;
            startFoot = game.Player.transform.position;
            startFacing = game.Player.transform.rotation;
            startCamera = game.Follow.transform.position;
            // The camera starts aimed 1.3 above the player's feet.
            startTarget = game.Player.transform.position + Vector3.up * 1.3f;
            ViewPosition = startCamera; ViewTarget = startTarget;
            game.Player.StopCruise();
            // The controller is disabled so TickSleep can write the player's transform directly.
            game.Player.GetComponent<CharacterController>().enabled = false;
            game.StopNarration();
            game.Subtitles.Caption("庄周倚树而眠。风声渐远，梦意渐深。", 3.2f);
            CreateSparks();
        }

        public void Wake()
        {
            // The scholar starts fully reclined, and the butterfly flies back from wherever it is
            // now.
            Active = true; waking = true; Elapsed = 0f; SleepAmount = 1f; spoken = false;
            startCamera = game.Follow.transform.position;
            startTarget = game.Butterfly.position + Vector3.up * 0.85f;
            wingStart = game.Butterfly.position;
            ViewPosition = startCamera; ViewTarget = startTarget;
            game.Player.Teleport(SleepSpot);
            game.Player.transform.rotation = Facing;
            game.Player.GetComponent<CharacterController>().enabled = false;
            // The model is reattached at the player's origin. Its rotation comes from ApplyPose
            // just below.
            game.Scholar.transform.SetParent(game.Player.transform, false);
            game.Scholar.transform.localPosition = Vector3.zero;
            ApplyPose(1f);
            game.StopNarration();
            game.Subtitles.Caption("蝶影归于树下，庄周渐渐醒来。", 1f);
            CreateSparks();
        }

        void ApplyPose(float amount)
        {
            // An amount of 0 is upright and 1 is fully reclined, which means −68 degrees about X
            // with a 3 degree roll.
            SleepAmount = amount;
            game.Player.SetRestPose(amount);
            // He leans back as he falls asleep.
            game.Scholar.transform.localRotation = Quaternion.Euler(-68f * amount, 0, 3f * amount);
        }

        Vector3 ProfilePosition() => SleepSpot + new Vector3(4.5f, 1.65f, -4.4f);
        /// <summary>
        /// The camera aims at a point 55% of the way from 1.1 above the spot toward the player's
        /// head.
        /// </summary>
        Vector3 ProfileTarget() => Vector3.Lerp(SleepSpot + Vector3.up * 1.1f, game.Player.HeadPosition, 0.55f);

        /// <summary>
        /// This is a quadratic Bezier curve. At t = 0.5 it returns 0.25a + 0.5·control + 0.25b.
        /// </summary>
        static Vector3 Arc(Vector3 a, Vector3 control, Vector3 b, float t)
            => a * (1 - t) * (1 - t) + control * 2 * (1 - t) * t + b * t * t;

        void Update()
        {
            // Elapsed does not advance while paused, so the whole timeline freezes.
            if (!Active || game.Paused) return;
            Elapsed += Time.deltaTime;
            if (waking) TickWake();
            else TickSleep();
        }

        /// <summary>
        /// The timeline runs as follows. From 0 to 1.2 s the player slides to the spot, and from
        /// 1.2 to 3.1 s he reclines. At 3.2 s the butterfly appears. From 3.2 to 4.5 s it grows,
        /// and from 4.4 to 11.2 s it flies. The camera reaches the profile view by 1.8 s.
        /// </summary>
        void TickSleep()
        {
            if (!emerged)
            {
                // He settles at the spot and lies back; after a pause the
                // butterfly appears beside his head.
                float settle = Ease(Elapsed / 1.2f);
                game.Player.transform.position = Vector3.Lerp(startFoot, SleepSpot, settle);
                game.Player.transform.rotation = Quaternion.Slerp(startFacing, Facing, settle);
                ApplyPose(Ease((Elapsed - 1.2f) / 1.9f));
                // This runs once, because it sets emerged and the block is skipped afterwards.
                if (Elapsed >= 3.2f)
                {
                    ApplyPose(1f);
                    game.Scholar.transform.SetParent(null, true);
                    // The butterfly starts 0.2 ahead of the head along Facing and 0.15 above it,
                    // at 8% of full size.
                    wingStart = game.Player.HeadPosition + Facing * Vector3.forward * 0.2f + Vector3.up * 0.15f;
                    game.Butterfly.position = wingStart;
                    game.Butterfly.localScale = fullScale * 0.08f;
                    game.Butterfly.gameObject.SetActive(true);
                    emerged = true;
                    game.Narrate("dream_voice");
                    sparks.transform.position = wingStart;
                    sparks.Emit(100);
                }
            }
            var profileFrom = ProfilePosition(); var targetFrom = ProfileTarget();
            ViewPosition = Vector3.Lerp(startCamera, profileFrom, Ease(Elapsed / 1.8f));
            ViewTarget = Vector3.Lerp(startTarget, targetFrom, Ease(Elapsed / 1.8f));
            if (emerged)
            {
                float wake = Ease((Elapsed - 3.2f) / 1.3f);
                float flight = Ease((Elapsed - 4.4f) / 6.8f);
                Vector3 goal = DreamGame.DreamSpawn + Vector3.up * 0.12f;
                game.Butterfly.localScale = fullScale * Mathf.Lerp(0.08f, 1f, wake);
                // The fixed control point (-2, 8, 3) bends the flight upward on its way to
                // DreamSpawn.
                game.Butterfly.position = Arc(wingStart, new Vector3(-2, 8, 3), goal, flight);
                game.Butterfly.rotation = Quaternion.Slerp(
                    Quaternion.LookRotation(new Vector3(1, 0.5f, -0.3f)),
                    Quaternion.identity, flight);
                // The view follows the butterfly along its flight.
                ViewPosition = Vector3.Lerp(profileFrom,
                    game.Butterfly.position + Vector3.up * 0.85f + Vector3.back * 4.2f, flight);
                ViewTarget = Vector3.Lerp(targetFrom,
                    game.Butterfly.position + Vector3.up * 0.85f,
                    Ease((Elapsed - 4f) / 2.2f));
            }
            if (Elapsed >= SleepDuration)
            {
                Active = false;
                // Restoring the full scale here does not depend on the last frame's easing having
                // reached exactly 1.
                game.Butterfly.localScale = fullScale;   // back to the true size for the free flight
                game.CompleteDream();
            }
        }

        /// <summary>
        /// From 0 to 1.6 s the butterfly arcs from its start to just above the head and shrinks to
        /// 5%. At 1 s the narration and sparks play, and at 1.6 s the butterfly hides. The scholar
        /// unreclines from 1.6 to 6.2 s, and from 5.2 to 6.2 s he stands and moves to Rest.
        /// </summary>
        void TickWake()
        {
            float flight = Ease(Elapsed / 1.6f);
            Vector3 head = game.Player.HeadPosition + Vector3.up * 0.2f;
            game.Butterfly.position = Arc(wingStart, head + Vector3.up * 3, head, flight);
            game.Butterfly.localScale = fullScale * Mathf.Lerp(1f, 0.05f, flight);
            if (Elapsed >= 1f && !spoken)
            {
                spoken = true; game.Narrate("wake_voice");
                sparks.transform.position = head; sparks.Emit(55);
            }
            if (Elapsed >= 1.6f) game.Butterfly.gameObject.SetActive(false);
            ApplyPose(1f - Ease((Elapsed - 1.6f) / 4.6f));

            var profile = ProfilePosition(); var look = ProfileTarget();
            float settle = Ease(Elapsed / 1.6f);
            ViewPosition = Vector3.Lerp(startCamera, profile, settle);
            ViewTarget = Vector3.Lerp(startTarget, look, settle);

            // Sit up and move back to the resting place.
            float stand = Ease((Elapsed - 5.2f) / 1f);
            Vector3 pivot = DreamGame.Rest + Vector3.up * 1.3f;
            game.Player.transform.position = Vector3.Lerp(SleepSpot, DreamGame.Rest, stand);
            game.Player.transform.rotation = Quaternion.Slerp(Facing, Quaternion.identity, stand);
            // This blends on top of the profile view computed above. The offset is WakeDuration
            // units backward, tilted 18 degrees about X, which puts it about 1.9 above and 5.9
            // behind the pivot.
            ViewPosition = Vector3.Lerp(ViewPosition,
                pivot + Quaternion.Euler(18f, 0, 0) * Vector3.back * WakeDuration, stand);
            ViewTarget = Vector3.Lerp(ViewTarget, pivot, stand);
            if (Elapsed >= WakeDuration)
            {
                // The rest pose reaches 0 exactly at WakeDuration, and it is set to 0 here as
                // well.
                Active = false; ApplyPose(0f);
                game.Butterfly.localScale = fullScale;
                game.CompleteWake();
            }
        }

        void CreateSparks()
        {
            // Any earlier holder is destroyed first, so only one spark system exists at a time.
            if (sparks) Destroy(sparks.gameObject);
            var holder = new GameObject("梦的微光");
            sparks = holder.AddComponent<ParticleSystem>();
            var main = sparks.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.13f);
            main.startColor = DreamWorld.Hex("FFF0C5");
            main.maxParticles = 180;
            // World simulation keeps emitted sparks where they were born when the holder is moved
            // for the next burst.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The rate is zero, so sparks only appear through the Emit bursts, of 100 and 55,
            // which fit under the 180 cap.
            var emission = sparks.emission; emission.rateOverTime = 0;
            var shape = sparks.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.5f;
            var noise = sparks.noise; noise.enabled = true; noise.strength = 0.35f; noise.frequency = 0.4f;
            sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = DreamWorld.Mat("Dream/Glow", "FFF0D4");
        }
    }
}
