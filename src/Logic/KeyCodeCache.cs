namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// The key codes the game has already looked up by name, so a name is turned into a code once.
/// Names are compared exactly; a null name is never stored and never found.
/// </summary>
public sealed class KeyCodeCache
{
    private readonly Dictionary<string, int> _codes = new(StringComparer.Ordinal);

    public int Count => _codes.Count;

    /// <summary>Stores the code for a name; a name stored again takes the newer code.</summary>
    public void Store(string name, int code)
    {
        if (name == null) return;
        _codes[name] = code;
    }

    public bool TryGet(string name, out int code)
    {
        code = 0;
        return name != null && _codes.TryGetValue(name, out code);
    }

    public void Clear() => _codes.Clear();
}
