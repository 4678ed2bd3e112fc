using System;
using System.Globalization;
using System.IO;

namespace Hoard.Pure
{
    /// <summary>
    /// The store's file names: snapshot, its backup slots, the journal segments with
    /// their decimal counter suffixes, temp names, copy-aside stamps, and export
    /// names. Pure name arithmetic: reading, renaming, and deciding what the names
    /// MEAN belong to other layers.
    /// </summary>
    public sealed class StorePaths
    {
        public readonly string Dir;
        public readonly string Name;
        private readonly string _snapExt, _journalExt, _exportExt;

        public StorePaths(string dir, string name,
            string snapshotExt = ".hoard",
            string journalExt = ".hoard.journal",
            string exportExt = ".hoardx")
        {
            Dir = dir ?? throw new ArgumentNullException(nameof(dir));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            _snapExt = snapshotExt;
            _journalExt = journalExt;
            _exportExt = exportExt;
        }

        public string SnapshotFile => Name + _snapExt;
        public string JournalFile => Name + _journalExt;
        public string Snapshot => System.IO.Path.Combine(Dir, SnapshotFile);
        /// <summary>
        /// Backup slots are suffixes on the full snapshot path, not separate names.
        /// </summary>
        public string Old => Snapshot + ".old";
        public string Old2 => Snapshot + ".old2";
        public string New => Snapshot + ".new";
        public string Journal => System.IO.Path.Combine(Dir, JournalFile);
        public string JournalNew => Journal + ".new";

        /// <summary>Segment n: the journal path plus "." and n in DECIMAL.</summary>
        public string Segment(int n) => Journal + "." + n.ToString(CultureInfo.InvariantCulture);

        /// <summary>A copy-aside target: the snapshot path plus a stamp.</summary>
        public string Copy(string stamp) => Snapshot + "." + stamp;
        public string Export(string stamp) => Snapshot + ".export-" + stamp + _exportExt;
        public static string Aside(string path, string what, string stamp) => path + "." + what + "-" + stamp;
        public static string V1Copy(string path, string stamp) => path + ".v1-" + stamp;
        public string V1Done(string stamp) => V1Copy(Snapshot, stamp) + ".done";

        /// <summary>
        /// Fifteen characters: eight digits, a dash, six digits. IsCopy checks exactly this shape.
        /// </summary>
        public static string Stamp(DateTime t) => t.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

        /// <summary>Parse a segment suffix off a file name: "current.hoard.journal.3"
        /// is 3; the bare journal name does not match (DECIMAL digits, no sign, at
        /// most nine digits, above zero).</summary>
        public bool TryParseSegment(string fileName, out int n)
        {
            n = 0;
            // The trailing dot keeps the bare journal name out. "current.hoard.journal.new"
            // matches the prefix but fails the digit check.
            string prefix = JournalFile + ".";
            if (!fileName.StartsWith(prefix, StringComparison.Ordinal)) return false;
            string suffix = fileName.Substring(prefix.Length);
            // Nine digits at most keeps int.Parse below int.MaxValue: 999,999,999 is under
            // 2,147,483,647.
            if (suffix.Length == 0 || suffix.Length > 9) return false;
            foreach (char c in suffix) if (c < '0' || c > '9') return false;
            n = int.Parse(suffix, CultureInfo.InvariantCulture);
            // "0" and "000" parse to zero and are rejected. Leading zeros are accepted, so "03" is
            // 3.
            return n > 0;
        }

        /// <summary>A snapshot backup slot: the store's own Stamp format, nothing
        /// fuzzy about it.</summary>
        public bool IsCopy(string fileName)
        {
            string prefix = SnapshotFile + ".";
            if (!fileName.StartsWith(prefix, StringComparison.Ordinal)) return false;
            string stamp = fileName.Substring(prefix.Length);
            // Only the shape is checked, not whether the stamp is a real date. A copy made with a
            // stamp in any other format is not recognized.
            if (stamp.Length != 15 || stamp[8] != '-') return false;
            for (int i = 0; i < 15; i++) if (i != 8 && (stamp[i] < '0' || stamp[i] > '9')) return false;
            return true;
        }
    }
}
