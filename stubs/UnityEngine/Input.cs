// Stand-in for UnityEngine: Input, Cursor, KeyCode, CursorLockMode (a plain state the host sets)
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace, Tab, Return, Escape, Space, Delete,
        Minus, Equals, KeypadMinus, KeypadPlus,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> s_downFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> s_upFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }

        // Host side: press or release a key (or a mouse button as KeyCode.Mouse0..2). The change
        // shows as GetKeyDown/GetKeyUp during the next frame.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed)
            {
                if (s_held.Add(key)) s_downFrame[key] = Time.frameCount;
            }
            else
            {
                if (s_held.Remove(key)) s_upFrame[key] = Time.frameCount;
            }
        }

        public static void SetMouseButton(int button, bool pressed) => SetKey(MouseKey(button), pressed);

        public static void SetAxis(string axisName, float value) => s_axes[axisName] = value;

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_downFrame.TryGetValue(key, out int f) && Time.frameCount == f + 1;

        public static bool GetKeyUp(KeyCode key) => s_upFrame.TryGetValue(key, out int f) && Time.frameCount == f + 1;

        public static bool GetMouseButtonDown(int button) => GetKeyDown(MouseKey(button));
        public static bool GetMouseButtonUp(int button) => GetKeyUp(MouseKey(button));

        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out float v) ? v : 0f;

        private static KeyCode MouseKey(int button) => button == 1 ? KeyCode.Mouse1 : button == 2 ? KeyCode.Mouse2 : KeyCode.Mouse0;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
