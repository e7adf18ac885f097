/*
 * Orbits the camera around the local player after the frame's movement, and falls back to a fixed
 * idle point when ClientSyncSystem reports no local position. Right-drag turns the view and scroll
 * zooms, but only while the pointer is off the HUD and no text field is being edited. Q and E turn
 * the view from the keyboard. Pitch and distance are clamped before the pose is built from yaw,
 * pitch and distance around a point lifted above the target.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Entities;
using Unity.Mathematics;

namespace Mmo.Game
{
    public sealed class CameraRig : MonoBehaviour
    {
        private static readonly Vector3 IdleTarget = new(512f, 0f, 512f);
        /// <summary>
        /// Pitch is in degrees and distance in metres; both are clamped every frame, while yaw is
        /// left unbounded and wraps through Quaternion.Euler.
        /// </summary>
        [SerializeField] private float distance = 14f, yaw, pitch = 40f, targetHeight = 1.5f;
        [SerializeField] private float mouseOrbitSpeed = 0.2f, keyOrbitSpeed = 120f;
        private ClientSyncSystem sync;
        private GameBootstrap bootstrap;
        private bool uiDrag;

        /// <summary>
        /// Screenshot sequences use this to pull the view back. LateUpdate still clamps the value
        /// to 4–80, so 28 stays 28 but 100 would become 80.
        /// </summary>
        internal void CaptureDistance(float metres) => distance = metres;

        private void Start()
        {
            sync = World.DefaultGameObjectInjectionWorld?.GetExistingSystemManaged<ClientSyncSystem>();
            bootstrap = FindAnyObjectByType<GameBootstrap>();
        }

        private void LateUpdate()
        {
            var mouse = Mouse.current;
            // A right-drag that starts over the HUD is latched as a UI drag. Sliding onto the
            // world mid-drag therefore does not orbit the view. The latch clears when the button
            // is released.
            if (mouse != null && mouse.rightButton.wasPressedThisFrame)
                uiDrag = bootstrap != null
                    && bootstrap.HudContainsPointer(mouse.position.ReadValue());
            if (mouse != null && !mouse.rightButton.isPressed) uiDrag = false;
            // Orbit and zoom are ignored while a text field has focus or the pointer is over the
            // HUD; with no bootstrap found, only the latch check applies.
            if (mouse != null && !uiDrag
                && (bootstrap == null || !bootstrap.EditingText
                    && !bootstrap.HudContainsPointer(mouse.position.ReadValue())))
            {
                if (mouse.rightButton.isPressed)
                {
                    var delta = mouse.delta.ReadValue();
                    yaw   += delta.x * mouseOrbitSpeed * ClientSettings.MouseSensitivity;
                    pitch -= delta.y * mouseOrbitSpeed * ClientSettings.MouseSensitivity;
                }
                var scroll = mouse.scroll.ReadValue().y;
                // Each scroll notch scales distance instead of adding to it, so zoom stays
                // proportional: from 14, one notch in gives 12.6 and one notch out gives 15.4.
                if (scroll != 0f) distance *= scroll > 0f ? 0.9f : 1.1f;
            }
            var keyboard = Keyboard.current;
            if (keyboard != null && (bootstrap == null || !bootstrap.EditingText))
            {
                // Uses unscaled time so key orbit still works while game time is paused. At 120
                // degrees per second, a half-second hold turns 60 degrees.
                if (keyboard.qKey.isPressed) yaw -= keyOrbitSpeed * Time.unscaledDeltaTime;
                if (keyboard.eKey.isPressed) yaw += keyOrbitSpeed * Time.unscaledDeltaTime;
            }
            pitch = Mathf.Clamp(pitch, 5f, 85f);
            distance = Mathf.Clamp(distance, 4f, 80f);
            var target = sync != null && sync.TryGetLocalPosition(out float3 position)
                ? (Vector3)position : IdleTarget;
            var rotation = Quaternion.Euler(pitch, yaw, 0f);
            // The camera sits distance back along the rotated forward axis from a point
            // targetHeight above the target. For example, pitch 40 and distance 14 put it about 9
            // m above that point and 10.7 m behind it horizontally.
            transform.SetPositionAndRotation(
                target + Vector3.up * targetHeight - rotation * Vector3.forward * distance, rotation);
        }
    }
}
