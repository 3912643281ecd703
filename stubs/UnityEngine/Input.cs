// Stand-in for the Unity engine's time, input, cursor, screen and physics. The host drives time and
// input through Engine; the stand-in world has no colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Space, Return, Escape, Tab, UpArrow, DownArrow, LeftArrow, RightArrow,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static float MouseX;
        internal static float MouseY;

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);

        /// <summary>
        /// Every other axis name, Horizontal and Vertical included, gives 0 here, whereas Unity
        /// returns the value of the configured axis.
        /// </summary>
        public static float GetAxis(string axisName) => axisName == "Mouse X" ? MouseX : axisName == "Mouse Y" ? MouseY : 0f;

        /// <summary>Horizontal from A/D and the left/right arrows, Vertical from S/W and down/up.</summary>
        public static float GetAxisRaw(string axisName)
        {
            if (axisName == "Horizontal")
            {
                return Axis(KeyCode.A, KeyCode.LeftArrow, KeyCode.D, KeyCode.RightArrow);
            }
            return axisName == "Vertical" ? Axis(KeyCode.S, KeyCode.DownArrow, KeyCode.W, KeyCode.UpArrow) : 0f;
        }

        private static float Axis(KeyCode minus, KeyCode minusArrow, KeyCode plus, KeyCode plusArrow)
        {
            return (GetKey(plus) || GetKey(plusArrow) ? 1f : 0f) - (GetKey(minus) || GetKey(minusArrow) ? 1f : 0f);
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// This stub always reports 1920 × 1080, while Unity reports the current size of the
        /// window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// <summary>The stand-in world has no colliders, so every ray misses.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }
}
