/*
 * Boots the shared test world and checks the plugin's start-up. It checks how many console
 * commands carry the avalor_ prefix and how many distinct classes supply Harmony prefixes or
 * postfixes under the plugin's owner id. It then rewrites two config entries on disk, reloads, and
 * checks that the out-of-range value comes back clamped.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace MistsofAvalor.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginRegistersItsCommandsAndAppliesEveryPatch()
        {
            TestWorld.Boot();
            Assert.Equal(13, Terminal.commands.Keys.Count(k => k.StartsWith("avalor_")));
            // Only prefixes and postfixes are gathered, and each declaring type counts once, so a
            // class holding several patches adds one to the total of 17.
            var patchClasses = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes))
                .Where(p => p.owner == "weldevex.mistsofavalor")
                .Select(p => p.PatchMethod.DeclaringType)
                .Distinct();
            Assert.Equal(17, patchClasses.Count());
        }

        [Fact]
        public void ConfigFileValuesAreReadBackAndClampedToTheirRange()
        {
            TestWorld.Boot();
            var cfg = MistsofAvalorPlugin.Instance.Config;
            float scale = MistsofAvalorPlugin.EnemyDamageScale.Value, cap = MistsofAvalorPlugin.MaxHitFraction.Value;
            string text = File.ReadAllText(cfg.ConfigFilePath);
            // The (?m) anchors make each replacement swap a whole line; 5 lies above the range and
            // is expected to read back as 2, while 0.75 lies inside it and reads back unchanged.
            text = Regex.Replace(text, @"(?m)^EnemyDamageScale = .*$", "EnemyDamageScale = 5");
            File.WriteAllText(cfg.ConfigFilePath, Regex.Replace(text, @"(?m)^MaxHitFraction = .*$", "MaxHitFraction = 0.75"));
            try
            {
                cfg.Reload();
                Assert.Equal(2f, MistsofAvalorPlugin.EnemyDamageScale.Value);
                Assert.Equal(0.75f, MistsofAvalorPlugin.MaxHitFraction.Value);
            }
            finally
            {
                // Restoring in finally puts the earlier values back even when an assertion fails,
                // since later tests share the same process and config.
                MistsofAvalorPlugin.EnemyDamageScale.Value = scale;
                MistsofAvalorPlugin.MaxHitFraction.Value = cap;
            }
        }
    }
}
