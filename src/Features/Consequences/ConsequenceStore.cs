using BepInEx;
using Overtime.Core;
using System.Globalization;
using System.IO;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Consequences;

/// <summary>
/// The ledger's file, one per save slot in the game's persistent data folder.
/// It is the story's memory rather than a setting, so it is its own file.
/// </summary>
internal static class ConsequenceStore
{
  /// <summary>Where slot <paramref name="slot"/> is read and written.</summary>
  public static string? PathFor(int slot)
  {
    string dir = Application.persistentDataPath;
    // Slot 2 gives "2Overtime-consequences.txt"; no persistent folder means no path.
    return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, slot.ToString(CultureInfo.InvariantCulture) + "Overtime-consequences.txt");
  }

  /// <summary>
  /// A save with no file reads as empty and is never an error, because a new
  /// save has no history to have kept. A file that cannot be read or does not
  /// decode reads as corrupt, and says so.
  /// </summary>
  public static ConsequenceLedger Read(int slot, int saveSeed, out string? problem)
  {
    problem = null;
    string? path = PathFor(slot);
    // A missing file is a fresh ledger with problem still null.
    if (path == null || !File.Exists(path)) return ConsequenceLedger.Empty(saveSeed);

    string text;
    try
    {
      text = File.ReadAllText(path);
    }
    catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
    {
      problem = "could not read " + path + ": " + e.Message;
      // Decoding a non-ledger string yields a ledger marked corrupt, so the caller treats it like
      // a bad file.
      return ConsequenceLedger.Decode("unreadable", saveSeed);
    }
    var ledger = ConsequenceLedger.Decode(text, saveSeed);
    if (ledger.WasCorrupt) problem = path + " does not read as a consequences file";
    return ledger;
  }

  /// <summary>
  /// Whole-file write through a single rename, so a game that dies halfway
  /// through a save leaves the previous ledger in place. Returns whether it
  /// reached the disk.
  /// </summary>
  public static bool Write(int slot, ConsequenceLedger ledger, out string? problem)
  {
    problem = null;
    string? path = PathFor(slot);
    if (path == null || ledger == null)
    {
      problem = "there is nowhere to write it yet";
      return false;
    }
    // The temporary file sits beside the ledger, so the move stays within one folder.
    string tmp = path + ".new";
    try
    {
      File.WriteAllText(tmp, ledger.Encode());
      // Overwrite replaces the old ledger in one move; if writing the temporary file fails, the
      // old one is untouched.
      File.Move(tmp, path, overwrite: true);
      return true;
    }
    catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
    {
      problem = "could not write " + path + ": " + e.Message;
      return false;
    }
  }
}
