/*
 * Two console commands that rebuild the Avalor labyrinth; each acts only when a maze generator
 * instance exists, then asks the reset manager for a forced reset and prints a message, passing
 * false (local) or true (remote) to ForceResetMaze.
 */
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace MistsofAvalor
{
    public class AvalorResetCommand : ConsoleCommand
    {
        public override string Name => "avalor_reset";
        public override string Help => "Forcefully deletes and regenerates a brand new Avalor labyrinth.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        /// <summary>
        /// With OnlyServer, this has the command sent to the server and run there rather than on
        /// the issuing client.
        /// </summary>
        public override bool IsNetwork => true;
        public override bool OnlyServer => true;

        public override void Run(string[] args)
        {
            if (AvalorMazeGenerator.Instance != null)
            {
                Jotunn.Logger.LogInfo("Avalor Labyrinth reset triggered via console.");
                // If no reset manager exists, the null-conditional skips the reset, yet the
                // message below is still printed.
                AvalorResetManager.Instance?.ForceResetMaze(false);
                AvalorNet.Print("Avalor Labyrinth regenerating...");
            }
        }
    }

    public class AvalorRemoteResetCommand : ConsoleCommand
    {
        public override string Name => "avalor_remote_reset";
        public override string Help => "Forcefully deletes and regenerates the Avalor labyrinth from anywhere in the world.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => true;
        public override bool OnlyServer => true;

        public override void Run(string[] args)
        {
            if (AvalorMazeGenerator.Instance != null)
            {
                Jotunn.Logger.LogInfo("Avalor Labyrinth remote reset triggered via console.");
                // Passing true is this command's only difference from avalor_reset.
                AvalorResetManager.Instance?.ForceResetMaze(true);
                AvalorNet.Print("Avalor Labyrinth regenerating remotely...");
            }
        }
    }
}
