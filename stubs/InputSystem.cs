// Stand-in for Unity's Input System (UnityEngine.InputSystem): the keyboard the host sets, its keys
// and their press state. The host presses and releases keys between frames.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift, RightShift,
        LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape, LeftArrow, RightArrow,
        UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock,
        PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5
    }

    public sealed class KeyControl
    {
        private int _pressedFrame = -1;
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;

        internal void Set(bool down)
        {
            if (down && !isPressed) _pressedFrame = Time.frameCount + 1;
            isPressed = down;
        }
    }

    public sealed class Keyboard
    {
        private readonly KeyControl[] _keys = Enum.GetValues(typeof(Key)).Cast<Key>()
            .Where(k => k != Key.None).Select(k => new KeyControl(k)).ToArray();

        /// <summary>Set by the host; null when there is no keyboard.</summary>
        public static Keyboard current { get; set; }
        public KeyControl this[Key key] => _keys.First(k => k.keyCode == key);
        public IReadOnlyList<KeyControl> allKeys => _keys;

        /// <summary>The stand-in's own: the key goes down, counted as pressed in the next frame.</summary>
        public void Press(Key key) => this[key].Set(true);
        public void Release(Key key) => this[key].Set(false);
    }
}
