using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Integration;

/// Whether the settings menu mod is installed, and the two things it will let
/// Overtime do when it is: the blurb it asks for in its own words, and the mark
/// that a setting is one only the host's own Overtime reads.
internal static class ModSettingsMenuBridge
{
    /// GUID of the settings menu plugin
    public const string PluginGuid = "IceBoxStudio.ShiftAtMidnight.ModSettingsMenu";

    const string Blurb = "Vanilla+ overhaul. Late join a shift already in progress, lobbies up to seven, more scares, "
                         + "more writing in the game's own voice, and the game's own bugs fixed. Host decides.";

    // Looked up by name, so nothing here binds to the settings menu's assembly
    const string RegistryTypeName = "ModSettingsMenu.Api.ModSettingsRegistry";
    const string OptionsTypeName = "ModSettingsMenu.Api.ModSettingsModOptions";
    const string RowsTypeName = "ModSettingsMenu.Runtime.ConfigRows";
    const string RowNamePrefix = "Mod Setting - ";

    static Func<BepInEx.Configuration.ConfigEntryBase, bool> _hostOnly;
    static FieldInfo _createdRows;
    static HarmonyLib.Harmony _harmony;

    public static bool IsInstalled()
    {
        IL2CPPChainloader chainloader = IL2CPPChainloader.Instance;
        // Compared ignoring case, so a differently cased GUID still counts as installed.
        return chainloader?.Plugins != null && chainloader.Plugins.Keys.Any(
            guid => string.Equals(guid, PluginGuid, StringComparison.OrdinalIgnoreCase));
    }

    /// Describes the mod to the settings menu. False when the menu is not
    /// installed, its registry is not found, or registering fails
    public static bool Register(string guid, string version)
    {
        if (!IsInstalled())
        {
            return false;
        }

        try
        {
            Type registry = FindType(RegistryTypeName);
            Type options = FindType(OptionsTypeName);
            if (registry == null || options == null)
            {
                return false;
            }

            // The exact parameter types are asked for, so a Register with another shape returns
            // null and registration is skipped.
            MethodInfo register = registry.GetMethod("Register", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), options }, null);
            if (register == null)
            {
                return false;
            }

            object description = Activator.CreateInstance(options);
            Set(options, description, "Name", "Overtime");
            Set(options, description, "Description", Blurb);
            Set(options, description, "Author", "Calsatro");
            Set(options, description, "Version", version);
            Set(options, description, "ThunderstoreTeam", "Calsatro");
            Set(options, description, "ThunderstoreModName", "Overtime");
            // Properties missing from the options type are skipped silently by Set, so a renamed
            // one loses only that field.
            register.Invoke(null, new[] { guid, description });
            return true;
        }
        catch (Exception error)
        {
            Core.Log.For("Settings").Warning("could not describe the mod to the settings menu: " + error.Message);
            return false;
        }
    }

    /// Marks the rows of host-only settings in the settings menu, by patching
    /// the method that builds a row
    public static bool MarkHostRows(Func<BepInEx.Configuration.ConfigEntryBase, bool> hostOnly)
    {
        if (!IsInstalled() || hostOnly == null)
        {
            return false;
        }

        try
        {
            Type rows = FindType(RowsTypeName);
            MethodInfo makeRow = rows == null ? null : HarmonyLib.AccessTools.Method(rows, "CreateEntryRow", new[] { typeof(BepInEx.Configuration.ConfigEntryBase) });
            FieldInfo created = rows == null ? null : HarmonyLib.AccessTools.Field(rows, "_createdRows");
            // The field type is checked because AfterEntryRow casts it to a list of GameObjects;
            // any other shape disables marking rather than failing per row.
            if (makeRow == null || created == null || created.FieldType != typeof(System.Collections.Generic.List<UnityEngine.GameObject>))
            {
                Log.For("Settings").Warning("the settings menu builds its rows differently now, so host-only rows are marked in their descriptions only");
                return false;
            }

            // These are set before the patch is applied, so AfterEntryRow never runs with a null
            // _createdRows while _hostOnly is set.
            _hostOnly = hostOnly;
            _createdRows = created;
            // One Harmony instance is reused, so repeated calls do not create new ids.
            _harmony ??= new HarmonyLib.Harmony("Calsatro.Overtime.SettingsMenu");
            Inside.WrapMethod(HarmonyLib.AccessTools.Method(typeof(ModSettingsMenuBridge), nameof(AfterEntryRow)), "Settings");
            _harmony.Patch(makeRow, postfix: new HarmonyLib.HarmonyMethod(typeof(ModSettingsMenuBridge), nameof(AfterEntryRow)));
            return true;
        }
        catch (Exception error)
        {
            Log.For("Settings").Warning("could not mark the host-only rows in the settings menu: " + error.Message);
            return false;
        }
    }

    /// The row was built before this could see it, so it is restyled once it is
    /// known what it is rather than built differently up front
    static void AfterEntryRow(object __instance, BepInEx.Configuration.ConfigEntryBase entry)
    {
        if (_hostOnly == null
            || !_hostOnly(entry)
            || _createdRows.GetValue(__instance) is not System.Collections.Generic.List<UnityEngine.GameObject> created
            || created.Count == 0)
        {
            return;
        }

        // The row just built is the last one created, and its name confirms it
        // belongs to this entry
        UnityEngine.GameObject row = created[created.Count - 1];
        // Checking the name guards against the last row belonging to another entry, which would
        // mark the wrong setting.
        if (row == null || row.name != RowNamePrefix + entry.Definition.Key)
        {
            return;
        }

        // Two title names are tried; when neither exists the first text anywhere in the row,
        // inactive ones included, is used.
        UnityEngine.Transform title = row.transform.Find("Title") ?? row.transform.Find("Title (1)");
        TMPro.TMP_Text label = title != null ? title.GetComponent<TMPro.TMP_Text>() : row.GetComponentInChildren<TMPro.TMP_Text>(true);
        if (label != null)
        {
            label.text = SettingsLabels.Displayed(label.text, true);
        }
    }

    static Type FindType(string fullName)
    {
        // The first assembly that defines the name wins.
        return AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType(fullName, throwOnError: false))
            .FirstOrDefault(type => type != null);
    }

    static void Set(Type type, object target, string propertyName, string value)
    {
        type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.SetValue(target, value);
    }
}
