/*
 * Moves the player body in one of two ways, depending on DreamGame.IsDream. In the dream it flies
 * with the CharacterController disabled, clamped to a box, and turns the butterfly to match. Awake
 * it walks with the controller, gravity, coyote time and jump buffering, and respawns when it
 * leaves bounds. Input comes from WASD relative to the follow camera or from Automate's scripted
 * vector, and Tab toggles dream auto-cruise. Initialize must run once Visual is set, because it
 * finds bones by name and records the rest poses that walking, AnimateWalk and SetRestPose offset
 * from.
 */
using UnityEngine;

namespace Zhuangzi
{
    [RequireComponent(typeof(CharacterController))]
    public sealed class DreamMover : MonoBehaviour
    {
        public Transform Visual;
        private CharacterController motor;
        private float vertical;
        private float stride;
        /// <summary>
        /// Seconds of coyote time left after leaving the ground; each grounded frame refills it to
        /// 0.12.
        /// </summary>
        private float grace;
        /// <summary>
        /// Seconds a jump press stays queued, so a press made just before landing still jumps.
        /// </summary>
        private float buffer;
        private bool automated;
        private bool autoJump;
        private Vector2 autoMove;
        private Transform leftArm;
        private Transform rightArm;
        private Transform leftFoot;
        private Transform rightFoot;
        private Transform head;
        private Transform spine;
        private Quaternion leftRest;
        private Quaternion rightRest;
        private Quaternion headRest;
        private Quaternion spineRest;
        private Vector3 headAxis;
        private Vector3 spineAxis;
        private Vector3 footLeftRest;
        private Vector3 footRightRest;
        public bool AutoCruise { get; private set; }

        public Vector3 HeadPosition
        {
            // Falls back to 1.6 units above the visual when no Head bone was found.
            get { return head ? head.position : Visual.position + Vector3.up * 1.6f; }
        }

        private void Awake()
        {
            motor = GetComponent<CharacterController>();
        }

        public void Initialize()
        {
            foreach (Transform bone in Visual.GetComponentsInChildren<Transform>())
            {
                if (bone.name == "LeftArm") leftArm = bone;
                if (bone.name == "RightArm") rightArm = bone;
                if (bone.name == "LeftFoot") leftFoot = bone;
                if (bone.name == "RightFoot") rightFoot = bone;
                if (bone.name == "Head") head = bone;
                if (bone.name == "Spine") spine = bone;
            }
            // Each arm is lowered 20 degrees before its rest is recorded, with opposite signs per
            // side, so swinging starts from the lowered pose.
            if (leftArm)
            {
                LowerArm(leftArm, 20f);
                leftRest = leftArm.localRotation;
            }
            if (rightArm)
            {
                LowerArm(rightArm, -20f);
                rightRest = rightArm.localRotation;
            }
            if (leftFoot) footLeftRest = leftFoot.localPosition;
            if (rightFoot) footRightRest = rightFoot.localPosition;
            if (head)
            {
                headRest = head.localRotation;
                // The visual's right axis in head-local space, so SetRestPose nods around a
                // side-to-side axis.
                headAxis = head.InverseTransformDirection(Visual.right);
            }
            if (spine)
            {
                spineRest = spine.localRotation;
                spineAxis = spine.InverseTransformDirection(Visual.right);
            }
        }

        private static void LowerArm(Transform arm, float angle)
        {
            // The root's forward axis in arm-local space, so the angle rolls the arm about the
            // body's front-back line.
            Vector3 axis = arm.InverseTransformDirection(arm.root.forward);
            arm.localRotation *= Quaternion.AngleAxis(angle, axis);
        }

        public void Teleport(Vector3 position)
        {
            // The controller is off during the move so the direct position set is not overridden;
            // it stays off in the dream, where flight moves the transform itself.
            motor.enabled = false;
            transform.SetPositionAndRotation(position, Quaternion.identity);
            // Clearing these stops a fall or a queued jump from carrying over the teleport.
            vertical = grace = buffer = 0f;
            motor.enabled = !DreamGame.Instance.IsDream;
        }

        public void Automate(Vector2 movement, bool jump = false)
        {
            automated = true;
            autoMove = movement;
            autoJump = jump;
        }

        public void ReleaseAutomation()
        {
            automated = false;
            autoJump = false;
        }

        public void StopCruise()
        {
            AutoCruise = false;
        }

        /// <summary>
        /// amount scales a head nod of 36 degrees and a spine bend of 8 degrees per unit, so 0.5
        /// gives 18 and 4. Arms and feet return to rest.
        /// </summary>
        public void SetRestPose(float amount)
        {
            if (head) head.localRotation = headRest * Quaternion.AngleAxis(amount * 36f, headAxis);
            if (spine) spine.localRotation = spineRest * Quaternion.AngleAxis(amount * 8f, spineAxis);
            if (leftArm) leftArm.localRotation = leftRest;
            if (rightArm) rightArm.localRotation = rightRest;
            if (leftFoot) leftFoot.localPosition = footLeftRest;
            if (rightFoot) rightFoot.localPosition = footRightRest;
        }

