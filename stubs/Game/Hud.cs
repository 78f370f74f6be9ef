// Stand-in for the game (Valheim's assembly): the HUD, on-screen messages, the inventory/crafting window and localization
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0)
    {
        text = Localization.instance.Localize(text);
        // Messages go to the console here instead of being queued and drawn on screen.
        System.Console.WriteLine("[" + type + "] " + text + (amount > 1 ? " x" + amount : ""));
    }

    public void ShowBiomeFoundMsg(string text)
    {
        System.Console.WriteLine("[Biome] " + Localization.instance.Localize(text));
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public GameObject m_rootObject;

    // The HUD root lives under a screen-space canvas; its one (hidden) text gives the HUD's font.
    private void Awake()
    {
        instance = this;
        GameObject canvas = new GameObject("HudCanvas");
        canvas.transform.SetParent(transform, false);
        canvas.AddComponent<RectTransform>();
        canvas.AddComponent<Canvas>();
        m_rootObject = new GameObject("hudroot");
        m_rootObject.transform.SetParent(canvas.transform, false);
        m_rootObject.AddComponent<RectTransform>();
        GameObject label = new GameObject("FontTemplate");
        label.transform.SetParent(m_rootObject.transform, false);
        label.AddComponent<RectTransform>();
        label.AddComponent<Text>().font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        label.SetActive(false);
    }

    // What the HUD shows now: the player's bars and status effects, then every visible text and bar fill under the root.
    public List<string> GetHudLines()
    {
        List<string> lines = new List<string>();
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            lines.Add(string.Format("Health {0:0}/{1:0}", p.GetHealth(), p.GetMaxHealth()));
            lines.Add(string.Format("Stamina {0:0}/{1:0}", p.GetStamina(), p.GetMaxStamina()));
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            {
                lines.Add("Status " + Localization.instance.Localize(se.m_name) + (se.m_ttl > 0f ? string.Format(" {0:0}s", se.GetRemainingTime()) : ""));
            }
        }
        if (m_rootObject == null) return lines;
        foreach (Text t in m_rootObject.GetComponentsInChildren<Text>())
        {
            if (t.enabled && !string.IsNullOrEmpty(t.text)) lines.Add(t.gameObject.name + ": " + t.text);
        }
        foreach (Image img in m_rootObject.GetComponentsInChildren<Image>())
        {
            if (img.gameObject.name == "Fill" && img.transform.parent != null)
            {
                lines.Add(string.Format("{0}: {1:0}%", img.transform.parent.gameObject.name, img.transform.localScale.x * 100f));
            }
        }
        return lines;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    private List<Recipe> m_recipeList = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    // The crafting list as the window would build it: every enabled recipe the ObjectDB knows, through UpdateRecipeList.
    public List<Recipe> GetVisibleRecipes()
    {
        // Every enabled recipe is listed here; the game shows only recipes the player knows and
        // can make at the current station.
        List<Recipe> recipes = new List<Recipe>();
        if (ObjectDB.instance != null)
        {
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r != null && r.m_enabled && r.m_item != null) recipes.Add(r);
            }
        }
        UpdateRecipeList(recipes);
        return new List<Recipe>(m_recipeList);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        m_recipeList = new List<Recipe>(recipes);
    }

    // The container window: its items are listed.
    public void Show(Container container)
    {
        // Prints the container's items rather than opening the inventory window.
        List<string> items = new List<string>();
        foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
        {
            items.Add(Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack);
        }
        System.Console.WriteLine("[Inventory] " + Localization.instance.Localize(container.m_name) + ": " +
            (items.Count > 0 ? string.Join(", ", items) : "(empty)"));
    }
}

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "KEY_Use", "E" },
        { "msg_added", "Added" },
        { "inventory_full", "Inventory full" },
    };

    public static Localization instance
    {
        get { return s_instance ?? (s_instance = new Localization()); }
    }

    // The game's own English words (item and creature names).
    internal void AddWord(string key, string text)
    {
        m_words[key] = text;
    }

    // Mod translations (through Jotunn) first, then the game's words; unknown tokens stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m =>
        {
            string key = m.Groups[1].Value;
            if (Jotunn.Entities.CustomLocalization.Translations.TryGetValue(key, out string t)) return t;
            // An unknown token stays as written here; the game shows such a key in square
            // brackets.
            return m_words.TryGetValue(key, out string w) ? w : m.Value;
        });
    }
}
