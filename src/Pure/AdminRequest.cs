namespace Hoard.Pure
{
    /// <summary>
    /// A parsed admin request. On failure Error is the message to show; on success Verb is the
    /// action.
    /// </summary>
    public sealed class AdminRequest
    {
        /// <summary>
        /// Verb is only meaningful when Error is null.
        /// </summary>
        public AdminVerb Verb;
        public string Error;
        /// <summary>The player's id, if one was given.</summary>
        public long? Player;
        /// <summary>The store's id, if one was given.</summary>
        public uint? StoreId;
        /// <summary>An optional filter on the stores; empty when not given.</summary>
        public string StoresFilter = "";
        /// <summary>Whether the request is a transfer.</summary>
        public bool Transfer;
        /// <summary>The destination named for a transfer, as typed.</summary>
        public string TransferTo;
        public bool Force;
        /// <summary>
        /// Arg is empty rather than null when nothing was given.
        /// </summary>
        public string Arg = "";
    }

    /// <summary>
    /// The records a restore request picked.
    /// </summary>
    public sealed class RestorePick
    {
        public JournalEvent Record;
        public bool ByRequest;
        /// <summary>A full reply to show the admin, when nothing matched.</summary>
        public string Error;
    }
}
