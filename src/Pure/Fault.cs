using System;
using System.Collections.Generic;
using System.IO;

namespace Hoard.Pure
{
    /// <summary>An injected file-op failure: an IOException, the family the store's
    /// own io-error paths already catch.</summary>
    public sealed class InjectedFaultException : IOException
    {
        public InjectedFaultException(string message) : base(message) { }
    }

    /// <summary>
    /// An IFileSystem decorator that fails armed file ops. Arm(op, pathContains,
    /// count) fails the next count matching ops with an InjectedFaultException, then
    /// passes through; append faults fail AFTER a torn half of the record is
    /// written. Exists, Length, ListNames and EnsureDir pass through untouched.
    /// </summary>
    public sealed class FaultFileSystem : IFileSystem
    {
        /// <summary>
        /// Left holds the shots still to fire for this entry.
        /// </summary>
        sealed class Armed
        {
            public FaultOp Op;
            public string Path;
            public int Left;
        }

        /// <summary>
        /// Every read or write of _armed and Fired goes through this lock, so arming can happen
        /// while file ops run.
        /// </summary>
        readonly object _gate = new object();
        readonly List<Armed> _armed = new List<Armed>();

        public FaultFileSystem(IFileSystem inner) { Inner = inner ?? throw new ArgumentNullException(nameof(inner)); }

        public IFileSystem Inner { get; }
        public int Fired { get; private set; }

        /// <summary>
        /// A null pathContains matches every path. A count of zero or less still fires once,
        /// because Check decrements before testing.
        /// </summary>
        public void Arm(FaultOp op, string pathContains = null, int count = 1)
        {
            lock (_gate) _armed.Add(new Armed { Op = op, Path = pathContains, Left = count });
        }

        public void Clear() { lock (_gate) _armed.Clear(); }

        /// <summary>How many armed shots are still waiting.</summary>
        public int ArmedCount { get { lock (_gate) return _armed.Count; } }

        /// <summary>
        /// The first matching entry in arming order fires. A call raises at most one fault.
        /// </summary>
        internal void Check(FaultOp op, string path)
        {
            lock (_gate)
            {
                for (int i = 0; i < _armed.Count; i++)
                {
                    Armed a = _armed[i];
                    if (a.Op != op) continue;
                    // This is an ordinal substring match against the full path.
                    if (a.Path != null && path.IndexOf(a.Path, StringComparison.Ordinal) < 0) continue;
                    // The entry leaves the list on its last shot. Fired counts every shot.
                    if (--a.Left <= 0) _armed.RemoveAt(i);
                    Fired++;
                    // The message names only the file, not the directory.
                    throw new InjectedFaultException(string.Format("injected {0} fault on {1}", op, Path.GetFileName(path)));
                }
            }
        }

        public bool Exists(string path) { return Inner.Exists(path); }
        public long Length(string path) { return Inner.Length(path); }
        public byte[] ReadAll(string path) { Check(FaultOp.Read, path); return Inner.ReadAll(path); }
        public List<string> ListNames(string dir) { return Inner.ListNames(dir); }
        public void EnsureDir(string dir) { Inner.EnsureDir(dir); }

        public void WriteAllDurable(string path, byte[] data)
        {
            Check(FaultOp.WriteAll, path);
            Inner.WriteAllDurable(path, data);
        }

        public void Rename(string from, string to)
        {
            // Only the source path is matched against armed paths.
            Check(FaultOp.Rename, from);
            Inner.Rename(from, to);
        }

        public void Delete(string path) { Check(FaultOp.Delete, path); Inner.Delete(path); }

        public IAppendFile OpenAppend(string path)
        {
            Check(FaultOp.Open, path);
            // The check runs first, so an Open fault never opens an inner handle.
            return new FaultAppend(this, path, Inner.OpenAppend(path));
        }

        public void Truncate(string path, long length)
        {
            Check(FaultOp.Truncate, path);
            Inner.Truncate(path, length);
        }

        sealed class FaultAppend : IAppendFile
        {
            readonly FaultFileSystem _fs;
            readonly string _path;
            readonly IAppendFile _inner;

            public FaultAppend(FaultFileSystem fs, string path, IAppendFile inner)
            {
                _fs = fs;
                _path = path;
                _inner = inner;
            }

            public long Length { get { return _inner.Length; } }

            public void Append(byte[] data)
            {
                try
                {
                    _fs.Check(FaultOp.Append, _path);
                }
                catch (InjectedFaultException)
                {
                    // The torn half reaches the file before the caller sees the
                    // error, like a process that just lost power.
                    byte[] half = new byte[data.Length / 2];
                    // Integer division: a 7-byte record leaves 3 bytes on disk, and a 1-byte
                    // record leaves nothing.
                    Array.Copy(data, half, half.Length);
                    if (half.Length > 0) _inner.Append(half);
                    throw;
                }
                // The full record is written only when no fault fired.
                _inner.Append(data);
            }

            /// <summary>
            /// A Sync fault fires before the inner sync, so appended data may remain unsynced.
            /// </summary>
            public void Sync() { _fs.Check(FaultOp.Sync, _path); _inner.Sync(); }
            /// <summary>
            /// Dispose is never faulted, so armed tests still release the inner file.
            /// </summary>
            public void Dispose() { _inner.Dispose(); }
        }
    }
}
