// Stand-in helper for the UnityEngine.UI/TMPro stand-ins (no counterpart in the real libraries). Instantiate copies a
// component's fields as they stand, so a clone would share its original's lists and events; a Kept<T> field remembers
// which object it belongs to, and a clone makes its own copy the first time it reads it.
namespace UnityEngine.UI;

internal struct Kept<T> where T : class
{
    private T _value;
    private int _owner;

    public T Get(Object holder, Func<T, T> copy)
    {
        int id = holder.GetInstanceID();
        if (_owner != id)
        {
            if (_owner != 0 && _value != null) _value = copy(_value);
            _owner = id;
        }
        return _value;
    }

    public void Set(Object holder, T value)
    {
        _value = value;
        _owner = holder.GetInstanceID();
    }
}

internal static class UiEvents
{
    // A clone's event keeps the calls wired in the scene (their targets as they were) but not listeners added at run time.
    public static T Copy<T>(T source) where T : Events.UnityEventBase
    {
        if (source == null) return null;
        var copy = (T)Activator.CreateInstance(source.GetType());
        for (int i = 0; i < source.GetPersistentEventCount(); i++)
        {
            copy.AddPersistentListener(source.GetPersistentTarget(i), source.GetPersistentMethodName(i));
            copy.SetPersistentListenerState(i, source.GetPersistentListenerState(i));
        }
        return copy;
    }
}
