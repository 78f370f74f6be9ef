using System.Collections;
using UnityEngine;

namespace MistsofAvalor;

/// <summary>
/// A spike prefab that pops up on the RPC: rises two metres, holds two seconds, then snaps back.
/// </summary>
public class AvalorSpikeAnim : MonoBehaviour
{
    private ZNetView znv;

    private void Awake()
    {
        znv = GetComponent<ZNetView>();
        if (znv != null && znv.IsValid())
        {
            // The handler is registered only when the ZNetView is valid at Awake. Without it, the
            // plate's RPC finds no handler here.
            znv.Register("TriggerSpikeAnim", new System.Action<long>(RPC_TriggerSpikeAnim));
        }
    }

    // Set while a pop-up runs: a second RPC then does nothing, so it cannot take the raised spike as its start.
    private bool animating;

    private void RPC_TriggerSpikeAnim(long sender)
    {
        if (!animating) StartCoroutine(AnimateSpikes());
    }

    private IEnumerator AnimateSpikes()
    {
        animating = true;
        Vector3 start = transform.position;
        Vector3 end = start + new Vector3(0, 2f, 0); // Pop up 2 meters

        float t = 0;
        while (t < 1f)
        {
            // At five times frame time, the rise takes about 0.2 s. Vector3.Lerp clamps t, so an
            // overshoot past 1 ends exactly 2 m up.
            t += Time.deltaTime * 5f;
            transform.position = Vector3.Lerp(start, end, t);
            yield return null;
        }

        yield return new WaitForSeconds(2f); // Stay up for 2 seconds

        // The spike snaps straight back to the position it started from, with no lowering
        // animation.
        transform.position = start; // Reset
        animating = false;
    }
}
