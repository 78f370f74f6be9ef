// Stand-in for the game (Valheim's assembly): Terminal and Console, the F5 console that runs typed commands
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ');
            Context = context;
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false)
        {
            Command = command.ToLower();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected static bool m_cheat;

    static Terminal()
    {
        new ConsoleCommand("devcommands", "enables cheat commands", args =>
        {
            // This stub toggles cheats with no permission check. On a multiplayer server the game
            // allows this only to admins.
            m_cheat = !m_cheat;
            args.Context.Print("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("pos", "print the player's position", args =>
        {
            Player p = Player.m_localPlayer;
            if (p == null) { args.Context.Print("No local player"); return; }
            Vector3 v = p.transform.position;
            args.Context.Print(string.Format(CultureInfo.InvariantCulture, "Player position (X,Y,Z): ({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z));
        });
        new ConsoleCommand("goto", "[x,z] or [x,y,z] teleport the player", args =>
        {
            Player p = Player.m_localPlayer;
            string[] parts = args.FullLine.Substring(args.Args[0].Length).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (p == null || (parts.Length != 2 && parts.Length != 3)) { args.Context.Print("Usage: goto x,z or goto x,y,z"); return; }
            float[] n = Array.ConvertAll(parts, s => float.Parse(s, CultureInfo.InvariantCulture));
            Vector3 target = parts.Length == 3 ? new Vector3(n[0], n[1], n[2]) : new Vector3(n[0], 0f, n[1]);
            if (parts.Length == 2)
            {
                target.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(target.x, target.z) + 1f : 0f;
            }
            if (!p.TeleportTo(target, p.transform.rotation, true)) args.Context.Print("Teleport refused");
        }, isCheat: true);
        new ConsoleCommand("spawn", "[prefab] [amount] [level] spawn something in front of the player", args =>
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = args.Args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args.Args[1]) : null;
            if (p == null || prefab == null) { args.Context.Print("Missing object " + (args.Args.Length > 1 ? args.Args[1] : "")); return; }
            int amount = args.Args.Length > 2 ? int.Parse(args.Args[2]) : 1;
            int level = args.Args.Length > 3 ? int.Parse(args.Args[3]) : 1;
            for (int i = 0; i < amount; i++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * 0.5f;
                Vector3 pos = p.transform.position + p.transform.forward * 2f + new Vector3(r.x, 1f, r.y);
                GameObject go = Instantiate(prefab, pos, Quaternion.identity);
                Character c = go.GetComponent<Character>();
                if (c != null && level > 1) c.SetLevel(level);
            }
            args.Context.Print("Spawning object " + prefab.name);
        }, isCheat: true);
    }

    public void Print(string text)
    {
        // This stub writes to standard output. The game's console adds the line to its own
        // on-screen text instead.
        System.Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return;
        string word = text.Split(' ')[0].ToLower();
        if (!commands.TryGetValue(word, out ConsoleCommand command))
        {
            Print("Unknown command '" + word + "'");
            return;
        }
        if (command.IsCheat && !m_cheat)
        {
            Print("'" + word + "' is a cheat command: run devcommands first");
            return;
        }
        if (command.OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer()))
        {
            Print("'" + word + "' can only run on the server");
            return;
        }
        try
        {
            command.RunAction(new ConsoleEventArgs(text, this));
        }
        catch (Exception e)
        {
            Print("Command '" + word + "' failed: " + e);
        }
    }
}

public class Console : Terminal
{
    public static Console instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
