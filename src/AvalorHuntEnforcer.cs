using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// The hunt queue. The Character.Awake patch queues every creature of the maze but the Warden;
    /// a frame later, once the creature's AI has woken, this sets it hunting with
    /// <see cref="AvalorMobDirector.MakeItHunt"/> on the machine that owns it.
    /// </summary>
    public class AvalorHuntEnforcer : MonoBehaviour
    {
        private struct Pending
        {
            public GameObject Go;
            public int Frame;
            public float Since;
        }

        /// <summary>
        /// Static because the patch queues from inside Character.Awake, before any reference to
        /// this component is at hand.
        /// </summary>
        private static readonly List<Pending> _queue = new List<Pending>();

        /// <summary>
        /// A creature whose AI has not woken after this long (say, one spawned inactive and never
        /// activated) is dropped from the queue.
        /// </summary>
        private const float GiveUpSeconds = 10f;

        public static void Enqueue(GameObject go)
        {
            if (go == null) return;
            // One entry per creature, however often its Awake runs.
            for (int i = 0; i < _queue.Count; i++)
            {
                if (ReferenceEquals(_queue[i].Go, go)) return;
            }
            _queue.Add(new Pending { Go = go, Frame = Time.frameCount, Since = Time.time });
        }

        /// <summary>
        /// Drops the whole queue. Called when the maze is wiped, since every creature in it is about
        /// to be destroyed.
        /// </summary>
        public static void Forget()
        {
            _queue.Clear();
        }

        private void Update()
        {
            if (_queue.Count == 0) return;
            int frame = Time.frameCount;
            // Backwards, so RemoveAt is index-safe.
            for (int i = _queue.Count - 1; i >= 0; i--)
            {
                Pending p = _queue[i];
                // Destroyed before its turn came.
                if (p.Go == null) { _queue.RemoveAt(i); continue; }
                // Queued this frame: the rest of the creature's components may not have woken yet.
                if (p.Frame >= frame) continue;

                BaseAI ai = p.Go.GetComponent<BaseAI>();
                ZNetView nview = p.Go.GetComponent<ZNetView>();
                // A creature without an AI or a network view has nothing to hunt with.
                if (ai == null || nview == null) { _queue.RemoveAt(i); continue; }
                if (!ai.isActiveAndEnabled || !nview.IsValid() || nview.GetZDO() == null)
                {
                    if (Time.time - p.Since > GiveUpSeconds) _queue.RemoveAt(i);
                    continue;
                }
                _queue.RemoveAt(i);

                // The director marks its Warden only after Instantiate, so the Awake patch saw an
                // unmarked creature and queued it. The flag is read again here to keep the Warden
                // at its gate.
                if (nview.GetZDO().GetInt(AvalorMobDirector.WardenZDOKey, 0) == 1) continue;
                // Hunt mode is the owner's to write. Every other machine queued the same creature
                // and drops it here; a later owner is covered by the hunt pinner.
                if (!nview.IsOwner()) continue;
                AvalorMobDirector.MakeItHunt(p.Go);
            }
        }
    }
}