        private void Update()
        {
            DreamGame game = DreamGame.Instance;
            // Neither movement nor walk animation runs while the game forbids movement.
            if (game == null || !game.CanMove) return;
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            Vector2 input = automated ? autoMove
                : new Vector2((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                    (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
            if (game.IsDream && !automated && Input.GetKeyDown(KeyCode.Tab)) AutoCruise = !AutoCruise;
            // Cruise supplies forward input only when W and S are idle, so manual forward or back
            // overrides it.
            bool cruising = game.IsDream && !automated && AutoCruise && Mathf.Abs(input.y) < 0.01f;
            if (cruising) input.y = 1f;
            Vector3 forward = game.Follow.transform.forward;
            // Only awake mode flattens forward, so in the dream the camera's pitch lets the body
            // climb or dive.
            if (!game.IsDream) forward.y = 0; forward.Normalize();
            Vector3 right = game.Follow.transform.right;
            right.y = 0; right.Normalize();
            // Clamping keeps diagonal input at unit length; W+D would otherwise reach about 1.41.
            Vector3 move = Vector3.ClampMagnitude(forward * input.y + right * input.x, 1f);
            if (move.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(move), 12f * dt);
            if (game.IsDream)
            {
                motor.enabled = false;
                // Cruising flies at 4.2 units per second, and steered flight at 6.5.
                Vector3 desired = transform.position + move * (cruising ? 4.2f : 6.5f) * dt;
                bool blocked;
                Vector3 safe = ChapterPhysics.Fly(transform.position, transform.rotation, desired - transform.position,
                    false, transform, out blocked, true);
                // The result of ChapterPhysics.Fly is kept inside the flight box, with a floor at
                // 2.3.
                safe.x = Mathf.Clamp(safe.x, -38f, 35f);
                safe.z = Mathf.Clamp(safe.z, -26f, 56f);
                safe.y = Mathf.Clamp(safe.y, 2.3f, 35f);
                transform.position = safe;
                game.Butterfly.rotation = Quaternion.Slerp(game.Butterfly.rotation, transform.rotation, 6f * dt);
                return;
            }
            motor.enabled = true;
            if (motor.isGrounded)
            {
                grace = 0.12f;
                // While grounded, any falling speed is replaced by a small constant downward push
                // instead of growing.
                if (vertical < 0) vertical = -2f;
            }
            else grace -= dt;
            bool jump = automated ? autoJump : Input.GetKeyDown(KeyCode.Space);
            // Automated jumps are one-shot and are consumed this frame whether or not they fire.
            autoJump = false;
            buffer = jump ? 0.12f : buffer - dt;
            // A jump fires only when a press is queued and coyote time remains; zeroing both stops
            // a double jump.
            if (buffer > 0f && grace > 0f)
            {
                // Launch speed is sqrt(46), about 6.78; under gravity 20 it peaks at 46/40 = 1.15
                // units.
                vertical = Mathf.Sqrt(46f);
                buffer = grace = 0f;
            }
            vertical -= 20f * dt;
            float speed = Input.GetKey(KeyCode.LeftShift) ? 5.5f : 3.7f;
            // Hitting a ceiling while rising cancels upward speed so the body drops instead of
            // sticking.
            if (((motor.Move((move * speed + Vector3.up * vertical) * dt)) & CollisionFlags.Above) != 0 && vertical > 0f)
                vertical = 0f;
            // stride is the walk phase, advancing 9 radians per second at full input; the arms
            // swing in opposition by up to 9 degrees.
            stride += move.magnitude * dt * 9f;
            if (leftArm)
                leftArm.localRotation = leftRest * Quaternion.Euler(Mathf.Sin(stride) * 9f * move.magnitude, 0, 0);
            if (rightArm)
                rightArm.localRotation = rightRest * Quaternion.Euler(-Mathf.Sin(stride) * 9f * move.magnitude, 0, 0);
            Foot(leftFoot, footLeftRest, stride, move.magnitude);
            // The right foot runs half a cycle (π) behind the left.
            Foot(rightFoot, footRightRest, stride + Mathf.PI, move.magnitude);
            // Dropping below -0.5 or leaving the x/z box respawns the body at DreamGame.Spawn.
            if (transform.position.y < -0.5f || transform.position.x < -14f || transform.position.x > 24f
                || transform.position.z < -27f || transform.position.z > 30f)
                Teleport(DreamGame.Spawn);
        }

        /// <summary>
        /// Moves the foot up to 0.05 forward or back and lifts it up to 0.05 only during the sine's
        /// positive half. The offset is given in the body's frame, converted to the parent's space
        /// and scaled by amount.
        /// </summary>
        private void Foot(Transform bone, Vector3 origin, float phase, float amount)
        {
            if (bone)
                bone.localPosition = origin + bone.parent.InverseTransformVector(transform.up
                    * Mathf.Max(0f, Mathf.Sin(phase)) * 0.05f + transform.forward * Mathf.Sin(phase) * 0.05f) * amount;
        }

        /// <summary>
        /// Plays the same arm and foot cycle as Update, at a caller-given amount and time step,
        /// with no input or movement here.
        /// </summary>
        public void AnimateWalk(float amount, float dt)
        {
            stride += amount * dt * 9f;
            if (leftArm)
                leftArm.localRotation = leftRest * Quaternion.Euler(Mathf.Sin(stride) * 9f * amount, 0, 0);
            if (rightArm)
                rightArm.localRotation = rightRest * Quaternion.Euler(-Mathf.Sin(stride) * 9f * amount, 0, 0);
            Foot(leftFoot, footLeftRest, stride, amount);
            Foot(rightFoot, footRightRest, stride + Mathf.PI, amount);
        }
    }
}
