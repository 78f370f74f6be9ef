// The one world of the test process, booted once through the host's own code.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MistsofAvalor.Tests
{
    public static class TestWorld
    {
        private static readonly object Gate = new object();
        public static string Dir { get; private set; }

        public static void Boot()
        {
            lock (Gate)
            {
                if (Dir != null) return;
                Dir = Path.Combine(Path.GetTempPath(), "avalor-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Dir);
                BepInEx.Paths.ConfigPath = Path.Combine(Dir, "config");
                GameHost.Boot(false);
                GameHost.RunLine("devcommands");
            }
        }
    }
}
