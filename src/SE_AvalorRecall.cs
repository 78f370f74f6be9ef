/*
 * A status effect that, when it stops, teleports a player to the profile's custom spawn point and
 * shows a centred message. Non-player characters are ignored.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static Terminal;

namespace MistsofAvalor {
    public class SE_AvalorRecall : StatusEffect {
        public override void Stop() {
            base.Stop();
            if (m_character != null && m_character.IsPlayer()) {
                Player player = m_character as Player;
                Vector3 recallPoint = Game.instance.GetPlayerProfile().GetCustomSpawnPoint();
                // A zero vector is taken to mean no custom spawn point, so (0, 50, 0) is used
                // instead.
                if (recallPoint == Vector3.zero) recallPoint = new Vector3(0, 50, 0);
                player.TeleportTo(recallPoint, player.transform.rotation, true);
                player.Message(MessageHud.MessageType.Center, "Returned safely!");
            }
        }
    }
}
