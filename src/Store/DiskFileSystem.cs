/*
 * Implements the file-system interface over the real disk. Every mutating call goes through
 * CountWrite, which counts writes made on the main thread once MainThreadId is set, and every
 * durability point goes through SyncStream. BindFsync looks up MonoIO.Flush by reflection once; if
 * that succeeds, SyncStream calls it and throws IOException when it returns false, and otherwise
 * it falls back to FileStream.Flush(true). Until a successful bind, every sync uses the fallback.
 * Appender only pushes bytes to the OS on each Append and fsyncs when Sync is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Hoard.Pure;

namespace Hoard.Store
{
    /// <summary>
    /// The real disk. On Mono, <c>FileStream.Flush(true)</c> does not report a failed fsync, so
    /// where the runtime has it, MonoIO.Flush is called directly and its result is checked.
    /// </summary>
    internal sealed class DiskFileSystem : IFileSystem
    {
        /// <summary>
        /// CountWrite reads this on every write, so leaving it at 0 turns main-thread counting off.
        /// </summary>
        internal static int MainThreadId;          // set when the World loads; 0 outside a world
        /// <summary>
        /// Incremented with Interlocked because writes may come from several threads.
        /// </summary>
        internal static long MainThreadWrites;
        /// <summary>
        /// Counts completed syncs on both paths; it is incremented only after the sync returned
        /// without throwing.
        /// </summary>
        internal static long Syncs;

        // ── the fsync check ────────────────────────────────────────────────
        private static MethodInfo _monoFlush;
        /// <summary>
        /// Makes BindFsync one-shot: a failed bind is not retried, so the fallback stays for the
        /// rest of the process.
        /// </summary>
        private static bool _bindTried;
        internal static bool FsyncChecked { get { return _monoFlush != null; } }

        internal static void BindFsync()
        {
            if (_bindTried) return;
            _bindTried = true;
            try
            {
                // Both types are looked up in the assembly that holds FileStream. Passing false
                // makes GetType return null instead of throwing, and the next line handles that
                // case.
                Assembly mscorlib = typeof(FileStream).Assembly;
                Type io = mscorlib.GetType("System.IO.MonoIO", false);
                Type ioErr = mscorlib.GetType("System.IO.MonoIOError", false);
                if (io == null || ioErr == null) throw new MissingMemberException("System.IO.MonoIO / MonoIOError not in this runtime");
                // The requested signature is Flush(SafeHandle, out MonoIOError) returning bool,
                // with the out parameter built as a by-ref type from the looked-up enum.
                _monoFlush = Bind.Method(io, "Flush", new[] { typeof(SafeHandle), ioErr.MakeByRefType() }, typeof(bool), true);
                Log.Info("bind", "ok MonoIO.Flush(SafeHandle, out MonoIOError): store fsync errors are detected");
            }
            catch (Exception e)
            {
                // Clears any value from a partial bind, so FsyncChecked reports false and
                // SyncStream takes the fallback.
                _monoFlush = null;
                Log.Warn("bind", "failed MonoIO.Flush (" + e.Message + "): the store fsyncs with FileStream.Flush(true), which on Mono does not report a failed fsync");
            }
        }

        private static void CountWrite()
        {
            // Reads the static once, so the zero check and the comparison see the same value.
            int t = MainThreadId;
            if (t != 0 && Thread.CurrentThread.ManagedThreadId == t) Interlocked.Increment(ref MainThreadWrites); // the invariant: must stay 0
        }

        internal static void SyncStream(FileStream fs)
        {
            fs.Flush(false); // user buffer → OS
            MethodInfo m = _monoFlush;
            if (m != null)
            {
                // After Invoke, args[1] holds the out MonoIOError, which is why the array is kept
                // and used in the exception message.
                object[] args = { fs.SafeFileHandle, null };
                if (!(bool)m.Invoke(null, args)) throw new IOException("fsync failed (" + args[1] + ")");
            }
            else fs.Flush(true); // fallback; on Mono a failed flush is not reported here
            Interlocked.Increment(ref Syncs);
        }

        // ── IFileSystem ────────────────────────────────────────────────────
        public bool Exists(string path) { return File.Exists(path); }

        public long Length(string path)
        {
            FileInfo fi = new FileInfo(path);
            // -1 marks a missing file, which keeps it apart from an existing empty file of length
            // 0.
            return fi.Exists ? fi.Length : -1;
        }

        public byte[] ReadAll(string path)
        {
            // Share read/write/delete so a concurrent rename or delete of the file does not fail the open.
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                // The buffer is sized from the length at open time, so bytes added after the open
                // are not read.
                byte[] b = new byte[fs.Length];
                int got = 0;
                // A Read that returns 0 means the file ended early; the loop stops and the copy
                // below trims the buffer.
                while (got < b.Length) { int n = fs.Read(b, got, b.Length - got); if (n <= 0) break; got += n; }
                if (got == b.Length) return b;
                byte[] cut = new byte[got]; Array.Copy(b, cut, got); return cut; // the file shrank under us
            }
            finally { fs.Dispose(); }
        }

        public List<string> ListNames(string dir)
        {
            List<string> list = new List<string>();
            if (!Directory.Exists(dir)) return list;
            foreach (string p in Directory.GetFiles(dir)) list.Add(Path.GetFileName(p)); // file names only — never parsed as paths
            return list;
        }

        /// <summary>
        /// A write is counted only when a directory is actually created.
        /// </summary>
        public void EnsureDir(string dir) { if (!Directory.Exists(dir)) { CountWrite(); Directory.CreateDirectory(dir); } }

        public void WriteAllDurable(string path, byte[] data)
        {
            CountWrite();
            // FileMode.Create truncates an existing file. The sync runs before dispose, so the
            // bytes are on disk when this returns.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                fs.Write(data, 0, data.Length);
                SyncStream(fs);
            }
        }

        public void Rename(string from, string to)
        {
            CountWrite();
            File.Move(from, to);
        }

        /// <summary>
        /// The write is counted even when the file is already gone and nothing is deleted.
        /// </summary>
        public void Delete(string path) { CountWrite(); if (File.Exists(path)) File.Delete(path); }

        public IAppendFile OpenAppend(string path)
        {
            CountWrite();
            // The file is opened at its end. Delete sharing lets the file be removed while the
            // appender holds it open.
            return new Appender(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete));
        }

        public void Truncate(string path, long length)
        {
            CountWrite();
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                // SetLength shortens or extends the file, and the sync makes the new length
                // durable.
                fs.SetLength(length);
                SyncStream(fs);
            }
        }

        private sealed class Appender : IAppendFile
        {
            private readonly FileStream _fs;
            public Appender(FileStream fs) { _fs = fs; }
            public long Length { get { return _fs.Length; } }
            public void Append(byte[] data)
            {
                CountWrite();
                _fs.Write(data, 0, data.Length);
                _fs.Flush(false); // to OS; fsync at the next durability point
            }
            /// <summary>
            /// This is the durability point for everything appended since the last sync.
            /// </summary>
            public void Sync() { CountWrite(); SyncStream(_fs); }
            public void Dispose() { _fs.Dispose(); }
        }
    }
}
