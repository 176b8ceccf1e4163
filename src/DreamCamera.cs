/*
 * Orbit-follow camera that trails a target with smoothing, and lets arrow keys, mouse drag and
 * scroll change yaw, pitch and distance while the game allows movement. Each LateUpdate first
 * yields to an active cinematic's view. Otherwise Desired picks a dialogue focus shot, a fixed
 * title or ending shot, or an orbit around a pivot above the target passed through
 * ChapterPhysics.Camera. Snap and Aim jump there at once and zero the smoothing velocity.
 */
using UnityEngine;

namespace Zhuangzi
{
    public sealed class DreamCamera : MonoBehaviour
    {
        public Transform Target;
        private float yaw;
        private float pitch = 18f;
        private float distance = 6.2f;
        private Vector3 velocity;
        private Vector3 lastMouse;
        private bool wasDragging;
        private bool focused;
        private Vector3 focus;
        private float focusYaw;
        private float focusPitch;
        private float focusDistance;

        /// <summary>
        /// Stores a framing that applies only while the phase is Dialogue: horizontal and vertical
        /// act as Euler yaw and pitch in degrees, and range is the distance back from point.
        /// </summary>
        public void Focus(Vector3 point, float horizontal, float vertical, float range)
        {
            focused = true;
            focus = point;
            focusYaw = horizontal;
            focusPitch = vertical;
            focusDistance = range;
        }

        public void ClearFocus()
        {
            focused = false;
        }

        public void Snap()
        {
            focused = false;
            velocity = Vector3.zero;
            yaw = 0f;
            // The dream view starts level; awake it starts tilted 18 degrees down, the field's
            // initial value.
            pitch = DreamGame.Instance.IsDream ? 0 : 18;
            transform.position = Desired();
            Look();
        }

        public void Aim(Vector3 direction)
        {
            direction.Normalize();
            // Turns a direction into yaw and pitch; the sign flips because positive Euler X pitch
            // looks downward. For example, (0,-1,1) gives yaw 0 and pitch 45.
            yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(-Mathf.Asin(direction.y) * Mathf.Rad2Deg, -75f, 75f);
            transform.position = Desired();
            velocity = Vector3.zero;
            Look();
        }

        private Vector3 Pivot()
        {
            return Target.position + Vector3.up * (DreamGame.Instance.IsDream ? 0.85f : 1.3f);
        }

        private Vector3 Desired()
        {
            if (!Target) return transform.position;
            DreamGame game = DreamGame.Instance;
            if (focused && game.Phase == DreamPhase.Dialogue)
                return focus + Quaternion.Euler(focusPitch, focusYaw, 0f) * Vector3.back * focusDistance;
            if (game.Phase == DreamPhase.Title) return new Vector3(0f, 4f, -14f);
            if (game.Phase == DreamPhase.Ending) return new Vector3(-0.5f, 4.5f, -5f);
            // The dream orbit radius is fixed at 4.2, so the scroll-adjusted distance only matters
            // awake.
            Vector3 offset = Quaternion.Euler(pitch, yaw, 0) * Vector3.back * (game.IsDream ? 4.2f : distance);
            return ChapterPhysics.Camera(Pivot(), Pivot() + offset, Target);
        }

        private void Look()
        {
            if (!Target) return;
            DreamGame game = DreamGame.Instance;
            if (focused && game.Phase == DreamPhase.Dialogue)
            {
                transform.LookAt(focus);
                return;
            }
            transform.LookAt(game.Phase == DreamPhase.Title || game.Phase == DreamPhase.Ending
                ? new Vector3(-7f, 3.2f, 8f) : Pivot());
        }

        private void LateUpdate()
        {
            if (!Target) return;
            DreamGame game = DreamGame.Instance;
            if (game.Cinematic && game.Cinematic.Active)
            {
                velocity = Vector3.zero;
                wasDragging = false;
                transform.position = game.Cinematic.ViewPosition;
                transform.LookAt(game.Cinematic.ViewTarget);
                return;
            }
            if (game.CanMove)
            {
                // Frame time is capped at 0.05 s so a hitch cannot spin the camera far in one
                // frame.
                float dt = Mathf.Min(Time.deltaTime, 0.05f);
                float down = game.IsDream ? -75f : -12f;
                float up = game.IsDream ? 75f : 65f;
                yaw += ((Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0)) * 90f * dt;
                pitch = Mathf.Clamp(pitch - ((Input.GetKey(KeyCode.UpArrow) ? 1 : 0)
                    - (Input.GetKey(KeyCode.DownArrow) ? 1 : 0)) * 65f * dt, down, up);
                bool dragging = Input.GetMouseButton(0) || Input.GetMouseButton(1);
                if (dragging)
                {
                    // Resetting lastMouse on the first dragged frame keeps cursor travel made
                    // between drags from turning the view.
                    if (!wasDragging) lastMouse = Input.mousePosition;
                    Vector3 delta = Input.mousePosition - lastMouse;
                    lastMouse = Input.mousePosition;
                    yaw += delta.x * 0.2f;
                    pitch = Mathf.Clamp(pitch - delta.y * 0.15f, down, up);
                }
                wasDragging = dragging;
                // Scrolling up moves the camera closer, within 3.3 to 9 units.
                distance = Mathf.Clamp(distance - Input.mouseScrollDelta.y * 0.5f, 3.3f, 9f);
            }
            else wasDragging = false;
            // The position damps toward Desired over about 0.14 s. While movement is allowed, the
            // smoothed result goes through ChapterPhysics.Camera again, not just the desired
            // point.
            transform.position = Vector3.SmoothDamp(transform.position, Desired(), ref velocity, 0.14f);
            if (game.CanMove)
                transform.position = ChapterPhysics.Camera(Pivot(), transform.position, Target);
            Look();
        }
    }
}
