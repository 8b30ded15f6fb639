/*
 * Declares a module-level attribute, allowed once per module and not inherited, that carries a
 * version number fixed by its constructor.
 */
namespace System.Runtime.CompilerServices;

[System.AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed partial class RefSafetyRulesAttribute : System.Attribute
{
    public RefSafetyRulesAttribute(int version) => Version = version;

    public readonly int Version;
}
