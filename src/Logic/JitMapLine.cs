namespace Overtime.Logic;

/// <summary>
/// One line of a perf JIT map (<c>jit-&lt;pid&gt;.map</c>): the symbol's start address and its size in bytes, both
/// hexadecimal with no prefix, then the symbol name, written <c>ClassName::MethodName</c> for .NET code. A tier-one
/// method is marked behind the name.
/// </summary>
public static class JitMapLine
{
    public static string Format(ulong start, uint size, string? typeName, string? methodName, bool tierOne)
    {
        var name = Clean(methodName);
        var type = Clean(typeName);
        var symbol = type.Length == 0 ? name : type + "::" + name;
        // Hexadecimal without a prefix: start 4096 and size 32 give "1000 20".
        var line = start.ToString("x") + ' ' + size.ToString("x") + ' ' + symbol;
        return tierOne ? line + " [tier1]" : line;
    }

    /// <summary>
    /// The tier sits in bits 7 to 9 of the flags. For example, 0x200 shifted by 7 gives 4, which is
    /// tier one.
    /// </summary>
    public static bool IsTierOne(int methodFlags) => (methodFlags >> TierShift & TierMask) == OptimizedTier1;

    private const int TierShift = 7;
    private const int TierMask = 7;
    private const int OptimizedTier1 = 4;

    private static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // A line break inside the name would split the record in two.
        return text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
    }
}
