// Stand-in for UnityEngine.EventSystems as the plugin uses it: the UI behaviour base, event data, and EventTrigger with
// its entries, each a UnityEvent<BaseEventData> for its event type.
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems;

public class UIBehaviour : MonoBehaviour { }

public class BaseEventData : Il2CppSystem.Object { }

public enum EventTriggerType { PointerEnter, PointerExit, Select, Deselect }

public class EventTrigger : MonoBehaviour
{
    private Kept<Il2CppSystem.Collections.Generic.List<Entry>> _triggers;

    public EventTrigger() { _triggers.Set(this, new()); }

    public Il2CppSystem.Collections.Generic.List<Entry> triggers
    {
        get => _triggers.Get(this, list => new(list.Select(e => e.Copy())));
        set => _triggers.Set(this, value);
    }

    public class TriggerEvent : UnityEvent<BaseEventData> { }

    public class Entry : Il2CppSystem.Object
    {
        public EventTriggerType eventID = EventTriggerType.PointerEnter;
        public TriggerEvent callback = new();

        internal Entry Copy() => new() { eventID = eventID, callback = UiEvents.Copy(callback) };
    }
}
