/*
 * Carries the patience gauges of customers waiting at the counter from one machine to another.
 * Read scans every StoreBrowseBehaviour in the scene and keeps those that have a network object
 * and whose values PatienceBars.Running accepts, recording each by raw network id with its max and
 * remaining patience. Apply finds each recorded customer through the runner by that id, then
 * writes the values, gauge image and visibility back onto its behaviour and returns how many it
 * changed.
 */
using System.Collections.Generic;
using Overtime.Logic;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;

namespace Overtime.Features.LateJoin.Resync;

internal static class PatienceBarRelay
{
    public static List<PatienceBar> Read()
    {
        var bars = new List<PatienceBar>();
        foreach (StoreBrowseBehaviour browse in Object.FindObjectsOfType<StoreBrowseBehaviour>())
        {
            Fusion.NetworkObject network = browse == null ? null : browse.Object;
            if (network == null || !PatienceBars.Running(browse.hasPatience, browse.waitingAtCounter, browse.maxPatience, browse.curPatience))
            {
                continue;
            }

            bars.Add(new PatienceBar(network.Id.Raw, browse.maxPatience, browse.curPatience));
            // Checked after each add, so at most MaxBars entries come back and the scan stops as
            // soon as the cap is reached.
            if (bars.Count == PatienceBars.MaxBars)
            {
                break;
            }
        }

        return bars;
    }

    public static int Apply(Fusion.NetworkRunner runner, IReadOnlyList<PatienceBar> bars)
    {
        int applied = 0;
        foreach (PatienceBar bar in bars)
        {
            // A null runner, or a customer this machine cannot find, skips the entry without
            // counting it.
            if (runner == null || !runner.TryFindObject(new Fusion.NetworkId { Raw = bar.CustomerObjectId }, out Fusion.NetworkObject customer) || customer == null)
            {
                continue;
            }

            var browse = customer.GetComponent<StoreBrowseBehaviour>();
            GameObject anchor = browse == null ? null : browse.patienceCanvas;

            // The gauge is whatever is parented under the canvas.
            if (anchor == null || anchor.transform.childCount == 0)
            {
                continue;
            }

            // Only the canvas's first child is tried, and a customer is skipped when that child
            // has no Image.
            var gauge = anchor.transform.GetChild(0).GetComponent<Image>();
            if (gauge == null)
            {
                continue;
            }

            // These mirror the four values Read passes to PatienceBars.Running.
            browse.patienceBar = gauge;
            browse.hasPatience = true;
            browse.maxPatience = bar.Max;
            browse.curPatience = bar.Left;
            anchor.SetActive(true);
            browse.waitingAtCounter = true;
            applied++;
        }

        return applied;
    }
}
