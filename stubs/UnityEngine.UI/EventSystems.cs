// Stand-in for UnityEngine.EventSystems as the plugin uses it: the UI behaviour base, event data, and EventTrigger with
// its entries, each a UnityEvent<BaseEventData> raised for its event type (Raise, for a host acting out the pointer).
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems;

public class UIBehaviour : MonoBehaviour
{
    public UIBehaviour() { }
    public UIBehaviour(IntPtr pointer) : base(pointer) { }
}

public class BaseEventData : Il2CppSystem.Object { }

public enum EventTriggerType { PointerEnter, PointerExit, Select, Deselect }

public class EventTrigger : MonoBehaviour
{
    private Kept<Il2CppSystem.Collections.Generic.List<Entry>> _triggers;

    public EventTrigger() { _triggers.Set(this, new()); }
    public EventTrigger(IntPtr pointer) : base(pointer) { _triggers.Set(this, new()); }

    public Il2CppSystem.Collections.Generic.List<Entry> triggers
    {
        get => _triggers.Get(this, list => new(list.Select(e => e.Copy())));
        set => _triggers.Set(this, value);
    }

    // Stand-in only: the pointer or selection did this to the object; every entry for that type is invoked.
    public void Raise(EventTriggerType type, BaseEventData data = null)
    {
        if (!isActiveAndEnabled) return;
        foreach (Entry entry in triggers.ToArray())
        {
            if (entry.eventID == type) entry.callback?.Invoke(data ?? new BaseEventData());
        }
    }

    public class TriggerEvent : UnityEvent<BaseEventData> { }

    public class Entry : Il2CppSystem.Object
    {
        public EventTriggerType eventID = EventTriggerType.PointerEnter;
        public TriggerEvent callback = new();

        internal Entry Copy() => new() { eventID = eventID, callback = UiEvents.Copy(callback) };
    }
}
