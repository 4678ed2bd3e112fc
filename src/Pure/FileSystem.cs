using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// The file operations the store uses, so the store logic runs on disk
    /// (Store/DiskFileSystem) or under injected faults (FaultFileSystem).
    /// </summary>
    public interface IFileSystem
    {
        bool Exists(string path);
        long Length(string path);
        byte[] ReadAll(string path);
        /// <summary>The file names (not paths) in a directory.</summary>
        List<string> ListNames(string dir);
        void EnsureDir(string dir);
        /// <summary>Replaces the file's contents and syncs them to the disk.</summary>
        void WriteAllDurable(string path, byte[] data);
        void Rename(string from, string to);
        void Delete(string path);
        IAppendFile OpenAppend(string path);
        void Truncate(string path, long length);
    }

    /// <summary>A file open for appending.</summary>
    public interface IAppendFile : IDisposable
    {
        long Length { get; }
        void Append(byte[] data);
        /// <summary>Flushes what was appended to the disk.</summary>
        void Sync();
    }
}
