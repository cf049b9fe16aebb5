// Stand-in for Unity's input system (UnityEngine.InputSystem): keys and the keyboard. Stand-in only:
// Keyboard.Press holds a key down for the next frame that Application.RunFrame runs.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public sealed class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        private readonly HashSet<Key> pressed = new HashSet<Key>();
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var control) ? control : keys[key] = new KeyControl();

        /// <summary>Stand-in only: the key goes down in the next frame.</summary>
        public void Press(Key key) => pressed.Add(key);

        internal void Advance()
        {
            foreach (var pair in keys) pair.Value.wasPressedThisFrame = false;
            foreach (var key in pressed) this[key].wasPressedThisFrame = true;
            pressed.Clear();
        }
    }
}
