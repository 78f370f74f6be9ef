// Stand-in for BepInEx: a key with optional modifier keys, read from UnityEngine.Input
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyCode MainKey
        {
            get { return _keys != null && _keys.Length > 0 ? _keys[0] : default(KeyCode); }
        }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return _keys != null ? _keys.Skip(1) : Enumerable.Empty<KeyCode>(); }
        }

        // True while the main key and every modifier are held.
        public bool IsPressed()
        {
            if (MainKey == default(KeyCode)) return false;
            if (!Input.GetKey(MainKey)) return false;
            foreach (KeyCode modifier in Modifiers)
            {
                if (!Input.GetKey(modifier)) return false;
            }
            return true;
        }

        public string Serialize()
        {
            if (MainKey == default(KeyCode)) return "Not set";
            return string.Join(" + ", _keys.Select(k => k.ToString()));
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str) || str.Trim() == "Not set") return Empty;
            KeyCode[] keys = str.Split('+')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true))
                .ToArray();
            // A name that is not a KeyCode, or text with no key such as "+", throws in this stub;
            // BepInEx catches the failure, logs an error and returns Empty.
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString()
        {
            return Serialize();
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override int GetHashCode()
        {
            return MainKey.GetHashCode();
        }
    }
}
