using System.Linq;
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
            var patchClasses = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes))
                .Where(p => p.owner == "weldevex.mistsofavalor")
                .Select(p => p.PatchMethod.DeclaringType)
                .Distinct();
            Assert.Equal(17, patchClasses.Count());
        }
    }
}
