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
                // The game loop runs on a test thread of the pool, unlike the game's own main thread: without spare
                // workers the chunks' mesh combines wait for the pool to grow while simulated time runs on.
                System.Threading.ThreadPool.GetMinThreads(out int workers, out int io);
                System.Threading.ThreadPool.SetMinThreads(Math.Max(workers, 16), io);
                BepInEx.Paths.ConfigPath = Path.Combine(Dir, "config");
                GameHost.Boot(false);
                GameHost.RunLine("devcommands");
            }
        }

        // What the action printed to standard output: console text, centre messages, log lines.
        public static string Printed(Action act)
        {
            TextWriter old = System.Console.Out;
            var sw = new StringWriter();
            System.Console.SetOut(sw);
            try { act(); }
            finally { System.Console.SetOut(old); }
            return sw.ToString();
        }
    }

    // For a test that is not about creatures: while it lasts, the local player (waited for, a respawn may be
    // pending) has health enough that the creatures hunting in the maze cannot kill it.
    public sealed class Sturdy : IDisposable
    {
        private readonly Player _player;
        private readonly float _baseHP;

        public Sturdy()
        {
            TestWorld.Boot();
            Assert.True(UnityEngine.Engine.RunUntil(() => Player.m_localPlayer != null, 10f));
            _player = Player.m_localPlayer;
            _baseHP = _player.m_baseHP;
            _player.m_baseHP = 100000f;
            UnityEngine.Engine.Step();
            _player.SetHealth(_player.GetMaxHealth());
        }

        public void Dispose()
        {
            _player.m_baseHP = _baseHP;
            UnityEngine.Engine.Step();
        }
    }
}
