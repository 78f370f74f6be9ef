// The host example: plays the game's part. It boots the game stand-in's world, loads the plug-in the way
// BepInEx does, and runs lines from standard input (console commands, the player's actions, the screen).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameHost
{
    public static BaseUnityPlugin Plugin { get; private set; }

    public static void Main(string[] args)
    {
        Boot(args.Contains("--dedicated"));
        string line;
        while ((line = System.Console.ReadLine()) != null) RunLine(line);
        Shutdown();
    }

    // Loads the plug-in (a GameObject with the [BepInPlugin] class added), then starts the world once.
    public static void Boot(bool dedicated)
    {
        if (Plugin != null) return;
        Assembly asm = Assembly.Load("MistsofAvalor");
        Type type = asm.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
        System.Console.WriteLine($"[Host] Loading [{info.Name} {info.Version}]");
        var go = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(go);
        Plugin = (BaseUnityPlugin)go.AddComponent(type);
        System.Console.WriteLine($"[Host] config: {System.IO.Path.GetRelativePath(Environment.CurrentDirectory, Plugin.Config.ConfigFilePath)}");
        World.Start(dedicated);
        var managers = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(g => g.name == "MistsOfAvalor_Managers");
        if (managers != null)
        {
            var names = managers.GetComponentsInChildren<MonoBehaviour>(true).Select(c => c.GetType().Name).ToList();
            System.Console.WriteLine($"[Host] MistsOfAvalor_Managers: {names.Count} managers: {string.Join(", ", names)}");
        }
        System.Console.WriteLine($"[Host] console commands: {string.Join(", ", Terminal.commands.Keys.Where(k => k.StartsWith("avalor_")).OrderBy(k => k))}");
        System.Console.WriteLine(dedicated ? "[Host] dedicated server up" : $"[Host] player at {Player.m_localPlayer.transform.position:F1}");
    }

    public static void Shutdown()
    {
        World.Stop();
        if (Plugin != null) Object.DestroyImmediate(Plugin.gameObject);
        Plugin = null;
    }

    // One line: a player's action or screen line when its first word names one, else a console command.
    public static void RunLine(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        System.Console.WriteLine("> " + line);
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(w[0].Length).Trim();
        switch (w[0])
        {
            case "wait": Engine.Run(F(w[1])); break;
            case "find": Find(rest); break;
            default: Console.instance.TryRunCommand(line); Engine.Step(); break;
        }
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static Player Me() => Player.m_localPlayer;

    // Counts the live world objects whose prefab name holds the text, and the nearest ones.
    public static List<GameObject> FindAll(string text)
    {
        return Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
            .Where(v => v.transform.parent == null && v.gameObject.name.Replace("(Clone)", "").Contains(text, StringComparison.OrdinalIgnoreCase))
            .Select(v => v.gameObject).ToList();
    }

    private static void Find(string text)
    {
        var all = FindAll(text);
        Vector3 from = Me() != null ? Me().transform.position : Vector3.zero;
        System.Console.WriteLine($"find '{text}': {all.Count} object(s)");
        foreach (var g in all.OrderBy(g => Vector3.Distance(g.transform.position, from)).Take(5))
            System.Console.WriteLine($"  {g.name.Replace("(Clone)", "")} at {g.transform.position:F1} ({Vector3.Distance(g.transform.position, from):F0} m)");
    }
}
