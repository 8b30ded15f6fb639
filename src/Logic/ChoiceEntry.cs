/*
 * Pairs a section string with a key string as one value.
 */
namespace Overtime.Logic;

public readonly record struct ChoiceEntry(string Section, string Key);
