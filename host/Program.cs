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
    /// <summary>
    /// Set by Boot and cleared by Shutdown; while it is non-null a second Boot returns at once, so
    /// the plug-in is only ever added once.
    /// </summary>
    public static BaseUnityPlugin Plugin { get; private set; }

    public static void Main(string[] args)
    {
        // The flag counts if "--dedicated" appears anywhere among the arguments; lines are then
        // read until standard input ends, and only after that is the world stopped.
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
        // First throws when the assembly holds no type that both derives from BaseUnityPlugin and
        // carries the attribute; when several qualify, the first in GetTypes order wins.
        Type type = asm.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
        System.Console.WriteLine($"[Host] Loading [{info.Name} {info.Version}]");
        var go = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(go);
        // The plug-in component is added before World.Start, so it is already in place when the
        // world starts.
        Plugin = (BaseUnityPlugin)go.AddComponent(type);
        System.Console.WriteLine($"[Host] config: {System.IO.Path.GetRelativePath(Environment.CurrentDirectory, Plugin.Config.ConfigFilePath)}");
        World.Start(dedicated);
        // Looked up by exact name only after the world has started; if no such object exists, the
        // managers line is simply not printed.
        var managers = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(g => g.name == "MistsOfAvalor_Managers");
        if (managers != null)
        {
            // Passing true includes inactive children, so disabled managers are listed too.
            var names = managers.GetComponentsInChildren<MonoBehaviour>(true).Select(c => c.GetType().Name).ToList();
            System.Console.WriteLine($"[Host] MistsOfAvalor_Managers: {names.Count} managers: {string.Join(", ", names)}");
        }
        System.Console.WriteLine($"[Host] console commands: {string.Join(", ", Terminal.commands.Keys.Where(k => k.StartsWith("avalor_")).OrderBy(k => k))}");
        // Only the non-dedicated branch reads the local player's position.
        System.Console.WriteLine(dedicated ? "[Host] dedicated server up" : $"[Host] player at {Player.m_localPlayer.transform.position:F1}");
    }

    public static void Shutdown()
    {
        World.Stop();
        // The world is stopped before the plug-in's object is destroyed; the null check lets
        // Shutdown run even when Boot never did.
        if (Plugin != null) Object.DestroyImmediate(Plugin.gameObject);
        Plugin = null;
    }

    // One line: a player's action or screen line when its first word names one, else a console command.
    public static void RunLine(string line)
    {
        line = line.Trim();
        // Blank lines and lines starting with # are skipped without being echoed.
        if (line.Length == 0 || line.StartsWith("#")) return;
        System.Console.WriteLine("> " + line);
        // A line typed while the player lies dead runs once a new one has respawned.
        if (Me() == null && Game.instance != null && Game.instance.WaitingForRespawn()) Engine.RunUntil(() => Me() != null, 5f);
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // rest keeps everything after the first word, inner spaces included: "use  stone door"
        // gives w[0] "use" and rest "stone door".
        string rest = line.Substring(w[0].Length).Trim();
        switch (w[0])
        {
            case "wait": Engine.Run(F(w[1])); break;
            case "find": Find(rest); break;
            case "walk": Walk(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
            case "use": Use(rest); break;
            // The nearest creature whose name holds w[1] strikes the player for w[2] slash damage;
            // "attack" swaps the two roles.
            case "hit": Strike(Nearest<Character>(w[1]), Me(), F(w[2])); break;
            case "attack": Strike(Me(), Nearest<Character>(w[1]), F(w[2])); break;
            // A million points of damage, half a second for the death to play out, then up to five
            // seconds waiting for a respawned player.
            case "die": var kill = new HitData(); kill.m_damage.m_damage = 1e6f; Me().Damage(kill); Engine.Run(0.5f); Engine.RunUntil(() => Me() != null, 5f); break;
            case "build": Build(rest); break;
            case "consume": Me().ConsumeItem(Me().GetInventory(), Item(rest)); Engine.Step(); break;
            case "equip": Me().EquipItem(Item(rest)); Engine.Step(); break;
            case "inv": Inv(rest); break;
            case "hud": foreach (string l in Hud.instance.GetHudLines()) System.Console.WriteLine("  " + l); Scene(); break;
            case "recipes": foreach (Recipe r in InventoryGui.instance.GetVisibleRecipes()) System.Console.WriteLine("  " + r.name); break;
            // Any other first word passes the whole line, that word included, to the game console.
            default: Console.instance.TryRunCommand(line); Engine.Step(); break;
        }
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same whatever the machine's locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static Player Me() => Player.m_localPlayer;

    // Moves the player there in steps of a metre, a frame each, so the trigger volumes on the way fire.
    private static void Walk(Vector3 to)
    {
        Transform t = Me().transform;
        while (Vector3.Distance(t.position, to) > 0.01f)
        {
            Vector3 d = to - t.position;
            // A step is clamped to one metre: going from x 0 to x 2.5 moves 1, then 1, then 0.5,
            // over three frames.
            t.position += d.magnitude > 1f ? d.normalized : d;
            Engine.Step();
        }
        // Half a second after arrival lets anything the last step set off finish before the
        // position is printed.
        Engine.Run(0.5f);
        System.Console.WriteLine($"player at {t.position:F1}");
    }

    private static T Nearest<T>(string text) where T : Component
    {
        Vector3 from = Me() != null ? Me().transform.position : Vector3.zero;
        // Skips the player's own object, strips "(Clone)" and matches case-insensitively; the
        // closest match wins, and the result is null when nothing matches.
        return Object.FindObjectsByType<T>(FindObjectsSortMode.None)
            .Where(c => c.gameObject != (Me() != null ? Me().gameObject : null)
                && c.gameObject.name.Replace("(Clone)", "").Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();
    }

    private static void Use(string text)
    {
        // Any Transform can match, so a child part of an object is found as well as a root.
        Transform target = Nearest<Transform>(text);
        if (target == null) { System.Console.WriteLine($"nothing named '{text}' here"); return; }
        // A false return from Interact is reported; the frame is stepped either way.
        if (!Me().Interact(target.gameObject, false, false)) System.Console.WriteLine($"{target.name}: nothing happens");
        Engine.Step();
    }

    private static void Strike(Character striker, Character victim, float damage)
    {
        if (striker == null || victim == null) { System.Console.WriteLine("no such creature here"); return; }
        // Only slash damage is set; the hit point is the victim's own position and the striker is
        // recorded as the attacker.
        var hit = new HitData();
        hit.m_damage.m_slash = damage;
        hit.m_point = victim.transform.position;
        hit.SetAttacker(striker);
        victim.Damage(hit);
        Engine.Run(0.2f);
    }

    private static void Build(string prefabName)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null) { System.Console.WriteLine($"no piece '{prefabName}'"); return; }
        // The piece is placed two metres ahead of the player, turned the way the player faces.
        bool placed = Me().PlacePiece(piece, Me().transform.position + Me().transform.forward * 2f, Me().transform.rotation, false);
        System.Console.WriteLine(placed ? $"placed {prefabName}" : $"{prefabName} not placed");
        Engine.Step();
    }

    /// <summary>
    /// An item matches by its exact drop prefab name or by a case-insensitive part of its shared
    /// name; the first match in inventory order is taken, and null when none match.
    /// </summary>
    private static ItemDrop.ItemData Item(string text) =>
        Me().GetInventory().GetAllItems().FirstOrDefault(i => (i.m_dropPrefab != null && i.m_dropPrefab.name == text) || i.m_shared.m_name.Contains(text, StringComparison.OrdinalIgnoreCase));

    private static void Inv(string text)
    {
        Inventory inv = Me().GetInventory();
        // Empty text lists the player's own inventory; otherwise the nearest named object must
        // hold a container.
        if (text.Length > 0)
        {
            Transform t = Nearest<Transform>(text);
            // The container may sit on a child object, inactive ones included.
            Container c = t != null ? t.GetComponentInChildren<Container>(true) : null;
            if (c == null) { System.Console.WriteLine($"no container '{text}' here"); return; }
            inv = c.GetInventory();
        }
        foreach (var i in inv.GetAllItems()) System.Console.WriteLine($"  {Localization.instance.Localize(i.m_shared.m_name)} x{i.m_stack}");
        System.Console.WriteLine($"  ({inv.GetAllItems().Count} item stack(s))");
    }

    // Counts the live world objects whose prefab name holds the text, and the nearest ones.
    public static List<GameObject> FindAll(string text)
    {
        // Only root objects count, so a network view on a child is never listed as a separate
        // object.
        return Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
            .Where(v => v.transform.parent == null && v.gameObject.name.Replace("(Clone)", "").Contains(text, StringComparison.OrdinalIgnoreCase))
            .Select(v => v.gameObject).ToList();
    }

    private static void Find(string text)
    {
        var all = FindAll(text);
        Vector3 from = Me() != null ? Me().transform.position : Vector3.zero;
        System.Console.WriteLine($"find '{text}': {all.Count} object(s)");
        // Only the five nearest are printed, each with its distance and how it shows.
        foreach (var g in all.OrderBy(g => Vector3.Distance(g.transform.position, from)).Take(5))
            System.Console.WriteLine($"  {g.name.Replace("(Clone)", "")} at {g.transform.position:F1} ({Vector3.Distance(g.transform.position, from):F0} m){Look(g)}");
        // A second pass lists root objects without a network view; their names are matched as they
        // stand, "(Clone)" included.
        foreach (var g in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Where(g => g.transform.parent == null && g.GetComponent<ZNetView>() == null && g.name.Contains(text, StringComparison.OrdinalIgnoreCase)))
            System.Console.WriteLine($"  {g.name} at {g.transform.position:F1} (local, not networked)");
    }

    // How an object shows: its meshes, lights, particle systems and the materials its effects draw with.
    private static string Look(GameObject g)
    {
        var meshes = g.GetComponentsInChildren<MeshRenderer>(true);
        var lights = g.GetComponentsInChildren<Light>(true);
        var systems = g.GetComponentsInChildren<ParticleSystem>(true);
        var parts = new List<string>();
        // A mesh counts as shown only when its renderer is enabled and its object is active in the
        // hierarchy.
        if (meshes.Length > 0) parts.Add($"meshes {meshes.Count(m => m.enabled && m.gameObject.activeInHierarchy)}/{meshes.Length} shown");
        var lit = lights.Where(l => l.isActiveAndEnabled).Select(l => $"{l.gameObject.name} {l.intensity:0.00}").ToList();
        if (lights.Length > 0) parts.Add($"lights {lit.Count}/{lights.Length} on [{string.Join(", ", lit)}]");
        if (systems.Length > 0) parts.Add($"particles {systems.Count(p => p.isPlaying)}/{systems.Length} playing");
        // Only particle and line renderers are read, and each material name is listed once.
        var mats = g.GetComponentsInChildren<Renderer>(true).Where(r => (r is ParticleSystemRenderer || r is LineRenderer) && r.sharedMaterial != null)
            .Select(r => r.sharedMaterial.name).Distinct().ToList();
        if (mats.Count > 0) parts.Add($"effect materials [{string.Join(", ", mats)}]");
        // A leading newline and indent put the details on their own line under the find entry; the
        // result is empty when the object has none of these parts.
        return parts.Count > 0 ? "\n    " + string.Join(", ", parts) : "";
    }

    // The look of the scene: the environment, fog and ambient light, and the environment's particles.
    private static void Scene()
    {
        if (EnvMan.instance == null) return;
        // The field is private and read by reflection; a null value becomes an empty array so the
        // count below still works.
        var ps = (GameObject[])typeof(EnvMan).GetField("m_currentPSystems", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(EnvMan.instance) ?? new GameObject[0];
        string fog = RenderSettings.fog ? $"on {RenderSettings.fogMode} {RenderSettings.fogDensity:0.0000} {RenderSettings.fogColor:F2}" : "off";
        // A particle object counts as on when its own active flag is set, whatever its parents'
        // state.
        System.Console.WriteLine($"  Scene: environment {EnvMan.instance.GetCurrentEnvironment()?.m_name} (forced '{EnvMan.instance.GetForceEnvironment()}'), fog {fog}, ambient {RenderSettings.ambientLight:F2}, environment particles {ps.Count(p => p != null && p.activeSelf)}/{ps.Length} on");
    }
}
