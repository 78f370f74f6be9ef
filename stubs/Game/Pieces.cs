// Stand-in for the game (Valheim's assembly): build pieces and the world-object components the plug-in looks for
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];

    // A player-built piece carries its builder's id.
    public void SetCreator(long uid)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
}

// Shows the state object (new, worn or broken) that matches the piece's health.
public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;

    /// <summary>
    /// This stub picks the shown state once, in Awake. The game's WearNTear switches it again
    /// whenever the piece's health changes.
    /// </summary>
    private void Awake()
    {
        ZNetView nview = GetComponent<ZNetView>();
        float health = nview != null && nview.IsValid() ? nview.GetZDO().GetFloat("health", m_health) : m_health;
        float f = m_health > 0f ? health / m_health : 0f;
        GameObject shown = f > 0.75f || m_worn == null ? m_new : (f > 0.25f || m_broken == null ? m_worn : m_broken);
        foreach (GameObject state in new[] { m_new, m_worn, m_broken })
        {
            if (state != null) state.SetActive(state == shown);
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Door : MonoBehaviour
{
}

public class Fireplace : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}

public class Pickable : MonoBehaviour
{
}

public class SpawnArea : MonoBehaviour
{
}

public class TreeBase : MonoBehaviour
{
}

public class Aoe : MonoBehaviour
{
}

public class EffectArea : MonoBehaviour
{
}

public class LightFlicker : MonoBehaviour
{
}

public class LightLod : MonoBehaviour
{
}

public class Floating : MonoBehaviour
{
}

public class EggHatch : MonoBehaviour
{
}

public class TeleportWorld : MonoBehaviour
{
}

public class TeleportWorldTrigger : MonoBehaviour
{
}

public class HoverText : MonoBehaviour
{
    public string m_text = "";
}
