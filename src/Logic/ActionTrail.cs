using System.Collections.Generic;

namespace Overtime.Logic;

// A small ring of the last things a screen was seen doing.
public sealed class ActionTrail
{
    private readonly int _capacity;
    private readonly Queue<string> _lines = new();

    public ActionTrail(int capacity) => _capacity = capacity < 1 ? 1 : capacity;

    public IReadOnlyList<string> Last => _lines.ToArray();

    /// <summary>
    /// At capacity the oldest line goes first, so the ring never exceeds its size; a capacity below
    /// 1 is raised to 1.
    /// </summary>
    public string Note(int night, string what)
    {
        string line = "doing (night " + night + "): " + what;
        if (_lines.Count == _capacity)
        {
            _lines.Dequeue();
        }
        _lines.Enqueue(line);
        return line;
    }
}
