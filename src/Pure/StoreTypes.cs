using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Hoard.Pure
{
    public sealed class StoreOptions
    {
        /// <summary>
        /// Wall-clock milliseconds since the Unix epoch, in UTC.
        /// </summary>
        public Func<long> NowMs = () => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        /// <summary>
        /// Monotonic seconds, unaffected by changes to the system clock.
        /// </summary>
        public Func<double> Clock = () => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        /// <summary>
        /// Uses local time, unlike NowMs.
        /// </summary>
        public Func<string> Stamp = () => StorePaths.Stamp(DateTime.Now);
        public Func<double> DebounceSeconds = () => 2d;
        public Func<double> MaxSnapshotDelaySeconds = () => 30d;
        public Func<int> SnapshotCopies = () => 10;
        /// <summary>
        /// 16 MiB.
        /// </summary>
        public Func<long> JournalMaxBytes = () => 16L << 20;
        public Func<ulong, byte[], byte[], Row> BuildRow = (id, blob, hint) => new Row { ItemId = id };
        public Func<byte[], ParsedItem, KeyValuePair<VerifyKind, string>> VerifyItem = (b, p) => new KeyValuePair<VerifyKind, string>(VerifyKind.Ok, "");
        public Action<StoreLog, string> Log = (l, m) => { };
        public bool Threaded = true;
        public TimeSpan JoinTimeout = TimeSpan.FromSeconds(30);

        public double BackgroundBudgetMs = 3d;
        public double MaxRetrySeconds = 60;
    }

    public sealed class StoreTooNewException : Exception { public StoreTooNewException(string message) : base(message) { } }
}
