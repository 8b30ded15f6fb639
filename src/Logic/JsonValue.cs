using System.Text.Json;

namespace Overtime.Logic;

/// <summary>
/// A parsed JSON value for the content pack's files. Reading a member that is not there, or a
/// member of something that is not an object, gives a Null value, never null, so lookups can be
/// chained; the As* readers fall back when the value is not of their kind.
/// </summary>
public sealed class JsonValue
{
    private static readonly JsonValue NullValue = new(JsonKind.Null);

    private readonly string? _text;
    private readonly double _number;
    private readonly List<JsonValue>? _items;
    private readonly Dictionary<string, JsonValue>? _members;

    private JsonValue(JsonKind kind, string? text = null, double number = 0,
        List<JsonValue>? items = null, Dictionary<string, JsonValue>? members = null)
    {
        Kind = kind;
        _text = text;
        _number = number;
        _items = items;
        _members = members;
    }

    public JsonKind Kind { get; }

    public JsonValue this[string name] =>
        _members != null && name != null && _members.TryGetValue(name, out var value) ? value : NullValue;

    /// <summary>An array's elements; nothing for anything else.</summary>
    public IEnumerable<JsonValue> Items => _items ?? (IEnumerable<JsonValue>)Array.Empty<JsonValue>();

    public string? AsText(string? fallback) => Kind == JsonKind.Text ? _text : fallback;

    /// <summary>A whole number that fits an int; the fallback for anything else.</summary>
    public int AsInt(int fallback = 0) =>
        Kind == JsonKind.Number && _number == Math.Floor(_number) && _number >= int.MinValue && _number <= int.MaxValue
            ? (int)_number
            : fallback;

    /// <exception cref="FormatException">The text is not one well-formed JSON value.</exception>
    public static JsonValue Parse(string json)
    {
        if (json == null)
            throw new FormatException("there is no JSON text");
        try
        {
            using var document = JsonDocument.Parse(json);
            return From(document.RootElement);
        }
        catch (JsonException e)
        {
            throw new FormatException("the JSON is malformed: " + e.Message, e);
        }
    }

    private static JsonValue From(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // A repeated member name keeps the last value.
                var members = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
                foreach (var member in element.EnumerateObject())
                    members[member.Name] = From(member.Value);
                return new JsonValue(JsonKind.Object, members: members);
            case JsonValueKind.Array:
                var items = new List<JsonValue>();
                foreach (var item in element.EnumerateArray())
                    items.Add(From(item));
                return new JsonValue(JsonKind.Array, items: items);
            case JsonValueKind.String:
                return new JsonValue(JsonKind.Text, text: element.GetString());
            case JsonValueKind.Number:
                return new JsonValue(JsonKind.Number, number: element.GetDouble());
            case JsonValueKind.True:
            case JsonValueKind.False:
                return new JsonValue(JsonKind.Bool);
            default:
                return NullValue;
        }
    }
}
