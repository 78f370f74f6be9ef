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
        public override bool IsNetwork => true;
        public override bool OnlyServer => true;

        public override void Run(string[] args)
        {
            // Without a generator instance the command does nothing and prints nothing, so a
            // missing maze gives no feedback.
            if (AvalorMazeGenerator.Instance != null)
            {
                Jotunn.Logger.LogInfo("Avalor Labyrinth reset triggered via console.");
                // The only difference from avalor_remote_reset is this flag: false here, true
                // there. If the reset manager is null the call is skipped, but the message below
                // still prints.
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
                // Passing true selects the remote reset; otherwise this matches avalor_reset.
                AvalorResetManager.Instance?.ForceResetMaze(true);
                AvalorNet.Print("Avalor Labyrinth regenerating remotely...");
            }
        }
    }

    public class AvalorSpawnPortalCommand : ConsoleCommand
    {
        public override string Name => "avalor_spawn_portal";
        public override string Help => "Spawns a Decrepit Avalor Portal in front of the player.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => true;
        public override bool OnlyServer => false; // Can run on client to summon local portal

        public override void Run(string[] args)
        {
            // Unlike avalor_tp, this prints nothing when there is no local player.
            if (Player.m_localPlayer != null)
            {
                // The spawn point is 3 units ahead along the player's facing. For example, a
                // player at (10, 5, 0) facing +Z gets (10, 5, 3).
                Vector3 spawnPos = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 3f;
                spawnPos.y = Player.m_localPlayer.transform.position.y; // Keep at the player's ground level
                
                GameObject portalPrefab = ZNetScene.instance.GetPrefab("Avalor_OverworldPortal");
                if (portalPrefab != null)
                {
                    // The portal copies the player's rotation, so it faces the way the player was
                    // looking.
                    GameObject.Instantiate(portalPrefab, spawnPos, Player.m_localPlayer.transform.rotation);
                    AvalorNet.Print("Avalor Portal spawned at crosshair.");
                }
            }
        }
    }

    public class AvalorIlluminateCommand : ConsoleCommand
    {
        public override string Name => "avalor_illuminate";
        public override string Help => "Toggles debug full-bright lighting inside the maze (for layout inspection).";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => false;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            // This is a static flag flipped on each call. With IsNetwork false it changes only
            // this game instance's lighting.
            AvalorCryptEnvZone.DebugBright = !AvalorCryptEnvZone.DebugBright;
            Jotunn.Logger.LogInfo("Avalor debug lighting toggled: " + (AvalorCryptEnvZone.DebugBright ? "BRIGHT" : "dark"));
            AvalorNet.Print(AvalorCryptEnvZone.DebugBright
                ? "Avalor debug lighting: ON (maze forced full-bright for inspection)."
                : "Avalor debug lighting: OFF (crypt darkness restored).");
        }
    }

    public class AvalorTpCommand : ConsoleCommand
    {
        public override string Name => "avalor_tp";
        public override string Help => "Teleports the player directly to the Avalor labyrinth dimension.";
        public override bool IsCheat => true;
        public override bool IsSecret => false;
        public override bool IsNetwork => true;
        public override bool OnlyServer => false;

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer != null)
            {
                Jotunn.Logger.LogInfo("Teleporting player to Avalor via console.");
                AvalorPortal.TeleportToAvalor(Player.m_localPlayer);
                AvalorNet.Print("Entering the Mists of Avalor...");
            }
            else
            {
                AvalorNet.Print("No Player found. You must be in-game to use this command.");
            }
        }
    }
}
