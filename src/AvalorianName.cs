using System;

namespace MistsofAvalor
{
    /// <summary>
    /// Names a plain creature of the labyrinth an Avalorian: "$enemy_draugr" becomes
    /// "Avalorian $enemy_draugr", which the game localizes to "Avalorian Draugr". A sub-boss's
    /// prefix goes in front of that afterwards (AvalorMobModifier.ApplyLocalMutations), giving
    /// "Goliath Avalorian Draugr".
    /// </summary>
    public static class AvalorianName
    {
        private const string Word = "Avalorian";

        /// <summary>
        /// Tokens of the two bosses, which carry names of their own.
        /// </summary>
        private const string BossTokenPrefix = "$enemy_avalor_";

        public static void Apply(Character c)
        {
            if (c == null || string.IsNullOrEmpty(c.m_name)) return;
            // The Warden and the Revenant keep their own names.
            if (c.m_name.StartsWith(BossTokenPrefix, StringComparison.Ordinal)) return;
            // Searched anywhere rather than at the start, so a sub-boss whose prefix already sits in
            // front ("Goliath Avalorian ...") is not named twice either.
            if (c.m_name.IndexOf(Word + " ", StringComparison.Ordinal) >= 0) return;
            c.m_name = Word + " " + c.m_name;
        }
    }
}
