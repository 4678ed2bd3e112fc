using System;
using System.IO;
using Hoard.Pure;

namespace Hoard.UI;

/// <summary>
/// The per-character sort memory: read on demand, written when the player changes the sort or the
/// filter, each one small write.
/// <para>
/// The file is text: UiLogic.EncodePrefs on save, DecodePrefs on load. A missing file is the normal
/// case on a character's first session here.
/// </para>
/// </summary>
internal static class SortMemory
{
    /// <summary>
    /// Separate flags, so a failed read and a failed write each warn once per process and never
    /// again.
    /// </summary>
    static bool _reportedRead, _reportedWrite;

    internal static string PathFor(long playerId)
    {
        // One file per character under the local save folder's "Hoard" subfolder. For example,
        // player id 42 gives "ui_42.hui".
        return Path.Combine(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "Hoard"),
            "ui_" + playerId + ".hui");
    }

    /// <summary>The character's remembered sort, or the defaults when there is none (the FIRST session
    /// on this character). An unreadable file is reported ONCE and also yields the defaults.</summary>
    internal static UiPrefs Load(long playerId)
    {
        try
        {
            var path = PathFor(playerId);
            // A missing file returns the defaults without passing through the catch, so a first
            // session logs nothing.
            return File.Exists(path) ? UiLogic.DecodePrefs(File.ReadAllText(path)) : new UiPrefs();
        }
        catch (Exception e)
        {
            if (!_reportedRead) Log.Warn("ui", "the remembered sort couldn't be read (" + Log.Innermost(e) + "); using the default (reported once)");
            _reportedRead = true;
            return new UiPrefs();
        }
    }

    /// <summary>Put the character's sort away (a temp file then a move); never a throw out of
    /// here (a sort that won't persist is a cosmetic bug, never a fault).</summary>
    internal static void Save(long playerId, UiPrefs prefs)
    {
        try
        {
            var path = PathFor(playerId);
            // The first save may find no "Hoard" folder; this call creates it and does nothing
            // when it exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".new";
            File.WriteAllText(tmp, UiLogic.EncodePrefs(prefs));
            // On .NET Framework, File.Move throws if the target exists, so the old file goes
            // first. If the move then fails, only the ".new" file is left.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
        catch (Exception e)
        {
            if (!_reportedWrite) Log.Warn("ui", "the sort couldn't be remembered (" + Log.Innermost(e) + "); reported once");
            _reportedWrite = true;
        }
    }
}
