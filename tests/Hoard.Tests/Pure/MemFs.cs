/*
 * Holds whole files as byte arrays keyed by full path, so store code can run through IFileSystem
 * without a disk. Reads and durable writes clone arrays, so callers never share a buffer with the
 * map. Appends replace the stored array with a longer copy. EnsureDir, Sync and Dispose do nothing
 * because everything is already in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Hoard.Pure;

namespace Hoard.Tests.Pure
{
    /// <summary>An in-memory IFileSystem for the store tests (nothing in Pure provides one);
    /// it behaves like the disk one: Rename refuses an existing target, Length is -1 when missing.</summary>
    public sealed class MemFs : IFileSystem
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        public bool Exists(string path) => Files.ContainsKey(path);
        /// <summary>
        /// A missing path gives -1. After OpenAppend creates it, the same path gives 0.
        /// </summary>
        public long Length(string path) => Files.TryGetValue(path, out var b) ? b.Length : -1;
        public byte[] ReadAll(string path) => Files.TryGetValue(path, out var b) ? (byte[])b.Clone() : throw new FileNotFoundException(path);
        public void EnsureDir(string dir) { }
        public void WriteAllDurable(string path, byte[] data) => Files[path] = (byte[])data.Clone();
        public void Delete(string path) => Files.Remove(path);

        public List<string> ListNames(string dir)
        {
            var names = new List<string>();
            // Compares the whole directory string from Path.GetDirectoryName, so only direct
            // children of dir are listed.
            foreach (var p in Files.Keys) if (Path.GetDirectoryName(p) == dir) names.Add(Path.GetFileName(p));
            return names;
        }

        public void Rename(string from, string to)
        {
            if (!Files.TryGetValue(from, out var b)) throw new FileNotFoundException(from);
            // The target is checked before the source is removed, so a refused rename leaves both
            // entries untouched.
            if (Files.ContainsKey(to)) throw new IOException(to + " exists");
            Files.Remove(from);
            Files[to] = b;
        }

        public void Truncate(string path, long length)
        {
            var b = Files[path];
            // Array.Resize cuts the array or pads it with zeros. A path that is not in the map
            // throws from the dictionary indexer.
            Array.Resize(ref b, (int)length);
            Files[path] = b;
        }

        public IAppendFile OpenAppend(string path)
        {
            // Creates an empty file only when none exists, so reopening keeps the existing
            // contents.
            if (!Files.ContainsKey(path)) Files[path] = Array.Empty<byte>();
            return new Appender(this, path);
        }

        sealed class Appender : IAppendFile
        {
            readonly MemFs _fs;
            readonly string _path;
            public Appender(MemFs fs, string path) { _fs = fs; _path = path; }
            /// <summary>
            /// Reads the map entry on every call, so it reflects appends and truncates made through
            /// the file system.
            /// </summary>
            public long Length => _fs.Files[_path].Length;
            public void Append(byte[] data)
            {
                // Each append copies the whole file into a new array, which then replaces the map
                // entry.
                var b = _fs.Files[_path];
                var n = new byte[b.Length + data.Length];
                Buffer.BlockCopy(b, 0, n, 0, b.Length);
                Buffer.BlockCopy(data, 0, n, b.Length, data.Length);
                _fs.Files[_path] = n;
            }
            public void Sync() { }
            public void Dispose() { }
        }
    }
}
