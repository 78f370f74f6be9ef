// Stand-in for Jotunn: English translations a mod adds; the game's Localization reads Translations
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        // Token (without '$') -> English text, shared by every CustomLocalization.
        public static readonly Dictionary<string, string> Translations = new Dictionary<string, string>();

        public void AddTranslation(string token, string translation)
        {
            Translations[token] = translation;
        }
    }
}
