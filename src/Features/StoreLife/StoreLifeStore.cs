using System;
using System.Globalization;
using System.IO;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;

/// <summary>
/// The one file behind Store Life: the ledger, one per save slot, kept in the
/// game's persistent data folder. A missing file reads as a quiet store; an
/// unreadable or misshapen one is reported as a problem.
/// </summary>
namespace Overtime.Features.StoreLife
{
    internal static class StoreLifeStore
    {
        /// <summary>Where the ledger lives. Null when the game gave no folder.</summary>
        public static string PathFor(int slot)
        {
            // The slot number leads the file name, so each save slot keeps its own ledger beside
            // the others in one folder.
            string folder = Application.persistentDataPath;
            return string.IsNullOrEmpty(folder)
                ? null
                : Path.Combine(folder, slot.ToString(CultureInfo.InvariantCulture) + "Overtime-storelife.txt");
        }

        /// <summary>The ledger on disk, or a quiet store when there is no save for it.</summary>
        public static StoreLifeLedger Read(int slot, int saveSeed, out string problem)
        {
            problem = null;
            string path = PathFor(slot);
            // No folder or no file both mean a slot that has never been written: a fresh ledger
            // from the seed, with no problem reported.
            if (path == null || !File.Exists(path))
            {
                return StoreLifeLedger.Empty(saveSeed);
            }

            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                problem = "could not read " + path + ": " + exception.Message;
                // Decoding a placeholder text yields a ledger marked corrupt, so the caller gets
                // the problem and Write refuses to overwrite the file that could not be read.
                return StoreLifeLedger.Decode("unreadable", saveSeed);
            }

            StoreLifeLedger ledger = StoreLifeLedger.Decode(text, saveSeed);
            if (ledger.WasCorrupt)
            {
                problem = path + " does not read as a store life file";
            }
            return ledger;
        }

        public static bool Write(int slot, StoreLifeLedger ledger, out string problem)
        {
            problem = null;
            string path = PathFor(slot);
            // A corrupt ledger is never written back, so a file that failed to decode stays on
            // disk as it was.
            if (path == null || ledger == null || ledger.WasCorrupt)
            {
                problem = "nowhere to write the store life file";
                return false;
            }

            // Writing to a side file and moving it over the old one means a crash mid-write leaves
            // either the old ledger or the new one, never half of each.
            string staged = path + ".new";
            try
            {
                File.WriteAllText(staged, ledger.Encode());
                File.Move(staged, path, true);
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                problem = "could not write " + path + ": " + exception.Message;
                return false;
            }
        }
    }
}
