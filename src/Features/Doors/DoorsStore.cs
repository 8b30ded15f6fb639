using System;
using System.IO;
using System.Globalization;

using Overtime.Logic;

namespace Overtime.Features.Doors
{
    /// <summary>
    /// The one file the door book lives in, kept in the game's persistent data folder and named by save slot.
    /// A missing file is not an error: the book simply starts empty.
    /// </summary>
    internal static class DoorsStore
    {
        /// <summary>Where the book is kept, or null when there is nowhere to keep one.</summary>
        public static string? PathFor(int slot)
        {
            string? dir = UnityEngine.Application.persistentDataPath;
            if (string.IsNullOrEmpty(dir)) return null;
            // The slot number is formatted invariantly so the file name does not change with the
            // user's culture.
            return Path.Combine(dir, slot.ToString(CultureInfo.InvariantCulture) + "Overtime-doors.txt");
        }

        /// <summary>The book for a slot, or an empty one when there is no file for it.</summary>
        public static DoorBook Read(int slot, int saveSeed, out string? problem)
        {
            problem = null;
            string? path = PathFor(slot);
            if (path == null || !File.Exists(path)) return DoorBook.Empty(saveSeed);
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                problem = "could not read " + path + ": " + e.Message;
                // A read failure is decoded from a placeholder text, so the caller gets a book
                // built by Decode rather than an empty one, with the problem set.
                return DoorBook.Decode("unreadable", saveSeed);
            }
            var book = DoorBook.Decode(text, saveSeed);
            if (book.WasCorrupt)
                problem = path + " does not read as a door book";
            return book;
        }

        /// <summary>Put the book on disk through a temporary file that then replaces the old one.
        /// A corrupt book is never written.</summary>
        public static bool Write(int slot, DoorBook book, out string? problem)
        {
            problem = null;
            string? path = PathFor(slot);
            // Refusing a corrupt book keeps a damaged or unreadable file from being overwritten by
            // whatever Decode produced from it.
            if (path == null || book == null || book.WasCorrupt) { problem = "nowhere to write the door book"; return false; }
            string tmp = path + ".new";
            try
            {
                File.WriteAllText(tmp, book.Encode());
                // The contents are complete in the temporary file before this move replaces the
                // old book in one step, so an interrupted write leaves the previous file in place.
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                problem = "could not write " + path + ": " + e.Message;
                return false;
            }
        }
    }
}
