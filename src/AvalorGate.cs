/*
 * Makes the gate interactable: a press with the key item in the inventory uses up one key, then
 * claims the gate's network object and destroys it for everyone.
 */
using UnityEngine;

namespace MistsofAvalor;

/// <summary>
/// The Crypt door: it opens for an Avalor Crypt Key, which is used up, and the gate is removed.
/// </summary>
public class AvalorGate : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held interactions are ignored, so keeping the key held down cannot fire repeated uses.
        if (hold) return false;

        string keyName = "Avalor Crypt Key";
        bool hasKey = false;
        foreach (var item in user.GetInventory().GetAllItems())
        {
            // Matches on the item's shared name string, so any item carrying exactly that name
            // counts as the key.
            if (item.m_shared.m_name == keyName) { hasKey = true; break; }
        }

        if (hasKey)
        {
            user.GetInventory().RemoveItem(keyName, 1);
            user.Message(MessageHud.MessageType.Center, "Crypt Gate unlocked.");
            var znv = GetComponent<ZNetView>();
            if (znv != null && znv.IsValid())
            {
                // Ownership is claimed first so this client may destroy the networked object.
                znv.ClaimOwnership();
                ZNetScene.instance.Destroy(znv.gameObject);
            }
            return true;
        }
        else
        {
            user.Message(MessageHud.MessageType.Center, "Requires Avalor Crypt Key!");
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverText() { return "Crypt Gate\n[<color=yellow>Requires Avalor Crypt Key</color>]"; }
    public string GetHoverName() { return "Crypt Gate"; }
}
