// Stand-in for UnityEngine's keyboard and mouse input. The host (the example or a test) presses and
// releases keys through Press/Release; GetKeyDown is true for the frame a key went down.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>Host side: the key goes down now and stays held until Release.</summary>
        public static void Press(KeyCode key) { if (Held.Add(key)) Down.Add(key); }
        public static void Release(KeyCode key) { Held.Remove(key); }
        public static void ReleaseAll() { foreach (KeyCode k in new List<KeyCode>(Held)) Release(k); }
        internal static void EndFrame() => Down.Clear();
    }
}
