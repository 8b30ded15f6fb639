/*
 * Builds the lines that open the diagnostics log. AtLoad yields the build, runtime and platform
 * lines, then hands every readable config entry to DiagnosticsInventory.ChangedSettings and
 * prefixes each line it returns with "setting". Machine gives the hardware line on its own. Engine
 * and library reads go through Safe, so a read that throws or comes back empty prints "unknown"
 * and the block carries on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using Overtime.Features.Unpredict;
using Overtime.Logic;
using Steamworks;
using UnityEngine;

namespace Overtime.Core;

/// <summary>
/// What the diagnostics log's top block gathers: build, game and engine
/// versions, the platform line, and every setting away from its default
/// (Logic.DiagnosticsInventory.ChangedSettings), plus the hardware line.
/// </summary>
internal static partial class Inventory
{
    /// <summary>
    /// This is an iterator, so nothing is read until the caller enumerates it, and each line is
    /// built in turn as it is pulled.
    /// </summary>
    public static IEnumerable<string> AtLoad(string version, ConfigFile config)
    {
        // The first block line, so a pasted log says what it is even in
        // isolation.
        yield return "build " + version + ", commit 523f9a4374";
        yield return "game " + Safe(() => Application.version) + ", Unity " + Safe(() => Application.unityVersion)
            + ", BepInEx " + Safe(() => BepInEx.Paths.BepInExVersion.ToString())
            + ", " + RuntimeInformation.FrameworkDescription + " " + RuntimeInformation.ProcessArchitecture;
        yield return "platform " + Platform();

        foreach (string change in DiagnosticsInventory.ChangedSettings(Settings(config)))
            yield return "setting " + change;
    }

    /// <summary>The hardware line, which is not known until the game is up.</summary>
    public static string Machine()
        => "machine " + Safe(() => SystemInfo.processorType) + " (" + Safe(() => SystemInfo.processorCount.ToString()) + " threads), "
            + Safe(() => SystemInfo.systemMemorySize.ToString()) + " MB RAM, "
            + Safe(() => SystemInfo.graphicsDeviceName) + " (" + Safe(() => SystemInfo.graphicsDeviceVersion) + ", "
            + Safe(() => SystemInfo.graphicsMemorySize.ToString()) + " MB)";

    private static IEnumerable<SettingValue> Settings(ConfigFile config)
    {
        // A null config yields no settings, so the block just ends after the platform line.
        if (config == null) yield break;
        foreach (var pair in config)
        {
            ConfigEntryBase entry = pair.Value;
            string current, shipped;
            try
            {
                current = entry.GetSerializedValue();
                // The default goes through TomlTypeConverter, so both values are compared as
                // serialized text. A null default stays null.
                shipped = entry.DefaultValue == null ? null
                    : TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);
            }
            catch (Exception)
            {
                // An entry whose value or default cannot be serialized is skipped, and the
                // remaining entries are still listed.
                continue;
            }
            yield return new SettingValue(pair.Key.Section, pair.Key.Key, current, shipped);
        }
    }

    private static string Platform()
    {
        string wine = null, hostSystem = null, hostRelease = null;
        // If ReadWine throws, all three values stay null, and DiagnosticsInventory.Platform still
        // gets called with them.
        try { ReadWine(out wine, out hostSystem, out hostRelease); } catch (Exception) { }
        return DiagnosticsInventory.Platform(
            RuntimeInformation.OSDescription, wine, hostSystem, hostRelease,
            Environment.GetEnvironmentVariable("STEAM_COMPAT_TOOL_PATHS"));
    }

    private static string Safe(Func<string> read)
    {
        try
        {
            string value = read();
            return string.IsNullOrEmpty(value) ? "unknown" : value;
        }
        catch (Exception) { return "unknown"; }
    }
}
