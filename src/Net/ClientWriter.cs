/*
 * Journal file work runs on one background thread that takes actions from a blocking queue:
 * appends flushed to disk, whole-file replacements through a ".new" sibling, and repairs found
 * while loading. No result runs on that thread. Each success or failure is queued as an action and
 * runs only when Pump is called from Update. _outstanding counts actions that are queued or
 * running, so WaitIdle can poll until the queue drains. LoadNow and LoadOthersNow read on the
 * calling thread and queue only the repairs. WriterJournal binds one path to the writer and drops
 * its callbacks after Close.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Hoard.Pure;

namespace Hoard.Net
{
    /// <summary>The client's journal writer: one background thread with its own queue; completions run back on the main thread.</summary>
    internal sealed class ClientWriter
    {
        /// <summary>Flushes the stream to disk.</summary>
        private static void Sync(FileStream fs)
        {
            Hoard.Store.DiskFileSystem.SyncStream(fs);
        }

        /// <summary>
        /// Actions for the writer thread. One consumer takes them in order, so a later action on a
        /// path never starts before an earlier one has finished.
        /// </summary>
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        /// <summary>
        /// Completions made on the writer thread and run by Pump on the main thread. It is a
        /// concurrent queue because both threads use it.
        /// </summary>
        private readonly ConcurrentQueue<Action> _done = new ConcurrentQueue<Action>();
        /// <summary>
        /// Incremented in Enqueue and decremented in Run's finally, so it counts queued plus
        /// running actions, including ones that throw.
        /// </summary>
        private int _outstanding;
        private readonly Thread _thread;

        public ClientWriter()
        {
            // A background thread does not keep the process alive at exit, so anything still
            // queued then may never be written unless WaitIdle is used first.
            _thread = new Thread(Run) { IsBackground = true, Name = "Hoard client journal" };
            _thread.Start();
        }

        /// <summary>Run the completions due on this thread (a confirmation, a failure to report). Called from Update.</summary>
        public void Pump()
        {
            Action a;
            // Each completion has its own try, so one that throws is logged and the rest still
            // run.
            while (_done.TryDequeue(out a))
            {
                try { a(); }
                catch (Exception e) { Log.Error("txn", "a journal completion threw " + Log.Innermost(e)); }
            }
        }

        public void Append(string path, byte[] bytes, Action onDurable, Action<string> onFailed)
        {
            // Exactly one of onDurable or onFailed is queued. onDurable is queued only after both
            // Write and Sync return. An exception from creating the directory, opening, writing or
            // syncing sends onFailed instead.
            Enqueue(() =>
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Append mode creates a missing file and writes at its end. FileShare.Read
                    // lets readers open the file while it is held.
                    using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                        Sync(fs);
                    }
                    _done.Enqueue(onDurable);
                }
                catch (Exception e)
                {
                    string why = Log.Innermost(e);
                    // why is captured on the writer thread. The log line and onFailed run later on
                    // the main thread, through Pump.
                    _done.Enqueue(() => { Log.Error("txn", "journal append to " + Path.GetFileName(path) + " failed: " + why); onFailed(why); });
                }
            });
        }

        public void Replace(string path, byte[] bytes)
        {
            // A failed compaction only logs a warning. WriteReplace writes to a separate file
            // first, so the existing journal stays as it was.
            Enqueue(() =>
            {
                try
                {
                    WriteReplace(path, bytes);
                    _done.Enqueue(() => Log.Debug("txn", "journal " + Path.GetFileName(path) + " compacted to " + bytes.Length + " B"));
                }
                catch (Exception e)
                {
                    string why = Log.Innermost(e);
                    _done.Enqueue(() => Log.Warn("txn", "journal compaction of " + Path.GetFileName(path) + " failed (" + why + "); the uncompacted journal stays in use"));
                }
            });
        }

        private static void WriteReplace(string path, byte[] bytes)
        {
            // The whole content is written to the ".new" file and synced before the swap, so a
            // failure during the write leaves the journal at path untouched.
            string next = path + ".new";
            using (FileStream fs = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                Sync(fs);
            }
            // File.Replace needs an existing destination, so the first write to a new path uses
            // Move instead. The null argument means no backup copy is kept.
            if (File.Exists(path)) File.Replace(next, path, null);
            else File.Move(next, path);
        }

        /// <summary>Wait until everything queued so far has been written, or until the timeout passes.</summary>
        public bool WaitIdle(TimeSpan timeout)
        {
            // Polls once a millisecond. It returns false if work is still pending at the deadline,
            // and that work keeps running. A zero timeout returns true only when nothing is
            // outstanding.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Volatile.Read(ref _outstanding) > 0)
            {
                if (DateTime.UtcNow >= deadline) return false;
                Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>Read a world's journal and salvage its valid records; a damaged file is copied aside and rewritten from its good part, a torn tail is cut off.</summary>
        public JournalLoad LoadNow(string path)
        {
            // With no file, Existed stays false and Records stays empty. A read error sets Failed
            // and puts the exception text in Note.
            JournalLoad result = new JournalLoad();
            try
            {
                result.Existed = File.Exists(path);
                if (!result.Existed) return result;
                byte[] data = File.ReadAllBytes(path);
                int tail, damaged;
                string note;
                // Salvage returns the valid records. Through out parameters it reports where the
                // good data ends (tail), how many damaged spots it found, and a note.
                result.Records = ClientJournal.Salvage(data, out tail, out damaged, out note);
                // With damage, the file is copied aside under a name ending in ".bad-" plus the
                // local time as yyyyMMdd-HHmmss. It is then replaced by the kept records, framed
                // again.
                if (damaged > 0)
                {
                    string copy = string.Format("{0}.bad-{1:yyyyMMdd-HHmmss}", path, DateTime.Now);
                    // The bytes are framed now, on the calling thread, so the rewrite holds
                    // exactly the records returned to the caller.
                    byte[] rewritten = ClientJournal.Frames(result.Records);
                    Enqueue(() =>
                    {
                        try { File.Copy(path, copy, true); WriteReplace(path, rewritten); }
                        catch (Exception e) { string why = Log.Innermost(e); _done.Enqueue(() => Log.Error("txn", "journal " + Path.GetFileName(path) + " couldn't be rewritten after damage (" + why + ")")); }
                    });
                    result.Note = string.Format("{0} damaged spot(s) ({1}); kept {2} valid record(s) and rewrite the file; the original is kept as {3}", damaged, note, result.Records.Count, Path.GetFileName(copy));
                }
                else if (tail < data.Length)
                {
                    // There is no damage, only a tail past the last good record, so the file is
                    // truncated to tail rather than rewritten. For example, a 1000-byte file with
                    // tail 960 loses 40 bytes, and the note says 40.
                    Enqueue(() =>
                    {
                        try { using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read)) { fs.SetLength(tail); Sync(fs); } }
                        catch (Exception e) { string why = Log.Innermost(e); _done.Enqueue(() => Log.Error("txn", "journal " + Path.GetFileName(path) + ": the torn tail couldn't be cut off (" + why + ")")); }
                    });
                    result.Note = string.Format("cut a torn last write of {0} byte(s) ({1})", data.Length - tail, note);
                }
            }
            catch (Exception e) { result.Failed = true; result.Note = Log.Innermost(e); }
            // The repairs are only queued: the result returns before they run, and their failures
            // show up through Pump.
            return result;
        }

        /// <summary>The salvaged records of this player's other worlds' journals.</summary>
        public List<(long, List<JRecord>)> LoadOthersNow(string dir, long playerId, long worldUid)
        {
            List<(long, List<JRecord>)> all = new List<(long, List<JRecord>)>();
            try
            {
                if (!Directory.Exists(dir)) return all;
                string mine = playerId + "_";
                // File names follow "<playerId>_<worldUid>.hjl". For player 42, "42_7.hjl" yields
                // uid 7.
                foreach (string file in Directory.GetFiles(dir, mine + "*.hjl"))
                {
                    long uid;
                    // The current world's file is skipped, and so is any name whose remainder is
                    // not a number. These files are only read; damage found in them is not
                    // repaired.
                    if (!long.TryParse(Path.GetFileNameWithoutExtension(file).Substring(mine.Length), out uid) || uid == worldUid) continue;
                    try
                    {
                        int tail, damaged;
                        string note;
                        // A file that cannot be read is skipped on its own. A failure to list the
                        // directory returns whatever was collected before it.
                        all.Add((uid, ClientJournal.Salvage(File.ReadAllBytes(file), out tail, out damaged, out note)));
                    }
                    catch (Exception e) { Log.Warn("txn", "journal " + Path.GetFileName(file) + " unreadable (" + Log.Innermost(e) + "); skipped"); }
                }
            }
            catch (Exception e) { Log.Warn("txn", "other worlds' journals unreadable: " + Log.Innermost(e)); }
            return all;
        }

        private void Enqueue(Action a)
        {
            // The count rises before Add, so WaitIdle cannot see zero between queuing and the
            // thread picking the action up.
            Interlocked.Increment(ref _outstanding);
            _work.Add(a);
        }

        private void Run()
        {
            foreach (Action a in _work.GetConsumingEnumerable())
            {
                // A throwing action is reported through _done, and the finally still lowers the
                // count, so WaitIdle is not held until its timeout by a failed action.
                try { a(); }
                catch (Exception e) { string why = Log.Innermost(e); _done.Enqueue(() => Log.Error("txn", "the journal writer threw " + why)); }
                finally { Interlocked.Decrement(ref _outstanding); }
            }
        }
    }

    /// <summary>A world's journal, as the client core wants it: appends done off the main thread, with the callbacks back on it and dropped once closed.</summary>
    internal sealed class WriterJournal : IClientJournalIO
    {
        private readonly ClientWriter _writer;
        public readonly string Path;
        public bool Closed { get; private set; }

        public WriterJournal(ClientWriter writer, string path)
        {
            _writer = writer;
            Path = path;
        }

        public void Close()
        {
            // Close only sets the flag. Writes already queued still run, but their callbacks are
            // skipped.
            Closed = true;
        }

        public void Append(IReadOnlyList<JRecord> records, Action onDurable, Action<string> onFailed)
        {
            if (Closed) return;
            // Closed is checked twice: here to skip new appends, and again inside the callbacks at
            // Pump time, so a journal closed in between never reports back.
            _writer.Append(Path, ClientJournal.Frames(records), () => { if (!Closed) onDurable(); }, e => { if (!Closed) onFailed(e); });
        }

        public void Compact(IReadOnlyList<JRecord> live)
        {
            if (!Closed) _writer.Replace(Path, ClientJournal.Compact(live));
        }
    }
}
