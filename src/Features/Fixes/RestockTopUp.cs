/*
 * Follows one shelf at a time while it is being stocked. Begin records each slot's product count
 * into a RestockLedger and keeps the shelf's pointer. The Observe calls pass through Following
 * first, then compare each slot's count now with the ledger. When the ledger reports products
 * placed, RestockLedger.Owed gives how many more items are needed, and that many copies of the
 * slot's prefab are added to the shelf's products queue. Added totals what was queued since the
 * last Begin or Close.
 */
namespace Overtime.Features.Fixes;

using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;

/// <summary>
/// Makes a disconnected client stocking a shelf still want what it takes.
/// </summary>
internal sealed partial class RestockTopUp {
    private readonly RestockLedger _ledger = new RestockLedger();
    private readonly List<int> _counts = new List<int>();

    /// <summary>
    /// IntPtr.Zero means no shelf is followed. It is set only after every slot count was read.
    /// </summary>
    private IntPtr _shelf = IntPtr.Zero;

    public int Added { get; private set; }

    /// Reads every slot's total before anyone can leave.
    public void Begin(ShelfManager shelf) {
        this.Close();

        // Begin closes first, so if either check fails nothing stays followed. Stocking needs an
        // active shelf, a non-empty queue and both arrays.
        if (!Stocking(shelf) || !ReadCounts(shelf, this._counts)) {
            return;
        }

        this._ledger.Begin(this._counts);
        this._shelf = shelf.Pointer;
    }

    public void Close() {
        this._ledger.Close();
        this._shelf = IntPtr.Zero;
        this.Added = 0;
    }

    public int ObserveAll(ShelfManager shelf) {
        if (!Following(shelf)) {
            return 0;
        }

        Il2CppReferenceArray<ShelfItemManager> managers = shelf.shelfItemManagers;
        int added = 0;
        for (int i = 0; i < managers.Length; i++) {
            added += Observe(shelf, i, managers[i]);
        }

        return added;
    }

    /// <summary>Finds <paramref name="slot"/> on its own shelf and observes that one.</summary>
    public int ObserveSlot(ShelfItemManager slot) {
        if (slot == null) {
            return 0;
        }

        ShelfManager shelf = slot.shelfMan;
        if (!Following(shelf)) {
            return 0;
        }

        Il2CppReferenceArray<ShelfItemManager> managers = shelf.shelfItemManagers;
        for (int i = 0; i < managers.Length; i++) {
            ShelfItemManager candidate = managers[i];
            if (candidate != null && candidate.Pointer == slot.Pointer) {
                return Observe(shelf, i, candidate);
            }
        }

        return 0;
    }

    private static bool Stocking(ShelfManager shelf) {
        Il2CppSystem.Collections.Generic.Queue<GameObject> queued = shelf.productsQueue;
        return shelf.isActiveAndEnabled
            && queued != null
            && queued.Count > 0
            && shelf.shelfItemManagers != null
            && shelf.productObjs != null;
    }

    /// <summary>
    /// Clears the list, then fills it in slot order. A dead slot returns false with a partial list,
    /// which Begin then does not use.
    /// </summary>
    private static bool ReadCounts(ShelfManager shelf, List<int> counts) {
        counts.Clear();

        Il2CppReferenceArray<ShelfItemManager> managers = shelf.shelfItemManagers;
        for (int i = 0; i < managers.Length; i++) {
            ShelfItemManager slot = managers[i];
            if (!GameRefs.IsLive(slot)) {
                return false;
            }

            counts.Add(slot.amountOfProducts);
        }

        return true;
    }

    private int Observe(ShelfManager shelf, int index, ShelfItemManager slot) {
        if (!GameRefs.IsLive(slot)) {
            return 0;
        }

        int now = slot.amountOfProducts;
        // The ledger returns how many were placed since its last record for this slot; 0 ends the
        // call.
        int placed = this._ledger.Observe(index, now);
        if (placed == 0) {
            return 0;
        }

        // Owed gets the fixed 4, the slot's count now, how many items of the same itemIndex are
        // already queued, and the number placed.
        int owed = RestockLedger.Owed(4, now, Queued(shelf, slot.itemIndex), placed);

        int added = 0;
        // Stops early when Enqueue fails, so Added counts only items really put in the queue.
        while (added < owed && Enqueue(shelf, index)) {
            added++;
        }

        this.Added += added;
        return added;
    }

    /// <summary>
    /// Counts over a ToArray snapshot of the queue. Items with no DragItem, or with another
    /// itemIndex, are left out.
    /// </summary>
    private static int Queued(ShelfManager shelf, int itemIndex) {
        int queued = 0;

        Il2CppArrayBase<GameObject> items = shelf.productsQueue.ToArray();
        for (int i = 0; i < items.Length; i++) {
            GameObject item = items[i];
            DragItem drag = item == null ? null : item.GetComponent<DragItem>();
            if (drag != null && drag.itemIndex == itemIndex) {
                queued++;
            }
        }

        return queued;
    }

    /// <summary>
    /// Fails without changes when the slot index is past the prefab array, its prefab is missing,
    /// or there is no primary position. Otherwise the copy is made inactive at the shelf with the
    /// primary rotation.
    /// </summary>
    private static bool Enqueue(ShelfManager shelf, int index) {
        Il2CppReferenceArray<GameObject> prefabs = shelf.productObjs;
        Transform primary = shelf.primaryPos;
        if (index >= prefabs.Length || prefabs[index] == null || primary == null) {
            return false;
        }

        GameObject item = UnityEngine.Object.Instantiate(prefabs[index], shelf.transform.position, primary.rotation);
        item.SetActive(false);

        Il2CppSystem.Collections.Generic.Queue<GameObject> queue = shelf.productsQueue;
        queue.Enqueue(item);

        Transform secondary = shelf.secondaryPos;
        // Only an item that becomes second in the queue, on a shelf whose amountOfItems is not 1
        // and which has a secondary position, is shown there. Every other added item stays hidden.
        if (queue.Count == 2 && shelf.amountOfItems != 1 && secondary != null) {
            item.SetActive(true);
            item.transform.position = secondary.position;
        }

        return true;
    }
}
