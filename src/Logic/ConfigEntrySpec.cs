using System;
using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// One row of the mod's settings, described without reaching for the game.
/// </summary>
public sealed class ConfigEntrySpec
{
    public ConfigEntrySpec(
        string section,
        string key,
        string description,
        ConfigValueKind kind,
        object defaultValue,
        OvertimePhase phase,
        bool hostOnly = false,
        double? min = null,
        double? max = null,
        IReadOnlyList<string>? choices = null,
        bool restartOnly = false)
    {
        Section = section;
        Key = key;
        Description = description;
        Kind = kind;
        DefaultValue = defaultValue;
        Phase = phase;
        HostOnly = hostOnly;
        Min = min;
        Max = max;
        // Null choices become empty so Validate can count them.
        Choices = choices ?? Array.Empty<string>();
        RestartOnly = restartOnly;
    }

    /// <summary>
    /// The settings menu's category, with its ordering written into the name.
    /// </summary>
    public string Section { get; }

    public string Key { get; }

    public string Description { get; }

    public ConfigValueKind Kind { get; }

    public object DefaultValue { get; }

    /// <summary>
    /// The smallest build that honours this entry. Nothing in this mod is gated.
    /// </summary>
    public OvertimePhase Phase { get; }

    /// <summary>
    /// That only the host's value means anything, because a client's copy never arrives.
    /// </summary>
    public bool HostOnly { get; }

    public double? Min { get; }

    public double? Max { get; }

    /// <summary>
    /// The options of a <see cref="ConfigValueKind.Choice"/>, in the order they are offered.
    /// </summary>
    public IReadOnlyList<string> Choices { get; }

    /// <summary>
    /// That a change is only read when the game next starts.
    /// </summary>
    public bool RestartOnly { get; }

    /// <summary>
    /// The line the menu shows, carrying the host marker when the host owns it.
    /// </summary>
    public string FullDescription => HostOnly ? Description + " [Host]" : Description;

    public bool IsNumeric => Kind is ConfigValueKind.Int or ConfigValueKind.Float;

    public string? DefaultAsChoice() => DefaultValue as string;

    public override string ToString() => Section + " / " + Key;

    public IEnumerable<string> Validate()
    {
        if (string.IsNullOrWhiteSpace(Section))
        {
            yield return this + ": section is empty";
        }
        else if (Section.Length < 4 || !char.IsDigit(Section[0]) || !char.IsDigit(Section[1]) || Section[2] != ' ')
        {
            yield return this + ": section needs a two digit ordering prefix, because the menu sorts flat";
        }

        if (string.IsNullOrWhiteSpace(Key))
        {
            yield return this + ": key is empty";
        }

        if (string.IsNullOrWhiteSpace(Description))
        {
            yield return this + ": description is empty";
        }
        else if (!Description.EndsWith(".", StringComparison.Ordinal))
        {
            yield return this + ": description should be a sentence and end with a full stop";
        }

        // FullDescription always appends the marker for host-only entries, so this only fires if
        // the marker text changes.
        if (HostOnly && !FullDescription.Contains("[Host]"))
        {
            yield return this + ": host-only entry is missing its marker";
        }

        if (IsNumeric)
        {
            if (Min == null || Max == null)
            {
                // Numeric entries need both bounds, so no slider is drawn open-ended.
                yield return this + ": numeric entry needs a range so the menu draws a slider";
            }
            else if (Min >= Max)
            {
                yield return this + ": range is inverted";
            }
            else
            {
                var value = Convert.ToDouble(DefaultValue);
                if (value < Min || value > Max)
                {
                    yield return this + ": default sits outside its own range";
                }
            }

            // Checks the boxed type exactly, so a long or double default fails an Int or Float
            // entry even when it is in range.
            if (Kind == ConfigValueKind.Int && !(DefaultValue is int))
            {
                yield return this + ": integer entry has a non-integer default";
            }

            if (Kind == ConfigValueKind.Float && !(DefaultValue is float))
            {
                yield return this + ": float entry has a non-float default";
            }
        }
        else if (Min != null || Max != null)
        {
            yield return this + ": only numeric entries take a range";
        }

        if (Kind == ConfigValueKind.Choice)
        {
            if (Choices.Count < 2)
            {
                yield return this + ": a choice entry needs at least two options";
            }

            // A non-string default counts as not one of the options.
            if (DefaultAsChoice() is not { } chosen || !Choices.Contains(chosen))
            {
                yield return this + ": default is not one of the options";
            }
        }
        else if (Choices.Count > 0)
        {
            yield return this + ": only choice entries take options";
        }

        // Bool entries have no range check; only the default's type is enforced.
        if (Kind == ConfigValueKind.Bool && !(DefaultValue is bool))
        {
            yield return this + ": boolean entry has a non-boolean default";
        }
    }
}
