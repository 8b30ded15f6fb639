// Stand-in for BepInEx.Configuration.TomlTypeConverter (BepInEx 6): setting values to and from the text of the settings file.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public static class TomlTypeConverter
{
    /// <summary>
    /// BepInEx checks a converter registry that AddConverter extends. This stub accepts only a
    /// fixed set of types.
    /// </summary>
    public static bool CanConvert(Type type) =>
        type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(decimal) || type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr);

    public static string ConvertToString(object value, Type valueType)
    {
        if (!CanConvert(valueType)) throw new InvalidOperationException("no conversion for settings of type " + valueType);
        if (value == null) return "";
        if (valueType == typeof(string)) return Escape((string)value);
        if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
        if (valueType.IsEnum) return value.ToString();
        if (value is float f) return f.ToString("R", CultureInfo.InvariantCulture);
        if (value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static object ConvertToValue(string value, Type valueType)
    {
        if (!CanConvert(valueType)) throw new InvalidOperationException("no conversion for settings of type " + valueType);
        value ??= "";
        if (valueType == typeof(string)) return Unescape(value);
        if (valueType == typeof(bool)) return bool.Parse(value.Trim());
        if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
        return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
    }

    // One line per setting in the file, so line breaks and backslashes are written escaped.
    static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            switch (c)
            {
                // BepInEx also escapes quotes and more control characters, such as \0 and \f. This
                // stub handles only these four.
                case '\\': sb.Append(@"\\"); break;
                case '\n': sb.Append(@"\n"); break;
                case '\r': sb.Append(@"\r"); break;
                case '\t': sb.Append(@"\t"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    static string Unescape(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '\\' || i + 1 == text.Length) { sb.Append(text[i]); continue; }
            char next = text[++i];
            sb.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
        }
        return sb.ToString();
    }
}
