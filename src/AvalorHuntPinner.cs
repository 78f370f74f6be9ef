using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Keeps the labyrinth's creatures on the hunt. Every couple of seconds it walks the registry
    /// (<see cref="AvalorStealthCompat"/>) and re-applies <see cref="AvalorMobDirector.MakeItHunt"/>
    /// to any live creature that has dropped its hunt, whether it lost hunt mode or its alert. Only
    /// the machine that owns a creature touches it, because its AI runs there. The Warden is left
    /// alone: it guards its gate and is kept out of the hunt.
    /// </summary>
    public class AvalorHuntPinner : MonoBehaviour
    {
        private const float PollSeconds = 2f;
        private float _timer;
        /// <summary>
        /// Reused every poll so the walk allocates nothing.
        /// </summary>
        private readonly List<Character> _live = new List<Character>();

        private void Update()
        {
            _timer += Time.deltaTime;
            if (_timer < PollSeconds) return;
            _timer = 0f;

            AvalorStealthCompat.CollectLive(_live);
            int pinned = 0;
            for (int i = 0; i < _live.Count; i++)
            {
                if (Pin(_live[i])) pinned++;
            }
            _live.Clear();

            if (pinned > 0 && MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo($"[Avalor] hunt pinner: {pinned} creature(s) had dropped the hunt and were set on it again.");
        }

        /// <summary>
        /// True when the creature was set hunting again.
        /// </summary>
        private static bool Pin(Character c)
        {
            if (c == null || c.IsDead()) return false;
            ZNetView nview = c.GetComponent<ZNetView>();
            // Hunt mode lives in the owner's AI; another machine's write would be overwritten.
            if (nview == null || !nview.IsValid() || nview.GetZDO() == null || !nview.IsOwner()) return false;

            // A creature that broke off its chase is walking back to its post; re-alerting it
            // would undo the break-off on every poll until it got home.
            if (AvalorWardenLeash.IsTethered(c.gameObject)) return false;
            // The Warden's post-keeping is its leash's business, tethered or not.
            if (nview.GetZDO().GetInt(AvalorMobDirector.WardenZDOKey, 0) == 1) return false;

            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai == null) return false;
            if (ai.HuntPlayer() && ai.IsAlerted()) return false;

            AvalorMobDirector.MakeItHunt(c.gameObject);
            return true;
        }
    }
}
