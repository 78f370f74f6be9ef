using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// The registry of the labyrinth's own creatures: every creature the director spawned, and every
    /// creature that woke inside the maze or carries the SoMStealthExempt flag. The hunt pinner walks
    /// it to keep them hunting. A creature is held once however often it is registered, and one that
    /// has been destroyed drops out the next time the registry is read or added to.
    /// </summary>
    public static class AvalorStealthCompat
    {
        private static readonly List<Character> _tracked = new List<Character>();

        /// <summary>
        /// The director and the Character.Awake patch both register the same spawn, so a repeat is
        /// a no-op. Nothing here can throw: the caller's catch would skip the rest of that spawn's
        /// set-up.
        /// </summary>
        public static void Register(Character c)
        {
            // Unity's null test also refuses a creature destroyed before it got here.
            if (c == null) return;
            Prune();
            // Compared by reference, so a destroyed entry can never stand in for a live one.
            for (int i = 0; i < _tracked.Count; i++)
            {
                if (ReferenceEquals(_tracked[i], c)) return;
            }
            _tracked.Add(c);
        }

        /// <summary>
        /// Fills the list with the registered creatures still alive in the scene. The list is
        /// cleared first; the registry itself is never handed out, so callers can't change it.
        /// </summary>
        public static void CollectLive(List<Character> into)
        {
            if (into == null) return;
            into.Clear();
            Prune();
            into.AddRange(_tracked);
        }

        // Destroyed creatures compare equal to null; scanning backwards keeps RemoveAt index-safe.
        private static void Prune()
        {
            for (int i = _tracked.Count - 1; i >= 0; i--)
            {
                if (_tracked[i] == null) _tracked.RemoveAt(i);
            }
        }
    }
}
