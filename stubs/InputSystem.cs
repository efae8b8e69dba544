// Stand-in for the engine's input system (UnityEngine.InputSystem): a keyboard and a mouse whose
// controls the host presses or releases for the next frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class ButtonControl
    {
        int pressedFrame = -1, releasedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;

        // The host's side: the press or release is seen during the next frame only.
        public void Press() { pressedFrame = Time.frameCount + 1; }
        public void Release() { releasedFrame = Time.frameCount + 1; }
    }

    public class KeyControl : ButtonControl { }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control)) keys[key] = control = new KeyControl();
                return control;
            }
        }

        public KeyControl f10Key => this[Key.F10];
    }

    public class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }
}
