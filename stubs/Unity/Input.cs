// Stand-in for UnityEngine's KeyCode and the Input System's Keyboard (UnityEngine.InputSystem): headless,
// written from the plug-in's calls; not Unity's code. There is no device: the host presses keys, and a press
// shows for exactly one frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    // Unity's numeric values, so a key saved in a config file means the same key here.
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Minus = 45, Alpha0 = 48, Alpha1 = 49,
        Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Equals = 61, BackQuote = 96, A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105,
        J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117,
        V = 118, W = 119, X = 120, Y = 121, Z = 122, Delete = 127, Keypad0 = 256, Keypad1 = 257, Keypad2 = 258,
        Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277,
        Home = 278, End = 279, PageUp = 280, PageDown = 281, F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286,
        F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, Mouse0 = 323, Mouse1 = 324,
        Mouse2 = 325
    }
}

namespace UnityEngine.InputSystem
{
    // The Input System's numbering (the keyboard indexes its keys by it).
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Minus = 13, Equals = 14, A = 15, B = 16, C = 17,
        D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27, N = 28, O = 29, P = 30,
        Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40, Digit1 = 41, Digit2 = 42,
        Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48, Digit9 = 49, Digit0 = 50,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, LeftCtrl = 55, RightCtrl = 56, Escape = 60,
        LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65, PageDown = 66, PageUp = 67,
        Home = 68, End = 69, Insert = 70, Delete = 71, NumpadEnter = 77, Numpad0 = 84, Numpad1 = 85, Numpad2 = 86,
        Numpad3 = 87, Numpad4 = 88, Numpad5 = 89, Numpad6 = 90, Numpad7 = 91, Numpad8 = 92, Numpad9 = 93, F1 = 94,
        F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105
    }

    public sealed class Keyboard
    {
        readonly Dictionary<Key, KeyControl> _controls = new Dictionary<Key, KeyControl>();
        readonly HashSet<Key> _queued = new HashSet<Key>();
        internal readonly HashSet<Key> _pressedThisFrame = new HashSet<Key>();

        Keyboard() { }

        // Always present in the stand-in: the host's keyboard.
        public static Keyboard current { get; } = new Keyboard();

        // Key.None (or a value outside the enum) throws, as the Input System's indexer does.
        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None || !Enum.IsDefined(typeof(Key), key)) throw new ArgumentOutOfRangeException(nameof(key));
                if (!_controls.TryGetValue(key, out var c)) _controls[key] = c = new KeyControl(this, key);
                return c;
            }
        }

        // HOST-FACING (not Unity API): the key goes down in the next frame and is released after it.
        public void Press(Key key)
        {
            if (key == Key.None) throw new ArgumentOutOfRangeException(nameof(key));
            _queued.Add(key);
        }

        // Called by Engine.Step at the start of each frame: the queued presses become this frame's
        // presses, and last frame's are released.
        internal static void BeginFrame()
        {
            var k = current;
            k._pressedThisFrame.Clear();
            k._pressedThisFrame.UnionWith(k._queued);
            k._queued.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        readonly Keyboard _keyboard;

        internal KeyControl(Keyboard keyboard, Key key)
        {
            _keyboard = keyboard;
            keyCode = key;
        }

        public Key keyCode { get; }

        public bool wasPressedThisFrame => _keyboard._pressedThisFrame.Contains(keyCode);

        // A host press is a tap: the key is held only during the frame it went down in.
        public bool isPressed => wasPressedThisFrame;
    }
}
