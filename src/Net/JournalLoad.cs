/*
 * Result of ClientWriter.LoadNow: whether the file existed or failed to read, the salvaged
 * records, and a note.
 */
using System.Collections.Generic;
using Hoard.Pure;

namespace Hoard.Net
{
    internal sealed class JournalLoad
    {
        public bool Existed;
        public bool Failed;
        public List<JRecord> Records = new List<JRecord>();
        public string Note = "";
    }
}
