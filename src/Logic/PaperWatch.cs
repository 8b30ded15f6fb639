namespace Overtime.Logic;

using System.Collections.Generic;

/// <summary>
/// The notes a scene holds, in the order they matter: the last one read first, then the rest in
/// the order they were found. Notes are told apart by the comparer given, so two wrappers of one
/// object count as the same note.
/// </summary>
public sealed class PaperWatch<T>
{
    private readonly IEqualityComparer<T> _same;
    private readonly List<T> _known = new();

    public PaperWatch(IEqualityComparer<T> same)
    {
        _same = same ?? EqualityComparer<T>.Default;
    }

    public IReadOnlyList<T> Known => _known;

    /// <summary>A new scene: the notes it holds replace everything known before.</summary>
    public void NewScene(List<T> inScene)
    {
        _known.Clear();
        Seen(inScene);
    }

    /// <summary>Adds the notes not known yet, after the ones already known.</summary>
    public void Seen(List<T> found)
    {
        if (found == null) return;
        foreach (T note in found)
        {
            if (note != null && IndexOf(note) < 0) _known.Add(note);
        }
    }

    /// <summary>A note was just read: it goes to the front, known or not.</summary>
    public void Read(T note)
    {
        if (note == null) return;
        int at = IndexOf(note);
        if (at >= 0) _known.RemoveAt(at);
        _known.Insert(0, note);
    }

    /// <summary>Drops a note, a null entry included.</summary>
    public void Forget(T? note)
    {
        int at = IndexOf(note!);
        if (at >= 0) _known.RemoveAt(at);
    }

    private int IndexOf(T note)
    {
        for (int i = 0; i < _known.Count; i++)
        {
            if (_same.Equals(_known[i], note)) return i;
        }
        return -1;
    }
}
